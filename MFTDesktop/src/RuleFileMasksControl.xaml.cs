/*
 * Themes the file-masks page once, on its first Loaded event: first the control, then panelPage.
 * The constructor attaches the handler through a guarded subscribe, and m_ControlLoaded makes
 * repeat Loaded events return early.
 */
using System.Windows;
using System.Windows.Controls;
using MFTDesktop;
using MFTCommonLib;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleFileMasksControl.xaml
    /// </summary>
    public partial class RuleFileMasksControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        public RuleFileMasksControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RuleFileMasksControl_Loaded);
        }

        private void RuleFileMasksControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Theming has no try/catch here, so an exception escapes the Loaded event, and the
            // flag below is never set.
            if (this.m_ControlLoaded == true)
                return;

            Globals.g_WPFThemes.SetControlToTheme(this);
            Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);

            this.m_ControlLoaded = true;
        }
    }
}
