/*
 * Code-behind for a usage settings control that themes itself and panelPage on its first Loaded
 * event. The constructor hooks that handler through SubscribeToEvents, and any exception during
 * theming is reported through DebugNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ScheduleUsageControl.xaml
    /// </summary>
    public partial class ScheduleUsageControl : UserControl
    {
        /// <summary>
        /// Keeps theming to the first load; later Loaded events pass over it.
        /// </summary>
        bool m_ControlLoaded = false;
        bool EventsSubscribed = false;

        private void ScheduleUsageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception Ex)
            {
                // Errors are reported rather than rethrown, so a theming failure does not stop the
                // control from loading.
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        public ScheduleUsageControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (!EventsSubscribed)
            {
                EventsSubscribed = true;
                this.Loaded += new RoutedEventHandler(ScheduleUsageControl_Loaded);
            }
        }
    }
}
