/*
 * Code-behind for a scheduling control with a repeat tab control and weekly, monthly and yearly
 * panels. The constructor themes RepeatTab, sets the between-runs time picker to a 24-hour "HH:mm"
 * pattern, and attaches the Loaded handler. On the first Loaded event, the handler themes the
 * control, its panels and RepeatTab again, then sets m_ControlLoaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    public partial class ScheduleSchedulingControl : UserControl
    {
        /// <summary>
        /// Keeps the theming in the Loaded handler to the first load, since Loaded may fire again
        /// on re-attachment.
        /// </summary>
        bool m_ControlLoaded = false;
        bool EventsSubscribed = false;

        public ScheduleSchedulingControl()
        {
            InitializeComponent();

            Globals.g_WPFThemes.SetRadTabTheme(RepeatTab);
            // Uses a writable format info, so 1:30 PM shows as 13:30.
            rdtTimeBetween.Culture = new System.Globalization.CultureInfo("en-US");
            rdtTimeBetween.Culture.DateTimeFormat = new System.Globalization.DateTimeFormatInfo();
            rdtTimeBetween.Culture.DateTimeFormat.ShortTimePattern = "HH:mm";

            SubscribeToEvents();
        }

        private void ScheduleSchedulingControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions2);
                    Globals.g_WPFThemes.SetPanelToTheme(panelRepeatTab);
                    Globals.g_WPFThemes.SetPanelToTheme(panelTabWeekly);
                    Globals.g_WPFThemes.SetPanelToTheme(panelTabMonthly);
                    Globals.g_WPFThemes.SetPanelToTheme(panelTabYearly);

                    Globals.g_WPFThemes.SetRadTabTheme(RepeatTab);

                    m_ControlLoaded = true;
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        private void SubscribeToEvents()
        {
            if (!EventsSubscribed)
            {
                EventsSubscribed = true;

                // The EventsSubscribed check keeps repeated calls from adding duplicate Loaded
                // handlers.
                this.Loaded += new RoutedEventHandler(ScheduleSchedulingControl_Loaded);
            }
        }
    }
}
