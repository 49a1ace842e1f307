/*
 * Takes a token typed by the user and writes it into sendObservers.exe.config in the executable's
 * folder by editing the XML directly. The window closes after a successful save. On any exception
 * it stays open and shows an error label instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace sendObservers
{
    /// <summary>
    /// Interaction logic for TokenWindow.xaml
    /// </summary>
    public partial class TokenWindow : Window
    {
        public TokenWindow()
        {
            InitializeComponent();
        }

        private void DoneButton_OnClick(object sender, RoutedEventArgs e)
        {
            AddUpdateAppSettings("token",TokenInput.Text);
        }
        
        private void AddUpdateAppSettings(string key, string value)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
        
                string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string ConfigFileName = "sendObservers.exe.config";
                string AssemblyConfigurationFile = BaseDirectory + ConfigFileName;
        
                xmlDoc.Load(AssemblyConfigurationFile);
                // Sets the value attribute of the first add element under
                // configuration/appSettings, whatever key that element has. A missing element ends
                // in the catch.
                xmlDoc["configuration"]["appSettings"]["add"].SetAttribute("value", value); 
                xmlDoc.Save(AssemblyConfigurationFile);
                // The window closes only after the save succeeds, so a failed write leaves it open
                // for a retry.
                this.Close();
            }
            catch (Exception)
            {
                ErrorMess.Content = "Error writing app settings, try again";
            }
        }
    }
}
