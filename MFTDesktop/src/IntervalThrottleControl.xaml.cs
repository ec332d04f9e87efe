namespace MFTDesktop
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for IntervalThrottleControl.xaml
    /// </summary>
    public partial class IntervalThrottleControl : UserControl
    {
        /// <summary>
        /// Construct control
        /// </summary>
        public IntervalThrottleControl()
        {
            // InitializeComponent must precede subscription so panelPage exists when the Loaded
            // handler themes it.
            InitializeComponent();

            // Subscribe to control events
            SubscribeToEvents();
        }

        /// <summary>
        /// Events subscribed
        /// </summary>
        bool EventsSubscribed = false;

        /// <summary>
        /// Subscribe to control events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Prevent multiple event subscribing
            if (EventsSubscribed == true)
            {
                // Returning keeps a single Loaded handler attached even if subscription is
                // requested again.
                return;
            }
            else
            {
                // The flag is set before attaching so a repeated call cannot add a second handler.
                EventsSubscribed = true;
            }

            //
            // Subscribe to control events
            //
            this.Loaded += IntervalThrottleControl_Loaded;
        }

        /// <summary>
        /// Control loaded
        /// </summary>
        private bool m_ControlLoaded = false;

        /// <summary>
        /// Control loaded event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IntervalThrottleControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Prevent multiple load events
            if (m_ControlLoaded == false)
            {
                // Set to theme
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                // Loaded may fire on each re-entry into the visual tree; the m_ControlLoaded flag
                // keeps theming to the first load only.
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);

                // Control is loaded
                m_ControlLoaded = true;
            }
        }

    }
}
