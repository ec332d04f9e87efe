/*
 * Applies the shared theme to a rule-set options page and its five option panels the first time
 * the control is loaded. The constructor builds the XAML content and then hooks the Loaded event.
 * The handler themes the control itself, then panelPage and each options panel, and then records
 * that it has done so. Any exception thrown while theming is passed to
 * Globals.g_WPFThemes.DebugNotify rather than escaping the handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleSetOptionsControl.xaml
    /// </summary>
    public partial class RuleSetOptionsControl : UserControl
    {
        /// <summary>
        /// Set only after every theme call has returned, because WPF can raise Loaded again when
        /// the control is re-added to the visual tree and theming should run just once.
        /// </summary>
        private bool m_ControlLoaded;
        private bool EventsSubscribed;
        public RuleSetOptionsControl()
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

            this.Loaded += new RoutedEventHandler(RuleSetOptionsControl_Loaded);

        }
        private void RuleSetOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_ControlLoaded == false)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions1, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions3, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions4, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions5, null, null, null);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
    } // class RuleSetOptionsControl

} // namespace
