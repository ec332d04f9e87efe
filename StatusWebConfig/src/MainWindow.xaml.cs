/*
 * Code-behind for the main window of a configuration tool for a status website. Two parts of the
 * configuration are kept on shared globals in ConfigGlobals. The first is a StatusWebConfiguration
 * object, loaded from the shared data folder and bound to the identification and option tabs. The
 * second is a per-product service set taken from a StatusMon, whose server list, connection
 * entries and adapters are edited on the other tabs. The constructor sets up logging and theming
 * and attaches every handler. Loaded then loads the configuration, reads the command line, builds
 * the product list and selects a service set. Each edit handler ends in SetButtonStates, and the
 * unsaved-change prompts depend on the Save buttons it enables. A connection test runs as a
 * separate task that reports back through shared fields.
 */
using SPIComConfigLib;
using JalmeDor;
using SPIComServiceSetLib;
using SPICryptoLib;
using ObleRen;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIWPFLib;
using StatusWebConfigurationLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace StatusWebConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    internal partial class MainWindow : Window, INotifyPropertyChanged
    {
        private const string ModuleName = "MainWindow";

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for bindings that use the window as DataContext, which Loaded
        /// sets. The computed properties below have no setters, so whoever changes what they depend
        /// on must raise their names here; comboApp_SelectionChanged does this for the three
        /// product-dependent properties.
        /// </summary>
        public void OnWinPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Recomputed from comboApp on every read but never raises its own change notice, so it
        /// refreshes only when comboApp_SelectionChanged raises its name. The leading underscore in
        /// the two product texts is the WPF access-key marker when the text is shown as label
        /// content.
        /// </summary>
        public string SelectServerPrompt
        {
            get
            {
                // A null SelectedItem means no product is chosen; the prompt then says so instead
                // of naming a location type.
                ProductItem ApprItem = (ProductItem)comboApp.SelectedItem;
                if (ApprItem == null)
                    return "No product has been selected. ";
                if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    return "_Select a SureSync MFT Hub server location: ";
                return "_Select a SureSync Scheduler location: ";
            }
        }
        /// <summary>
        /// Collapsed both when no product is selected and when the hub product is selected, so
        /// controls bound to it appear only for the other product.
        /// </summary>
        public Visibility StandAloneVisibility
        {
            get
            {
                ProductItem ApprItem = (ProductItem)comboApp.SelectedItem;
                if (ApprItem == null)
                    return Visibility.Collapsed;
                if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Follows the same three-way choice as SelectServerPrompt: no selection, the hub product,
        /// or any other product.
        /// </summary>
        public string ConfigureProductPrompt
        {
            get
            {
                ProductItem ApprItem = (ProductItem)comboApp.SelectedItem;
                if (ApprItem == null)
                    return "No product has been selected. ";

                if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    return "Specify options for SureSync MFT Hub processing. ";
                return "Specify options for SureSync processing. ";
            }
        }
        /// <summary>
        /// Reads the version from SPIBaseSource.cSPI, which exists only after the constructor has
        /// created it. Bindings therefore must not evaluate this property earlier.
        /// </summary>
        public string StatusWebVersionText
        {
            get
            {
                return string.Format("SureSync Status Web, Version {0}",
                    SPIBaseSource.cSPI.ProductVersion);
            }
        }
        public string CopyrightText
        {
            get
            {
                // The closing year comes from DateTime.Today, so the range extends on its own each
                // year.
                return string.Format("Copyright © 2016-{0} by BravaDor, Inc. All Rights Reserved. ", DateTime.Today.Year);
            }
        }
        /// <summary>
        /// Returns whatever object the global holds at the time of reading. Loaded and
        /// btnCancelOptions_Click replace that object, and they reset tabOptions.DataContext
        /// themselves rather than relying on this property to notify.
        /// </summary>
        public StatusWebConfiguration Config
        {
            get
            {
                return ConfigGlobals.g_StatusWebConfiguration;
            }
        }
        /// <summary>
        /// The three flags below stand for the three client-identity choices: none, certificate or
        /// secret. Loaded sets exactly one of them from the saved configuration, and nothing in
        /// these setters clears the other two.
        /// </summary>
        private bool _NoEntraClientIdentity = false;
        public bool NoEntraClientIdentity
        {
            get { return _NoEntraClientIdentity; }
            set
            {
                // The equality test skips notifications when the value is unchanged. Each real
                // change also raises both visibility property names, because those getters depend
                // on these flags.
                if (value != _NoEntraClientIdentity)
                {
                    _NoEntraClientIdentity = value;
                    OnWinPropertyChanged("NoEntraClientIdentity");
                    OnWinPropertyChanged("AppSecretVisibility");
                    OnWinPropertyChanged("AppCertVisibility");
                }
            }
        }
        private bool _UseEntraCertLogin = false;
        /// <summary>
        /// Turning this on makes AppCertVisibility return Visible. The setter raises the visibility
        /// names so the certificate fields show or hide at once.
        /// </summary>
        public bool UseEntraCertLogin
        {
            get { return _UseEntraCertLogin; }
            set
            {
                if (value != _UseEntraCertLogin)
                {
                    _UseEntraCertLogin = value;
                    OnWinPropertyChanged("UseEntraCertLogin");
                    OnWinPropertyChanged("AppSecretVisibility");
                    OnWinPropertyChanged("AppCertVisibility");
                }
            }
        }
        private bool _UseEntraSecretLogin = false;
        /// <summary>
        /// Turning this on makes AppSecretVisibility return Visible. As with the other two flags,
        /// the secret field's visibility is refreshed through the names raised here.
        /// </summary>
        public bool UseEntraSecretLogin
        {
            get { return _UseEntraSecretLogin; }
            set
            {
                if (value != _UseEntraSecretLogin)
                {
                    _UseEntraSecretLogin = value;
                    OnWinPropertyChanged("UseEntraSecretLogin");
                    OnWinPropertyChanged("AppSecretVisibility");
                    OnWinPropertyChanged("AppCertVisibility");
                }
            }
        }

        /// <summary>
        /// Depends only on UseEntraCertLogin. For example, if the cert flag is true and the secret
        /// flag is false, the certificate fields are Visible and the secret fields are Collapsed.
        /// </summary>
        public Visibility AppCertVisibility
        {
            get
            {
                if (UseEntraCertLogin)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Depends only on UseEntraSecretLogin, independent of the certificate flag. If both flags
        /// were true, both groups would be Visible.
        /// </summary>
        public Visibility AppSecretVisibility
        {
            get
            {
                if (UseEntraSecretLogin)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }


        /// <summary>
        /// The order matters here. The global SPIBase must exist before logging, registry lookup or
        /// theming, because each of them goes through SPIBaseSource.cSPI. The theme object must
        /// also exist before InitializeComponent and before the catch block, which reports through
        /// it.
        /// </summary>
        public MainWindow()
        {
            int nPosn = 0;
            try
            {
                SPIBase.ProductIds lProductId = SPIBase.ProductIds.StatusWeb;
                string lProgramName = "StatusWeb";

                string lAFVersion = SPIBaseSource.SPI_AssemblyFileVersion();

                // Creates the process-wide SPIBase that every later SPIEnter, SPIExit, log call
                // and message lookup in this window uses.
                SPIBaseSource.cSPI = new SPIBase(lProgramName, lProductId, SPIBaseSource.SPI_ProductVersion(), lAFVersion, true, SPIBase.SPIProgramIds.StatusWebConfig);

                // Trace files from this program use the product's trace prefix followed by
                // "Config". StartFileNameWithDate is switched off so the file name does not begin
                // with a date.
                SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix =
                    SPIBaseSource.cSPI.ProductTracePrefix + "Config";
                SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
                // Starts the log with the same arguments the /TW switch uses in
                // ProcessCommandLine. ProcessCommandLine and Loaded may later change the folder or
                // start the log again.
                SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);
                SPIBaseSource.cSPI.SPIEnter("MainWindow.new", SPIBase.EnterExitTraceLevels.Low);

                // Stays empty when the registry key is absent, and that empty value is what gets
                // passed on to WPFTheme.
                string lSelectedTheme = "";
                // theme is defined in the registry
                Microsoft.Win32.RegistryKey obKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\Options", false);

                if (obKey != null)
                {
                    // GetValue falls back to "" when the value is missing. The key is closed and
                    // the reference dropped straight after reading.
                    lSelectedTheme = (obKey.GetValue("Theme", "") == null ? null : System.Convert.ToString(obKey.GetValue("Theme", "")));
                    obKey.Close();
                    obKey = null;
                }

                ConfigGlobals.g_WPFThemes = new WPFTheme(SPIBaseSource.cSPI, System.Windows.Application.Current, lSelectedTheme);
                InitializeComponent();
                // Publishes this window through ConfigGlobals so other code in the program can
                // reach it.
                ConfigGlobals.g_MainWindow = this;

                // Applies the theme to the tab control, which only exists after
                // InitializeComponent.
                ConfigGlobals.g_WPFThemes.SetRadTabTheme((tabsMain));
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }

            // Handlers are attached in code here, after the try block, so this runs even if setup
            // failed. SubscribeToEvents guards itself against a second call.
            SubscribeToEvents();
        }

        public ObservableCollection<SchedulerServiceItem> Servers
        {
            // LoadServersList refills this same collection in place with Clear and Add, so
            // bindings to it stay attached when the list is rebuilt.
            get { return ConfigGlobals.g_Servers; }
        }

        public bool? AutoDiscover
        {
            // Reads through g_CurServiceSet, so it needs a selected service set;
            // comboApp_SelectionChanged sets that global to null when no product is chosen.
            get { return ConfigGlobals.g_CurServiceSet.LocalServiceItem.ComputerConfig.DiscoverOtherServices; }
            set
            {
                // Looks up, or creates, the local computer's service config with the same
                // arguments LoadConfigValuesOntoForm uses, so both places work on one entry.
                ServiceConfig lLocalConfig = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.FindOrCreateServiceConfig(
                    MachineName.LocalMachine.ComputerName,
                    "", SPIStdEnumLib.MFTEnums.AgentConfig_Flags.IsLocalAgent,
                    SPIStdEnumLib.MFTEnums.BindingTypes.Use_Net_Tcp, SPIStdEnumLib.MFTEnums.EncryptionTypes.DefaultLevel, 0,
                    SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.None);

                // Only the discovery bit of ConfigFlags changes. For example, flags holding the
                // discovery bit plus one other bit keep the other bit when the value is false,
                // because the discovery bit is removed with AND-NOT. A null value is treated the
                // same as false.
                if (value == true)
                    lLocalConfig.ConfigFlags |= SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices;
                else
                    lLocalConfig.ConfigFlags &= ~SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices;

                SetButtonStates();
            }
        }

        //==================================================================================
        //==================================================================================
        // Adapter Configuration Handlers

        #region Adapter Form
        private void ListAdaptersCheckBox_Click(object sender, RoutedEventArgs e)
        {
            bool lChange = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.AnyChangesPending;
            // An adapter check box changes the in-memory service config through its binding. Only
            // the button states are refreshed here; the change is written when
            // btnSaveAdapters_Click runs.
            SetButtonStates();
        }
        #endregion

        //==================================================================================
        //==================================================================================
        // Main Form

        #region Form events

        private void MainWindow_Closing(object sender, CancelEventArgs e)

        {
            int nPosn = 0;

            try
            {
                // Runs before the window closes, and can stop the close by setting e.Cancel.
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.MainWindow_Closing", SPIBase.EnterExitTraceLevels.Low);

                // If the user declines the confirmation, e.Cancel keeps the window open and
                // nothing below runs.
                if (HasUnsavedChanges)
                {
                    if (!ConfigGlobals.g_WPFThemes.DisplayConfirm(
                        SPIBaseSource.SPI_Msg(807) +
                        SPIBaseSource.SPI_Msg(4863), this, null, WindowStartupLocation.CenterOwner, null, 400, false))
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                // Reached after a confirmed close or when nothing was pending. Pending
                // service-config edits are dropped in memory, so only what was already written
                // stays on disk.
                DiscardChanges();

                // Warns when a local service entry exists but no servers are listed and discovery
                // of other services is off.
                if (m_LocalService != null && Servers.Count == 0 &&
                    !m_LocalService.DiscoverOtherServices)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(6732), null, null,
                           WindowStartupLocation.CenterOwner, null, 400);
                }

                // Sets the cancel flag, then waits at most ten seconds for a running connection
                // test. TestAgentConnection checks the flag only between its two steps, so the
                // wait may run out and closing goes on anyway.
                if (m_TestConnectionTask != null)
                {
                    m_CancelTest = true;
                    m_TestConnectionTask.Wait(TimeSpan.FromSeconds(10));
                    m_TestConnectionTask = null;
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        /// <summary>
        /// Test for changes in either the connection configuration or options
        /// </summary>
        private bool HasUnsavedChanges
        {
            // Derived from the enabled state of the two Save buttons, so it is accurate only if
            // SetButtonStates has run after the latest edit. Closing, tab switching and reset all
            // rely on it.
            get { return (btnSaveConfig.IsEnabled | btnSaveOptions.IsEnabled); }
        }


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                // Everything that needs the template controls and the data folder is done here
                // rather than in the constructor.
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.MainWindow_Loaded", SPIBase.EnterExitTraceLevels.Low);

                // Makes sure the product-version data folder exists before the configuration is
                // loaded from it.
                string lDataFolder = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;
                if (!System.IO.Directory.Exists(lDataFolder))
                    System.IO.Directory.CreateDirectory(lDataFolder);

                // Replaces the global configuration object. Any earlier subscription or
                // DataContext on a previous object would no longer apply, so both are set up again
                // on the next lines.
                ConfigGlobals.g_StatusWebConfiguration = StatusWebConfiguration.LoadOrCreateConfiguration(lDataFolder);

                // Every property change on the configuration re-runs SetButtonStates, which is how
                // the identification and option Save buttons become enabled.
                ConfigGlobals.g_StatusWebConfiguration.PropertyChanged += StatusWebConfiguration_PropertyChanged;
                tabOptions.DataContext = ConfigGlobals.g_StatusWebConfiguration;

                // Picks one identity mode from the stored values, with the certificate taking
                // priority. For example, a thumbprint and a secret both present select certificate
                // mode; only a secret selects secret mode; neither selects none.
                if (!string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.GraphClientCertThumbprint))
                    UseEntraCertLogin = true;
                else if (!string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret))
                    UseEntraSecretLogin = true;
                else
                    NoEntraClientIdentity = true;

                // Points the log at the configured trace folder before the log is restarted. A
                // folder given with /P on the command line then overrides it when
                // ProcessCommandLine runs.
                if (!string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.TraceFolder))
                    SPIBaseSource.cSPI.cSPILog.LogFolder = ConfigGlobals.g_StatusWebConfiguration.TraceFolder;
                // TraceApp starts the log with the same arguments the plain /T switch uses.
                if (ConfigGlobals.g_StatusWebConfiguration.TraceApp)
                    SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Loaded: " + ConfigGlobals.g_StatusWebConfiguration.ToString());

                // Runs after the configuration is applied, so command-line options win. Its true
                // or false result is not used here.
                ProcessCommandLine();

                // Lists the two products this window can configure, AppProcd and then HubSvc. The
                // same set goes both to the product combo and to StatusMon as the allowed
                // products.
                List<SPIBase.ProductIds> lAllowedProducts = new List<SPIBase.ProductIds>();
                lAllowedProducts.Add(SPIBase.ProductIds.AppProcd);
                ProductList.Add(new ProductItem() { ProductId = SPIBase.ProductIds.AppProcd, ProductName = SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(SPIBase.ProductIds.AppProcd) });
                lAllowedProducts.Add(SPIBase.ProductIds.HubSvc);
                ProductList.Add(new ProductItem() { ProductId = SPIBase.ProductIds.HubSvc, ProductName = "SureSync MFT" });

                // StatusMon is built for the local computer name. Its ServiceSet supplies the set
                // selected at startup, which may be null.
                ConfigGlobals.g_StatusMon = new StatusMon(SPIBaseSource.cSPI, lAllowedProducts, MachineName.LocalMachine.ComputerName);
                ConfigGlobals.g_CurServiceSet = ConfigGlobals.g_StatusMon.ServiceSet;
                if (ConfigGlobals.g_CurServiceSet != null)
                {
                    // Selecting the product can fire comboApp_SelectionChanged, which is already
                    // subscribed and loads the same lists. The calls below then load them again
                    // for the set taken from StatusMon.
                    comboApp.SelectedValue = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.ProductId;
                    tabConnections.IsEnabled = true;
                    tabAdapters.IsEnabled = true;
                    // The server list is filled first, because LoadSchedulersOntoForm picks index
                    // 0 from it and LoadConfigValuesOntoForm reads that selection.
                    LoadServersList();
                    LoadSchedulersOntoForm();
                    LoadConfigValuesOntoForm();
                    listAdapters.ItemsSource = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.AllAdapters;
                }
                // Setting the window as DataContext after the product selection means the prompt
                // and visibility bindings first evaluate with a product already chosen.
                this.DataContext = this;

                ConfigGlobals.g_WPFThemes.SetWindowToTheme((this));

                ConfigGlobals.g_WPFThemes.SetPanelToTheme((panelPage));
                ConfigGlobals.g_WPFThemes.SetRadGridviewTheme((ServerGrid));

                // Each tab header copies the tab control's foreground, which was set when the
                // theme was applied.
                tabInstructions.Foreground = tabsMain.Foreground;
                tabConnections.Foreground = tabsMain.Foreground;
                tabIdentification.Foreground = tabsMain.Foreground;
                tabOptions.Foreground = tabsMain.Foreground;
                tabAdapters.Foreground = tabsMain.Foreground;
                tabLicense.Foreground = tabsMain.Foreground;

                ConfigGlobals.g_WPFThemes.SetPanelToTheme((panelBusy));
                ConfigGlobals.g_WPFThemes.SetPanelToTheme(panelIntro);
                ConfigGlobals.g_WPFThemes.SetPanelToTheme((panelTabConn));
                ConfigGlobals.g_WPFThemes.SetPanelToTheme((panelOptions));
                ConfigGlobals.g_WPFThemes.SetPanelToTheme(panelOptions2);
                ConfigGlobals.g_WPFThemes.SetPanelToTheme((panelLicense));
                ConfigGlobals.g_WPFThemes.SetPanelToTheme(panelIdOptions);
                ConfigGlobals.g_WPFThemes.SetPanelToTheme((panelProgOptions));
                ConfigGlobals.g_WPFThemes.SetPanelToTheme((panelAdapters));

                ConfigGlobals.g_WPFThemes.SetNonRadControlToTheme(lblAccessName);
                ConfigGlobals.g_WPFThemes.SetNonRadControlToTheme(lblListenPort);
                ConfigGlobals.g_WPFThemes.SetNonRadControlToTheme(lblEncryption);

                // Final refresh so the buttons reflect the freshly loaded data and none start out
                // enabled without a reason.
                SetButtonStates();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);

            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void StatusWebConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reached for every property change on the configuration object, including each
            // keystroke that reaches a bound field.
            SetButtonStates();
        }

        private void ShowHelp()
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.ShowHelp", SPIBase.EnterExitTraceLevels.Low);

                // A fixed help topic id passed unchanged to ConfigGlobals.DisplayHelpTopic.
                string lTopic = "2";
                ConfigGlobals.DisplayHelpTopic(lTopic);
            }

            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }



        private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowHelp();
        }

        private void LoadSchedulersOntoForm()
        {
            // The index is reset to -1 first, so choosing 0 fires
            // comboMachineName_SelectionChanged even if 0 was already selected. With an empty list
            // the index stays at -1 and no server is loaded.
            comboMachineName.SelectedIndex = -1;
            if (Servers.Count > 0)
                comboMachineName.SelectedIndex = 0;
        }

        private void btnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnSaveConfig_Click", SPIBase.EnterExitTraceLevels.Low);

                // Saving needs a server selection, because SaveConnectionChange checks the edited
                // connection against that server.
                SchedulerServiceItem lSelectedItem = (SchedulerServiceItem)comboMachineName.SelectedItem;
                if (lSelectedItem == null)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4612),
                        this, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // Validates and applies the edited connection. Any SPIException it raises skips
                // the write below and is shown by the first catch block.
                SaveConnectionChange();
                // Writes the whole service-config database, then SetButtonStates turns Save and
                // Cancel off once nothing is pending.
                ConfigGlobals.g_CurServiceSet.clsSPIComConfig.WriteXMLDatabase();
                SetButtonStates();
            }
            catch (SPIException ex)
            {
                ConfigGlobals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(ex), this, null,
                        WindowStartupLocation.CenterOwner, null, 400);

            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void numListenPort_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            // Shared with the timeout field, as SubscribeToEvents shows. Changing either numeric
            // value only recomputes button states.
            SetButtonStates();
        }

        private void btnCancelOptions_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {

                // Attached to four Cancel buttons. Each of them reloads only the status web
                // configuration from disk and leaves the service-config database as it is in
                // memory.
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnCancelOptions_Click", SPIBase.EnterExitTraceLevels.Low);

                // The old object is unsubscribed before it is replaced, so it can no longer call
                // SetButtonStates.
                ConfigGlobals.g_StatusWebConfiguration.PropertyChanged -= StatusWebConfiguration_PropertyChanged;
                // Reloads from the same shared folder that Loaded uses, discarding unsaved edits
                // to identification, options and tracing.
                ConfigGlobals.g_StatusWebConfiguration = StatusWebConfiguration.LoadOrCreateConfiguration(SPIBaseSource.cSPI.SharedDataFolderForProductVersion);
                ConfigGlobals.g_StatusWebConfiguration.PropertyChanged += StatusWebConfiguration_PropertyChanged;
                // The tab is rebound directly, because the new object is a different instance from
                // the one the old binding held.
                tabOptions.DataContext = ConfigGlobals.g_StatusWebConfiguration;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Loaded: " + ConfigGlobals.g_StatusWebConfiguration.ToString());

                SetButtonStates();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        /// <summary>
        /// The connection entry whose values are on screen. lstListeners_SelectionChanged and
        /// SaveConnectionChange validate and persist it. Code that changes the selection sets it to
        /// null first, so the entry is not saved again or against the wrong server.
        /// </summary>
        ConnectionConfig m_LastAgentConfig = null;

        /// <summary>
        /// Set by the Closing handler and read by TestAgentConnection between its two steps to end
        /// a test early.
        /// </summary>
        bool m_CancelTest = false;
        /// <summary>
        /// The running test, if any. Closing waits on it, and TestAgentConnection sets it back to
        /// null when finished.
        /// </summary>
        Task m_TestConnectionTask = null;
        /// <summary>
        /// Built up by TestAgentConnection, shown in one alert at its end, then cleared.
        /// </summary>
        string m_TestConnectionMessage = "";

        /// <summary>
        /// Stops tabsMain_SelectionChanged from running again while it changes the selected tab
        /// itself.
        /// </summary>
        bool m_SkipEvents = false;

        private void DiscardChanges()
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.DiscardChanges", SPIBase.EnterExitTraceLevels.Low);

                // Cleared before the combo selections are reset, so the SelectionChanged handlers
                // those resets fire do not try to save the entry being thrown away.
                m_LastAgentConfig = null;

                // With no product selected there is no database to roll back, and only the form is
                // reset.
                if (ConfigGlobals.g_CurServiceSet != null)
                    ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DiscardChanges();

                comboMachineName.SelectedIndex = -1;
                comboListeners.SelectedIndex = -1;
                SetButtonStates();
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // Rethrown after logging, so the Closing handler that calls this reports the
                // failure in its own catch block.
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void SetButtonStates()
        {

            // Expects g_StatusWebConfiguration to be set; m_LocalService may still be null. The
            // local computer gets the named-pipe panel and other servers get the editable connection
            // panel. Names are compared in upper case.
            if (comboMachineName.SelectedItem == null)
            {
                stackConnections.Visibility = Visibility.Collapsed;
                panelNamedPipes.Visibility = Visibility.Collapsed;
                panelNormalConfig.Visibility = Visibility.Collapsed;
            }
            else
            {
                stackConnections.Visibility = Visibility.Visible;
                if (((SchedulerServiceItem)comboMachineName.SelectedItem).ServiceConfig.ComputerNameUpper == MachineName.LocalMachine.ComputerNameUpper)
                {
                    panelNamedPipes.Visibility = Visibility.Visible;
                    panelNormalConfig.Visibility = Visibility.Collapsed;
                }
                else
                {
                    panelNamedPipes.Visibility = Visibility.Collapsed;
                    panelNormalConfig.Visibility = Visibility.Visible;
                }
            }

            // While the discovery check box is disabled, the local entry's discovery flag is
            // forced off.
            if (chkDiscoverOtherServices.IsEnabled == false && m_LocalService != null)
                m_LocalService.DiscoverOtherServices = false;

            // The connection and adapter Save and Cancel buttons all follow one condition: a
            // service set exists and its database has pending changes.
            btnSaveConfig.IsEnabled = ConfigGlobals.g_CurServiceSet != null && ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DBHasChanges;
            btnCancelConfig.IsEnabled = btnSaveConfig.IsEnabled;

            btnCancelAdapters.IsEnabled = btnSaveConfig.IsEnabled;
            btnSaveAdapters.IsEnabled = btnSaveConfig.IsEnabled;

            // The identification buttons follow the configuration's HasChanges flag.
            stackIdButtons.IsEnabled = ConfigGlobals.g_StatusWebConfiguration.HasChanges;
            // The option buttons are also enabled when the check box differs from the stored flag.
            // For example, stored true with the box unchecked gives false != true, so the buttons
            // are enabled; a null IsChecked also counts as different.
            stackOptionButtons.IsEnabled = stackIdButtons.IsEnabled
                    || (m_LocalService != null && chkDiscoverOtherServices.IsChecked != m_LocalService.DiscoverOtherServices);

            // Removing a connection needs a selected entry in the connection list.
            btnConfigRemove.IsEnabled = (comboListeners.SelectedIndex >= 0);

            // The server combo is locked while connection changes are unsaved, so the user cannot
            // switch servers in the middle of an edit.
            comboMachineName.IsEnabled = (btnSaveConfig.IsEnabled == false);
        }

        private void LoadConfigValuesOntoForm()
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.LoadConfigValuesOntoForm", SPIBase.EnterExitTraceLevels.Low);

                // The local computer's entry is found or created even when no server is selected,
                // so the discovery check box and the adapters tab always have a source.
                m_LocalService = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.FindOrCreateServiceConfig(
                    MachineName.LocalMachine.ComputerName,
                    "", SPIStdEnumLib.MFTEnums.AgentConfig_Flags.IsLocalAgent,
                    SPIStdEnumLib.MFTEnums.BindingTypes.Use_Net_Tcp, SPIStdEnumLib.MFTEnums.EncryptionTypes.DefaultLevel, 0,
                    SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.None);
                chkDiscoverOtherServices.IsChecked = m_LocalService.DiscoverOtherServices;

                SchedulerServiceItem lServerItem = (SchedulerServiceItem)comboMachineName.SelectedItem;
                // Without a selected server the connection list is left as it was, but the finally
                // block still rebinds the tabs and refreshes the buttons.
                if (lServerItem == null)
                    return;

                // The connection list shows the selected server's destination configs. The
                // encryption combo gets its fixed list of display choices.
                comboListeners.ItemsSource = lServerItem.ServiceConfig.DestinationConfigs;
                comboEncryption.ItemsSource = ConnectionConfig.DisplayEncryptionTypes;

                if (comboListeners.Items.Count > 0)
                {
                    // Choosing the first entry fires lstListeners_SelectionChanged, which loads
                    // that entry into the edit fields. With no entries, -1 clears them.
                    comboListeners.SelectedIndex = 0;
                }
                else
                {
                    comboListeners.SelectedIndex = -1;
                }

                // Pending changes, which can include a local entry just created above, are written
                // at once. Loading the form therefore leaves DBHasChanges false and the Save
                // buttons off.
                if (ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DBHasChanges == true)
                    ConfigGlobals.g_CurServiceSet.clsSPIComConfig.WriteXMLDatabase();

            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                // Rebinding in finally means the tabs get their data even after an early return or
                // an error above.
                tabOptions.DataContext = ConfigGlobals.g_StatusWebConfiguration;
                tabAdapters.DataContext = m_LocalService;
                lblAdaptersHead.DataContext = this;
                SetButtonStates();

                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void lstListeners_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.lstListeners_SelectionChanged", SPIBase.EnterExitTraceLevels.Low);

                // The previous entry is validated and saved before the selection moves. An
                // SPIException from that save is caught below.
                if (m_LastAgentConfig != null)     // save prior
                    SaveConnectionChange();

                // A null value clears the edit target, for example after a combo reset or a
                // removal, and the edit fields are emptied.
                if (comboListeners.SelectedValue == null)
                {
                    m_LastAgentConfig = null;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            string.Format("No connection selected for {0}", comboMachineName.Text));
                }
                else
                {
                    // The chosen entry becomes the edit target, so the next selection change or
                    // Save validates it.
                    m_LastAgentConfig = (ConnectionConfig)comboListeners.SelectedValue;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(
                           string.Format("Selected connection for {0}:", comboMachineName.Text) + "\r\n" +
                           m_LastAgentConfig.ToString());
                }

                LoadOutboundConnDisplay();
            }
            catch (SPIException ex)
            {
                ConfigGlobals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(ex), this, null,
                        WindowStartupLocation.CenterOwner, null, 400);
                // After a failed save, m_LastAgentConfig still refers to the earlier entry, so the
                // selection is moved back to it and its values stay in view for correction.
                comboListeners.SelectedValue = m_LastAgentConfig;
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }


        /// <summary>
        /// Re-entry guard for SaveConnectionChange. The method is called from selection handlers
        /// and buttons, and its own selection and status updates can raise events that lead back
        /// into it.
        /// </summary>
        private bool m_SaveConnectionChangeBusy = false;

        //======================================================================================
        //======================================================================================
        /// <summary>
        /// Write the connection data updates to the xml file
        /// This is called when we change the machine or accessname
        /// </summary>
        private void SaveConnectionChange()
        {
            if (m_SaveConnectionChangeBusy)
                return;
            m_SaveConnectionChangeBusy = true;

            int nPosn = 0;
            // Read before the try, so the early return below can clear the busy flag itself
            // without going through finally.
            SchedulerServiceItem CurServerItem = (SchedulerServiceItem)comboMachineName.SelectedItem;
            if (CurServerItem == null || m_LastAgentConfig == null)
            {
                m_SaveConnectionChangeBusy = false;
                return;
            }

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.SaveConnectionChange", SPIBase.EnterExitTraceLevels.Low);

                // An entry that belongs to a different server than the one now selected is not
                // saved against that server.
                if (m_LastAgentConfig.ServiceConfigId != CurServerItem.ServiceConfig.ServiceConfigId)
                    return;
                // Named-pipe entries have no user-edited host or port, so nothing is validated or
                // saved for them.
                if (m_LastAgentConfig.BindingType == SPIStdEnumLib.MFTEnums.BindingTypes.Use_Named_Pipe)
                    return;

                // The access name is trimmed first. For example, " server1 " becomes "server1",
                // and a name made only of spaces becomes empty and is rejected below.
                m_LastAgentConfig.AccessName = m_LastAgentConfig.AccessName.Trim();
                if ((m_LastAgentConfig.AccessName ?? "").Length == 0)
                {
                    throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(5705));
                }

                // Only net.tcp and WSDualHttp bindings are accepted at this point; named pipes
                // have already returned above.
                if (m_LastAgentConfig.IsNetTcp == false && m_LastAgentConfig.IsWSDualHttp == false
                    && m_LastAgentConfig.BindingType != SPIStdEnumLib.MFTEnums.BindingTypes.Use_Named_Pipe)
                {
                    throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(5706));
                }

                // The port must lie between 0 and 65535 inclusive. For example, 70000 fails the
                // upper-bound check below and -1 fails this one.
                if (m_LastAgentConfig.Port < 0)
                {
                    throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(5707));
                }

                if (m_LastAgentConfig.Port > 65535)
                {
                    throw new SPIException(SPIBaseSource.cSPI,
                        SPIBaseSource.SPI_Msg(5744) + SPIBaseSource.SPI_Msg(5745));
                }

                // The exact strings "." and "LOCALHOST" are replaced with the local computer name;
                // the comparison is case-sensitive.
                if (m_LastAgentConfig.AccessName == "." || m_LastAgentConfig.AccessName == "LOCALHOST")
                    m_LastAgentConfig.AccessName = MachineName.LocalMachine.ComputerName;

                try
                {
                    // The Uri is built only to check that the host and port form a valid net.tcp
                    // address and is then discarded. A malformed name makes the constructor throw,
                    // which becomes an SPIException with a user-facing message.
                    Uri TestUri = new Uri(string.Format("net.tcp://{0}:{1}", m_LastAgentConfig.AccessName, m_LastAgentConfig.Port));
                }
                catch (Exception)
                {
                    throw new SPIException(SPIBaseSource.cSPI, SPIBaseSource.SPI_Msg(5747));
                }

                // The duplicate check and the write happen only when the database actually has
                // pending changes.
                if (ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DBHasChanges == true)
                {
                    // A non-empty result names the entry already using this access name, and is
                    // put into the error message.
                    string lTestDuplicateAccessName = CurServerItem.ServiceConfig.DuplicateAccessNameUse(
                        m_LastAgentConfig.AccessName);
                    if ((lTestDuplicateAccessName ?? "").Length > 0)
                    {
                        throw new SPIException(SPIBaseSource.cSPI,
                            string.Format(SPIBaseSource.SPI_Msg(6278), lTestDuplicateAccessName) +
                            SPIBaseSource.SPI_Msg(5750) +
                            SPIBaseSource.SPI_Msg(5751));
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            string.Format("Saving changed connection for {0}:", comboMachineName.Text) + "\r\n" +
                            m_LastAgentConfig.ToString());

                    // Clears the UserChanged bit on the entry. The cast converts the agent flag
                    // into the connection's own flag type.
                    m_LastAgentConfig.Flags &= ~(ConnectionConfig.ExFlags)(SPIStdEnumLib.MFTEnums.AgentConfig_Flags.UserChanged);

                    ((SchedulerServiceItem)(comboMachineName.SelectedItem)).ServiceConfig.Flags |=
                        SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.CommUserConnChanged;

                    ConfigGlobals.g_CurServiceSet.clsSPIComConfig.WriteXMLDatabase();
                }

                // The server's service item is replaced: the old one is removed, and one is found
                // or created again under the same computer name. The status connection is then
                // rebuilt with the saved settings and listeners are told the connection status
                // changed.
                string lComputerName = CurServerItem.ComService.ComServerName;
                ConfigGlobals.g_CurServiceSet.RemoveComServiceItem(CurServerItem.ComService);
                CurServerItem.ComService = ConfigGlobals.g_CurServiceSet.FindOrCreateServiceItem(lComputerName, "", SPIStdEnumLib.MFTEnums.AgentConfig_Flags.IsLocalAgent);
                CurServerItem.ConnectionStatusChanged();
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // Rethrown, so callers show SPIExceptions as alerts and other errors through
                // DebugNotify.
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
                // The busy flag is cleared last, after every return path in the try, so the next
                // save is never blocked.
                m_SaveConnectionChangeBusy = false;
            }


        }

        private void LoadOutboundConnDisplay()
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.LoadOutboundConnDisplay", SPIBase.EnterExitTraceLevels.Low);

                // With no entry selected, the fields are cleared and the connection group is
                // hidden.
                if (m_LastAgentConfig == null)
                {
                    txtAccessName.Text = "";
                    numListenPort.Value = 0;
                    comboEncryption.SelectedValue = null;
                    grpConnConfig.Visibility = Visibility.Collapsed;
                    return;
                }

                // For a selected entry, only the group's visibility is set here: it is hidden for
                // named pipes and shown otherwise. This method does not assign the field values.
                if (m_LastAgentConfig.BindingType == SPIStdEnumLib.MFTEnums.BindingTypes.Use_Named_Pipe)
                    grpConnConfig.Visibility = Visibility.Collapsed;
                else
                    grpConnConfig.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }


        private void btnConfigAdd_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnConfigAdd_Click", SPIBase.EnterExitTraceLevels.Low);

                // The current entry is saved first. If validation fails, the SPIException skips
                // the add and is shown as an alert.
                SaveConnectionChange();

                // Adds a new connection to the selected server; without a selection the resulting
                // error goes to DebugNotify.
                ConnectionConfig AddedConfig = ((SchedulerServiceItem)(comboMachineName.SelectedItem)).ServiceConfig.AddConnection();

                // Clearing the edit target before selecting the new entry stops the selection
                // handler from saving the previous entry a second time. The new entry is then set
                // as the target either way.
                m_LastAgentConfig = null;
                comboListeners.SelectedItem = AddedConfig;
                m_LastAgentConfig = AddedConfig;

                ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(5708) +
                        SPIBaseSource.SPI_Msg(5709), null, null,
                        WindowStartupLocation.CenterOwner, null, 400);

            }
            catch (SPIException ex)
            {
                ConfigGlobals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(ex), this,
                    null, WindowStartupLocation.CenterOwner, null, 400);
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void btnConfigRemove_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnConfigRemove_Click", SPIBase.EnterExitTraceLevels.Low);

                // Removal needs a selected entry, and the confirmation must be accepted before
                // anything changes.
                if (comboListeners.SelectedValue == null)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4616),
                        this, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }
                if (!ConfigGlobals.g_WPFThemes.DisplayConfirm(SPIBaseSource.SPI_Msg(4617) +
                        SPIBaseSource.SPI_Msg(4618),
                        this, null, WindowStartupLocation.CenterOwner, null, 400, true))
                    return;

                SchedulerServiceItem lServerItem = (SchedulerServiceItem)(comboMachineName.SelectedItem);
                // The entry is kept in a local variable and the target cleared before the
                // selection reset, so the selection handler does not validate or save an entry
                // that is about to be deleted.
                ConnectionConfig lRemoveConfig = m_LastAgentConfig;
                m_LastAgentConfig = null;
                comboListeners.SelectedIndex = -1;
                comboListeners.SelectedValue = null;
                // Deletes by AgentConfigId through the server's service config; the form keeps no
                // selection afterwards.
                lServerItem.ServiceConfig.DeleteConnection(lRemoveConfig.AgentConfigId);
                m_LastAgentConfig = null;

            }
            catch (SPIException ex)
            {
                ConfigGlobals.g_WPFThemes.DisplayAlert(ex.Message, this,
                        null, WindowStartupLocation.CenterOwner, null, 400);
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }



        private void comboEncryption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.comboEncryption_SelectionChanged", SPIBase.EnterExitTraceLevels.Low);

                // A new encryption choice only re-evaluates which buttons are enabled.
                SetButtonStates();

            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }



        private void comboMachineName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.comboMachineName_SelectionChanged", SPIBase.EnterExitTraceLevels.Low);

                // The edit target is cleared before loading, so the previous server's entry is not
                // saved while the new server is being shown.
                m_LastAgentConfig = null;

                // An index of -1 comes from the resets done elsewhere, and only refreshes the
                // buttons. Any real selection reloads the whole connection view.
                if (comboMachineName.SelectedIndex == -1)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("No machine selected.");
                    SetButtonStates();
                }
                else
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            string.Format("Selecting {0}", comboMachineName.Text));
                    LoadConfigValuesOntoForm();
                }
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void btnNewServer_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnNewServer_Click", SPIBase.EnterExitTraceLevels.Low);

                // The selection is cleared before the dialog opens, so the old server's connection
                // view is gone while a new one is added.
                comboMachineName.SelectedIndex = -1;

                var dlg1 = new ServerAddForm();
                dlg1.Owner = this;
                dlg1.Icon = this.Icon;

                ProductItem apprItem = (ProductItem)comboApp.SelectedItem;

                // The add dialog receives the selected product. An empty or null name means
                // nothing was added, and the handler stops.
                string lServerName = dlg1.AddNewServer(apprItem);
                if ((lServerName ?? "").Length == 0)
                    return;

                // Finds or creates the config for the entered name, then sets the RuntimeEntry and
                // ShowOnLauncher flags. ShowOnLauncher is one of the two flags that make
                // LoadServersList include the server.
                ServiceConfig NewServiceConfig = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.FindOrCreateServiceConfig2(lServerName, true,
                    lDeploymentPath: "", lFlags: SPIStdEnumLib.MFTEnums.AgentConfig_Flags.IsLocalAgent);

                NewServiceConfig.Flags |= SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.RuntimeEntry;
                NewServiceConfig.Flags |= SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.ShowOnLauncher;

                LoadServersList();

                // After the list is rebuilt, the new server is found by a case-insensitive name
                // match and selected. That selection fires comboMachineName_SelectionChanged,
                // which loads its connections.
                for (int ii = 0; ii < comboMachineName.Items.Count; ii++)
                {
                    if (((SchedulerServiceItem)comboMachineName.Items[ii]).ServiceConfig.ComputerName.ToUpperInvariant() ==
                            NewServiceConfig.ComputerName.ToUpperInvariant())
                    {
                        comboMachineName.SelectedIndex = ii;
                        break;
                    }
                }

                SetButtonStates();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
                // The busy indicator is turned off after an error, so the window does not stay
                // blocked.
                BusyIndicator.IsBusy = false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnTestConnection_Click", SPIBase.EnterExitTraceLevels.Low);

                // Pending edits are validated and written first, so the test runs against the
                // saved connection settings.
                if (ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DBHasChanges == true)
                {
                    SaveConnectionChange();
                    ConfigGlobals.g_CurServiceSet.clsSPIComConfig.WriteXMLDatabase();
                    SetButtonStates();
                }

                // The server and product are read here, on the UI thread, and passed into the
                // task. The task body therefore never reads the combo boxes.
                SchedulerServiceItem ServerItem = (SchedulerServiceItem)(comboMachineName.SelectedItem);
                BusyIndicator.BusyContent = string.Format(SPIBaseSource.SPI_Msg(4619),
                    ServerItem.ComService.DisplayName(false));
                BusyIndicator.IsBusy = true;

                ProductItem CurProductInfo = (ProductItem)comboApp.SelectedItem;

                // The cancel flag is reset before each test, so a cancel left over from an earlier
                // test does not stop this one.
                m_CancelTest = false;
                // The task returned here is stored, so the Closing handler can wait for it.
                m_TestConnectionTask = SPIBaseSource.cSPI.StartNewTask(
                    () => { TestAgentConnection(ServerItem, CurProductInfo); });
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }



        private void btnDeleteServer_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnDeleteServer_Click", SPIBase.EnterExitTraceLevels.Low);

                SchedulerServiceItem CurServerItem = (SchedulerServiceItem)(comboMachineName.SelectedItem);
                if (CurServerItem == null)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(2170),
                        this, null, WindowStartupLocation.CenterOwner, null, 400);
                    comboMachineName.Focus();
                    return;
                }

                if (!ConfigGlobals.g_WPFThemes.DisplayConfirm(
                    string.Format(SPIBaseSource.SPI_Msg(6279), CurServerItem.DisplayName) +
                    SPIBaseSource.SPI_Msg(4618),
                    this, null, WindowStartupLocation.CenterOwner, null, 400, true))
                    return;

                // The selections are cleared before removing anything, so no handler works on the
                // server being deleted.
                comboMachineName.SelectedIndex = -1;
                comboListeners.SelectedIndex = -1;
                comboListeners.SelectedValue = null;

                // Removes the server from the bound list, from the service set and from the config
                // database, then rebuilds the list from the remaining configs.
                ConfigGlobals.g_Servers.Remove(CurServerItem);
                ConfigGlobals.g_CurServiceSet.RemoveComServiceItem(CurServerItem.ComService);
                ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DeleteServiceConfig(CurServerItem.ServiceConfig.ServiceConfigId);

                LoadServersList();

                comboMachineName.SelectedIndex = -1;

                // wait a bit for the status connection to drop
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Thread.Sleep(500);
                    SetButtonStates();
                }));
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }



        private void TestAgentConnection(SchedulerServiceItem ServerItem, ProductItem CurProductInfo)
        {
            int NPosn = 0;

            // Declared outside the try, so finally can decide whether to drop the connection.
            ComServiceItem SvcTestDir = null;
            bool lPreexisting = false;

            try
            {
                // The test has two steps: a status request, then a GetSchProgramStatus command.
                // Each failure is turned into an SPIException and added to the message rather than
                // thrown, so finally always shows one alert.
                m_TestConnectionMessage = "";

                NPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.TestAgentConnection", SPIBase.EnterExitTraceLevels.Low);

                SvcTestDir = ServerItem.ComService;

                SPIException TestEx = null;

                try
                {
                    // Records whether a status connection already existed before the test. Finally
                    // uses this to drop only a connection the test itself opened.
                    lPreexisting = SvcTestDir.StatusConnected;
                    SvcTestDir.StatusGetServiceStatus();
                }
                catch (Exception ex)
                {
                    TestEx = new SPIException(SPIBaseSource.cSPI,
                        ex, 0, "", SPIBase.EventSeverity.Critical, SPIBase.EventCategory.AgentConsole_Wizard, "");
                }

                // When the first step fails, the message depends on the product: HubSvc gets the
                // hub wording and any other product gets the communications-service wording. The
                // exception text is appended and the second step is skipped.
                if (TestEx != null)
                {
                    if (CurProductInfo.ProductId == SPIBase.ProductIds.HubSvc)
                    {
                        m_TestConnectionMessage = string.Format("Unable to connect to the MFT Hub Service on {0}. ", SvcTestDir.DisplayName(false)) +
                            "The Hub Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ";
                    }
                    else
                    {
                        m_TestConnectionMessage = string.Format("Unable to connect to the SureSync Communications Service on {0}. ", SvcTestDir.DisplayName(false)) +
                        "The Communications Service may not be running, communications may be blocked, or you may have specified the DNS name or IP address incorrectly. ";
                    }
                    m_TestConnectionMessage += "\r\n" + SPIException.SPI_ExceptionMessage(TestEx);
                    return;
                }
                else
                {
                    if (CurProductInfo.ProductId == SPIBase.ProductIds.HubSvc)
                    {
                        m_TestConnectionMessage = string.Format("Successfully connected to the MFT Hub Service on {0}. ", SvcTestDir.DisplayName(false));
                    }
                    else
                    {
                        m_TestConnectionMessage = string.Format("Successfully connected to the SureSync Communications Service on {0}. ", SvcTestDir.DisplayName(false));
                    }
                }

                // Cancellation is checked only here, between the two steps. A request already in
                // progress is not interrupted.
                if (m_CancelTest == true)
                {
                    m_TestConnectionMessage += "\r\n" + SPIBaseSource.SPI_Msg(4625);
                    return;
                }

                CommandRequest lRequest = new CommandRequest();
                lRequest.CommandType = CommandRequest.CommandTypes.GetSchProgramStatus;

                try
                {
                    SvcTestDir.StatusSendCommand(lRequest);
                }
                catch (Exception ex)
                {
                    TestEx = new SPIException(SPIBaseSource.cSPI,
                        ex, 0, "", SPIBase.EventSeverity.Critical, SPIBase.EventCategory.AgentConsole_Wizard, "");
                }

                // For HubSvc, only a failure adds text. For other products, a stock message is
                // always appended, one for failure and another for success.
                if (CurProductInfo.ProductId == SPIBase.ProductIds.HubSvc)
                {
                    if (TestEx != null)
                    {
                        m_TestConnectionMessage += "\r\nAn error occurred when trying to subscribe to status from your Hub service. ";
                        m_TestConnectionMessage += "\r\n" + SPIException.SPI_ExceptionMessage(TestEx);
                    }
                }
                else
                {
                    if (TestEx != null)
                        m_TestConnectionMessage += "\r\n" + SPIBaseSource.SPI_Msg(5375);
                    else
                        m_TestConnectionMessage += "\r\n" + SPIBaseSource.SPI_Msg(5376);
                }

            }
            catch (Exception ex)
            {
                // Errors outside the two guarded steps replace the whole message with a generic
                // failure text naming the computer, or a stock name when no server item was given.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                string lComputerName = SPIBaseSource.SPI_Msg(4626);
                if (ServerItem != null)
                    lComputerName = ServerItem.ComService.MachineName.ComputerName;

                m_TestConnectionMessage = SPIBaseSource.SPI_Msg(2196, lComputerName)
                    + SPIBaseSource.SPI_Msg(2197) + SPIBaseSource.cSPI.SPIErr_Description;
            }

            finally
            {
                try
                {
                    // close the net.tcp connection here, it stays alive tooo long.
                    if (SvcTestDir != null && SvcTestDir != ConfigGlobals.g_CurServiceSet.LocalServiceItem)
                    {
                        if (lPreexisting == false)
                        {
                            bool lLeaveRegistered = false;
                            SvcTestDir.DropConnections(lLeaveRegistered);
                        }
                    }
                }
                catch (Exception Ex2)
                {
                    // go ahead and eat this, most likely not an issue
                }
                // The busy indicator is a UI control, so it is cleared through the dispatcher.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    BusyIndicator.IsBusy = false;
                }));
                // The task clears its own field, which tells the Closing handler that no test is
                // running.
                m_TestConnectionTask = null;

                ConfigGlobals.g_WPFThemes.DisplayAlert(m_TestConnectionMessage, this,
                    null, WindowStartupLocation.CenterOwner, null, 400);
                m_TestConnectionMessage = "";

                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }



        private void txtAccessName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // SetButtonStates sets Save and Cancel from DBHasChanges. This handler then enables
            // both on any text change, and applies the server-combo lock again using the new
            // value.
            SetButtonStates();
            btnSaveConfig.IsEnabled = true;
            btnCancelConfig.IsEnabled = true;

            comboMachineName.IsEnabled = (btnSaveConfig.IsEnabled == false);
        }

        #endregion

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the window within the screen after each resize.
            WPFScreen.FitOntoScreen(this, e);
        }

        #region Command line parameter processing

        /// <summary>
        /// Process the command line text and determine if any parameters were specified.
        /// /T or /TW             Enables tracing of configuration program
        /// /P&lt;trace folder&gt;      Folder for the trace files
        /// </summary>
        /// <returns>True if the program is to continue, false if the program is to stop.</returns>
        private bool ProcessCommandLine()
        {
            bool lResult = false;
            string lUCase = null;
            string lToken = null;
            string lFormat = null;
            string lTraceFolder = "";
            bool lEnableDefaultTracing = false;
            bool lEnableTracing = false;
            StringBuilder sbMessage = new StringBuilder(512);
            int nPosn = 0;

            lResult = false;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.ProcessCommandLine", SPIBase.EnterExitTraceLevels.Low);

                // Environment.CommandLine includes the program path as its first token. That token
                // is read and discarded before the loop.
                string lCmdLineString = System.Environment.CommandLine;
                string lUnmodifiedCmdLine = lCmdLineString;
                lUCase = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref lCmdLineString, " ")).Trim(' ');

                while ((lCmdLineString ?? "").Length != 0)
                {
                    lUCase = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref lCmdLineString, " ")).Trim(' ');
                    if ((lUCase ?? "").Length != 0)
                    {
                        // The switch is the first two characters in upper case, and the value is
                        // whatever follows them. For example, "/tw" gives "/T" and "W", and
                        // "/PC:\Logs" gives "/P" and "C:\Logs".
                        lToken = (SPIBase.Left(lUCase, 2) ?? "").ToUpper();

                        if ((lUCase ?? "").Length > 2)
                        {
                            string lCopy = SPIBase.Mid(lUCase, 3);
                            lFormat = System.Convert.ToString(SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref lCopy, " ")).Trim(' ');
                        }
                        else
                        {
                            lFormat = "";
                        }
                        switch (lToken)
                        {
                            case "/T":
                                // After /T, the value W turns on full tracing and an empty value
                                // turns on default tracing. Any other value is recorded as an
                                // error.
                                switch ((lFormat ?? "").ToUpper())
                                {
                                    case "W":
                                        lEnableTracing = true;
                                        break;
                                    case "":
                                        lEnableDefaultTracing = true;
                                        break;
                                    default:
                                        sbMessage.Append(string.Format(SPIBaseSource.SPI_Msg(2825), lToken, lFormat));
                                        sbMessage.Append(Environment.NewLine);
                                        // In C#, continue inside a switch moves on to the next
                                        // iteration of the enclosing while loop, so the rest of
                                        // this token's processing is skipped.
                                        continue;
                                }
                                break;
                            case "/P":
                                // Only the first /P is used; a second /P is reported as an error
                                // and ignored.
                                if ((lTraceFolder ?? "").Length > 0)
                                {
                                    sbMessage.Append(string.Format(SPIBaseSource.SPI_Msg(2838), lToken));
                                    sbMessage.Append(Environment.NewLine);
                                    continue;
                                }
                                lTraceFolder = lFormat;
                                break;

                            default:
                                // Any other switch is reported with the whole token as typed.
                                sbMessage.Append(string.Format(SPIBaseSource.SPI_Msg(2841), lUCase));
                                sbMessage.Append(System.Environment.NewLine);
                                break;
                        }
                    }
                }

                // A /P folder overrides the trace folder set from the configuration in Loaded.
                if (!string.IsNullOrEmpty(lTraceFolder))
                    SPIBaseSource.cSPI.cSPILog.LogFolder = lTraceFolder;

                // The log is started here only if it is not already open. /TW uses the same
                // arguments as the constructor and /T uses 0, as the TraceApp option does.
                if (!SPIBaseSource.cSPI.cSPILog.LogIsOpen())
                {
                    if (lEnableTracing)
                        SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);
                    else if (lEnableDefaultTracing)
                        SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);
                }

                // The unmodified command line is always logged, before any errors are reported.
                SPIBaseSource.cSPI.cSPILog.InsertMsg("Command Line: " + lUnmodifiedCmdLine);

                // Any parse message is shown in a single DebugNotify and makes the result false.
                // Only a command line with no errors returns true.
                if (sbMessage.Length > 0)
                {
                    ConfigGlobals.g_WPFThemes.DebugNotify(null, null, sbMessage.ToString());
                }
                else
                    lResult = true;
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }

            SPIBaseSource.cSPI.SPIExit(nPosn);

            return lResult;
        }

        #endregion

        public void LoadServersList()
        {
            // Calls from other threads are re-posted to the UI thread and return at once. The list
            // is therefore rebuilt later, not when the call returns.
            if (Thread.CurrentThread != this.Dispatcher.Thread)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    LoadServersList();
                }));
                return;
            }

            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.LoadServersList", SPIBase.EnterExitTraceLevels.Low);

                List<SchedulerServiceItem> lServerItems = new List<SchedulerServiceItem>();
                foreach (ServiceConfig ConfigItem in ConfigGlobals.g_CurServiceSet.clsSPIComConfig.ServiceConfigList())
                {
                    // Only configs flagged CommUserConnChanged or ShowOnLauncher are listed; other
                    // entries in the database are hidden from this window.
                    if ((ConfigItem.Flags & SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.CommUserConnChanged) != 0 ||
                        (ConfigItem.Flags & SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.ShowOnLauncher) != 0)
                    {
                        // Duplicates are detected by upper-case computer name. For example, "srv1"
                        // and "SRV1" produce one row, using the first config found.
                        bool lAlreadyListed = lServerItems.Any(lItem =>
                            lItem.ComService.MachineName.ComputerNameUpper == ConfigItem.ComputerName.ToUpperInvariant());
                        if (!lAlreadyListed)
                        {
                            // Each listed server is paired with a status service item for the same
                            // computer, flagged as a StatusMon entry.
                            ComServiceItem lComService = ConfigGlobals.g_CurServiceSet.FindOrCreateServiceItem(ConfigItem.ComputerName,
                                SPIStdEnumLib.MFTEnums.Server_ServiceConfigsFlags.StatusMonEntry, "",
                                SPIStdEnumLib.MFTEnums.AgentConfig_Flags.IsLocalAgent);
                            lServerItems.Add(new SchedulerServiceItem(ConfigItem, lComService));
                        }
                    }
                }

                // Built and sorted in a separate list first, then copied into the bound
                // collection. The combo therefore sees one clear followed by items in sorted
                // order.
                lServerItems.Sort();
                ConfigGlobals.g_Servers.Clear();
                foreach (SchedulerServiceItem lItem in lServerItems)
                    ConfigGlobals.g_Servers.Add(lItem);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        #region Transfer objects

        /// <summary>
        /// The local computer's service config, set by LoadConfigValuesOntoForm and cleared by
        /// reset. SetButtonStates and Closing check it for null.
        /// </summary>
        private ServiceConfig m_LocalService = null;

        /// <summary>
        /// One product choice for the product combo. ToString supplies the display text and
        /// ProductId supplies the selected value.
        /// </summary>
        public class ProductItem
        {
            public SPIBase.ProductIds ProductId { get; set; }
            public string ProductName { get; set; }

            public override string ToString()
            {
                return ProductName;
            }
        }

        private List<ProductItem> _ProductList = new List<ProductItem>();
        public List<ProductItem> ProductList
        {
            get { return _ProductList; }
            set { _ProductList = value; }
        }


        #endregion





        private void btnSaveOptions_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnSaveOptions_Click", SPIBase.EnterExitTraceLevels.Low);

                // When the configuration has changes, every text field is trimmed before it is
                // checked. A thumbprint then clears the secret, so certificate mode wins, as it
                // does in Loaded.
                if (ConfigGlobals.g_StatusWebConfiguration.HasChanges == true)
                {

                    ConfigGlobals.g_StatusWebConfiguration.EntraTenantId = (ConfigGlobals.g_StatusWebConfiguration.EntraTenantId ?? string.Empty).Trim(); ;
                    ConfigGlobals.g_StatusWebConfiguration.EntraClientId = (ConfigGlobals.g_StatusWebConfiguration.EntraClientId ?? string.Empty).Trim(); ;
                    ConfigGlobals.g_StatusWebConfiguration.EntraRedirectUri = (ConfigGlobals.g_StatusWebConfiguration.EntraRedirectUri ?? string.Empty).Trim(); ;
                    ConfigGlobals.g_StatusWebConfiguration.EntraPostLogoutRedirectUriComplete = (ConfigGlobals.g_StatusWebConfiguration.EntraPostLogoutRedirectUriComplete ?? string.Empty).Trim(); ;
                    ConfigGlobals.g_StatusWebConfiguration.GraphClientCertThumbprint = (ConfigGlobals.g_StatusWebConfiguration.GraphClientCertThumbprint ?? string.Empty).Trim(); ;
                    ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret = (ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret ?? string.Empty).Trim(); ;
                    ConfigGlobals.g_StatusWebConfiguration.TraceFolder = (ConfigGlobals.g_StatusWebConfiguration.TraceFolder ?? string.Empty).Trim(); ;

                    if (!string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.GraphClientCertThumbprint))
                        ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret = string.Empty;
                }

                // With Entra ID logins allowed, the tenant, client id and redirect URL are checked
                // in turn. The first failure shows an alert and stops the save, with the trimmed
                // values still in memory.
                if (ConfigGlobals.g_StatusWebConfiguration.AllowEntraIdLogin)
                {
                    if (string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.EntraTenantId))
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert("A Tenant Id is required when using Microsoft Entra Id logins. ",
                            null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }
                    Guid TestTenantGuid = Guid.Empty;
                    // The tenant is lower-cased first, so "Organizations" is accepted as
                    // "organizations". Any other tenant must parse as a GUID.
                    string lTestTenant = ConfigGlobals.g_StatusWebConfiguration.EntraTenantId.ToLowerInvariant();
                    if (lTestTenant != "organizations" && Guid.TryParse(lTestTenant, out TestTenantGuid) == false)
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert("The Tenant Id is not valid. ",
                            null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }

                    if (string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.EntraClientId))
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert("An Application (client) Id is required when using Microsoft Entra Id logins. ",
                            null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }
                    Guid TestClientGuid = Guid.Empty;
                    // The client id must be a GUID; "organizations" is not accepted here.
                    if (Guid.TryParse(ConfigGlobals.g_StatusWebConfiguration.EntraClientId, out TestClientGuid) == false)
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert("The Application (client) Id is not valid. ",
                            null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }
                    if (string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.EntraRedirectUri))
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert("A redirect URL is required when using Microsoft Entra Id logins. ",
                            null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }

                    // When neither a certificate nor a secret is given, the user is asked whether
                    // to go on. The save stops only if the user declines.
                    if (string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.GraphClientCertThumbprint) &&
                        string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret) &&
                        ConfigGlobals.g_WPFThemes.DisplayConfirm("You did not specify a Client Certificate or Client Secret. You will not be able to assocate Microsoft Entra groups with permissions. " + "\r\n" + "Do you want to continue anyway? ",
                        null, null, WindowStartupLocation.CenterOwner, null, 400, true) == false)
                    {
                        return;
                    }

                }

                if (!string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.TraceFolder))
                {
                    try
                    {
                        // A relative trace folder is rejected. A rooted one is normalized with
                        // GetFullPath; for example, "C:\Logs\..\Trace" becomes "C:\Trace". It is
                        // then created if it does not exist, and any failure is shown and stops
                        // the save.
                        if (System.IO.Path.IsPathRooted(ConfigGlobals.g_StatusWebConfiguration.TraceFolder) == false)
                        {
                            ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(6734),
                                null, null, WindowStartupLocation.CenterOwner, null, 400);
                            return;
                        }

                        ConfigGlobals.g_StatusWebConfiguration.TraceFolder = System.IO.Path.GetFullPath(ConfigGlobals.g_StatusWebConfiguration.TraceFolder);

                        if (!System.IO.Directory.Exists(ConfigGlobals.g_StatusWebConfiguration.TraceFolder))
                            System.IO.Directory.CreateDirectory(ConfigGlobals.g_StatusWebConfiguration.TraceFolder);
                    }
                    catch (Exception ex)
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(6735) + "\r\n" + SPIException.SPI_ExceptionMessage(ex),
                            null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }
                }

                // The folder is applied to this program's own log even when it is empty. The log
                // is then started or stopped to match TraceApp.
                SPIBaseSource.cSPI.cSPILog.LogFolder = ConfigGlobals.g_StatusWebConfiguration.TraceFolder;
                if (ConfigGlobals.g_StatusWebConfiguration.TraceApp == true)
                    SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);
                else
                    SPIBaseSource.cSPI.cSPILog.LogStop();

                if (ConfigGlobals.g_StatusWebConfiguration.HasChanges == true)
                {
                    // A non-empty secret is passed through SPICrypto's TranslateTo before saving,
                    // unless it already begins with the prefix checked here.
                    if ((string.IsNullOrEmpty(ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret) == false)
                            && !ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret.StartsWith("*8"))
                    {
                        ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret,
                            2);
                    }

                    // Saved to the same shared folder that Loaded and the Cancel buttons read
                    // from.
                    ConfigGlobals.g_StatusWebConfiguration.SaveConfiguration(SPIBaseSource.cSPI.SharedDataFolderForProductVersion);

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Saved: " + ConfigGlobals.g_StatusWebConfiguration.ToString());
                }
                // The discovery check box is copied to the local entry only when it differs. A
                // null IsChecked is stored as false, and the database is written if anything is
                // pending.
                if (ConfigGlobals.g_CurServiceSet != null)
                {
                    if (chkDiscoverOtherServices.IsChecked != m_LocalService.DiscoverOtherServices)
                        m_LocalService.DiscoverOtherServices = chkDiscoverOtherServices.IsChecked == true;

                    if (ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DBHasChanges == true)
                        ConfigGlobals.g_CurServiceSet.clsSPIComConfig.WriteXMLDatabase();
                }

                ConfigGlobals.g_WPFThemes.DisplayAlert("Changes to identification values and website tracing will not take affect until you restart the Status Web website. ",
                    null, null, WindowStartupLocation.CenterOwner, null, 400);

                SetButtonStates();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        #region Reset Config

        private void btnResetConfig_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnResetConfig_Click", SPIBase.EnterExitTraceLevels.Low);

                // Reset is refused while either Save button is enabled, so unsaved edits are never
                // lost without warning.
                if (btnSaveConfig.IsEnabled | btnSaveOptions.IsEnabled)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(5752),
                        null, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // The confirmation wording depends on whether discovery of other services is on.
                if (m_LocalService.DiscoverOtherServices == true)
                {
                    if (!ConfigGlobals.g_WPFThemes.DisplayConfirm(SPIBaseSource.SPI_Msg(6736) +
                            SPIBaseSource.SPI_Msg(6737),
                            null, null, WindowStartupLocation.CenterOwner, null, 400, true))
                        return;
                }
                else
                {
                    if (!ConfigGlobals.g_WPFThemes.DisplayConfirm(SPIBaseSource.SPI_Msg(6736) +
                            SPIBaseSource.SPI_Msg(6738),
                            null, null, WindowStartupLocation.CenterOwner, null, 400, true))
                        return;
                }

                // The server list and local entry are cleared before the database file is deleted.
                // During the Close that follows, the no-servers warning in the Closing handler is
                // skipped because m_LocalService is null.
                Servers.Clear();
                m_LocalService = null;
                ConfigGlobals.g_CurServiceSet.clsSPIComConfig.DeleteXMLDatabase(SPIBaseSource.cSPI);

                ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(6503) +
                    SPIBaseSource.SPI_Msg(6504),
                    null, null, WindowStartupLocation.CenterOwner, null, 400);
                Close();

            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        #endregion

        /// <summary>
        /// The tab that was selected before the current change. It is used to go back when the user
        /// declines leaving unsaved changes.
        /// </summary>
        private Telerik.Windows.Controls.RadTabItem tabsMain_SelectionChanged_PriorTab = null;

        private void tabsMain_SelectionChanged(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            // This check happens before the try, so a selection change raised by this handler
            // itself returns without logging.
            if (m_SkipEvents)
                return;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.tabsMain_SelectionChanged", SPIBase.EnterExitTraceLevels.Low);

                m_SkipEvents = true;
                // The buttons are refreshed first, so HasUnsavedChanges reflects the latest edits.
                SetButtonStates();

                // The prompt appears only when there are unsaved changes, a previous tab is known,
                // and the new tab is a different one.
                if (HasUnsavedChanges && tabsMain_SelectionChanged_PriorTab != null &&
                    tabsMain_SelectionChanged_PriorTab != tabsMain.Items[tabsMain.SelectedIndex])
                {
                    if (!ConfigGlobals.g_WPFThemes.DisplayConfirm(
                        string.Format(SPIBaseSource.SPI_Msg(4861), System.Convert.ToString(tabsMain_SelectionChanged_PriorTab.Header)) +
                        "\r\n\r\n" + SPIBaseSource.SPI_Msg(4862), this, null, WindowStartupLocation.CenterOwner, null, 400, false))
                    {
                        // Moving back to the previous tab raises SelectionChanged again;
                        // m_SkipEvents makes that call return at once. Finally clears the flag
                        // even on this early return.
                        tabsMain.SelectedItem = tabsMain_SelectionChanged_PriorTab;
                        return;
                    }

                    // After the user agrees to leave, the connection view is reloaded from the
                    // current in-memory database. Pending connection changes are not discarded
                    // here.
                    LoadConfigValuesOntoForm();
                }
                tabsMain_SelectionChanged_PriorTab = (RadTabItem)tabsMain.Items[tabsMain.SelectedIndex];

                if (tabsMain_SelectionChanged_PriorTab.Name == "tabLicense")
                {
                    // License data is created on the first visit to the license tab, and the tab
                    // is bound to it. The license buttons below rely on this having happened.
                    if (ConfigGlobals.g_cLicenseData == null)
                    {
                        ConfigGlobals.g_cLicenseData = new LicenseData();
                        tabLicense.DataContext = ConfigGlobals.g_cLicenseData;
                    }
                }
                WPFScreen.FitOntoScreen(this);
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                m_SkipEvents = false;
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void chkTraceIO_Click(object sender, RoutedEventArgs e)
        {
            // Shared by three check boxes: trace website, discover other services and include
            // stand-alone jobs.
            SetButtonStates();
        }

        private void txtTracePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetButtonStates();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            int lPosn = 0;
            try
            {
                lPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.MainWindow_Closed", SPIBase.EnterExitTraceLevels.Low);

                // StatusMon is disposed and cleared first. SPIBase is disposed last, in finally,
                // after its own exit trace, since no SPI call may follow.
                if (ConfigGlobals.g_StatusMon != null)
                {
                    ConfigGlobals.g_StatusMon.Dispose();
                    ConfigGlobals.g_StatusMon = null;
                }
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(lPosn);
                SPIBaseSource.cSPI.Dispose();
            }
        }

        private void btnLicenseActivate_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnLicenseActivate_Click", SPIBase.EnterExitTraceLevels.Low);

                // The license object exists once the license tab has been shown, which is where
                // these buttons are.
                ConfigGlobals.g_cLicenseData.ActivateLicense();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void btnLicenseExportReq_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnLicenseExportReq_Click", SPIBase.EnterExitTraceLevels.Low);

                ConfigGlobals.g_cLicenseData.ExportActivation();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void btnLicenseExportExcel_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnLicenseExportExcel_Click", SPIBase.EnterExitTraceLevels.Low);

                ConfigGlobals.g_cLicenseData.LicenseExportExcel();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void btnLicenseImport_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnLicenseImport_Click", SPIBase.EnterExitTraceLevels.Low);

                ConfigGlobals.g_cLicenseData.ImportLicense();

            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void comboApp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.comboApp_SelectionChanged", SPIBase.EnterExitTraceLevels.Low);

                // A selected product finds its service set in StatusMon by ProductId, or adds a
                // new set when none matches. The tabs are then enabled and the server, connection
                // and adapter views reloaded.
                if (comboApp.SelectedIndex >= 0)
                {
                    SPIBase.ProductIds lProdcut = (SPIBase.ProductIds)comboApp.SelectedValue;
                    ConfigGlobals.g_CurServiceSet = null;

                    foreach (ComServiceSet lSet in ConfigGlobals.g_StatusMon.ServiceSets)
                    {
                        if (lSet.clsSPIComConfig.ProductId == lProdcut)
                        {
                            ConfigGlobals.g_CurServiceSet = lSet;
                            break;
                        }
                    }

                    if (ConfigGlobals.g_CurServiceSet == null)
                        ConfigGlobals.g_CurServiceSet = ConfigGlobals.g_StatusMon.AddServerSet(lProdcut);

                    tabConnections.IsEnabled = true;
                    tabAdapters.IsEnabled = true;
                    LoadServersList();
                    LoadSchedulersOntoForm();
                    LoadConfigValuesOntoForm();
                    listAdapters.ItemsSource = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.AllAdapters;
                }
                else
                {
                    // With no product, the connection and adapter tabs are disabled and the
                    // current set is cleared. Members that read g_CurServiceSet cannot be used
                    // until a product is chosen.
                    tabConnections.IsEnabled = false;
                    tabAdapters.IsEnabled = false;
                    ConfigGlobals.g_CurServiceSet = null;

                }

                // The three product-dependent properties have no notification of their own, so
                // their names are raised here after every product change.
                OnWinPropertyChanged("SelectServerPrompt");
                OnWinPropertyChanged("ConfigureProductPrompt");
                OnWinPropertyChanged("StandAloneVisibility");
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void btnSaveAdapters_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Low);

                // Writes the whole service-config database, including any pending connection
                // changes as well as adapter choices.
                ConfigGlobals.g_CurServiceSet.clsSPIComConfig.WriteXMLDatabase();

                SetButtonStates();
            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        bool EventsSubscribed = false;
        private void SubscribeToEvents()
        {
            // The flag makes repeat calls do nothing, so no handler is attached twice.
            if (EventsSubscribed) return;
            EventsSubscribed = true;

            Closing += MainWindow_Closing;
            Loaded += MainWindow_Loaded;
            btnSaveConfig.Click += btnSaveConfig_Click;
            numListenPort.ValueChanged += numListenPort_ValueChanged;
            // The timeout field shares the port handler; both only refresh button states.
            numTimeoutSeconds.ValueChanged += numListenPort_ValueChanged;

            // All four Cancel buttons share one handler, which reloads only the status web
            // configuration.
            btnCancelConfig.Click += btnCancelOptions_Click;
            btnCancelId.Click += btnCancelOptions_Click;
            btnCancelOptions.Click += btnCancelOptions_Click;
            btnCancelAdapters.Click += btnCancelOptions_Click;
            comboListeners.SelectionChanged += lstListeners_SelectionChanged;
            btnConfigAdd.Click += btnConfigAdd_Click;
            btnConfigRemove.Click += btnConfigRemove_Click;
            comboEncryption.SelectionChanged += comboEncryption_SelectionChanged;
            comboMachineName.SelectionChanged += comboMachineName_SelectionChanged;
            btnNewServer.Click += btnNewServer_Click;

            btnTestConnection.Click += btnTestConnection_Click;
            btnDeleteServer.Click += btnDeleteServer_Click;
            txtAccessName.TextChanged += txtAccessName_TextChanged;

            SizeChanged += MainWindow_SizeChanged;

            // The identification and options Save buttons share btnSaveOptions_Click, which
            // validates and saves both groups together.
            btnSaveId.Click += btnSaveOptions_Click;
            btnSaveOptions.Click += btnSaveOptions_Click;

            btnResetConfig.Click += btnResetConfig_Click;
            tabsMain.SelectionChanged += tabsMain_SelectionChanged;
            chkTraceWebsite.Click += chkTraceIO_Click;
            chkDiscoverOtherServices.Click += chkTraceIO_Click;
            chkIncludeStandAloneJobs.Click += chkTraceIO_Click;
            txtTracePath.TextChanged += txtTracePath_TextChanged;

            Closed += MainWindow_Closed;

            btnLicenseActivate.Click += btnLicenseActivate_Click;
            btnLicenseExportReq.Click += btnLicenseExportReq_Click;
            btnLicenseExportExcel.Click += btnLicenseExportExcel_Click;
            btnLicenseImport.Click += btnLicenseImport_Click;

            comboApp.SelectionChanged += comboApp_SelectionChanged;


            btnSaveAdapters.Click += btnSaveAdapters_Click;
        }


        ////////////////////////////////////////////////////////////////////
        //Graph / Azure / Entra Handlers

        private void txtGraphSecret_PasswordChanged(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.txtGraphSecret_PasswordChanged", SPIBase.EnterExitTraceLevels.Low);

                // PasswordBox.Password is not a dependency property and cannot be data-bound, so
                // each change is copied into the configuration by hand.
                ConfigGlobals.g_StatusWebConfiguration.GraphClientSecret = txtGraphSecret.Password;

            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        private void linkEntraHelp_Click(object sender, RoutedEventArgs e)
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter("MainWindow.linkEntraHelp_Click", SPIBase.EnterExitTraceLevels.Low);

                // Opens the URI that the clicked Hyperlink carries in its NavigateUri.
                StartProcessForUrl(((System.Windows.Documents.Hyperlink)sender).NavigateUri.AbsoluteUri);

            }
            catch (Exception ex)
            {
                ConfigGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        public void StartProcessForUrl(string url)
        {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("StartProcessForUrl url={0}", url));

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // On Windows, the URL is opened through the shell; UseShellExecute must be true
                // for Process.Start to open a URL on .NET Core and later.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }
            // Linux opens the URL with xdg-open and macOS with open. Any other platform throws.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start("xdg-open", url);
                return;
            }
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", url);
                return;
            }
            throw new ApplicationException("OS Platform was not recognized. ");
        }
    }
}
