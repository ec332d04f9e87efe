/*
 * Themes a schedule's options page on its first load only. The constructor builds the XAML and
 * attaches a single Loaded handler, which themes the control and panelPage and then marks the work
 * as done.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ScheduleOptionsControl.xaml
    /// </summary>
    public partial class ScheduleOptionsControl : UserControl
    {
        private bool m_ControlLoaded;
        /// <summary>
        /// Guards against attaching the Loaded handler more than once per instance.
        /// </summary>
        private bool EventsSubscribed;
        public ScheduleOptionsControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += new RoutedEventHandler(ScheduleOptionsControl_Loaded);

        }
        private void ScheduleOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // WPF can raise Loaded each time the control re-enters the visual tree; this check
                // limits theming to the first time it succeeds.
                if (m_ControlLoaded == false)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions go to DebugNotify rather than escaping the handler, leaving
                // m_ControlLoaded false so a later load tries again.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

    } // class ScheduleOptionsControl

} // namespace
