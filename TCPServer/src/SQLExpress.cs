using System;
using Microsoft.Win32;

namespace TCP_Server
{
    public static class SQLExpress
    {
        /// <summary>
        /// True when the instance list of SQL Server names SQLEXPRESS.
        /// </summary>
        public static bool isExpressInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server", false))
            {
                if (key == null)
                    return false;
                string[] instances = key.GetValue("InstalledInstances") as string[];
                return instances != null && Array.IndexOf(instances, "SQLEXPRESS") >= 0;
            }
        }

        /// <summary>
        /// True when the SQL instance names hold SQLEXPRESS.
        /// </summary>
        public static bool isExpressInstalledFinalCheck()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false))
            {
                return key != null && key.GetValue("SQLEXPRESS") != null;
            }
        }
    }
}
