using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TCP_Server;
using TCPClientDLL;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The server's control panel on a thread of its own, running a message loop as the program
    /// does, and one till connected to it through TCPClientDLL. The SQLEXPRESS stand-in is started
    /// by the test command with the data folder SQLEXPRESS_DATA.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public frmMain Form;
        public string Ip;
        public int Port;
        public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Errors = new BlockingCollection<string>();
        readonly Thread ui;

        public ServerFixture()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Form = new frmMain();
                Form.Shown += (s, e) => shown.Set();
                // the library's ping timer is created here, so it ticks in this message loop
                Connection.evConnectionStatus += state => { };
                Connection.evErrorReport = message => Errors.Add(message);
                Globals._cn.evConnected = () => { };
                ConnectionMade.evMessageRecieved = message =>
                {
                    if (message == "Connection Made")
                        Globals._cn.MessageState = Connection.enMessageState.Connected;
                    Replies.Add(message ?? "");
                };
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.WaitOne(30000), "the control panel did not show");
        }

        // the listener's threads would keep the process alive; the message loop ends without
        // closing the control panel, since closing it ends the process as Exit Application does
        public void Dispose()
        {
            StopService();
            OnUi(() => Application.ExitThread());
            ui.Join(10000);
        }

        public T OnUi<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public void OnUi(Action a)
        {
            Form.Invoke(a);
        }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public void Click(string handler)
        {
            OnUi(() => typeof(frmMain).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .Invoke(Form, new object[] { null, EventArgs.Empty }));
        }

        /// <summary>The connection log's rows, each as IP|User|Message.</summary>
        public string[] Log()
        {
            return OnUi(() => ((ListView)Field(Form, "listView1")).Items.Cast<ListViewItem>()
                .Select(i => i.Text + "|" + i.SubItems[1].Text + "|" + i.SubItems[2].Text).ToArray());
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public static void RunSetup()
        {
            Process setup = Process.Start(Path.Combine(Application.StartupPath, "sqlexpr.exe"), "/qb INSTANCENAME=SQLEXPRESS");
            setup.WaitForExit();
            Assert.Equal(0, setup.ExitCode);
        }

        public bool Listening
        {
            get { return OnUi(() => Form.btnStopService.Enabled); }
        }

        /// <summary>Clicks Start Service and waits for the address it listens at.</summary>
        public void StartService()
        {
            OnUi(() => ((ListView)Field(Form, "listView1")).Items.Clear());
            OnUi(() => Form.btnStartService_Click(null, null));
            string listen = null;
            WaitUntil(() => (listen = Log().FirstOrDefault(l => l.Contains("Listen at:"))) != null, "Listen at");
            string endpoint = listen.Substring(listen.IndexOf("Listen at:") + 10);
            Ip = endpoint.Substring(0, endpoint.LastIndexOf(':'));
            Port = int.Parse(endpoint.Substring(endpoint.LastIndexOf(':') + 1));
        }

        public void StopService()
        {
            OnUi(() => Form.btnStopService_Click(null, null));
        }

        /// <summary>The service on and the till connected, as every till message needs.</summary>
        public void Connect()
        {
            if (!Listening)
            {
                if (!SQLExpress.isExpressInstalled())
                    RunSetup();
                StartService();
            }
            if (Globals._cn.MessageState == Connection.enMessageState.Connected && Globals.clientSocket.Connected)
                return;
            if (Globals._cn.MessageState == Connection.enMessageState.Reconnecting)
            {
                Expect("Connection Made");   // the library reconnects by itself
                return;
            }
            Drain();
            OnUi(() => Globals._cn.Connect(Ip, "till1", Port));
            Expect("Connection Made");
        }

        public void Drain()
        {
            string ignored;
            while (Replies.TryTake(out ignored)) { }
        }

        /// <summary>The next reply that starts with the text given.</summary>
        public string Expect(string start, int seconds = 15)
        {
            string reply;
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Assert.True(Replies.TryTake(out reply, TimeSpan.FromSeconds(seconds) - watch.Elapsed), "no reply starting " + start);
            } while (!reply.StartsWith(start));
            return reply;
        }

        /// <summary>Sends a message as a till does and returns the reply that names it.</summary>
        public string Ask(string message)
        {
            Send(message);
            return Expect(message.Split('|')[0]);
        }

        public void Send(string message, Command command = Command.Message)
        {
            Connect();
            Drain();
            ConnectionMade.SendMessage(message, command);
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
