/*
 * Tests share the Server collection's one ServerFixture, so the control panel, its message loop,
 * the client library's static till connection and the database carry over from test to test. Form
 * actions run on the form's own thread through OnUi or Click. Most tests talk through the library
 * with Ask, which waits for the reply starting with the message's first field; others use raw
 * sockets and packets built by the server's CommsInterface.Data. A test that stops the service or
 * drops the connection leaves recovery to the next Connect, and Unique values keep each test's
 * rows apart.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TCP_Server;
using TCPClientDLL;
using CommsInterface = TCPServerDLL.CommsInterface;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The server program, the messages it answers and the client library, driven as a user and
    /// a till drive them.
    /// </summary>
    [Collection("Server")]
    public class ServerTests
    {
        /// <summary>
        /// The same fixture serves every test of the collection, so what one test leaves behind is
        /// what the next one starts from.
        /// </summary>
        readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// The first 10 hex digits of a new GUID, put into names, barcodes and texts so rows made
        /// by one test don't meet rows left by earlier tests or runs in the same database.
        /// </summary>
        static string Unique()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// The local date as yyyy-MM-dd, the form in which dates are sent to the server and found
        /// in its replies.
        /// </summary>
        static string Today
        {
            get { return DateTime.Now.ToString("yyyy-MM-dd"); }
        }

        [Fact]
        public void StartShowsControlPanelAfterSplashAndMinimisesToTray()
        {
            // The splash form, held in the private _frm field, is disposed by the time the control
            // panel has been shown.
            Assert.True(server.OnUi(() => ((Form)ServerFixture.Field(server.Form, "_frm")).IsDisposed));
            Assert.Equal("EPOS-WISE Server Control Panel", server.OnUi(() => server.Form.Text));
            NotifyIcon tray = (NotifyIcon)ServerFixture.Field(server.Form, "notifyIcon1");
            Assert.True(tray.Visible);
            // The tray menu's items in order, with separators left out.
            Assert.Equal(new[] { "Open", "Exit Application" }, server.OnUi(() => tray.ContextMenuStrip.Items
                .Cast<ToolStripItem>().Where(i => !(i is ToolStripSeparator)).Select(i => i.Text).ToArray()));

            server.OnUi(() => server.Form.WindowState = FormWindowState.Minimized);
            // Minimising hides the window, and the Open handler brings it back at normal size;
            // each is polled every 100 ms for up to 10 s.
            ServerFixture.WaitUntil(() => !server.OnUi(() => OnScreen(server.Form)), "the window to hide", 10);
            server.Click("mnuOpen_Click");
            ServerFixture.WaitUntil(() => server.OnUi(() => OnScreen(server.Form) && server.Form.WindowState == FormWindowState.Normal), "the window to show", 10);
        }

        // whether Mono's X11 driver has the form's window mapped, which is what the user sees; the
        // Visible property can differ under Mono
        static bool OnScreen(Form form)
        {
            // Hwnd is internal to Mono's System.Windows.Forms, so it is found by name:
            // ObjectFromHandle gives the driver's object for the native handle, and Mapped tells
            // whether it is on screen. Callers run this inside OnUi, on the form's own thread.
            Type hwnd = typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd");
            object window = hwnd.GetMethod("ObjectFromHandle").Invoke(null, new object[] { form.Handle });
            return (bool)hwnd.GetProperty("Mapped").GetValue(window);
        }

        [Fact]
        public void StartServiceRestoresMissingDatabaseOnceAndListens()
        {
            // Connect first, so the instance is installed and the service listening before the
            // database file is taken away.
            server.Connect();
            server.StopService();
            // Closing pooled SqlConnections ends sessions that still have the old database open,
            // so later commands open the file that StartService restores.
            SqlConnection.ClearAllPools();
            File.Delete(Path.Combine(Environment.GetEnvironmentVariable("SQLEXPRESS_DATA"), "EPOS_LITE.sqlite"));

            server.StartService();
            // root with id 1 as Administrator in a fresh file shows the database came back with
            // its default data.
            Assert.StartsWith("spLogin|root|root|1|Administrator|True|", server.Ask("spLogin|root|root"));
            string text = "kept " + Unique();
            server.Ask("spAddAutoComplete|" + text);
            // The text added after the restore outlives a stop and a start, so a database that
            // exists is not restored again.
            server.StopService();
            server.StartService();
            Assert.Contains("|" + text, server.Ask("spGetAutoComplete"));
        }

        [Fact]
        public void StartServiceWithoutInstanceRunsSetupThenListens()
        {
            server.Connect();
            server.StopService();
            // Removing the key makes both install checks report no instance, so StartService has
            // to run the setup first.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Microsoft SQL Server");
            Assert.False(SQLExpress.isExpressInstalled() || SQLExpress.isExpressInstalledFinalCheck());

            server.StartService();   // only the setup's DONE starts the listener on this path
            // The setup has written the keys back.
            Assert.True(SQLExpress.isExpressInstalled() && SQLExpress.isExpressInstalledFinalCheck());
            Assert.StartsWith("spLogin|root|root|1|", server.Ask("spLogin|root|root"));
        }

        [Fact]
        public void StopServiceDisconnectsClientsAndClosesListener()
        {
            server.Connect();
            // Stopping sends the connected till a Disconnected reply, logs Listener Closed and
            // closes the port, so a new connection is refused.
            server.StopService();
            server.Expect("Disconnected");
            Assert.Contains(server.Log(), l => l.EndsWith("|Listener Closed"));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(server.Ip, server.Port));
        }

        [Fact]
        public void ExitApplicationStopsServiceAndEndsProcess()
        {
            server.Connect();   // the instance is installed and EPOS_LITE is there
            // The test assembly's own entry point, ExitProcess.Main, runs in a process of its own
            // with standard input and output redirected, since Exit Application ends the whole
            // process.
            ProcessStartInfo start = new ProcessStartInfo(typeof(ServerTests).Assembly.Location)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process program = Process.Start(start))
            using (Socket till = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                string listen = program.StandardOutput.ReadLine();
                Assert.StartsWith("Listen at:", listen);
                // Substring(10) drops "Listen at:" and the rest splits at the colon, so "Listen
                // at:host:7002" gives host and 7002.
                string[] endpoint = listen.Substring(10).Split(':');
                till.Connect(endpoint[0], int.Parse(endpoint[1]));
                Assert.Equal("Connection Made", Exchange(till, CommsInterface.Command.Connected));

                // An empty line on standard input makes ExitProcess click Exit Application on its
                // form's thread.
                program.StandardInput.WriteLine();
                // With no command, Exchange only reads: the till must be told Disconnected before
                // the process ends.
                Assert.Equal("Disconnected", Exchange(till, null));
                Assert.True(program.WaitForExit(20000), "the process did not end");
                // Nothing more was printed, so Application.Run never returned and the process
                // ended inside the click.
                Assert.Equal("", program.StandardOutput.ReadToEnd());
            }
        }

        // a packet built by the server's own Data class
        static byte[] Packet(CommsInterface.Command command, string text)
        {
            // A packet as the server itself builds it, sent under the name till.
            return new CommsInterface.Data { cmdCommand = command, strName = "till", strMessage = text }.ToByte();
        }

        // sends a packet, when a command is given, and reads one
        static string Exchange(Socket socket, CommsInterface.Command? command)
        {
            if (command != null)
                socket.Send(Packet(command.Value, "hi"));
            // One Receive into 1024 bytes is taken as one whole packet and parsed from the
            // buffer's start with its unused zeros after it; a reply that does not come within 15
            // s throws SocketException.
            byte[] buffer = new byte[1024];
            socket.ReceiveTimeout = 15000;
            socket.Receive(buffer);
            return new CommsInterface.Data(buffer).strMessage;
        }

        [Fact]
        public void ConnectionLogAndCommandReplies()
        {
            server.Send(null, Command.Login);
            // Commands sent without text get a bare reply, so Expect with an empty start takes the
            // next reply whatever it says.
            Assert.Equal("Logged On", server.Expect(""));
            server.Send(null, Command.List);
            // List and Null are both answered ERROR.
            Assert.Equal("ERROR", server.Expect(""));
            server.Send(null, Command.Null);
            Assert.Equal("ERROR", server.Expect(""));
            server.Send(null, Command.Logout);
            // Logout's reply has no message text, which the fixture's handler stores as an empty
            // string.
            Assert.Equal("", server.Expect(""));

            string text = "hello " + Unique();
            server.Send(text);
            // The message appears in the log under the till's name, till1, so the log is awaited
            // before it is read.
            ServerFixture.WaitUntil(() => server.Log().Any(l => l.EndsWith("|till1|" + text)), "the message in the log");
            string[] log = server.Log();
            Assert.Contains(log, l => l.EndsWith("|INFO|Logged On"));
            Assert.Contains(log, l => l.EndsWith("|INFO|Disconnected"));

            // a till that resets its connection is logged as closed
            using (Socket till = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                till.Connect(server.Ip, server.Port);
                Assert.Equal("Connection Made", Exchange(till, CommsInterface.Command.Connected));
                // A linger time of 0 makes Dispose reset the connection instead of closing it in
                // order, and the server logs that as Connection Closed.
                till.LingerState = new LingerOption(true, 0);
            }
            ServerFixture.WaitUntil(() => server.Log().Any(l => l.EndsWith("|INFO|Connection Closed")), "Connection Closed in the log");

            // packets joined in one write, and one longer than a read split over two writes, are
            // each answered; a till that ends its connection has it closed by the server too
            using (Socket till = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                till.Connect(server.Ip, server.Port);
                // Connected and spGetLookUps go in one write, so the server has to find two
                // packets in one read.
                till.Send(Packet(CommsInterface.Command.Connected, "hi").Concat(Packet(CommsInterface.Command.Message, "spGetLookUps")).ToArray());
                byte[] longer = Packet(CommsInterface.Command.Message, "spAddAutoComplete|" + new string('x', 1500));
                // The 1500-character message goes as its first 10 bytes, a 300 ms pause, then the
                // rest, so the server sees a partial packet first.
                till.Send(longer.Take(10).ToArray());
                Thread.Sleep(300);
                till.Send(longer.Skip(10).ToArray());

                List<byte> held = new List<byte>();
                List<string> replies = new List<string>();
                byte[] buffer = new byte[4096];
                till.ReceiveTimeout = 15000;
                while (replies.Count < 3)
                {
                    // FrameLength gives 0 until held starts with a whole packet, then that
                    // packet's length; whole packets are parsed and removed, and more bytes are
                    // read only when none is left, since replies can arrive joined or split as the
                    // requests were.
                    int length = CommsInterface.Data.FrameLength(held);
                    if (length == 0)
                        held.AddRange(buffer.Take(till.Receive(buffer)));
                    else
                    {
                        replies.Add(new CommsInterface.Data(held.GetRange(0, length).ToArray()).strMessage);
                        held.RemoveRange(0, length);
                    }
                }
                Assert.Equal("Connection Made", replies[0]);
                Assert.StartsWith("spGetLookUps|Parity|", replies[1]);
                Assert.Equal("spAddAutoComplete|OK1", replies[2]);

                // Shutting down the send side gives the server end of stream; it closes its side
                // in turn, so Receive returns 0.
                till.Shutdown(SocketShutdown.Send);
                Assert.Equal(0, till.Receive(buffer));
            }
        }

        [Fact]
        public void UsersAddLogInChangePermissionsAndPasswordDelete()
        {
            string name = "u" + Unique();
            // The reply keeps the server's own spelling of succesfully.
            Assert.Equal("spAddUser|OK|User " + name + " has been succesfully created!", server.Ask("spAddUser|" + name + "|pw1|Ann Lee"));
            string login = server.Ask("spLogin|" + name + "|pw1");
            // The login reply holds name, password, id, full name and then 20 flags, all False for
            // a new user; field 3 is the id.
            string id = login.Split('|')[3];
            Assert.Equal("spLogin|" + name + "|pw1|" + id + "|Ann Lee|" + string.Join("|", Enumerable.Repeat("False", 20)), login);

            // 19 permissions, True at every third index from 0: 0, 3, 6, 9, 12, 15 and 18.
            bool[] permissions = Enumerable.Range(0, 19).Select(i => i % 3 == 0).ToArray();
            server.Send("spUpdateUserPermissions|" + id + "|" + string.Join("|", permissions));
            // Send does not wait for a reply, so a short pause lets the update land before the
            // users are read back.
            Thread.Sleep(500);
            // The user's row has the 19 flags and then permissions[15] once more, True here since
            // 15 is a multiple of 3.
            Assert.Contains("|" + id + "|Ann Lee|" + string.Join("|", permissions) + "|" + permissions[15], server.Ask("spGetAllUsers"));

            Assert.Equal("spChangePassword|Password has been successfully changed!", server.Ask("spChangePassword|" + id + "|pw1|pw2"));
            Assert.StartsWith("spLogin|" + name + "|pw2|" + id + "|Ann Lee|False|", server.Ask("spLogin|" + name + "|pw2"));
            Assert.Equal("spDeleteUser|" + name, server.Ask("spDeleteUser|" + id + "|" + name));
            Assert.Equal("spLogin|" + name + "|pw2|INVALID", server.Ask("spLogin|" + name + "|pw2"));
        }

        [Fact]
        public void WrongPasswordTakenNameAndWrongOldPasswordAreRefused()
        {
            Assert.Equal("spLogin|root|wrong|INVALID", server.Ask("spLogin|root|wrong"));
            Assert.Equal("spAddUser|ERROR|User root already exists", server.Ask("spAddUser|root|x|Someone"));
            Assert.Equal("spChangePassword|ERROR|User root: the old password is wrong", server.Ask("spChangePassword|1|wrong|new"));
            // root still logs in with its own password, so none of the refused requests changed
            // it.
            Assert.StartsWith("spLogin|root|root|1|", server.Ask("spLogin|root|root"));
        }

        [Fact]
        public void EposSettingsUpdateAndGet()
        {
            Assert.Equal("spUpdateEposSettings|OK", server.Ask("spUpdateEposSettings|Even|2|7|19200|1|COM3"));
            // The reply to a get has the till name given appended to the procedure name with an
            // underscore, then the six settings as they were stored.
            Assert.Equal("spGetEposSettings_till|Even|2|7|19200|1|COM3", server.Ask("spGetEposSettings|till"));
        }

        string AddStock(string barcode, string name, string description, string size, int quantity, double retail, int minimum)
        {
            // Arguments go barcode, name, description, size, quantity, 0, retail price, minimum
            // and 1; the item's id is field 5 of the barcode lookup's reply, after name,
            // description, size and price.
            Assert.Equal("spAddNewStock|OK", server.Ask("spAddNewStock|" + barcode + "|" + name + "|" + description + "|" + size +
                "|" + quantity + "|0|" + retail + "|" + minimum + "|1"));
            return server.Ask("spGetProductNameByBarCode|T|" + barcode).Split('|')[5];
        }

        [Fact]
        public void StockAddFindUpdateDelete()
        {
            string code = Unique();
            Assert.Equal("spAddNewStock|OK", server.Ask("spAddNewStock|" + code + "|Tea|Green tea|50 bags|4|2|2.5|3|1"));
            // The quantity comes back as 6, the sum of the 4 and 2 sent, and the price as 2.50,
            // though later replies show 2.5.
            Assert.Equal("spGetStockItemByBarcode|Tea|2.50|6|50 bags|Green tea", server.Ask("spGetStockItemByBarcode|" + code));
            string found = server.Ask("spSearchStock|" + code + "||||||0|0");
            // Field 7 of the search reply is the item's id, used by the calls below.
            string id = found.Split('|')[7];
            Assert.Equal("spSearchStock|" + code + "|2.5|Tea|50 bags|6|Green tea|" + id, found);
            Assert.Equal("spGetStockItemByID|Tea|Green tea|" + id + "|6|3|2.5|" + code + "|50 bags", server.Ask("spGetStockItemByID|" + id));
            Assert.Equal("spGetProductNameByBarCode_T|Tea|Green tea|50 bags|2.5|" + id + "|3|6|" + code, server.Ask("spGetProductNameByBarCode|T|" + code));
            Assert.Equal("spCheckInventoryExistence_T|True|" + code, server.Ask("spCheckInventoryExistence|T|" + code));
            // The purchase list for today's range includes the item just added.
            Assert.Contains("|Tea|Green tea|50 bags|" + Today, server.Ask("spGetPurchaseList|" + Today + "|" + Today));

            // a known barcode updates the item, with the quantity added
            server.Ask("spAddNewStock|" + code + "|Tea|Green tea|80 bags|6|4|2.75|3|1");
            // The update took the new price 2.75 and size 80 bags, and the quantity went from 6 to
            // 10.
            Assert.Equal("spGetStockItemByBarcode|Tea|2.75|10|80 bags|Green tea", server.Ask("spGetStockItemByBarcode|" + code));

            Assert.Equal("spDeleteStockItem|OK", server.Ask("spDeleteStockItem|" + id));
            Assert.Equal("spCheckInventoryExistence_T|False|" + code, server.Ask("spCheckInventoryExistence|T|" + code));
        }

        [Fact]
        public void PickingListThresholdAndSearchFilters()
        {
            string tag = Unique();
            // Quantity 2 with minimum 2, and quantity 3 with minimum 2; AddStock sends 0 in the
            // sixth place, so the quantities stay 2 and 3.
            string atMinimum = AddStock(tag + "A", "Apple juice", "Cloudy", "1L", 2, 1.25, 2);
            string aboveMinimum = AddStock(tag + "B", "Apple cider", "Dry", "500ml", 3, 3.5, 2);

            string picking = server.Ask("spGetPickingList");
            // An item whose quantity equals its minimum is on the picking list, and one above its
            // minimum is not.
            Assert.Contains("|" + atMinimum + "|Apple juice|Cloudy|1L|2", picking);
            Assert.DoesNotContain("|" + aboveMinimum + "|", picking);

            // Only fields starting with the tag are kept, which are the barcodes of the items
            // found.
            Func<string, string[]> search = filters => server.Ask("spSearchStock|" + tag + "|" + filters).Split('|')
                .Where(f => f.StartsWith(tag)).ToArray();
            // The seven filters after the tag, traced on these items: cider in the first finds
            // Apple cider while Cider finds nothing; the third matches size 1L; the fourth
            // compares quantity with the sixth (< 3 gives A at 2, = 3 gives B at 3); the fifth
            // compares retail price with the seventh (> 2 gives B at 3.5, < 2 gives A at 1.25).
            Assert.Equal(new[] { tag + "A", tag + "B" }, search("|||||0|0"));
            Assert.Equal(new[] { tag + "B" }, search("cider|||||0|0"));
            Assert.Equal(new[] { tag + "A" }, search("||1L|||0|0"));
            Assert.Equal(new string[0], search("Cider|||||0|0"));
            Assert.Equal(new[] { tag + "A" }, search("|||<||3|0"));
            Assert.Equal(new[] { tag + "B" }, search("|||=||3|0"));
            Assert.Equal(new[] { tag + "B" }, search("||||>|0|2"));
            Assert.Equal(new[] { tag + "A" }, search("||||<|0|2"));
        }

        // Cancelled items go back in stock.
        [Fact]
        public void SalesAddListAndCancel()
        {
            // Bread starts at quantity 5 with minimum 0.
            string id = AddStock(Unique(), "Bread", "Wholemeal", "800g", 5, 1.5, 0);
            string receipt = Guid.NewGuid().ToString();
            // Two sales of one each on the same receipt GUID, at price 1.5 and 10:00:00 today.
            for (int i = 0; i < 2; i++)
                Assert.Equal("spAddSale|OK", server.Ask("spAddSale|" + id + "|" + receipt + "|1.5|1|" + Today + " 10:00:00"));
            Func<string> quantity = () => server.Ask("spGetStockItemByID|" + id).Split('|')[4];
            // 5 - 2 = 3 left.
            Assert.Equal("3", quantity());

            Func<string[]> items = () => server.Ask("spGetSaleItemByGUID|" + receipt).Split('|');
            string[] sold = items();
            // The reply lists both sale items at eight fields each; sold[7] and sold[15] are their
            // ids, and fields 8 and 16 their cancelled flags.
            Assert.Equal("spGetSaleItemByGUID|Bread|Wholemeal|1.5|800g|" + receipt + "|" + id + "|" + sold[7] + "|False|Bread|Wholemeal|1.5|800g|"
                + receipt + "|" + id + "|" + sold[15] + "|False", string.Join("|", sold));
            // The sales list row carries the receipt, the sale item id, the item, the time and
            // price, then Administrator and the cancelled flag False.
            Assert.Contains("|" + receipt + "|" + sold[7] + "|Bread|Wholemeal|800g|" + Today + " 10:00:00|1.5|Administrator|False",
                server.Ask("spGetSalesList|" + Today + "|" + Today));

            Assert.Equal("spCancelSaleItemAfterSale|" + sold[7], server.Ask("spCancelSaleItemAfterSale|" + sold[7]));
            // Cancelling one item puts one back: 3 + 1 = 4.
            Assert.Equal("4", quantity());
            Assert.Equal(new[] { "True", "False" }, new[] { items()[8], items()[16] });

            // the whole receipt: the item still sold comes back, the one cancelled before does not again
            Assert.Equal("spCancelSaleBySaleID|OK", server.Ask("spCancelSaleBySaleID|" + sold[15]));
            // 4 + 1 = 5: only the item that was still sold went back.
            Assert.Equal("5", quantity());
            Assert.Equal(new[] { "True", "True" }, new[] { items()[8], items()[16] });
        }

        [Fact]
        public void AutoCompleteAddAndGet()
        {
            string text = "Crème brûlée " + Unique();
            // The accented text survives the packet and the database unchanged, and adding it is
            // answered OK1.
            Assert.Equal("spAddAutoComplete|OK1", server.Ask("spAddAutoComplete|" + text));
            Assert.Contains("|" + text, server.Ask("spGetAutoComplete"));
        }

        [Fact]
        public void BackUpAndRestoreDatabase()
        {
            string name = "EPOS_LITE_" + Unique() + ".bak", path = Path.Combine(Path.GetTempPath(), name);
            string before = "before " + Unique(), after = "after " + Unique();
            server.Ask("spAddAutoComplete|" + before);
            Assert.Equal("spBackUp|OK", server.Ask("spBackUp|" + path));
            // only the file name is taken: the backup is in the instance's backup folder
            string kept = Path.Combine(Environment.GetEnvironmentVariable("SQLEXPRESS_DATA"), "Backup", name);
            Assert.True(File.Exists(kept) && !File.Exists(path));
            server.Ask("spAddAutoComplete|" + after);

            // Restore gets the same full path and finds the backup by its file name in the backup
            // folder; afterwards the text added before the backup is there and the one added after
            // it is gone.
            Assert.Equal("spRestoreDB|OK", server.Ask("spRestoreDB|" + path));
            string texts = server.Ask("spGetAutoComplete");
            Assert.Contains("|" + before, texts);
            Assert.DoesNotContain("|" + after, texts);
            // The backup is removed so repeated runs don't fill the backup folder.
            File.Delete(kept);
        }

        void Disconnect()
        {
            // The connection is closed only when the library's socket is connected; the next
            // Connect then finds the till disconnected and connects again.
            if (Globals.clientSocket != null && Globals.clientSocket.Connected)
                ConnectionMade.Close();
        }

        [Fact]
        public void ConnectAnnouncesTheTillAndGetsConnectionMade()
        {
            server.Connect();
            Disconnect();
            // On connecting the library sends Connected with the text hi, and the server answers
            // Connection Made and logs it.
            server.OnUi(() => Globals._cn.Connect(server.Ip, "till1", server.Port));
            Assert.Equal("Connection Made", server.Expect("Connection Made"));
            ServerFixture.WaitUntil(() => server.Log().Any(l => l.EndsWith("|INFO|Connection Made")), "Connection Made in the log");
        }

        [Fact]
        public void MessageSentGetsItsReply()
        {
            Assert.StartsWith("spGetLookUps|Parity|None|Parity|Odd|", server.Ask("spGetLookUps"));
        }

        // Runs against a listener that writes replies joined in one write and split over two.
        [Fact]
        public void RepliesJoinedOrSplitArriveWhole()
        {
            server.Connect();
            Disconnect();
            // A listener on port 0 gets a free port from the system, and the library is pointed at
            // it instead of the service.
            TcpListener listener = new TcpListener(IPAddress.Parse(server.Ip), 0);
            listener.Start();
            // Earlier replies are dropped so each Expect below reads only what this listener
            // sends.
            server.Drain();
            server.OnUi(() => Globals._cn.Connect(server.Ip, "till1", ((IPEndPoint)listener.LocalEndpoint).Port));
            using (Socket socket = listener.AcceptSocket())
            {
                // The greeting is read and never answered with Connection Made, so the till stays
                // in its Connecting state.
                socket.Receive(new byte[4096]);   // "hi"
                // Two packets in one write, then a third cut after 20 bytes with a pause, must
                // each reach the handler whole and in order.
                socket.Send(Packet(CommsInterface.Command.Message, "one").Concat(Packet(CommsInterface.Command.Message, "two")).ToArray());
                byte[] three = Packet(CommsInterface.Command.Message, "three");
                socket.Send(three.Take(20).ToArray());
                Thread.Sleep(300);
                socket.Send(three.Skip(20).ToArray());
                Assert.Equal(new[] { "one", "two", "three" }, new[] { server.Expect(""), server.Expect(""), server.Expect("") });
                // Closing leaves the library disconnected, so the next test's Connect goes back to
                // the service.
                ConnectionMade.Close();
            }
            listener.Stop();
        }

        // Runs against a listener that only reads.
        [Fact]
        public void PingsEachSecondOnlyWhileConnected()
        {
            server.Connect();
            Disconnect();
            TcpListener listener = new TcpListener(IPAddress.Parse(server.Ip), 0);
            listener.Start();
            server.OnUi(() => Globals._cn.Connect(server.Ip, "till1", ((IPEndPoint)listener.LocalEndpoint).Port));
            using (Socket socket = listener.AcceptSocket())
            {
                byte[] buffer = new byte[4096];
                socket.ReceiveTimeout = 5000;
                // The first packet is the greeting: Connected from till1 with the text hi.
                socket.Receive(buffer);
                CommsInterface.Data hello = new CommsInterface.Data(buffer);
                Assert.Equal(new object[] { CommsInterface.Command.Connected, "till1", "hi" }, new object[] { hello.cmdCommand, hello.strName, hello.strMessage });

                Thread.Sleep(2500);
                // No ping arrives in 2.5 s, since this listener never answers Connection Made and
                // the state stays Connecting.
                Assert.Equal(0, socket.Available);   // still Connecting

                // The state is set to Connected directly, as the fixture's handler does on
                // Connection Made, and pings begin.
                Globals._cn.MessageState = Connection.enMessageState.Connected;
                Thread.Sleep(3500);
                // Pings gather in the socket over 3.5 s and one Receive takes them; length over
                // one ping's length counts them, so 3 pings of n bytes give 3n / n = 3.
                int length = socket.Receive(buffer);
                CommsInterface.Data ping = new CommsInterface.Data(buffer);
                Assert.Equal(CommsInterface.Command.Ping, ping.cmdCommand);
                Assert.Null(ping.strMessage);
                Assert.True(length / ping.ToByte().Length >= 2, "fewer than two pings in 3.5 s");
                ConnectionMade.Close();
            }
            listener.Stop();
        }

        [Fact]
        public void ReconnectsAfterConnectionLost()
        {
            server.Connect();
            string ignored;
            // Old error reports are cleared so the wait below sees only those from this stop.
            while (server.Errors.TryTake(out ignored)) { }
            server.StopService();
            // WaitUntil takes reports one at a time and drops any other until Connection Lost -
            // Reconnecting comes.
            ServerFixture.WaitUntil(() => server.Errors.TryTake(out ignored) && ignored == "Connection Lost - Reconnecting", "Reconnecting");
            // each attempt closes the socket of the one before
            Socket attempt = Globals.clientSocket;
            // Within 5 s the library has made another attempt with a new socket.
            ServerFixture.WaitUntil(() => Globals.clientSocket != attempt, "another attempt", 5);
            // The earlier attempt's socket has been disposed, so reading Available throws.
            Assert.Throws<ObjectDisposedException>(() => attempt.Available);
            server.StartService();
            // No Connect is called here: the library's own retries reach the restarted service and
            // get Connection Made.
            server.Expect("Connection Made");
            Assert.StartsWith("spLogin|root|root|1|", server.Ask("spLogin|root|root"));
        }

        [Fact]
        public void CloseEndsTheConnection()
        {
            server.Connect();
            ConnectionMade.Close();
            // Close sets the state to Disconnected before it returns.
            Assert.Equal(Connection.enMessageState.Disconnected, Globals._cn.MessageState);
            server.Drain();
            ConnectionMade.SendMessage("spGetLookUps", Command.Message);
            // Sending after Close does not throw; the failure reaches the reply handler as a
            // message starting ERR|.
            Assert.StartsWith("ERR|", server.Expect("ERR|"));
        }
    }
}
