/*
 * Sets up the open-files rule page. rtpTimeBetweenRetries gets a fixed time format in the
 * constructor, and the control, its two panels and the three option check boxes are themed on the
 * first Loaded event. SubscribeToEvents attaches Loaded only once, and theming errors go to
 * DebugNotify.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    /// <summary>
    /// Interaction logic for RuleOpenFilesControl.xaml
    /// </summary>
    public partial class RuleOpenFilesControl : UserControl {

        private bool m_ControlLoaded = false;

        private bool EventsSubscribed = false;

        public RuleOpenFilesControl() {
            this.InitializeComponent();

            // A fixed en-US culture with a fresh DateTimeFormatInfo keeps the display independent
            // of the user's regional settings.
            this.rtpTimeBetweenRetries.Culture = new System.Globalization.CultureInfo("en-US");
            this.rtpTimeBetweenRetries.Culture.DateTimeFormat = new System.Globalization.DateTimeFormatInfo();
            // Shows hours in 24-hour form with seconds, so an interval of 1 minute 30 seconds
            // appears as 00:01:30.
            this.rtpTimeBetweenRetries.Culture.DateTimeFormat.ShortTimePattern = "HH:mm:ss";

            this.SubscribeToEvents();
        }

        private void RuleOpenFilesControl_Loaded(object sender, RoutedEventArgs e) {
            try {

                if (this.m_ControlLoaded == false) {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions);

                    Globals.g_WPFThemes.SetControlToTheme(this.cbCopyOpenFiles, null, null, null, false);
                    Globals.g_WPFThemes.SetControlToTheme(this.cbUseVSS, null, null, null, false);
                    Globals.g_WPFThemes.SetControlToTheme(this.cbAllowSourceAccess, null, null, null, false);

                    this.m_ControlLoaded = true;
                }


            }
            catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

        }

        private void SubscribeToEvents() {
            if (this.EventsSubscribed == true) return;
            this.EventsSubscribed = true;

            this.Loaded += this.RuleOpenFilesControl_Loaded;

        }
    }
}
