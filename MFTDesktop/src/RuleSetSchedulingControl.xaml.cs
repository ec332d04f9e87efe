/*
 * Themes the rule-set scheduling page, the control and then panelPage, the first time WPF raises
 * its Loaded event.
 */
using System.Windows;
using System.Windows.Controls;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleSetSchedulingControl.xaml
    /// </summary>
    public partial class RuleSetSchedulingControl : UserControl
    {
        private bool m_ControlLoaded;
        /// <summary>
        /// Guards SubscribeToEvents so the Loaded handler is added only once per instance, even if
        /// the method runs again.
        /// </summary>
        private bool EventsSubscribed;
        public RuleSetSchedulingControl()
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

            this.Loaded += new RoutedEventHandler(RuleSetSchedulingControl_Loaded);
        }
        private void RuleSetSchedulingControl_Loaded(object sender, RoutedEventArgs e)
        {
            // m_ControlLoaded is set only after both theme calls return, so if one throws, the
            // next Loaded event tries the whole sequence again.
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
                m_ControlLoaded = true;
            }
        }
    } // class RuleSetSchedulingControl

} // namespace
