// Stand-in for SQL Server 2005 Express, which these machines lack.
// Setup mode (started with the setup's switches, /qb or /qn first, as EmbeddedInstall does): records the instance
// named by INSTANCENAME as installed in the registry and exits 0.
// Instance mode (sqlexpr.exe [data folder] [tcp port]): answers SQL Server Browser requests (SSRP)
// on UDP 127.0.0.1:1434 and TDS on the tcp port, keeping each database as one SQLite file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SqlExpress
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 0 && (args[0].ToLowerInvariant() == "/qb" || args[0].ToLowerInvariant() == "/qn"))
                return Setup(args);

            string folder = args.Length > 0 ? args[0] : "SqlExpressData";
            int port = args.Length > 1 ? int.Parse(args[1]) : 14331;
            Storage storage = new Storage(folder);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() => Browser(browser, port)) { IsBackground = true }.Start();
            Console.WriteLine("SQLEXPRESS stand-in: tcp " + port + ", data in " + storage.Folder);

            while (true)
            {
                Socket client = listener.AcceptSocket();
                new Thread(() => new TdsSession(client, storage).Run()) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Switches are NAME=value pairs after /qb; only INSTANCENAME matters here.
        /// </summary>
        static int Setup(string[] args)
        {
            string instance = args.Where(a => a.StartsWith("INSTANCENAME=", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring("INSTANCENAME=".Length)).FirstOrDefault();
            if (string.IsNullOrEmpty(instance))
            {
                Console.WriteLine("Setup: INSTANCENAME is missing");
                return 1;
            }

            Console.WriteLine("Setup: installing instance " + instance);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
            {
                List<string> instances = new List<string>((key.GetValue("InstalledInstances") as string[]) ?? new string[0]);
                if (!instances.Contains(instance))
                    instances.Add(instance);
                key.SetValue("InstalledInstances", instances.ToArray(), RegistryValueKind.MultiString);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                key.SetValue(instance, "MSSQL.1");
            }
            Console.WriteLine("Setup: instance " + instance + " installed");
            // Mono saves the registry from a timer; a process that ends while the timer's thread
            // is still busy can die at shutdown and exit 1, so that thread gets time to settle.
            Thread.Sleep(1000);
            return 0;
        }

        /// <summary>
        /// SSRP: every request is answered with the SQLEXPRESS instance and its tcp port.
        /// </summary>
        static void Browser(UdpClient udp, int port)
        {
            byte[] body = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName +
                ";InstanceName;SQLEXPRESS;IsClustered;No;Version;9.00.1399.06;tcp;" + port + ";;");
            List<byte> reply = new List<byte> { 0x05 };
            reply.AddRange(BitConverter.GetBytes((ushort)body.Length));
            reply.AddRange(body);
            while (true)
            {
                IPEndPoint from = null;
                udp.Receive(ref from);
                udp.Send(reply.ToArray(), reply.Count, from);
            }
        }
    }
}
