/*
 * Sets both relative time pickers to show times in 24-hour form and themes the dates page on its
 * first Loaded event. The culture setup runs in the constructor, before any Loaded event, so the
 * pickers format with HH:mm from the start. Theming happens once, guarded by a flag, and has no
 * try/catch.
 */
using MFTDesktop;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleDatesControl.xaml
    /// </summary>
    public partial class RuleDatesControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        public RuleDatesControl()
        {
            InitializeComponent();

            // 24-hour time format for the relative time pickers
            this.rtpRelativeFromHhMm.Culture = new CultureInfo("en-US");
            // A fresh DateTimeFormatInfo is writable and carries invariant-culture patterns.
            // Assigning it to this newly built culture is allowed because the culture is not
            // read-only.
            this.rtpRelativeFromHhMm.Culture.DateTimeFormat = new DateTimeFormatInfo();
            // HH is the 0–23 hour, so half past two in the afternoon shows as 14:30 rather than
            // 2:30 PM.
            this.rtpRelativeFromHhMm.Culture.DateTimeFormat.ShortTimePattern = "HH:mm";

            // Each picker gets its own CultureInfo instance, so the two format settings are
            // independent of each other.
            this.rtpRelativeToHhMm.Culture = new CultureInfo("en-US");
            this.rtpRelativeToHhMm.Culture.DateTimeFormat = new DateTimeFormatInfo();
            this.rtpRelativeToHhMm.Culture.DateTimeFormat.ShortTimePattern = "HH:mm";

            SubscribeToEvents();
        }

        /// <summary>
        /// Without a try/catch, a theming exception propagates out of the Loaded event and leaves
        /// m_ControlLoaded false.
        /// </summary>
        private void RuleDatesControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.m_ControlLoaded == true)
                return;

            Globals.g_WPFThemes.SetControlToTheme(this);
            Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);

            this.m_ControlLoaded = true;
        }

        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RuleDatesControl_Loaded);
        }
    }
}
