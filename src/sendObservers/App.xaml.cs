using System;
using System.Configuration;
using System.Windows;

namespace sendObservers
{
    /// <summary>
    /// Starts the main window and holds a static settings lookup; reads go through
    /// ConfigurationManager, which caches the file, so values written at runtime may not show until
    /// restart.
    /// </summary>
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new MainWindow());
        }

        public static String AppConfig_GetKeyValue(String strAppSettingKeyName)
        {
            // just pass in the AppSetting key name.. i.e. "BackColor"
            return ConfigurationManager.AppSettings[strAppSettingKeyName];
        }
    }

}
