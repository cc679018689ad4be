/*
 * Runs a tray-resident control panel for a TCP server that answers pipe-delimited database
 * requests from its clients. Start Service first makes sure a local SQL Server Express instance
 * and the EPOS_LITE database exist, installing or restoring them if needed, and then starts the
 * TCPServer listener on the port from application settings. Each incoming message reaches
 * UpdateTextCallback through Invoke on the form's thread. There the first pipe field picks a DAL
 * call, and the reply goes back on the same socket as one pipe-joined string. Progress,
 * unrecognized messages and some errors are listed newest first in listView1, and failures go to
 * the Windows event log. Minimizing hides the form behind the notification icon, and closing stops
 * the listener and ends the process.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Management;
using System.Diagnostics;
using System.IO.Ports;

using TCPServerDLL;
using System.Data.SqlClient;

namespace TCP_Server
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Splash form created with the main form; the constructor shows it before the controls are
        /// built and frmMain_Load closes it once the main form has loaded.
        /// </summary>
        private frmSplash _frm = new frmSplash();
        /// <summary>
        /// Holds SQLInstallProgress so progress lines can be posted through Invoke;
        /// CheckForSQLExpress removes and re-adds the handler so repeated starts keep a single
        /// entry.
        /// </summary>
        private delSQLInstallProgress _delSQLInstallProgress;
        /// <summary>
        /// The listener that receives client messages and sends replies; its event feeds
        /// UpdateTextCallback, and the Start and Stop buttons drive StartListener and Stop.
        /// </summary>
        private TCPServer _tcp;
        /// <summary>
        /// Points at UpdateTextCallback; used with Invoke both for socket messages and for
        /// event-log failures, which pass null user, IP and socket.
        /// </summary>
        public delUpdateTextCallback _delUpdateTextCallback;

        /// <summary>
        /// Builds the form and wires both delegates, so the splash and the server exist before the
        /// message loop starts.
        /// </summary>
        public frmMain()
        {
            _frm.Show();
            _frm.TopMost = true;
            // Refresh paints the splash at once, because no message loop is running yet to paint
            // it.
            _frm.Refresh();
            InitializeComponent();
            _tcp = new TCPServer();
            _delUpdateTextCallback += new delUpdateTextCallback(UpdateTextCallback);
            // Routes every TCPServer message through _tcp_evUpdateTextCallback, which marshals it
            // onto the form's thread.
            _tcp.evUpdateTextCallback += new TCPServer.delUpdateTextCallback(_tcp_evUpdateTextCallback);
        }

        /// <summary>
        /// Writes one entry to the Windows event log under the source strMyApp; every caller in
        /// this form passes the same fixed source name.
        /// </summary>
        private void WriteEventToWindowsLog(string strMyApp, string strEvent, EventLogEntryType _type)
        {
            try
            {
                // Registers the source in the Application log the first time; creating a source
                // usually needs administrative rights, and a failure here falls into the catch
                // below.
                if (!EventLog.SourceExists(strMyApp))
                {
                    EventLog.CreateEventSource("EPOS-WISE", "Application"); //If your Event Source is not existed, new one will be created.
                }

                EventLog ELog = new EventLog(); //Create an instance of EventLog
                ELog.Source = strMyApp; //Set your application name or Source property of your Event Log

                ELog.WriteEntry(strEvent, _type); //Write an entry to the Event Log.
                // Disposing right after the write keeps no event-log handle open between calls.
                ELog.Dispose();
            }
            catch (Exception ex)
            {
                // The test is case-insensitive because the exception text is upper-cased first;
                // any message containing FULL clears the whole Application log on the local
                // machine.
                if (ex.ToString().ToUpper().Contains("FULL"))
                {
                    EventLog m_oEventLog = new EventLog("Application"                                             /*Log*/,
                    System.Environment.MachineName /*Machine*/,
                    "EPOS-WISE"/*Source*/);
                    m_oEventLog.Clear();
                    // The failed entry is not written again after the log has been cleared.
                    m_oEventLog.Close();
                } 
                else
                {
                    // Other failures are shown in listView1: UpdateTextCallback gets the message
                    // as its command, which matches no case and so falls to the default branch
                    // with no IP, user or socket.
                    Invoke(_delUpdateTextCallback, new object[] { ex.Message, null, null, null });
                }
            }
        }

        /// <summary>
        /// Tray-menu Open: the form is hidden on minimize, so it has to be shown again and restored
        /// from the minimized state.
        /// </summary>
        private void mnuOpen_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Handles one install progress message on the form's thread: it adds a server row at the
        /// top of the list and, on DONE, starts the listener.
        /// </summary>
        private void SQLInstallProgress(string _message)
        {
            ListViewItem lvi = new ListViewItem();
            lvi.Text = "127.0.0.1";
            lvi.SubItems.Add("SERVER");
            lvi.SubItems.Add(_message);
            // Timestamp format gives, for example, 05-Mar-2024 14:07:09, matching the default
            // branch in UpdateTextCallback.
            lvi.SubItems.Add(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));
            
            listView1.Items.Insert(0, lvi);

            // Caps the list at 100 rows: inserting the 101st row removes the oldest one at the
            // bottom.
            if (listView1.Items.Count > 100)
            {
                listView1.Items.RemoveAt(listView1.Items.Count - 1);
            }

            // DONE comes from the installer's progress event; it runs the same start sequence as
            // the already-installed path in CheckForSQLExpress, after clearing the progress rows.
            if (_message == "DONE")
            {
                btnStopService.Enabled = true;
                listView1.Items.Clear();
                _tcp.Port = EPOS_WISE_SERVER.Properties.Settings.Default.Port;
                _tcp.StartListener();
            }
        }

        /// <summary>
        /// Installer events go through Invoke so SQLInstallProgress always touches listView1 and
        /// the buttons on the form's thread.
        /// </summary>
        private void EI_evSQLInstallProgress(string _message)
        {
            Invoke(_delSQLInstallProgress, new object[] { _message });
        }

        /// <summary>
        /// Returns true only when sys.databases on the local SQLEXPRESS instance, reached with
        /// Windows authentication, has exactly one row named EPOS_LITE.
        /// </summary>
        public bool DoesDBExist()
        {
            bool result = false;
            try
            {
                SqlConnectionStringBuilder SqlConStr = new SqlConnectionStringBuilder(@"Data Source=" + @".\SQLEXPRESS" + ";Integrated security=true");
                SqlConnection sqlCon = new SqlConnection(SqlConStr.ConnectionString);

                sqlCon.Open();

                DataTable databases = sqlCon.GetSchema(SqlClientMetaDataCollectionNames.Databases);

                SqlCommand cmd = new SqlCommand();
                // Count(*) always yields one row, so the loop below runs once and v is 0 or 1.
                cmd.CommandText = "SELECT Count(*) FROM sys.databases WHERE [name]='EPOS_LITE'";
                cmd.CommandType = CommandType.Text;
                cmd.Connection = sqlCon;

                SqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    // Convert.ToInt16 on the text of the count; a count of 1 sets the result, and
                    // anything else leaves it false.
                    int v = Convert.ToInt16(dr[0].ToString());

                    if (v == 1)
                    {
                        result = true;
                    }
                }
                dr.Close();
                sqlCon.Close();
                
            }
            catch (Exception ex)
            {
                // Any failure, such as the instance not running yet, is passed to
                // general.ErrorHandler and the method returns false.
                general.ErrorHandler(ex);
            }
            return result;
        }

        /// <summary>
        /// Either starts the listener straight away when SQL Server Express is present, or launches
        /// the embedded installer and leaves the listener start to the DONE progress message.
        /// </summary>
        private void CheckForSQLExpress()
        {
            try
            {
                EmbeddedInstall ei = new EmbeddedInstall();
                ei.evSQLInstallProgress -= new EmbeddedInstall.delSQLInstallProgress(EI_evSQLInstallProgress);
                // Removing before adding keeps exactly one SQLInstallProgress handler on the field
                // when Start Service is clicked more than once.
                _delSQLInstallProgress -= new delSQLInstallProgress(SQLInstallProgress);

                ei.evSQLInstallProgress += new EmbeddedInstall.delSQLInstallProgress(EI_evSQLInstallProgress);
                
                _delSQLInstallProgress += new delSQLInstallProgress(SQLInstallProgress);
                // The second, final check runs only when the first one returns false.
                if (SQLExpress.isExpressInstalled() || SQLExpress.isExpressInstalledFinalCheck())
                {
                    Invoke(_delSQLInstallProgress, new object[] { "An instance of SQL Server Express is installed." });
                    Invoke(_delSQLInstallProgress, new object[] { "Attaching DataFile" });
                    // A missing database is restored from EPOS_LITE.bak in the application folder
                    // before clients are served.
                    if (!DoesDBExist())
                    {
                        DAL.spRestoreDBFirstTime(Application.StartupPath + "\\EPOS_LITE.bak");
                    }
                    // Same start sequence as the DONE branch of SQLInstallProgress; the port comes
                    // from application settings, not from the hidden numericUpDown1.
                    btnStopService.Enabled = true;
                    listView1.Items.Clear();
                    _tcp.Port = EPOS_WISE_SERVER.Properties.Settings.Default.Port;
                    _tcp.StartListener();
                }
                else
                {
                    Invoke(_delSQLInstallProgress, new object[] { "There are no SQL Server Express instances installed." });
                    Invoke(_delSQLInstallProgress, new object[] { "Installing SQL Server 2005 Express Edition" });

                    // The instance name must stay SQLEXPRESS, because DoesDBExist connects to
                    // .\SQLEXPRESS.
                    ei.AutostartSQLBrowserService = false;
                    ei.AutostartSQLService = true;
                    // CS_AS makes comparisons on the new instance case-sensitive and
                    // accent-sensitive.
                    ei.Collation = "SQL_Latin1_General_Cp1_CS_AS";
                    ei.DisableNetworkProtocols = false;
                    ei.InstanceName = "SQLEXPRESS";
                    ei.ReportErrors = true;
                    ei.SetupFileLocation = Application.StartupPath + "\\sqlexpr.exe";
                    ei.SqlBrowserAccountName = "";
                    ei.SqlBrowserPassword = "";
                    ei.SqlDataDirectory = @"C:\Program Files\Microsoft SQL Server\";
                    ei.SqlInstallDirectory = @"C:\Program Files\";
                    ei.SqlInstallSharedDirectory = @"C:\Program Files\";
                    ei.SqlServiceAccountName = "";
                    ei.SqlServicePassword = "";
                    ei.SysadminPassword = "<SYSADMIN_PASSWORD>";
                    // Mixed-mode security, so the sysadmin password above applies alongside
                    // Windows logins.
                    ei.UseSQLSecurityMode = true;
                    // The listener is not started here; it starts when the installer reports DONE
                    // through EI_evSQLInstallProgress.
                    ei.InstallExpress(this);
                    Invoke(_delSQLInstallProgress, new object[] { "Installing custom application" });
                }
            }
            catch (Exception ex)
            {
                // The full exception text is listed, and Start is enabled again so the user can
                // retry.
                Invoke(_delSQLInstallProgress, new object[] { ex.ToString() });
                btnStartService.Enabled = true;
            }
        }

        /// <summary>
        /// Start is disabled first so a second click cannot start a second check or install;
        /// CheckForSQLExpress enables it again only on failure.
        /// </summary>
        public void btnStartService_Click(object sender, EventArgs e)
        {
            try
            {
                btnStartService.Enabled = false;
                CheckForSQLExpress();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());

            }
            
        }

        /// <summary>
        /// Signature for install progress messages posted through Invoke.
        /// </summary>
        private delegate void delSQLInstallProgress(string _message);

        /// <summary>
        /// Signature shared by the form's delegate and TCPServer's message event: message text,
        /// user, client IP and the socket to reply on.
        /// </summary>
        public delegate void delUpdateTextCallback(string _message, string _user, string _ip, Socket _sc);
        /// <summary>
        /// Dispatches one client request. The message is split on '|', msg[0] names the DAL call
        /// and the rest are its arguments. Multi-row results are flattened into one reply, so the
        /// client has to know how many fields each row has. A short or badly typed message throws,
        /// and the catch sends the exception text back and logs it.
        /// </summary>
        private void UpdateTextCallback(string _message, string _user, string _ip, Socket _sc)
        {
            SqlDataReader sqlDR = null;
            try
            {
                string[] msg = _message.Split('|');
                string str = "";
                string str2 = "";
                switch (msg[0])
                {
                    // The event-log entry written for this command holds only the current time.
                    case "spAddAutoComplete": WriteEventToWindowsLog("EPOS-WISE", DateTime.Now.ToString(), EventLogEntryType.FailureAudit);
                        DAL.spAddAutoComplete(msg[1]);
                        // The reply ends in OK1, not OK like the other write commands.
                        str = "spAddAutoComplete|OK1";
                        _tcp.SendMessage(str, _sc);
                        break;
                    case "spGetAutoComplete": WriteEventToWindowsLog("EPOS-WISE", DateTime.Now.ToString(), EventLogEntryType.FailureAudit);
                        sqlDR = DAL.spGetAutoComplete();
                        str = "spGetAutoComplete";
                        // One field per row, e.g. rows abc and abd give spGetAutoComplete|abc|abd.
                        while (sqlDR.Read())
                            str += "|" + sqlDR[0].ToString();
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spLogin":
                        sqlDR = DAL.spLogin(msg[1], msg[2]);

                        // The reply echoes the user name and password the client sent, followed by
                        // the user's fields.
                        str = "spLogin|" + msg[1] + "|" + msg[2];

                        // Fields follow the column order below, which the client has to parse in
                        // the same order; it differs from the spGetAllUsers order.
                        while (sqlDR.Read())
                        {
                            str2 += "|" + sqlDR["ID"].ToString();
                            str2 += "|" + sqlDR["FullName"].ToString();
                            str2 += "|" + sqlDR["IsRoot"].ToString();
                            str2 += "|" + sqlDR["EPOS_Change"].ToString();
                            str2 += "|" + sqlDR["EPOS_View"].ToString();
                            str2 += "|" + sqlDR["Report_PickingList"].ToString();
                            str2 += "|" + sqlDR["Report_Purchase"].ToString();
                            str2 += "|" + sqlDR["Report_Sale"].ToString();
                            str2 += "|" + sqlDR["Stock_Add"].ToString();
                            str2 += "|" + sqlDR["Sale_Cancel"].ToString();
                            str2 += "|" + sqlDR["Sale_Make"].ToString();
                            str2 += "|" + sqlDR["Sale_Edit"].ToString();
                            str2 += "|" + sqlDR["Stock_Delete"].ToString();
                            str2 += "|" + sqlDR["Stock_Edit"].ToString();
                            str2 += "|" + sqlDR["Stock_Print"].ToString();
                            str2 += "|" + sqlDR["Stock_Search"].ToString();
                            str2 += "|" + sqlDR["Stock_View"].ToString();
                            str2 += "|" + sqlDR["User_Add"].ToString();
                            str2 += "|" + sqlDR["User_ChangePassword"].ToString();
                            str2 += "|" + sqlDR["User_Delete"].ToString();
                            str2 += "|" + sqlDR["User_View"].ToString();
                            str2 += "|" + sqlDR["DB_Connect"].ToString();
                        }
                        // No matching row leaves str2 empty, so a failed login replies, for
                        // example, spLogin|bob|pw|INVALID.
                        if (str2 == "") str2 += "|INVALID";
                        _tcp.SendMessage(str + str2, _sc);
                        break;

                    case "spAddUser":
                        sqlDR = DAL.spAddUser(msg[1], msg[2], msg[3]);
                        str = "spAddUser|";
                        while (sqlDR.Read())
                        {
                            // A first column containing "User" is treated as an error text from
                            // the database; any other row means the user was created.
                            if (sqlDR[0].ToString().Contains("User"))
                                str += "ERROR|" + sqlDR[0].ToString();
                            else
                                str += "OK|" + "User " + msg[1] + " has been succesfully created!";
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spGetAllUsers":
                        sqlDR = DAL.spGetAllUsers();
                        str = "spGetAllUsers";
                        // Each user adds 22 fields in this order; DB_Connect appears both as the
                        // 18th and the 22nd field.
                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["UserID"].ToString();
                            str += "|" + sqlDR["FullName"].ToString();
                            str += "|" + sqlDR["User_Add"].ToString();
                            str += "|" + sqlDR["User_Delete"].ToString();
                            str += "|" + sqlDR["User_View"].ToString();
                            str += "|" + sqlDR["User_ChangePassword"].ToString();
                            str += "|" + sqlDR["EPOS_Change"].ToString();
                            str += "|" + sqlDR["EPOS_View"].ToString();
                            str += "|" + sqlDR["Stock_View"].ToString();
                            str += "|" + sqlDR["Stock_Edit"].ToString();
                            str += "|" + sqlDR["Stock_Delete"].ToString();
                            str += "|" + sqlDR["Stock_Print"].ToString();
                            str += "|" + sqlDR["Stock_Search"].ToString();
                            str += "|" + sqlDR["Stock_Add"].ToString();
                            str += "|" + sqlDR["Sale_Edit"].ToString();
                            str += "|" + sqlDR["Sale_Make"].ToString();
                            str += "|" + sqlDR["Sale_Cancel"].ToString();
                            str += "|" + sqlDR["DB_Connect"].ToString();
                            str += "|" + sqlDR["Report_Sale"].ToString();
                            str += "|" + sqlDR["Report_PickingList"].ToString();
                            str += "|" + sqlDR["Report_Purchase"].ToString();
                            str += "|" + sqlDR["DB_Connect"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                    break;

                    case "spUpdateUserPermissions":
                        // msg[1] is the user ID, then msg[2] to msg[20] are 19 booleans that have
                        // to read True or False (any case), or a FormatException is raised; no
                        // reply is sent.
                        DAL.spUpdateUserPermissions(Convert.ToInt64(msg[1]), Convert.ToBoolean(msg[2]), Convert.ToBoolean(msg[3]),
                            Convert.ToBoolean(msg[4]), Convert.ToBoolean(msg[5]), Convert.ToBoolean(msg[6]), Convert.ToBoolean(msg[7]),
                            Convert.ToBoolean(msg[8]), Convert.ToBoolean(msg[9]), Convert.ToBoolean(msg[10]), Convert.ToBoolean(msg[11]),
                            Convert.ToBoolean(msg[12]), Convert.ToBoolean(msg[13]), Convert.ToBoolean(msg[14]), Convert.ToBoolean(msg[15]),
                            Convert.ToBoolean(msg[16]), Convert.ToBoolean(msg[17]), Convert.ToBoolean(msg[18]), Convert.ToBoolean(msg[19]),
                            Convert.ToBoolean(msg[20]));
                        break;

                    case "spDeleteUser": 
                        // The reply echoes msg[2], not the ID in msg[1].
                        str = "spDeleteUser|" + msg[2];
                        DAL.spDeleteUser(Convert.ToInt64(msg[1]));
                        _tcp.SendMessage(str, _sc);
                    break;

                    case "spChangePassword":
                        sqlDR = DAL.spChangePassword(Convert.ToInt64(msg[1]), msg[2], msg[3]);
                        str = "spChangePassword|";
                        while (sqlDR.Read())
                        {
                            if (sqlDR[0].ToString().Contains("User"))
                                str += "ERROR|" + sqlDR[0].ToString();
                        }
                        // HasRows is checked after the loop: no rows means success, and rows
                        // without "User" in them leave the reply as spChangePassword| with nothing
                        // after it.
                        if (!sqlDR.HasRows)
                            str += "Password has been successfully changed!";
                        _tcp.SendMessage(str, _sc);
                    break;

                    case "spUpdateEposSettings":
                        // Convert.ToInt16 throws OverflowException for values above 32767, which
                        // ends in the catch below.
                        DAL.spUpdateEposSettings(msg[1], Convert.ToInt16(msg[2]), msg[3], Convert.ToInt16(msg[4]), Convert.ToInt16(msg[5]), msg[6]);
                        str = "spUpdateEposSettings|OK";
                        _tcp.SendMessage(str, _sc);
                    break;

                    case "spGetLookUps":
                        sqlDR = DAL.spGetLookUps();
                        // Two fields per row, e.g. rows (A,1) and (B,2) give spGetLookUps|A|1|B|2.
                        str = "spGetLookUps";
                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["NameValue"].ToString();
                            str += "|" + sqlDR["Value"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                    break;

                    case "spGetEposSettings":
                        sqlDR = DAL.spGetEposSettings();
                        // msg[1] is a tag echoed after an underscore so the client can match the
                        // reply, e.g. spGetEposSettings_2|...
                        str = "spGetEposSettings_" + msg[1];
                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["Parity"].ToString();
                            str += "|" + sqlDR["StopBits"].ToString();
                            str += "|" + sqlDR["DataBits"].ToString();
                            str += "|" + sqlDR["BaudRate"].ToString();
                            str += "|" + sqlDR["DataMode"].ToString();
                            str += "|" + sqlDR["ComPort"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                    break;

                    case "spDeleteStockItem":
                        str = "spDeleteStockItem";
                        DAL.spDeleteStockItem(Convert.ToInt64(msg[1]));
                        _tcp.SendMessage(str + "|OK", _sc);
                        break;

                    case "spGetStockItemByBarcode":
                        str = "spGetStockItemByBarcode";
                        sqlDR = DAL.spGetStockItemByBarcode(msg[1]);
                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["ProductName"].ToString();
                            // Retail is always sent with two decimals, e.g. 4.5 becomes 4.50,
                            // using the current culture's decimal separator.
                            str += "|" + Convert.ToDouble(sqlDR["Retail"]).ToString("#0.00");
                            str += "|" + sqlDR["Quantity"].ToString();
                            str += "|" + sqlDR["Size_Volume"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spSearchStock":
                        str = "spSearchStock";
                        // msg[7] is parsed as Int16 and msg[8] as Double; both have to be present,
                        // or the index error goes to the catch.
                        sqlDR = DAL.spSearchStock(msg[1], msg[2], msg[3], msg[4], msg[5], msg[6], 
                            Convert.ToInt16(msg[7]), Convert.ToDouble(msg[8]));
                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["Barcode"].ToString();
                            str += "|" + sqlDR["Retail"].ToString();
                            str += "|" + sqlDR["ProductName"].ToString();
                            str += "|" + sqlDR["Size_Volume"].ToString();
                            str += "|" + sqlDR["Quantity"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                            str += "|" + sqlDR["ID"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spCancelSaleItemAfterSale":
                        str = "spCancelSaleItemAfterSale|";
                        DAL.spCancelSaleItemAfterSale(Convert.ToInt64(msg[1]));
                        // The reply echoes the cancelled sale item ID.
                        _tcp.SendMessage(str + msg[1], _sc);
                        break;

                    case "spAddSale":
                        DAL.spAddSale(Convert.ToInt64(msg[1]), msg[2], Convert.ToDouble(msg[3]), msg[4], msg[5]);
                        _tcp.SendMessage("spAddSale|OK", _sc);
                        break;

                    case "spGetProductNameByBarCode":
                        // msg[1] is an echoed tag and msg[2] the barcode, which is also appended
                        // to each row's fields.
                        str = "spGetProductNameByBarCode_" + msg[1];
                        sqlDR = DAL.spGetProductNameByBarCode(msg[2]);
                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["ProductName"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                            str += "|" + sqlDR["Size_Volume"].ToString();
                            str += "|" + sqlDR["Retail"].ToString();
                            str += "|" + sqlDR["ID"].ToString();
                            str += "|" + sqlDR["MinQuantity"].ToString();
                            str += "|" + sqlDR["Quantity"].ToString();
                            str += "|" + msg[2];
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    // Backup and restore take only the file name, so backups stay in the instance's
                    // backup folder.
                    case "spBackUp":
                        DAL.spBackUpDB(System.IO.Path.GetFileName(msg[1]));
                        _tcp.SendMessage("spBackUp|OK", _sc);
                        break;

                    case "spRestoreDB":
                        DAL.spRestoreDB(System.IO.Path.GetFileName(msg[1]));
                        _tcp.SendMessage("spRestoreDB|OK", _sc);
                        break;

                    case "spGetStockItemByID":
                        str = "spGetStockItemByID";
                        sqlDR = DAL.spGetStockItemByID(Convert.ToInt64(msg[1]));
                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["ProductName"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                            str += "|" + sqlDR["ID"].ToString();
                            str += "|" + sqlDR["Quantity"].ToString();
                            str += "|" + sqlDR["MinQuantity"].ToString();
                            str += "|" + sqlDR["Retail"].ToString();
                            str += "|" + sqlDR["BarCode"].ToString();
                            str += "|" + sqlDR["Size_Volume"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spAddNewStock":
                        // The stock quantity sent to DAL is the sum of msg[5] and msg[6], e.g. 3
                        // and 4 give 7; each has to fit in Int16, and the sum is passed as an int.
                        DAL.spAddNewStock(msg[1], msg[2], msg[3], msg[4], Convert.ToInt16(msg[5]) + Convert.ToInt16(msg[6]), Convert.ToDouble(msg[7]), Convert.ToInt16(msg[8]), Convert.ToInt64(msg[9]));
                        _tcp.SendMessage("spAddNewStock|OK", _sc);
                        break;

                    case "spCheckInventoryExistence":
                        // msg[1] is an echoed tag and msg[2] the item to check.
                        str = "spCheckInventoryExistence_" + msg[1];
                        sqlDR = DAL.spCheckInventoryExistence(msg[2]);
                        int counter = 0;
                        bool found = false;
                        while (sqlDR.Read())
                            counter = Convert.ToInt32(sqlDR[0]);
                        sqlDR.Close();
                        // Any count above zero is reported as True, e.g.
                        // spCheckInventoryExistence_1|True|12345.
                        if (counter > 0) found = true;
                        else found = false;

                        _tcp.SendMessage(str + "|" + found.ToString() + "|" + msg[2], _sc);
                        break;

                    case "spGetPurchaseList":
                        str = "spGetPurchaseList";
                        sqlDR = DAL.spGetPurchaseList(msg[1], msg[2]);

                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["ProductName"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                            str += "|" + sqlDR["Size_Volume"].ToString();
                            str += "|" + sqlDR["DatePurchased"].ToString();
                            str += "|" + sqlDR["Fullname"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spGetPickingList": str = "spGetPickingList";
                        sqlDR = DAL.spGetPickingList();

                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["ID"].ToString();
                            str += "|" + sqlDR["ProductName"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                            str += "|" + sqlDR["Size_Volume"].ToString();
                            str += "|" + sqlDR["Quantity"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spGetSalesList":
                        str = "spGetSalesList";
                        sqlDR = DAL.spGetSalesList(msg[1], msg[2]);

                        while (sqlDR.Read())
                        {
                            // Nine fields per sale row, starting with the sale item GUID that
                            // spGetSaleItemByGUID takes.
                            str += "|" + sqlDR["GUID"].ToString();
                            str += "|" + sqlDR["SaleID"].ToString();
                            str += "|" + sqlDR["ProductName"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                            str += "|" + sqlDR["Size_Volume"].ToString();
                            str += "|" + sqlDR["DatePurchased"].ToString();
                            str += "|" + sqlDR["Retail"].ToString();
                            str += "|" + sqlDR["Fullname"].ToString();
                            str += "|" + sqlDR["IsCancelled"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    case "spCancelSaleBySaleID":
                        str = "spCancelSaleBySaleID";
                        DAL.spCancelSaleBySaleID(Convert.ToInt64(msg[1]));
                        _tcp.SendMessage(str + "|OK", _sc);
                        break;

                    case "spGetSaleItemByGUID":
                        str = "spGetSaleItemByGUID";
                        sqlDR = DAL.spGetSaleItemByGUID(msg[1]);

                        while (sqlDR.Read())
                        {
                            str += "|" + sqlDR["ProductName"].ToString();
                            str += "|" + sqlDR["ProductDescription"].ToString();
                            str += "|" + sqlDR["Retail"].ToString();
                            // This result uses the column names SizeVolume and guid, unlike the
                            // Size_Volume and GUID names used in other cases.
                            str += "|" + sqlDR["SizeVolume"].ToString();
                            str += "|" + sqlDR["guid"].ToString();
                            str += "|" + sqlDR["StockID"].ToString();
                            str += "|" + sqlDR["SaleID"].ToString();
                            str += "|" + sqlDR["IsCancelled"].ToString();
                        }
                        _tcp.SendMessage(str, _sc);
                        break;

                    default:
                        // Anything that is not a known command, including error texts passed in
                        // from WriteEventToWindowsLog, is only listed newest first; nothing is
                        // sent back.
                        ListViewItem lvi = new ListViewItem();
                        lvi.Text = _ip;
                        lvi.SubItems.Add(_user);
                        lvi.SubItems.Add(_message);
                        lvi.SubItems.Add(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));

                        listView1.Items.Insert(0, lvi);
                        break;
                }

            }
            catch (Exception ex)
            {
                // The client gets the raw exception text as its reply, and the same text goes to
                // the event log as an error.
                _tcp.SendMessage(ex.ToString(), _sc);
                WriteEventToWindowsLog("EPOS-WISE", ex.ToString(), EventLogEntryType.Error);
            }
            finally
            {
             
                // Closes the reader in every case, including the ones where no reader was opened
                // or an exception was thrown.
                if (sqlDR!=null)
                    sqlDR.Close();
              
            }
        }

        /// <summary>
        /// Invoke runs UpdateTextCallback synchronously on the thread that owns the form, so
        /// requests are handled one at a time there and list updates are made on that thread.
        /// </summary>
        private void _tcp_evUpdateTextCallback(string _message, string _user, string _ip, Socket _sc)
        {
            Invoke(_delUpdateTextCallback, new object[] { _message, _user, _ip, _sc });
        }

        /// <summary>
        /// Also called with null arguments from frmMain_FormClosing; it flips the buttons back
        /// before stopping the listener.
        /// </summary>
        public void btnStopService_Click(object sender, EventArgs e)
        {

            try
            {
                btnStartService.Enabled = true;
                btnStopService.Enabled = false;
                if (_tcp != null)
                    _tcp.Stop();
            }
            catch (Exception ex)
            {
                general.ErrorHandler(ex);
            }
            

        }

        /**************************
         * 
         * Interop Functions
         * 
         **************************/
        public class WinAPI
        {
            /// <summary>
            /// Right, Left, Down and Up hold the same values as AW_HOR_POSITIVE, AW_HOR_NEGATIVE,
            /// AW_VER_POSITIVE and AW_VER_NEGATIVE.
            /// </summary>
            public const int AW_HIDE = 0x00010000;
            public const int Right = 0x00000001;
            public const int Left = 0x00000002;
            public const int Down = 0x00000004;
            public const int Up = 0x00000008;

            /// <summary>
            /// Flags are combined with '|' for AnimateWindow's dwFlags; frmMain_FormClosing
            /// combines AW_BLEND, AW_HIDE and AW_HOR_NEGATIVE for a fade-out.
            /// </summary>
            public const int AW_HOR_POSITIVE = 0x00000001;
            public const int AW_HOR_NEGATIVE = 0x00000002;
            public const int AW_VER_POSITIVE = 0x00000004;
            public const int AW_VER_NEGATIVE = 0x00000008;
            public const int AW_CENTER = 0x00000010;
            public const int AW_ACTIVATE = 0x00020000;
            public const int AW_SLIDE = 0x00040000;
            public const int AW_BLEND = 0x00080000;

            // P/Invokes
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            public static extern int AnimateWindow(IntPtr hwand, int dwTime, int dwFlags);
        }

        /// <summary>
        /// The splash stays up during construction and is closed only once the main form has
        /// loaded.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {

            _frm.Close();
        }

        /// <summary>
        /// Closing stops the listener, fades the window out over 1000 ms and removes the tray icon,
        /// then kills the current process, so nothing after this handler in the close sequence
        /// runs.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            btnStopService_Click(null, null);
            WinAPI.AnimateWindow(this.Handle, 1000, WinAPI.AW_BLEND | WinAPI.AW_HIDE | WinAPI.AW_HOR_NEGATIVE);
            // The icon is disposed before the process is killed so it does not stay in the
            // notification area.
            notifyIcon1.Dispose();
            Process prc = Process.GetCurrentProcess();
            prc.Kill();
        }

        /// <summary>
        /// With ShowInTaskbar false, a minimized form is hidden completely and can only be reached
        /// again through the tray menu's Open item.
        /// </summary>
        private void frmMain_Resize(object sender, EventArgs e)
        {
            if (FormWindowState.Minimized == this.WindowState)
            {
                Hide();
            }
        }

        /// <summary>
        /// Close raises FormClosing, which stops the listener and ends the process.
        /// </summary>
        private void exitApplicationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
