/*
 * Defines a user control that hooks its own Loaded event when it is built. On the first Loaded
 * call, the shared Globals.g_WPFThemes object themes the control and its panelPage. The
 * m_ControlLoaded flag keeps that theming from running again.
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
    /// Interaction logic for TriggerActionsControl.xaml
    /// </summary>
    public partial class TriggerActionsControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;
        public TriggerActionsControl()
        {
            this.InitializeComponent();
            
            SubscribeToEvents();
        }

        private void TriggerActionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once if the control is removed and re-added to the visual
            // tree, so the flag limits theming to a single pass.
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
            // This guard keeps the Loaded handler from being attached twice.
            if( EventsSubscribed == true )
                return;

            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(TriggerActionsControl_Loaded);
        }
        #endregion
    }
}
