namespace MFTDesktop
{
    using System.Windows;
    using System.Windows.Controls;


    /// <summary>
    /// Interaction logic for ListenOptionsControl.xaml
    /// </summary>
    public partial class ListenOptionsControl : UserControl
    {
        /// <summary>
        /// Construct control
        /// </summary>
        public ListenOptionsControl()
        {
            // The named panels must exist before the Loaded handler references them, so this comes
            // first.
            InitializeComponent();

            // Subscribe to control level events
            SubscribeToEvents();
        }

        /// <summary>
        /// Events subscribed
        /// </summary>
        bool EventsSubscribed = false;

        /// <summary>
        /// Control loaded
        /// </summary>
        bool m_ControlLoaded = false;

        /// <summary>
        /// Subscribe to control level events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Prevent multiple event subscribing
            if (EventsSubscribed == true)
            {
                // Returning keeps a single Loaded handler attached.
                return;
            }
            else
            {
                // Marking before attaching makes any later call a no-op.
                EventsSubscribed = true;
            }

            // Attach to events
            this.Loaded += ListenOptionsControl_Loaded;
        }

        /// <summary>
        /// Control loaded event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListenOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Prevent multiple load events
            if (m_ControlLoaded == false)
            {
                // Set to theme
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                // Each named panel is themed on its own; a new panel in the XAML needs a matching
                // call here.
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelDiscovery, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelAnnounce, null, null, null, true, true, false);
                // Loaded can fire again after the control leaves and re-enters the tree; the flag
                // set below keeps these calls to the first load.
                Globals.g_WPFThemes.SetPanelToTheme(panelConfigEx, null, null, null, true, true, false);

                // Control is loaded
                m_ControlLoaded = true;
            }
        }
    }
}
