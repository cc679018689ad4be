/*
 * Builds the silent SQL Server Express setup command line from the public properties and runs the
 * setup on a worker thread, passing each output line to evSQLInstallProgress. The properties are
 * read only when that thread calls BuildCommandLine, so they should be set before InstallExpress
 * is called. Success and failure both go through the same event: "DONE" after a zero exit code,
 * otherwise the exception message, followed by re-enabling the form's Start Service button.
 * Handlers run on the worker thread, so they must marshal to the UI themselves.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TCP_Server
{
    /// <summary>
    /// Runs the SQL Server 2005 Express setup silently with the switches made from its properties.
    /// </summary>
    public class EmbeddedInstall
    {
        public delegate void delSQLInstallProgress(string _message);
        public event delSQLInstallProgress evSQLInstallProgress;

        public bool AutostartSQLBrowserService { get; set; }
        public bool AutostartSQLService { get; set; }
        public string Collation { get; set; }
        public bool DisableNetworkProtocols { get; set; }
        public string InstanceName { get; set; }
        public bool ReportErrors { get; set; }
        public string SetupFileLocation { get; set; }
        public string SqlBrowserAccountName { get; set; }
        public string SqlBrowserPassword { get; set; }
        public string SqlDataDirectory { get; set; }
        public string SqlInstallDirectory { get; set; }
        public string SqlInstallSharedDirectory { get; set; }
        public string SqlServiceAccountName { get; set; }
        public string SqlServicePassword { get; set; }
        public string SysadminPassword { get; set; }
        public bool UseSQLSecurityMode { get; set; }

        /// <summary>
        /// The setup's command line: unattended with a basic progress display.
        /// </summary>
        private string BuildCommandLine()
        {
            StringBuilder args = new StringBuilder("/qb");
            args.Append(" INSTANCENAME=").Append(Quote(InstanceName));
            args.Append(" ADDLOCAL=ALL");
            // When SQL security mode is off, neither SECURITYMODE nor SAPWD is passed.
            if (UseSQLSecurityMode)
            {
                args.Append(" SECURITYMODE=SQL");
                args.Append(" SAPWD=").Append(Quote(SysadminPassword));
            }
            args.Append(" SQLCOLLATION=").Append(Quote(Collation));
            // Each boolean property becomes 1 or 0, so true gives SQLAUTOSTART=1.
            args.Append(" SQLAUTOSTART=").Append(AutostartSQLService ? "1" : "0");
            args.Append(" SQLBROWSERAUTOSTART=").Append(AutostartSQLBrowserService ? "1" : "0");
            args.Append(" SQLBROWSERACCOUNT=").Append(Quote(SqlBrowserAccountName));
            args.Append(" SQLBROWSERPASSWORD=").Append(Quote(SqlBrowserPassword));
            args.Append(" SQLACCOUNT=").Append(Quote(SqlServiceAccountName));
            args.Append(" SQLPASSWORD=").Append(Quote(SqlServicePassword));
            args.Append(" DISABLENETWORKPROTOCOLS=").Append(DisableNetworkProtocols ? "1" : "0");
            args.Append(" ERRORREPORTING=").Append(ReportErrors ? "1" : "0");
            args.Append(" INSTALLSQLDIR=").Append(Quote(SqlInstallDirectory));
            args.Append(" INSTALLSQLSHAREDDIR=").Append(Quote(SqlInstallSharedDirectory));
            args.Append(" INSTALLSQLDATADIR=").Append(Quote(SqlDataDirectory));
            return args.ToString();
        }

        // A trailing backslash is doubled so that it does not escape the closing quote.
        private static string Quote(string value)
        {
            value = value ?? "";
            // A null value becomes an empty quoted string. A value of C:\Data\ becomes
            // "C:\Data\\", so the parser reads the pair as one backslash and the quote still
            // closes the argument.
            return "\"" + value + (value.EndsWith("\\") ? "\\" : "") + "\"";
        }

        /// <summary>
        /// Starts the setup on a background thread, so the form stays responsive; each line the
        /// setup writes is reported, then "DONE" when it exits with 0. On failure the error is
        /// reported and the form's Start Service button is enabled again.
        /// </summary>
        public void InstallExpress(frmMain _form)
        {
            Thread th = new Thread(delegate ()
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(SetupFileLocation, BuildCommandLine());
                    // Standard output can only be redirected when the shell is not used to start
                    // the process.
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.CreateNoWindow = true;

                    using (Process setup = Process.Start(psi))
                    {
                        string line;
                        // ReadLine returns null only once the setup closes its output, so this
                        // loop blocks for the whole install.
                        while ((line = setup.StandardOutput.ReadLine()) != null)
                            evSQLInstallProgress(line);
                        // Waits for the process to exit so that ExitCode can be read.
                        setup.WaitForExit();

                        // A nonzero exit code is thrown as an exception so that it takes the same
                        // reporting path as a failure to start.
                        if (setup.ExitCode != 0)
                            throw new Exception("SQL Server Express setup failed with exit code " + setup.ExitCode);
                    }
                    evSQLInstallProgress("DONE");
                }
                catch (Exception ex)
                {
                    evSQLInstallProgress(ex.Message);
                    // The button belongs to the UI thread, so the change is marshalled there with
                    // Invoke.
                    _form.Invoke((MethodInvoker)delegate { _form.btnStartService.Enabled = true; });
                }
            });
            // As a background thread, an unfinished setup does not keep the application alive when
            // it exits.
            th.IsBackground = true;
            th.Start();
        }
    }
}
