/*
 * Keeps one TCP connection to a server alive and reports its state. Connect stores the address and
 * port, puts a new socket in Globals.clientSocket and begins an async connect. OnConnect finishes
 * it, raises evConnected and sends a Connected message; that send's completion starts
 * ConnectionMade receiving while the state is Connecting or Reconnecting. A one-second timer pings
 * while LoggedOn or Connected, and retries the saved address while Reconnecting. The parameterless
 * Connect needs the three-argument one to have run first.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;

using System.Threading;

namespace TCPClientDLL
{
    public class Connection
    {
        public delegate void delLoggedIn();
        /// <summary>
        /// Static, so one set of listeners hears every state change, raised from the MessageState
        /// setter.
        /// </summary>
        public static event delUpdateConnectionStatus evConnectionStatus;
        public delegate void delUpdateConnectionStatus(enMessageState _messageState);
        public delegate void delErrorReport(string _message);
        public static delErrorReport evErrorReport;
        public delegate void delConnected();
        public delLoggedIn evLoggedIn;
        public delConnected evConnected;

        // enumeration for the state of users messaging
        public enum enMessageState
        {
            Reconnecting, LoggingOn, LoggedOn, Started, Connected, Connecting,
            Disconnected, LogOnInvalid, LoggedOut, NotFound
        }

        // port and ip server
        private int Port;

        private string ServerIP;

        /// <summary>
        /// Stays Started until Connect sets Connecting, so the timer neither pings nor reconnects
        /// before then.
        /// </summary>
        private enMessageState _messagestate = enMessageState.Started;

        /// <summary>
        /// A Windows Forms timer ticks only while the thread that owns it pumps Windows messages.
        /// </summary>
        private System.Windows.Forms.Timer PING = new System.Windows.Forms.Timer();

        public Connection()
        {
            // Interval is in milliseconds: one ping or retry per second. The timer is enabled
            // here, so ticks begin before any Connect.
            PING.Interval = 1000;
            PING.Enabled = true;
            PING.Tick += new EventHandler(PING_Tick);
        }

        public enMessageState MessageState
        {
            get { return _messagestate; }

            set
            {
                _messagestate = value;
                // Listeners are told on every assignment, even when the value is unchanged.
                evConnectionStatus(value);
            }
        }

        private void PING_Tick(object sender, EventArgs e)
        {
            try
            {
                if (MessageState == enMessageState.LoggedOn || MessageState == enMessageState.Connected)
                {
                    Data msgToSend = new Data();
                    msgToSend.strName = Globals.Username;
                    msgToSend.strMessage = null;
                    msgToSend.cmdCommand = Command.Ping;

                    byte[] byteData = msgToSend.ToByte();

                    SocketError error;
                    Globals.clientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, out error, new AsyncCallback(OnSend), null);

                    // A reset reported while starting the send moves to Reconnecting, so the next
                    // tick reconnects.
                    if (error.ToString() == "ConnectionReset")
                    {
                        MessageState = enMessageState.Reconnecting;
                    }
                }
                else if (MessageState == enMessageState.Reconnecting)
                {
                    evErrorReport("Connection Lost - Reconnecting");

                    // While the state stays Reconnecting, each tick starts another attempt on a
                    // fresh socket.
                    Connect();
                }
            }
            catch { }
        }

        private void OnConnect(IAsyncResult ar)
        {
            try
            {
                // Each attempt ends on the socket it was begun on, which a later attempt may have
                // replaced.
                ((Socket)ar.AsyncState).EndConnect(ar);
                // Listeners hear of the connection before the Connected message has been sent.
                evConnected();

                Data msgToSend = new Data();
                msgToSend.cmdCommand = Command.Connected;
                msgToSend.strName = Globals.Username;
                msgToSend.strMessage = "hi";

                byte[] byteData = msgToSend.ToByte();
                // Goes out on the current global socket; OnSend then may start receiving.
                Globals.clientSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(OnSend), null);
            }
            catch (Exception ex)
            {
                evErrorReport(ex.ToString());
            }
        }

        private void OnSend(IAsyncResult ar)
        {
            try
            {
                Globals.clientSocket.EndSend(ar);

                // Only in these states does a finished send start receiving, since Init replaces
                // the receive buffer and clears its count; ordinary pings leave a running receive
                // alone.
                if (MessageState == enMessageState.Reconnecting || MessageState == enMessageState.Connecting)
                {
                    ConnectionMade.Init();
                }
            }
            catch (Exception ex)
            {
                evErrorReport(ex.ToString());
            }
        }

        // connect on start
        public void Connect(string serverIP, string _username, int _port)
        {
            try
            {
                // Set first, so listeners hear Connecting even when parsing the address then
                // fails.
                MessageState = enMessageState.Connecting;

                Port = _port;
                ServerIP = serverIP;

                Globals.Username = _username;
                Globals.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Parse takes only a literal address, not a host name; a bad one lands in the
                // catch.
                System.Net.IPAddress ip = System.Net.IPAddress.Parse(serverIP);
                System.Net.IPEndPoint ipEnd = new System.Net.IPEndPoint(ip, _port);

                Globals.clientSocket.BeginConnect(ipEnd, new AsyncCallback(OnConnect), Globals.clientSocket);
            }
            catch (Exception ex)
            {
                evErrorReport(ex.ToString());
            }
        }

        // connect if already declared
        public void Connect()
        {
            try
            {
                // The socket of the attempt before is closed, so attempts do not pile up.
                Globals.clientSocket.Close();
                // The new socket replaces the global one, so later pings, sends and receives use
                // it.
                Globals.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                System.Net.IPAddress ip = System.Net.IPAddress.Parse(ServerIP);
                System.Net.IPEndPoint ipEnd = new System.Net.IPEndPoint(ip, Port);

                Globals.clientSocket.BeginConnect(ipEnd, new AsyncCallback(OnConnect), Globals.clientSocket);
            }
            catch (Exception ex)
            {
                evErrorReport(ex.ToString());
            }
        }

        // sleeps the app for a period of time to pickup any errors before exit
        public void Stop()
        {
            // Blocks the calling thread for 2.1 seconds; ConnectionMade.Close calls this before
            // closing the socket.
            Thread.Sleep(2100);
        }
    }
}
