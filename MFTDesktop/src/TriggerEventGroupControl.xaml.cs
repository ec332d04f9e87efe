/*
 * Defines a user control that attaches a Loaded handler once, right after InitializeComponent
 * builds its named elements. The handler themes the control and panelPage through the shared
 * Globals.g_WPFThemes object on the first Loaded event only.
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

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for TriggerEventGroupControl.xaml
    /// </summary>
    public partial class TriggerEventGroupControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;
        public TriggerEventGroupControl()
        {
            this.InitializeComponent();

            SubscribeToEvents();
        }

        private void TriggerEventGroupControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded may repeat whenever the control is re-attached to the visual tree, so this
            // check stops the theme calls from being reapplied.
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }

        }

        #region Event Handling
        private void SubscribeToEvents()
        {
            // EventsSubscribed makes repeat calls do nothing, so no duplicate Loaded handler is
            // attached.
            if( EventsSubscribed == true )
                return;

            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(TriggerEventGroupControl_Loaded);
        }
        #endregion
    }
}
