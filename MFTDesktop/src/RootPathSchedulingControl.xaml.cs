/*
 * Themes the scheduling page once, on its first Loaded event: first the control, then panelPage.
 * The constructor attaches the handler once, and a flag turns later Loaded events into no-ops.
 */
using System.Windows;
using System.Windows.Controls;
using MFTCommonLib;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
	/// <summary>
	/// Interaction logic for RootPathSchedulingControl.xaml
	/// </summary>
    public partial class RootPathSchedulingControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        public RootPathSchedulingControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RootPathSchedulingControl_Loaded);
        }

        /// <summary>
        /// There is no try/catch, so a theming exception propagates out of the Loaded event and
        /// m_ControlLoaded stays false.
        /// </summary>
        private void RootPathSchedulingControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.m_ControlLoaded == true)
                return;

            Globals.g_WPFThemes.SetControlToTheme(this);
            Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);

            this.m_ControlLoaded = true;
        }
    }
}
