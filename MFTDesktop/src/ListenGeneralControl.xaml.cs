namespace MFTDesktop
{
    using LandaRia;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using Telerik.Windows.Controls;


    /// <summary>
    /// Interaction logic for ListenGeneralControl.xaml
    /// </summary>
    public partial class ListenGeneralControl : UserControl
    {
        #region Declarations

        /// <summary>
        /// Module name
        /// </summary>
        const string ModuleName = "ListenGeneralControl";

        /// <summary>
        /// Control loaded
        /// </summary>
        bool m_ControlLoaded = false;

        /// <summary>
        /// Events subscribed
        /// </summary>
        bool EventsSubscribed = false;

        #endregion
        /// <summary>
        /// Construct control
        /// </summary>
        public ListenGeneralControl()
        {
            // The named panels and btnTestConnection are created here; subscribing before this
            // would dereference a null button.
            InitializeComponent();

            // The encryption choices are the enum's values; its aliases of 0 are listed once.
            comboEncryption.ItemsSource = Enum.GetValues(typeof(SPIStdEnumLib.MFTEnums.EncryptionTypes)).Cast<SPIStdEnumLib.MFTEnums.EncryptionTypes>().Distinct().ToList();

            // Subscribe to control level events
            SubscribeToEvents();
        }

        /// <summary>
        /// Control loaded event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ListenConfigControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Prevent multiple load events
            if (m_ControlLoaded == false)
            {
                // Set to theme
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                // Every named panel is themed separately; a panel added to the XAML needs its own
                // call here to match.
                Globals.g_WPFThemes.SetPanelToTheme(panelTabConnections, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelPort, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelEncrypt, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelTest, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelAdapters, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelProtocols, null, null, null, true, true, false);

                // Control is loaded
                m_ControlLoaded = true;
            }
        }

        /// <summary>
        /// Subscribe to control level events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Prevent multiple event subscribing
            if (EventsSubscribed == true)
            {
                return;
            }
            else
            {
                EventsSubscribed = true;
            }

            // Attach to events
            this.Loaded += ListenConfigControl_Loaded;
            // The click handler is attached in code rather than XAML, so the EventsSubscribed
            // guard also prevents duplicate test runs per click.
            btnTestConnection.Click += btnTestConnection_Click;
        }

        #region Event Handlers

        /// <summary>
        /// Test connection button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            // Trace entering method
            int pLevel = 0;

            // pLevel starts at 0 so the finally block can call SPIExit even when SPIEnter itself
            // throws.
            try
            {
                // The returned level is paired with SPIExit in finally, keeping enter and exit
                // trace balanced on every path.
                pLevel = SPIBaseSource.cSPI.SPIEnter("ListenGeneralControl.btnTestConnection_Click", SPIBase.EnterExitTraceLevels.Ten);

                //
                // Get the listen configuration
                //
                ListenObject LO = ((ListenObject)this.DataContext);

                //
                // Attempt to connect to the listen configuration
                //
                LO.TestThisConnection();
            }
            catch (Exception ex)
            {
                // A null or non-ListenObject DataContext, or a failed connection test, ends here
                // as a notification rather than an unhandled exception.
                Globals.g_WPFThemes.DebugNotify(ex, this, ClassName: "", ItemName: "");
            }
            finally
            {
                // Trace exiting method
                SPIBaseSource.cSPI.SPIExit(pLevel);
            }
        }
        #endregion
    }
}
