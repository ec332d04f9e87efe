/*
 * Defines a user control that hooks its Loaded event from the constructor. On the first Loaded
 * event, it passes the control and two named panels, panelPage1 and panel1, to the shared
 * Globals.g_WPFThemes object for theming. A flag then blocks any repeat of that work.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using LandaRia;
using MFTObjSecurityLib;
using SPIWPFLib;
using MFTDbHubLib;
using MFTCommonLib;
using MFTLicenseLib;
using SPIComConfigLib;
using SPIStdEnumLib;
using WelreRix;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for TriggerGeneralControl.xaml
    /// </summary>
    public partial class TriggerGeneralControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;
        public TriggerGeneralControl()
        {
            this.InitializeComponent();

            SubscribeToEvents();
        }

        private void TriggerGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF may raise Loaded several times over the control's life, for example after it is
            // re-parented. Only the first call reaches the theme calls.
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage1, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(this.panel1, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
        }
        #region Event Handling
        private void SubscribeToEvents()
        {
            // EventsSubscribed ensures the Loaded handler is added at most once, even if this
            // method is called again.
            if( EventsSubscribed == true )
                return;

            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(TriggerGeneralControl_Loaded);
        }
        #endregion
    }
}
