/*
 * Code-behind for a throttle settings control whose only logic is theming the control and
 * panelPage the first time Loaded fires. The constructor attaches that handler once through
 * SubscribeToEvents.
 */
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ScheduleThrottleControl.xaml
    /// </summary>
    public partial class ScheduleThrottleControl : UserControl
    {
        /// <summary>
        /// Stays false until theming has run, so later Loaded events skip it.
        /// </summary>
        bool m_ControlLoaded = false;
        bool EventsSubscribed = false;

        private void ScheduleThrottleControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_ControlLoaded)
            {
                Globals.g_WPFThemes.SetControlToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                m_ControlLoaded = true;
            }
        }

        public ScheduleThrottleControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (!EventsSubscribed)
            {
                EventsSubscribed = true;
                this.Loaded += new RoutedEventHandler(ScheduleThrottleControl_Loaded);
            }
        }
    }
}
