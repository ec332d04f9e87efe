/*
 * Code-behind for a usage control that themes its gridUsage grid during construction and the
 * control itself on first load.
 */
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    public partial class ServerUsageControl: UserControl
    {
        private const string ModuleName = "ServerUsageControl";
        
        bool       m_ControlLoaded      ;

        private void AlertFilterControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_ControlLoaded) {
                Globals.g_WPFThemes.SetControlToTheme(this);
                m_ControlLoaded = true;
            }
        }

        bool         EventsSubscribed    ;

        public ServerUsageControl()
        {
            InitializeComponent();

            // This must follow InitializeComponent, which creates gridUsage, and runs before the
            // control is shown, unlike the Loaded-time theming.
            Globals.g_WPFThemes.SetRadGridviewTheme(gridUsage);

            SubscribeToEvents();
        }

        void SubscribeToEvents()
        {
            if (EventsSubscribed) {
                return;
            }

            EventsSubscribed = true;

            Loaded += AlertFilterControl_Loaded;
        }

    }

}
