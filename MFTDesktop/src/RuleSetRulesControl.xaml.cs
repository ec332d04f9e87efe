/*
 * Themes a rule-set rules page once, on its first Loaded event: first the control itself, then
 * panelPage.
 */
using System.Windows;
using System.Windows.Controls;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleSetRulesControl.xaml
    /// </summary>
    public partial class RuleSetRulesControl : UserControl
    {
        private bool m_ControlLoaded;
        /// <summary>
        /// Keeps the Loaded handler from being attached a second time if SubscribeToEvents is ever
        /// called again.
        /// </summary>
        private bool EventsSubscribed;
        public RuleSetRulesControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += new RoutedEventHandler(RuleSetRulesControl_Loaded);
        }
        private void RuleSetRulesControl_Loaded(object sender, RoutedEventArgs e)
        {
            // There is no try/catch here, so an exception thrown while theming propagates out of
            // the Loaded handler, and m_ControlLoaded stays false so a later Loaded event runs the
            // calls again.
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
                m_ControlLoaded = true;
            }
        }
    } // class RuleSetRulesControl

} // namespace
