using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TCPClientDLL
{
    public enum Command
    {
        /// <summary>
        /// The numeric value of each member goes into the packet, so reordering these breaks the
        /// protocol with the server.
        /// </summary>
        Login, Logout, Message, List, Null, Ping, Connected
    }

    public class Data
    {
        public string IP;
        public string strName;
        public string strMessage;
        public Command cmdCommand;

        public delegate void delDisplayData(List<byte> result);
        public static delDisplayData evDisplayData;

        // converts a server name or url to an accutual ip address
        public string IPAddress(string server)
        {
            byte[] ip = null;
            string Address = null;

            IPHostEntry hostInfo = Dns.GetHostEntry(server);

            // Takes the first non-IPv6 address and returns it in dotted form; with none, the
            // result is null.
            for (int i = 0; i < hostInfo.AddressList.Length; i++)
            {
                if (hostInfo.AddressList[i].AddressFamily.ToString() == ProtocolFamily.InterNetworkV6.ToString())
                    continue;

                ip = hostInfo.AddressList[i].GetAddressBytes();
                // Exactly four bytes are read, which holds for an IPv4 address, e.g. 10.0.0.5.
                for (int s = 0; s < 4; s++)
                {
                    if (Address == null)
                        Address = ip[s].ToString();
                    else
                        Address += "." + ip[s];
                }
                break;
            }

            return Address;
        }

        // default constructor
        public Data()
        {
            cmdCommand = Command.Null;
            strMessage = null;
            strName = null;
            // Every outgoing packet does a DNS lookup of the local machine when it is constructed.
            IP = IPAddress(Dns.GetHostName());
        }

        // constructor which takes a byte array
        public Data(byte[] data)
        {
            // first four bytes are the command
            cmdCommand = (Command)BitConverter.ToInt32(data, 0);

            // next four store the length of the IP string
            int ipLength = BitConverter.ToInt32(data, 4);

            // next four store the length of the username
            int nameLength = BitConverter.ToInt32(data, 8);

            // next four store the length of the message
            int messageLength = BitConverter.ToInt32(data, 12);

            // extract the IP string
            IP = ReadString(data, 4 * sizeof(int), ipLength);

            // extract the username string
            strName = ReadString(data, 4L * sizeof(int) + ipLength, nameLength);
            // extract the message string
            strMessage = ReadString(data, 4L * sizeof(int) + ipLength + nameLength, messageLength);
        }

        // the length of the whole message that the first count bytes of data start with, or 0
        // while part of it is still to come; a length field below zero counts as zero
        public static int FrameLength(byte[] data, int count)
        {
            if (count < 16)
                return 0;

            long length = 16L + Math.Max(0, BitConverter.ToInt32(data, 4)) +
                Math.Max(0, BitConverter.ToInt32(data, 8)) + Math.Max(0, BitConverter.ToInt32(data, 12));
            return length <= count ? (int)length : 0;
        }

        // reads a string field, or null when the field is empty or lies outside the buffer
        private static string ReadString(byte[] data, long offset, int length)
        {
            // A missing, empty or out-of-range field reads as null, so an empty string cannot be
            // told apart from null.
            if (length <= 0 || offset < 0 || offset + length > data.Length)
                return null;

            return Encoding.UTF8.GetString(data, (int)offset, length);
        }

        // build packet to send communications as a byte array
        public byte[] ToByte()
        {
            List<byte> result = new List<byte>();

            // First four are for the Command
            result.AddRange(BitConverter.GetBytes((int)cmdCommand));

            // Add the length of the IP
            if (IP != null)
                result.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(IP)));
            else
                result.AddRange(BitConverter.GetBytes(0));

            // Length of the username
            if (strName != null)
                result.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(strName)));
            else
                result.AddRange(BitConverter.GetBytes(0));

            // Length of the message
            if (strMessage != null)
                result.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(strMessage)));
            else
                result.AddRange(BitConverter.GetBytes(0));

            // Add the IP
            if (IP != null)
                result.AddRange(Encoding.UTF8.GetBytes(IP));

            // Add the name
            if (strName != null)
                result.AddRange(Encoding.UTF8.GetBytes(strName));

            // And, lastly we add the message text to our array of bytes
            if (strMessage != null)
                result.AddRange(Encoding.UTF8.GetBytes(strMessage));

            // Return the bytes to caller
            return result.ToArray();
        }
    }
}
