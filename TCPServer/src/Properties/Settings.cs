namespace EPOS_WISE_SERVER.Properties
{
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The port the listener binds to; frmMain's hidden port box shows the same value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7001")]
        public int Port
        {
            get { return ((int)(this["Port"])); }
            set { this["Port"] = value; }
        }
    }
}
