using System.Windows;
using System.Windows.Controls;

namespace MISQuickSearch.Themes
{
    /// <summary>
    /// Interaction logic for ColourfulDarkTheme.xaml
    /// </summary>
    public partial class ColourfulDarkTheme : System.Windows.ResourceDictionary
    {
        /// <summary>
        /// Empty constructor; the dictionary defines no resources.
        /// </summary>
        public ColourfulDarkTheme()
        {
        }
    }
}
