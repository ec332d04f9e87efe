/*
 * Themes the rule-set wizard's completion page once: the constructor builds the XAML and hooks
 * Loaded, and the first Loaded event themes the control and panelPage.
 */
using System.Windows;
using System.Windows.Controls;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleSetWizardCompleteControl.xaml
    /// </summary>
    public partial class RuleSetWizardCompleteControl : UserControl
    {
        private bool m_ControlLoaded;
        /// <summary>
        /// Makes SubscribeToEvents idempotent, so Loaded is never handled twice for one raise of
        /// the event.
        /// </summary>
        private bool EventsSubscribed;
        public RuleSetWizardCompleteControl()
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

            this.Loaded += new RoutedEventHandler(RuleSetWIzardCompleteControl_Loaded);
        }
        private void RuleSetWIzardCompleteControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Later Loaded events, such as after the page is taken out of the visual tree and put
            // back, skip theming because this flag is already true.
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
                m_ControlLoaded = true;
            }
        }

    } // class RuleSetWizardCompleteControl

} // namespace
