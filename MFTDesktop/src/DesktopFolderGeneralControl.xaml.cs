/*
 * Themes this user control the first time it loads. The constructor builds the XAML content and
 * hooks Loaded once, and the handler then applies the shared theme to the control and to its
 * panelPage panel.
 */
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for DesktopFolderGeneralControl.xaml
    /// </summary>
    public partial class DesktopFolderGeneralControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set once theming is done. WPF raises Loaded again each time the control is re-added to
        /// the visual tree, and this flag keeps the theme from being applied a second time.
        /// </summary>
        bool m_ControlLoaded = false;
        bool EventsSubscribed = false;

        public DesktopFolderGeneralControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;

            EventsSubscribed = true;
            Loaded += DesktopFolderGeneralControl_Loaded;
        }

        private void DesktopFolderGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                m_ControlLoaded = true;
            }
        }
    }
}
