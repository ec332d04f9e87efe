/*
 * Sets up a user control whose constructor pins a 24-hour time format on rdtActionDelay and then
 * hooks the Loaded event. On the first Loaded call, the shared Globals.g_WPFThemes object themes
 * the control, panelPage, panelOptions3 and panelOptions4. A flag stops later Loaded calls from
 * repeating that work.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using LandaRia;
using WelreRix;
using MFTObjSecurityLib;
using SPIWPFLib;
using MFTDbHubLib;
using MFTCommonLib;
using MFTLicenseLib;
using SPIComConfigLib;
using System.Globalization;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for TriggerActionOptionsControl.xaml
    /// </summary>
    public partial class TriggerActionOptionsControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;
        public TriggerActionOptionsControl()
        {
            this.InitializeComponent();

            // This must run after InitializeComponent, which creates rdtActionDelay. A freshly
            // built en-US CultureInfo is writable, so its DateTimeFormat can be replaced on the
            // next line.
            this.rdtActionDelay.Culture = new CultureInfo("en-US");
            this.rdtActionDelay.Culture.DateTimeFormat = new DateTimeFormatInfo();
            // "HH" is the 24-hour hour and "mm" the minutes, so a delay of 14:05 shows as "14:05"
            // rather than "2:05 PM".
            this.rdtActionDelay.Culture.DateTimeFormat.ShortTimePattern = "HH:mm";

            SubscribeToEvents();
        }
        private void TriggerActionOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded again each time the control re-enters the visual tree, so
            // theming runs only on the first call.
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions3, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions4, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
        }

        #region Event Handling
        private void SubscribeToEvents()
        {
            // Returning early means a second call cannot attach a duplicate Loaded handler.
            if( EventsSubscribed == true )
                return;

            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(TriggerActionOptionsControl_Loaded);
        }
        #endregion
    }
}
