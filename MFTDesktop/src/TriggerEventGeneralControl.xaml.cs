/*
 * Defines a user control that subscribes to its own Loaded event in the constructor. The first
 * time Loaded fires, the control and panelPage are passed to the shared Globals.g_WPFThemes object
 * for theming. m_ControlLoaded then records that this is done.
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
    /// Interaction logic for TriggerEventGeneralControl.xaml
    /// </summary>
    public partial class TriggerEventGeneralControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;
        public TriggerEventGeneralControl()
        {
            this.InitializeComponent();
           
            SubscribeToEvents();
        }

        private void TriggerEventGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Later Loaded calls, raised whenever the control re-enters the visual tree, skip the
            // theming because m_ControlLoaded is already true.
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
            // A repeat call would otherwise add a second handler and run the Loaded handler twice
            // per event.
            if( EventsSubscribed == true )
                return;

            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(TriggerEventGeneralControl_Loaded);
        }
        #endregion
    }
}
