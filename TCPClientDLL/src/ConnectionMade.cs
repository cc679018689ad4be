using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace TCPClientDLL
{
    public class ConnectionMade
    {
        public delegate void delMessageRecieved(string _message);
        public static delMessageRecieved evMessageRecieved;

        public delegate void delMessageSent(string _message);
        public static delMessageSent evMessageSent;

        /// <summary>
        /// Receives are read into this one static buffer of about 10 MB, allocated afresh for each
        /// connection; the part of a message still to come is read in after the part held.
        /// </summary>
        private static byte[] _byteData = new byte[9999999];

        // the count of bytes held at the start of byteData and not yet handled
        private static int received;

        public static byte[] byteData
        {
            get { return _byteData; }

            set { _byteData = value; }
        }

        // start receiving data from the server
        public static void Init()
        {
            byteData = new byte[9999999];
            received = 0;
            Trace.WriteLine("Init: " + DateTime.Now.ToString());

            SocketError error;
            Globals.clientSocket.BeginReceive(byteData, 0, byteData.Length, SocketFlags.None, out error, new AsyncCallback(OnReceive), Globals.clientSocket);

            // Only the synchronous error is checked here; failures that arrive later are reported
            // from OnReceive.
            if (error.ToString() != "Success")
            {
                evMessageRecieved("SERVERNOTFOUND");
            }
        }

        // receive any tcp socket data
        private static void OnReceive(IAsyncResult ar)
        {
            try
            {
                // A read of zero bytes means the server closed the connection: receiving stops and
                // the ping timer reconnects. Each receive ends on the socket it was begun on, which
                // a later Connect may have replaced.
                Socket socket = (Socket)ar.AsyncState;
                int bytesRead = socket.EndReceive(ar);
                if (bytesRead == 0)
                {
                    if (socket == Globals.clientSocket)
                        Globals._cn.MessageState = Connection.enMessageState.Reconnecting;
                    return;
                }
                received += bytesRead;

                // A message may arrive over several reads, or several in one: each whole message
                // held is parsed from offset 0 of the buffer in turn, and the bytes after it move
                // up to offset 0.
                int length;
                while ((length = Data.FrameLength(byteData, received)) > 0)
                {
                    Data msgReceived = new Data(byteData);
                    Trace.WriteLine("OnReceive1: " + DateTime.Now.ToString());

                    // Accordingly process the message received
                    switch (msgReceived.cmdCommand)
                    {
                        // Login and Logout pass on the user name, Message and List pass on the
                        // text; Ping, Connected and Null raise nothing.
                        case Command.Login:
                        case Command.Logout:
                            evMessageRecieved(msgReceived.strName);
                            break;

                        case Command.Message:
                        case Command.List:
                            evMessageRecieved(msgReceived.strMessage);
                            break;
                    }

                    received -= length;
                    Buffer.BlockCopy(byteData, length, byteData, 0, received);
                }

                Trace.WriteLine("OnReceive2: " + DateTime.Now.ToString());
                socket.BeginReceive(byteData, received, byteData.Length - received, SocketFlags.None, new AsyncCallback(OnReceive), socket);
            }
            catch (ObjectDisposedException)
            { }
            catch (Exception ex)
            {
                evMessageRecieved("ERR|" + ex.Message);
            }
        }

        // send a generic message to the server
        public static void SendMessage(string _message, Command _cmd)
        {
            try
            {
                // A send before the first Connect is dropped without notice.
                if (Globals.clientSocket == null)
                    return;

                Data msgToSend = new Data();
                msgToSend.strName = Globals.Username;
                msgToSend.strMessage = _message;
                msgToSend.cmdCommand = _cmd;

                byte[] byteData = msgToSend.ToByte();

                Globals.clientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(OnSend), null);
            }
            catch (Exception ex)
            {
                evMessageRecieved("ERR|" + ex.Message);
            }
        }

        // on send back up method
        public static void OnSend(IAsyncResult ar)
        {
            try
            {
                Globals.clientSocket.EndSend(ar);
            }
            catch (ObjectDisposedException)
            { }
            catch (Exception ex)
            {
                evMessageRecieved("ERR|" + ex.Message);
            }
        }

        // stop client
        public static void Close()
        {
            // Waits before closing so outstanding callbacks can report; the state goes to
            // Disconnected only after the socket is closed.
            Globals._cn.Stop();
            Globals.clientSocket.Close();
            Globals._cn.MessageState = Connection.enMessageState.Disconnected;
        }
    }
}
