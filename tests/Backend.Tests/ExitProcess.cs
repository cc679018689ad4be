using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TCP_Server;

namespace Backend.Tests
{
    /// <summary>
    /// Run by the Exit Application test in a process of its own, since exiting ends the process:
    /// shows the control panel, starts the service on port 7002, prints where it listens, and
    /// clicks Exit Application when a line arrives on standard input.
    /// </summary>
    static class ExitProcess
    {
        [STAThread]
        static void Main()
        {
            object settings = typeof(frmMain).Assembly.GetType("EPOS_WISE_SERVER.Properties.Settings")
                .GetProperty("Default").GetValue(null);
            settings.GetType().GetProperty("Port").SetValue(settings, 7002);

            frmMain form = new frmMain();
            form.Shown += (s, e) =>
            {
                form.btnStartService_Click(null, null);
                ListView log = (ListView)ServerFixture.Field(form, "listView1");
                Console.WriteLine(log.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).First(t => t.StartsWith("Listen at:")));
                new Thread(() =>
                {
                    Console.ReadLine();
                    form.Invoke((MethodInvoker)(() => typeof(frmMain)
                        .GetMethod("exitApplicationToolStripMenuItem_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { null, EventArgs.Empty })));
                }) { IsBackground = true }.Start();
            };
            Application.Run(form);
            Console.WriteLine("the process did not end");
        }
    }
}
