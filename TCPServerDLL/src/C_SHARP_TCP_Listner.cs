/*
 * Runs a TCP server that binds a listener to an address resolved from the local host name, accepts
 * clients on a background thread and gives each client its own reading thread. Each accepted
 * socket goes into the shared Globals.socketHolder table under a connection id, and the reading
 * thread looks its socket up by that id. Messages travel as frames: a 16-byte header of four Int32
 * values (command, then the byte lengths of IP, name and message), followed by those three UTF-8
 * strings in that order. Incoming frames are decoded into Data objects and reported through
 * CommsInterface's event, which TCPServer forwards to its own subscribers. Stop aborts the reading
 * threads, sends each client "Disconnected", closes the sockets and stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections;

namespace TCPServerDLL
{
    public class TCPServer
    {
        /// <summary>
        /// Maps each connection id to the thread reading that client. The accept thread writes it,
        /// and ConnectionLost aborts its threads and clears it.
        /// </summary>
        private Hashtable threadHolder = new Hashtable();
        /// <summary>
        /// Static, so every TCPServer instance shares one set of tables and one CommsInterface.
        /// ReadSocket reaches the same object through TCPServer.globals.
        /// </summary>
        public static Globals globals = new Globals();

        /// <summary>
        /// Holds the address bytes that StartListener binds to: 4 bytes for IPv4, 16 for IPv6.
        /// </summary>
        byte[] IP;
        public byte[] ip
        {
            get { return IP; }
            set { IP = value; }
        }

        private int _port;
        public int Port
        {
            get  { return _port; }
            set  { _port = value; }
        }

        TcpListener tcpLsn;
        Thread tcpThd;

        public delegate void delUpdateTextCallback(string _message, string _user, string _ip, Socket _sc);
        /// <summary>
        /// Every path here invokes it without a null check, so a handler must be attached before
        /// StartListener or Stop is called.
        /// </summary>
        public event delUpdateTextCallback evUpdateTextCallback;

        /// <summary>
        /// Reports the family of each address that DNS returns for server. ip ends up holding the
        /// bytes of the last address in the list, of whichever family. For example, a list of an
        /// IPv6 address followed by an IPv4 address leaves the four IPv4 bytes. The result is true
        /// when at least one address was listed, and false for an empty list or a failed lookup.
        /// </summary>
        private bool IPAddress(string server)
        {
            bool ret = false;
            try
            {
                IPHostEntry host = Dns.GetHostEntry(server);
                foreach (IPAddress address in host.AddressList)
                {
                    evUpdateTextCallback("AddressFamily:" + address.AddressFamily.ToString(), "INFO", "SERVER", null);
                    // The two enums share the member name, so comparing their text is true exactly
                    // for IPv6 addresses. ScopeId is read only in that case, because reading it on
                    // an IPv4 address throws.
                    if (address.AddressFamily.ToString() == ProtocolFamily.InterNetworkV6.ToString())
                    {
                        evUpdateTextCallback("Scope Id: " + address.ScopeId.ToString(), "INFO", "SERVER", null);
                    }
                    ip = address.GetAddressBytes();
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                evUpdateTextCallback(ex.ToString() + " at: IPAddresses", "ERROR", "SERVER", null);
            }

            return ret;
        }

        public void SendMessage(string _message, Socket _soc)
        {
            globals._comms.SendMessageToDevice(_message, _soc);
        }

        public bool StartListener()
        {
            bool ret = false;
            try
            {
                // Removing the handler before adding it keeps a single subscription when
                // StartListener is called more than once. Otherwise each message would be reported
                // once per call.
                globals._comms.evUpdateTextCallback -= new CommsInterface.delUpdateTextCallback(_comms_evUpdateTextCallback);
                globals._comms.evUpdateTextCallback += new CommsInterface.delUpdateTextCallback(_comms_evUpdateTextCallback);

                string currentHost = Dns.GetHostName();
                evUpdateTextCallback("Using current host:" + currentHost, "INFO", "SERVER", null);

                if (IPAddress(currentHost))
                {
                    // Stops a listener left from an earlier call before the field is replaced.
                    if (tcpLsn != null)
                    {
                        tcpLsn.Stop();
                    }

                    tcpLsn = new TcpListener(new IPAddress(IP), Port);
                    tcpLsn.Start();
                    // The accept loop blocks, so it runs on its own thread and StartListener
                    // returns at once.
                    tcpThd = new Thread(new ThreadStart(WaitingForClient));
                    tcpThd.Start();

                    evUpdateTextCallback("Listen at:" + tcpLsn.LocalEndpoint.ToString(), "INFO", "SERVER", null);
                    ret = true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                evUpdateTextCallback(ex.ToString() + " at StartListener", "ERROR", "SERVER", null);
            }
            return ret;
        }

        /// <summary>
        /// Uses two passes, so every client is sent "Disconnected" before any socket closes.
        /// Close(1000) lets queued data drain for up to one second. Stop calls this while holding
        /// the socketHolder lock.
        /// </summary>
        private void CloseTheSockets()
        {
            Socket client;
            foreach (DictionaryEntry myDE in globals.socketHolder)
            {
                client = (Socket)myDE.Value;
                globals._comms.SendMessageToDevice("Disconnected", client);
            }

            foreach (DictionaryEntry myDE in globals.socketHolder)
            {
                client = (Socket)myDE.Value;
                client.Close(1000);
            }
            globals.socketHolder.Clear();
        }
        /// <summary>
        /// Aborts each reading thread, ignoring any exception from Abort. It then empties
        /// threadHolder, closes and drops the client sockets, and clears userHolder.
        /// </summary>
        private void ConnectionLost()
        {
            Thread th;
            foreach (DictionaryEntry myDE in threadHolder)
            {
                th = (Thread)myDE.Value;
                try
                {
                    th.Abort();
                }
                catch { }
            }

            if (threadHolder != null)
                threadHolder.Clear();

            CloseTheSockets();

            globals.userHolder.Clear();
        }

        public void Stop()
        {
            try
            {
                // The accept thread adds to the tables under this lock, so none is added while
                // they are enumerated.
                lock (globals.socketHolder)
                    ConnectionLost();

                // Stopping the listener makes the pending AcceptSocket in WaitingForClient throw a
                // SocketException, which ends its loop.
                if (tcpLsn != null)
                {
                    tcpLsn.Stop();
                    tcpLsn = null;
                }

                if (tcpThd != null)
                {
                    tcpThd.Abort();
                    tcpThd = null;
                }
                evUpdateTextCallback("Listener Closed", "INFO", "SERVER", null);
            }
            catch (Exception ex)
            {
                evUpdateTextCallback(ex.ToString() + " at StartListener", "ERROR", "SERVER", null);
            }
        }


        /// <summary>
        /// Forwards CommsInterface's reports unchanged to this server's subscribers.
        /// </summary>
        public void _comms_evUpdateTextCallback(string _message, string _user, string _ip, Socket _sc)
        {
            evUpdateTextCallback(_message, _user, _ip, _sc);
        }

        /// <summary>
        /// Loops on the thread started by StartListener and leaves only when an exception escapes
        /// the accept loop.
        /// </summary>
        public void WaitingForClient()
        {
            try
            {
                while (true)
                {
                    Socket client = tcpLsn.AcceptSocket();

                    evUpdateTextCallback("Client requesting connection", "INFO", "SERVER", null);

                    // Ids count up to 500 and then restart. An id of 499 becomes 500, and an id of
                    // 500 becomes 1.
                    if (globals.connectId < 500)
                    {
                        Interlocked.Increment(ref globals.connectId);
                    }
                    else
                    {
                        globals.connectId = 1;
                    }

                    // Skips ids still held by live connections. If ids 1 and 2 are in use after a
                    // restart, the new client gets 3.
                    while (globals.socketHolder.Contains(globals.connectId))
                    {
                        Interlocked.Increment(ref globals.connectId);
                    }

                    // ReadSocket is started with the id and finds its socket under it, so the socket
                    // must be stored under that id before th.Start(). A reused id replaces the
                    // finished thread of the connection that held it before.
                    Thread th = new Thread(globals._comms.ReadSocket);
                    lock (globals.socketHolder)
                    {
                        globals.socketHolder.Add(globals.connectId, client);
                        threadHolder[globals.connectId] = th;
                    }
                    th.Start(globals.connectId);
                }
            }
            catch (SocketException ex)
            {
                // A stopped listener cancels the blocking accept with a SocketException whose text
                // names WSACancelBlockingCall. That case is taken as shutdown and not reported.
                if (!ex.ToString().Contains("WSACancelBlockingCall"))
                {
                    evUpdateTextCallback(ex.ToString() + " WaitingForClient", "ERROR", "SERVER", null);
                }
            }
        }
    }


    /// <summary>
    /// Decodes client frames on each reading thread and sends reply frames.
    /// </summary>
    public class CommsInterface
    {
        /// <summary>
        /// Travels as an Int32 in the first header field, so the member order fixes the wire
        /// values: Login 0, Logout 1, Message 2, List 3, Null 4, Ping 5, Connected 6.
        /// </summary>
        public enum Command
        {
            Login,      //Log into the server
            Logout,     //logout of the server
            Message,
            List,
            Null,
            Ping,
            Connected
        }

        /// <summary>
        /// One message frame. Null and empty strings both encode as a zero length and decode back
        /// as null.
        /// </summary>
        public class Data
        {
            public static delDisplayData evDisplayData;
            public delegate void delDisplayData(List<Byte> result);

            public string IP;
            public string strName;
            public string strMessage;           //Message text
            public Command cmdCommand;
            private string IPAddress(string server)
            {
                byte[] addressBytes = null;
                String dottedAddress = null;

                IPHostEntry host = Dns.GetHostEntry(server);
                // Takes the first IPv4 address, in dotted form; with none, the result is null.
                foreach (IPAddress address in host.AddressList)
                {
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    addressBytes = address.GetAddressBytes();

                    for (int i = 0; i < 4; i++)
                    {
                        if (dottedAddress == null)
                            dottedAddress = addressBytes[i].ToString();
                        else
                            dottedAddress = dottedAddress + "." + addressBytes[i].ToString();
                    }
                    break;
                }

                return dottedAddress;
            }
            /// <summary>
            /// Builds an outgoing message. The sender IP comes from a DNS lookup of the local host,
            /// done on every construction.
            /// </summary>
            public Data()
            {
                this.cmdCommand = Command.Null;
                this.strMessage = null;
                this.strName = null;
                IP = IPAddress(Dns.GetHostName());
            }

            /// <summary>
            /// Decodes a frame. Offset 0 holds the command, and offsets 4, 8 and 12 hold the IP,
            /// name and message lengths; the strings start at offset 16. With lengths 9, 6 and 5,
            /// the IP takes bytes 16–24, the name 25–30 and the message 31–35, so the frame is 36
            /// bytes.
            /// </summary>
            public Data(byte[] data)
            {
                if (data == null || data.Length < 16)
                    throw new ArgumentException("Message data is shorter than the header");

                // The command is cast without a range check. An unknown value reaches the default
                // case in ReadSocket.
                this.cmdCommand = (Command)BitConverter.ToInt32(data, 0);

                int nameLen = BitConverter.ToInt32(data, 8);
                int msgLen = BitConverter.ToInt32(data, 12);
                int ipLen = BitConverter.ToInt32(data, 4);

                // The sum is computed as a long, so large lengths cannot overflow to a small value
                // and slip past the size check.
                if (ipLen < 0 || nameLen < 0 || msgLen < 0 ||
                    16L + ipLen + nameLen + msgLen > data.Length)
                    throw new ArgumentException("Message length fields exceed the data size");

                if (ipLen > 0)
                    IP = Encoding.UTF8.GetString(data, 16, ipLen);
                else
                    IP = null;

                if (nameLen > 0)
                    this.strName = Encoding.UTF8.GetString(data, 16 + ipLen, nameLen);
                else
                    this.strName = null;

                if (msgLen > 0)
                    this.strMessage = Encoding.UTF8.GetString(data, 16 + ipLen + nameLen, msgLen);
                else
                    this.strMessage = null;
            }

            /// <summary>
            /// The length of the whole frame that data starts with, or 0 while part of it is still
            /// to come. A length field below zero counts as zero; the byte[] constructor rejects it.
            /// </summary>
            public static int FrameLength(List<byte> data)
            {
                if (data.Count < 16)
                    return 0;

                // With 40 bytes held and header lengths 9, 6 and 5, the frame length is 16 + 20 =
                // 36, which fits, so 36 is returned. With only 30 bytes held, the result is 0.
                byte[] header = data.GetRange(0, 16).ToArray();
                long length = 16L + Math.Max(0, BitConverter.ToInt32(header, 4)) +
                    Math.Max(0, BitConverter.ToInt32(header, 8)) + Math.Max(0, BitConverter.ToInt32(header, 12));
                return length <= data.Count ? (int)length : 0;
            }

            /// <summary>
            /// Writes the header and then the strings, in the same order and at the same offsets
            /// that the byte[] constructor reads. The lengths are UTF-8 byte counts, not character
            /// counts, so non-ASCII text decodes correctly. BitConverter uses the machine's byte
            /// order on both the writing and the reading side.
            /// </summary>
            public byte[] ToByte()
            {
                List<byte> result = new List<byte>();

                result.AddRange(BitConverter.GetBytes((int)cmdCommand));

                if (IP != null)
                    result.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(IP)));
                else
                    result.AddRange(BitConverter.GetBytes(0));

                if (strName != null)
                    result.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(strName)));
                else
                    result.AddRange(BitConverter.GetBytes(0));

                if (strMessage != null)
                    result.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(strMessage)));
                else
                    result.AddRange(BitConverter.GetBytes(0));

                if (IP != null)
                    result.AddRange(Encoding.UTF8.GetBytes(IP));

                if (strName != null)
                    result.AddRange(Encoding.UTF8.GetBytes(strName));

                if (strMessage != null)
                    result.AddRange(Encoding.UTF8.GetBytes(strMessage));

                return result.ToArray();
            }
        }

        public delegate void delUpdateTextCallback(string _message, string _user, string _ip, Socket _sc);
        public event delUpdateTextCallback evUpdateTextCallback;

        /// <summary>
        /// Sends a message frame named "SERVER". Any exception from Send is swallowed, so writing
        /// to a closed socket silently does nothing. A null message goes out with a zero message
        /// length.
        /// </summary>
        public void SendMessageToDevice(string _message, Socket _socket)
        {
            Data msgToSend = new Data();
            msgToSend.strName = "SERVER";
            msgToSend.strMessage = _message;
            msgToSend.cmdCommand = Command.Message;

            byte[] b = msgToSend.ToByte();

            try
            {
                _socket.Send(b, b.Length, SocketFlags.None);
            }
            catch { }
        }


        /// <summary>
        /// Runs on its own thread for each accepted client, started with the client's connection
        /// id, and loops until the client disconnects or the thread is aborted.
        /// </summary>
        public void ReadSocket(object connectId)
        {
            int connectionId = (int)connectId;
            // The socket must already be in socketHolder under this id before the thread starts.
            Socket m_client = (Socket)TCPServer.globals.socketHolder[connectionId];
            Data msgReceived = null;
            // Bytes read and not yet parsed: a frame may arrive over several reads, or several
            // frames in one read.
            List<byte> received = new List<byte>();
            while (true)
            {
                if (m_client.Connected)
                {
                    byte[] buffer = new byte[1024];
                    try
                    {
                        // Reads until a whole frame is held; the bytes after it wait for the next
                        // pass.
                        int bytesRead = 1;
                        int length;
                        // The loop reads only while no whole frame is held. Starting bytesRead at
                        // 1 lets the first pass run, and a Receive of 0 means the peer closed. For
                        // example, one read of 50 bytes that begins with a 36-byte frame ends the
                        // loop; those 36 bytes are taken and 14 are kept. When leftover bytes
                        // already hold a whole frame, nothing is read and bytesRead stays 1.
                        while ((length = Data.FrameLength(received)) == 0 && bytesRead > 0)
                        {
                            bytesRead = m_client.Receive(buffer, buffer.Length, SocketFlags.None);
                            received.AddRange(new ArraySegment<byte>(buffer, 0, bytesRead));
                        }

                        if (bytesRead > 0)
                        {
                            byte[] frame = received.GetRange(0, length).ToArray();
                            received.RemoveRange(0, length);
                            // A frame with a negative length field throws here. It lands in the
                            // general catch and is reported, and because the frame was already
                            // removed, the loop goes on with the bytes after it.
                            msgReceived = new Data(frame);

                            // Ping gets no reply. Logout is reported and answered with an empty
                            // message. Connected and Login are reported and acknowledged with the
                            // same text. Message is passed to subscribers with its sender name.
                            // List and Null fall to the default case and are answered with
                            // "ERROR".
                            switch (msgReceived.cmdCommand)
                            {
                                case Command.Ping:
                                    break;

                                case Command.Logout:
                                    evUpdateTextCallback("Disconnected", "INFO", msgReceived.IP, m_client);
                                    SendMessageToDevice(null, m_client);
                                    break;

                                case Command.Connected:
                                    evUpdateTextCallback("Connection Made", "INFO", msgReceived.IP, m_client);
                                    SendMessageToDevice("Connection Made", m_client);
                                    break;
                                case Command.Login:
                                    evUpdateTextCallback("Logged On", "INFO", msgReceived.IP, m_client);
                                    SendMessageToDevice("Logged On", m_client);
                                    break;

                                case Command.Message:
                                    evUpdateTextCallback(msgReceived.strMessage, msgReceived.strName, msgReceived.IP, m_client);
                                    break;

                                default:
                                    SendMessageToDevice("ERROR", m_client);
                                    break;
                            }
                        }
                        else
                        {
                            // The socket is closed and dropped from the table.
                            m_client.Close();
                            lock (TCPServer.globals.socketHolder)
                                TCPServer.globals.socketHolder.Remove(connectionId);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The remote device reset the connection, so the socket is closed and
                        // dropped from the table, and the thread exits. The error code is checked,
                        // since the text differs by platform. The IP is taken from the last decoded
                        // message when there is one.
                        if (ex is SocketException && ((SocketException)ex).SocketErrorCode == SocketError.ConnectionReset)
                        {

                            try { m_client.Close(); }
                            catch { }
                            lock (TCPServer.globals.socketHolder)
                                TCPServer.globals.socketHolder.Remove(connectionId);

                            if (msgReceived != null)
                            {
                                evUpdateTextCallback("Connection Closed", "INFO", msgReceived.IP, m_client);
                            }
                            else
                            {
                                evUpdateTextCallback("Connection Closed", "INFO", null, m_client);
                            }

                            m_client = null;
                            break;
                        }
                        else
                        {
                            // Aborting the thread from Stop raises an exception whose message has
                            // this text, so it goes unreported. Any other error is reported, and
                            // the loop keeps reading.
                            if (!ex.Message.ToUpper().Contains("THREAD WAS BEING ABORTED"))
                            {
                                evUpdateTextCallback(ex.Message + " at: ReadSocket ", "ERROR", "SERVER", null);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the state shared by the accept thread, the reading threads and Stop.
    /// </summary>
    public class Globals
    {
        public CommsInterface _comms = new CommsInterface();
        public Hashtable userHolder = new Hashtable();
        /// <summary>
        /// Maps each connection id to its Socket. The accept thread, the reading threads and Stop
        /// each take its lock while changing it.
        /// </summary>
        public Hashtable socketHolder = new Hashtable();
        public int GlobalError = 0;
        /// <summary>
        /// The last id handed out. It is a public field so that Interlocked.Increment can take it
        /// by ref, and ConnectId reads and writes the same value.
        /// </summary>
        public int connectId = 0;
        public int ConnectId
        {
            get { return connectId; }
            set { connectId = value; }
        }
    }
}
