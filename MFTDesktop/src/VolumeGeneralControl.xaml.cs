/*
 * Defines a user control that, once constructed, listens for its own Loaded event. On the first
 * Loaded call, the shared Globals.g_WPFThemes object themes the control and panelInfo.
 * m_ControlLoaded prevents any later repeat.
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
    /// Interaction logic for VolumeGeneralControl.xaml
    /// </summary>
    public partial class VolumeGeneralControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;
        public VolumeGeneralControl()
        {
            this.InitializeComponent();
           
            SubscribeToEvents();
        }

        private void VolumeGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Because Loaded can fire again whenever the control is re-added to the visual tree,
            // theming runs only while m_ControlLoaded is still false.
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelInfo, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }

        }
        #region Event Handling
        private void SubscribeToEvents()
        {
            // The early return stops a second subscription, which would otherwise run the Loaded
            // handler twice.
            if( EventsSubscribed == true )
                return;

            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(VolumeGeneralControl_Loaded);
        }
        #endregion
    }
}
