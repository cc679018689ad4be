/*
 * Holds the shared socket, user name and single Connection instance.
 */
using System.Net.Sockets;

namespace TCPClientDLL
{
    public class Globals
    {
        public static Socket clientSocket;
        public static string Username;
        public static Connection _cn = new Connection();
    }
}
