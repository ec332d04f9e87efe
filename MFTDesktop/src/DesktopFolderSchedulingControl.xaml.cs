/*
 * Builds the XAML content in the constructor and subscribes one Loaded handler. On the first load,
 * that handler applies the shared theme to the control and to the panelPage panel inside it.
 */
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for DesktopFolderSchedulingControl.xaml
    /// </summary>
    public partial class DesktopFolderSchedulingControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Stays true after the first Loaded, so later Loaded events (raised when the control
        /// re-enters the visual tree) skip theming.
        /// </summary>
        bool m_ControlLoaded = false;
        bool EventsSubscribed = false;

        public DesktopFolderSchedulingControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;

            EventsSubscribed = true;
            Loaded += DesktopFolderSchedulingControl_Loaded;
        }

        private void DesktopFolderSchedulingControl_Loaded(object sender, RoutedEventArgs e)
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
