/*
 * Themes a schedule's general settings page the first time it loads. The constructor builds the
 * XAML and hooks Loaded once; the handler themes the control and panelPage, then sets a flag so
 * later Loaded events do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ScheduleGeneralControl.xaml
    /// </summary>
    public partial class ScheduleGeneralControl : UserControl
    {
        private bool m_ControlLoaded;
        /// <summary>
        /// Stops a repeat call to SubscribeToEvents from adding a second Loaded handler.
        /// </summary>
        private bool EventsSubscribed;
        public ScheduleGeneralControl()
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

            this.Loaded += new RoutedEventHandler(ScheduleGeneralControl_Loaded);

        }
        private void ScheduleGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_ControlLoaded == false)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                // Theming failures go to DebugNotify with this control instead of escaping the
                // event handler; m_ControlLoaded then stays false, so the next Loaded event
                // retries.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

    } // class ScheduleGeneralControl

} // namespace
