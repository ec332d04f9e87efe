/*
 * Defines a user control that registers a Loaded handler in its constructor. The handler asks the
 * shared Globals.g_WPFThemes object to theme the control and panelPage the first time the control
 * loads. A flag makes every later Loaded event a no-op.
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
    /// Interaction logic for VolumeThrottlingControl.xaml
    /// </summary>
    public partial class VolumeThrottlingControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;
        public VolumeThrottlingControl()
        {
            this.InitializeComponent();
           
            SubscribeToEvents();
        }

        private void VolumeThrottlingControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded repeats whenever the control re-enters the visual tree. Without this check,
            // the theme calls would run again on each repeat.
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
            // The flag is set before subscribing, so repeat calls return here without adding
            // another handler.
            if( EventsSubscribed == true )
                return;

            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(VolumeThrottlingControl_Loaded);
        }
        #endregion
    }
}
