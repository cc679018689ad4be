using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using TCPClientDLL;

namespace TillExample
{
    /// <summary>
    /// A till's use of TCPClientDLL: connects, sends each line of standard input as a message once
    /// the server has answered "Connection Made", prints every reply and status, and closes when
    /// the input has ended and no reply has come for two seconds.
    /// Usage: TillExample.exe serverIP port userName
    /// </summary>
    static class Program
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static bool inputEnded;
        static DateTime lastReply = DateTime.Now;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: TillExample.exe serverIP port userName");
                return 1;
            }

            Connection.evConnectionStatus += state => Console.WriteLine("Status: " + state);
            Connection.evErrorReport = message => Console.WriteLine("Error: " + message);
            ConnectionMade.evMessageRecieved = OnMessage;
            Globals._cn.evConnected = () => Console.WriteLine("Connected to " + args[0] + ":" + args[1]);

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Enqueue(line);
                inputEnded = true;
            }) { IsBackground = true }.Start();

            // the library's ping timer is a Windows Forms timer, so this thread runs a message loop
            System.Windows.Forms.Timer sender = new System.Windows.Forms.Timer { Interval = 500 };
            sender.Tick += (s, e) => SendNext(sender);
            sender.Start();

            Globals._cn.Connect(args[0], args[2], int.Parse(args[1]));
            Application.Run();
            return 0;
        }

        static void OnMessage(string message)
        {
            lastReply = DateTime.Now;
            Console.WriteLine("Reply: " + message);
            if (message == "Connection Made")
                Globals._cn.MessageState = Connection.enMessageState.Connected;
        }

        static void SendNext(System.Windows.Forms.Timer sender)
        {
            if (Globals._cn.MessageState != Connection.enMessageState.Connected)
                return;

            string line;
            if (lines.TryDequeue(out line))
            {
                Console.WriteLine("Send: " + line);
                lastReply = DateTime.Now;
                ConnectionMade.SendMessage(line, Command.Message);
            }
            else if (inputEnded && DateTime.Now - lastReply > TimeSpan.FromSeconds(2))
            {
                sender.Stop();
                ConnectionMade.Close();
                Application.Exit();
            }
        }
    }
}
