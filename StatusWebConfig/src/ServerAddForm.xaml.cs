/*
 * Runs a modal WPF dialog in which the user picks either the local machine or a remote server
 * running the selected product's service, tests a remote connection, and hands back the chosen
 * server name. AddNewServer sets the label and restores the last name and folder paths from module
 * settings, then calls ShowDialog. While the dialog is open, the radio, text and Test handlers
 * decide when Save is enabled. btnSave_Click sets lValidated and lServerName and closes the
 * window, after which AddNewServer saves the name and returns it. The private fields lServerName,
 * lValidated, lProgPath and lProgDataPath carry this state between the handlers, and every method
 * brackets its work with SPIEnter and SPIExit trace calls.
 */
using SPIAuthentication;
using SPIComConfigLib;
using JalmeDor;
using SPIComServiceSetLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIStdEnumLib.Net;
using SPIWPFLib;
using SPIErr = SPIBaseSource;
using System;
using System.Windows;
using System.Windows.Controls;

namespace StatusWebConfig
{
    /// <summary>
    /// Interaction logic for ServerAddForm.xaml
    /// </summary>
    internal partial class ServerAddForm : Window
    {
        private const string ModuleName = "ServerAddForm";

        /// <summary>
        /// Builds the window, themes it and preselects the default encryption entry. It reads no
        /// saved settings; AddNewServer does that before showing the dialog.
        /// </summary>
        public ServerAddForm()
        {
            // Holds the trace position returned by SPIEnter for the SPIExit call in finally, and
            // stays 0 if SPIEnter itself throws.
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.new", SPIBase.EnterExitTraceLevels.Low);

                InitializeComponent();
                // Making the window its own DataContext lets the XAML bindings resolve against
                // this class's members.
                this.DataContext = this;

                // The window theme is applied first, then the two panels on top of it.
                ConfigGlobals.g_WPFThemes.SetWindowToTheme(this);
                // Each panel is themed without its children, then the non-Telerik controls inside
                // it are themed separately.
                ConfigGlobals.g_WPFThemes.SetPanelToTheme(panelServer, lBackgroundBrush: ConfigGlobals.g_WPFThemes.SelectedBaseBrush,
                    lBorderBrush: ConfigGlobals.g_WPFThemes.SelectedBorderBrush, lBorderThickness: null, lSetFontDefault: true, lSkipChildren: true);
                ConfigGlobals.g_WPFThemes.SetNonRadControlToTheme(panelServer);
                ConfigGlobals.g_WPFThemes.SetPanelToTheme(panelButton, lBackgroundBrush: ConfigGlobals.g_WPFThemes.SelectedBaseBrush,
                    lBorderBrush: ConfigGlobals.g_WPFThemes.SelectedBorderBrush, lBorderThickness: null, lSetFontDefault: true, lSkipChildren: true);
                ConfigGlobals.g_WPFThemes.SetNonRadControlToTheme(panelButton);

                // Preselects the encryption entry whose TagValue matches the service set's default
                // for destination connections. With no match nothing is selected.
                int lDefConnectionSetting = SPIComServiceSetLib.ComServiceSet.EncryptionLevelForDestConns;
                for (int ii = 0; ii < comboEncrypt.Items.Count; ii++)
                {
                    // The cast assumes every item in comboEncrypt is an EncryptionTypeComboItem;
                    // any other item type throws InvalidCastException, which the catch below logs.
                    EncryptionTypeComboItem lItem = (EncryptionTypeComboItem)comboEncrypt.Items[ii];
                    if (lItem.TagValue == lDefConnectionSetting)
                    {
                        // For example, with a default of 2 and items tagged 0, 1 and 2, index 2 is
                        // selected; the break keeps the first match when TagValues repeat.
                        comboEncrypt.SelectedIndex = ii;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the dialog can still open without its theme or
                // default.
                SPIErr.SPI_AssertErrAttach(ex);
            }
            finally
            {
                // Running SPIExit in finally pairs it with SPIEnter even when theming or the combo
                // loop throws.
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }

        }

        /// <summary>
        /// Set true only by btnSave_Click. AddNewServer reads it after ShowDialog returns to choose
        /// between "" and lServerName.
        /// </summary>
        private bool lValidated;
        /// <summary>
        /// The current server name. The radio handlers, text edits, Test and Save all rewrite it,
        /// and whatever it holds after the dialog closes is what AddNewServer returns.
        /// </summary>
        private string lServerName;
        private bool lLocalHostRuntime;
        /// <summary>
        /// Remote service data folder: loaded from settings in AddNewServer, replaced by the
        /// server's value in btnTest_Click, displayed by WinForm_Loaded and checked by
        /// txtComputerName_TextChanged.
        /// </summary>
        string lProgDataPath = "";
        /// <summary>
        /// Remote service program folder, kept the same way as lProgDataPath.
        /// </summary>
        string lProgPath = "";
        /// <summary>
        /// The settings must be read before ShowDialog, because WinForm_Loaded runs during
        /// ShowDialog and displays lProgPath and lProgDataPath. Errors are logged and rethrown to
        /// the caller.
        /// </summary>
        public string AddNewServer(MainWindow.ProductItem ApprItem)
        {
            int NPosn = 0;

            try
            {
                // Shows the dialog modally and returns the server name. It returns "" when the
                // user cancelled or closed the dialog without a validated Save.
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.AddNewServer", SPIBase.EnterExitTraceLevels.Low);

                // The leading underscore in the Label content marks the following letter as the
                // label's access key in WPF. HubSvc gets the hub wording and every other product
                // gets the communications service wording.
                if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    Label1.Content = "_Enter server name where MFT Hub Service is running: ";
                else
                    Label1.Content = "_Enter server name where the SureSync Communications Service program is running: ";

                // Reset before showing, so only a Save during this ShowDialog can make the result
                // non-empty.
                lValidated = false;
                // Cleared here; WinForm_Loaded refills it from lProgDataPath when the window
                // loads.
                lDataFolderPath.Text = "";
                // Restores the last remote folders and name from module settings. A missing
                // setting gives "".
                lProgDataPath = ConfigGlobals.g_WPFThemes.ModuleSettings.GetSetting(WPFTheme.LastRemoteServiceDataDirSetting) ?? "";
                lProgPath = ConfigGlobals.g_WPFThemes.ModuleSettings.GetSetting(WPFTheme.LastRemoteServiceProgDirSetting) ?? "";
                string lSavedName = ConfigGlobals.g_WPFThemes.ModuleSettings.GetSetting(WPFTheme.LastRemoteServiceNameSettings) ?? "";
                // Only a non-empty saved name is decrypted; an empty one goes into the text box as
                // is.
                if (ConfigGlobals.g_StatusWebConfiguration.EncryptData && lSavedName.Length > 0)
                    txtComputerName.Text = SPIBaseSource.cSPI.DecryptData(lSavedName);
                else
                    txtComputerName.Text = lSavedName;
                lRuntimeInstalled = false;

                // Blocks until Cancel, Save or the window's own close ends the dialog; all the
                // handlers below run inside this call.
                this.ShowDialog();
                // lValidated is set only by btnSave_Click, after InputChecker passes.
                if (lValidated == false)
                    lServerName = "";
                else
                {
                    // The name is stored encrypted when EncryptData is on. WinForm_Loaded decrypts
                    // the stored folders under the same setting.
                    if (ConfigGlobals.g_StatusWebConfiguration.EncryptData)
                        ConfigGlobals.g_WPFThemes.ModuleSettings.SaveSetting(WPFTheme.LastRemoteServiceNameSettings, SPIBaseSource.cSPI.EncryptData(lServerName));
                    else
                        ConfigGlobals.g_WPFThemes.ModuleSettings.SaveSetting(WPFTheme.LastRemoteServiceNameSettings, lServerName);
                }
            }
            catch (Exception ex)
            {
                // Logged, then rethrown, so the return below is not reached and the caller sees
                // the failure.
                SPIErr.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
            // Read after finally has run. On cancel this is the "" set above, otherwise the name
            // btnSave_Click stored.
            return lServerName;
        }


        /// <summary>
        /// Unlike the local branch of radioRemoteHost_Checked, this handler leaves the enabled
        /// state of panelRemoteFolders unchanged.
        /// </summary>
        private void radioLocalHost_Checked(object sender, RoutedEventArgs e)
        {
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.radioLocalHost_Checked", SPIBase.EnterExitTraceLevels.Low);

                // The local machine needs no test, so Save is available at once.
                if (radioLocalHost.IsChecked == true)
                {
                    txtComputerName.IsEnabled = false;
                    lServerName = MachineName.LocalMachine.ComputerName;
                    btnTest.IsEnabled = false;
                    btnSave.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                SPIErr.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }

        }

        private void radioRemoteHost_Checked(object sender, RoutedEventArgs e)
        {
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.radioRemoteHost_Checked", SPIBase.EnterExitTraceLevels.Low);

                // A remote server must pass Test before Save is enabled. Leaving remote mode
                // restores the local state.
                if (radioRemoteHost.IsChecked == true)
                {
                    txtComputerName.IsEnabled = true;
                    // Takes the text box content untrimmed; btnTest_Click trims it again before
                    // testing.
                    lServerName = txtComputerName.Text;
                    panelRemoteFolders.IsEnabled = true;
                    btnTest.IsEnabled = true;
                    btnSave.IsEnabled = false;
                }
                else
                {
                    txtComputerName.IsEnabled = false;
                    lServerName = MachineName.LocalMachine.ComputerName;
                    // In local mode the remote folder panel is disabled.
                    panelRemoteFolders.IsEnabled = false;
                    btnTest.IsEnabled = false;
                    btnSave.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                SPIErr.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }

        bool lRuntimeInstalled = false;

        /// <summary>
        /// Runs the remote test in stages: check the name, resolve the product, register the
        /// service item, open a status channel, request the service config, run an endpoint
        /// transfer test, then register the service config and enable Save. Each failing stage
        /// clears the progress text, shows an alert and returns without changing Save.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            int NPosn = 0;
            lRuntimeInstalled = false;

            // Both locals are declared outside the try so the catch block can still see them;
            // ApprItem may still be null there.
            ComServiceItem SvcTestItem = null;
            MainWindow.ProductItem ApprItem = null;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.btnTest_Click", SPIBase.EnterExitTraceLevels.Low);

                // Works on the trimmed name, and an empty one stops with an alert.
                lServerName = txtComputerName.Text.Trim();
                if ((lServerName ?? "").Length == 0)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIErr.SPI_Msg(2730), this, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // The parsed ComputerName is what the service item lookup and most error messages
                // use.
                MachineName TestMachineName = new MachineName(lServerName);

                // Reads the product from the main window's combo box. If nothing is selected,
                // ApprItem is null and the ProductId read below throws, so the catch shows the
                // non-hub message 6040.
                ApprItem = (MainWindow.ProductItem)((MainWindow)(Application.Current.MainWindow)).comboApp.SelectedItem;

                string lElementName = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.ComServerConfigName + "Svc";
                if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    lElementName = MFTHubSvcConfig.MFTHubConfigName + "Svc";

                // The item is registered as a remote server in the current service set.
                SvcTestItem = ConfigGlobals.g_CurServiceSet.FindOrCreateServiceItem(TestMachineName.ComputerName, "",
                           MFTEnums.AgentConfig_Flags.IsRemoteServer);

                ServiceConfig lSvcConfig = null;

                // Every later exit path calls ClearMsgDisplay before its alert, so the progress
                // text does not stay on screen.
                ConfigGlobals.g_WPFThemes.SetMsgDisplay("Connecting to " + lServerName + "...");

                SPIException TestEx = null;
                try
                {
                    // Runs synchronously on the dispatcher. Errors come back either in TestEx or
                    // as a thrown exception, and both are handled the same way.
                    Dispatcher.Invoke(new Action(() => { SvcTestItem.EstablishStatusChannel(out TestEx); }));
                }
                catch (Exception ex)
                {
                    // Thrown errors are wrapped as a Critical SPIException so they follow the same
                    // message path as an error returned in TestEx.
                    TestEx = new SPIException(SPIBaseSource.cSPI,
                        ex, 0, "", SPIBase.EventSeverity.Critical, SPIBase.EventCategory.AgentConsole_Wizard, "");
                }

                if (TestEx != null)
                {
                    ConfigGlobals.g_WPFThemes.ClearMsgDisplay();
                    // The alert text is built as: message 2196 with the computer name, message
                    // 2197 with message 6740, a line break, the exception text, and then a
                    // product-specific hint after a blank line.
                    string lErrMsg = string.Format(SPIErr.SPI_Msg(2196), TestMachineName.ComputerName) +
                        string.Format(SPIErr.SPI_Msg(2197), SPIErr.SPI_Msg(6740)) + "\r\n" +
                        SPIException.SPI_ExceptionMessage(TestEx);

                    if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                        lErrMsg += "\r\n\r\n" + SPIErr.SPI_Msg(6029);
                    else
                        lErrMsg += "\r\n\r\n" + SPIErr.SPI_Msg(6001);

                    // From here on, alerts are owned by the application's main window rather than
                    // by this dialog.
                    ConfigGlobals.g_WPFThemes.DisplayAlert(lErrMsg,
                        (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }


                ConfigGlobals.g_WPFThemes.SetMsgDisplay("Sending request to " + lServerName + "...");

                // A non-empty ErrMsg in the reply ends the test with that text.
                CommandReply replyMessage = SvcTestItem.SendGetConfigRequest(lHostExes: false);
                if (replyMessage.ErrMsg.Length > 0)
                {
                    ConfigGlobals.g_WPFThemes.ClearMsgDisplay();
                    ConfigGlobals.g_WPFThemes.DisplayAlert(replyMessage.ErrMsg,
                        (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // A Result of any other type throws InvalidCastException, which the outer catch
                // handles.
                lSvcConfig = (SPIComConfigLib.ServiceConfig)replyMessage.Result;

                if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    lSvcConfig.IncludeStandAloneJobs = false;


                // No config, or ProductId NONE, means the product service was not found on that
                // server.
                if (lSvcConfig == null || lSvcConfig.ProductId == SPIBase.ProductIds.NONE)
                {
                    ConfigGlobals.g_WPFThemes.ClearMsgDisplay();
                    // The name is upper-cased invariantly in this message, so "srv01" is shown as
                    // "SRV01".
                    string lErrMsg = string.Format(SPIErr.SPI_Msg(2335), lServerName.ToUpperInvariant()) + "\r\n";

                    if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                        lErrMsg += SPIErr.SPI_Msg(6030);
                    else
                        lErrMsg += SPIErr.SPI_Msg(6002);

                    ConfigGlobals.g_WPFThemes.DisplayAlert(lErrMsg,
                        (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // Remembered folder paths are replaced only by non-empty values from the server.
                if ((lSvcConfig.ServiceFolderName ?? "").Length > 0)
                    lProgPath = lSvcConfig.ServiceFolderName;
                if ((lSvcConfig.ServiceDataFolderName ?? "").Length > 0)
                    lProgDataPath = lSvcConfig.ServiceDataFolderName;

                ConfigGlobals.g_WPFThemes.SetMsgDisplay("Sending Test request to " + lServerName + "...");
                // Uses the default test settings, except that a hub product switches the config
                // type below.
                FileTransferTest lEndPointTest = new FileTransferTest(SPIBaseSource.cSPI);

                // Hub servers are tested as stand-alone configurations.
                if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    lEndPointTest.CfgConfigType = ConfigTypes.StandAlone;

                // A failed endpoint test shows the server's data and program folders in the
                // message.
                if (SvcTestItem.FileTransfer.XferTestEndPoints(lEndPointTest) == false)
                {
                    ConfigGlobals.g_WPFThemes.ClearMsgDisplay();
                    if (ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert(SPIErr.SPI_Msg(6031, TestMachineName.ComputerName, lSvcConfig.ServiceDataFolderName, lSvcConfig.ServiceFolderName),
                            (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                    }
                    else
                    {
                        ConfigGlobals.g_WPFThemes.DisplayAlert(SPIErr.SPI_Msg(6003, TestMachineName.ComputerName, lSvcConfig.ServiceDataFolderName, lSvcConfig.ServiceFolderName),
                            (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                    }
                    return;
                }

                // Finds or adds a ServiceConfig from the server-reported computer name, service
                // name, binding and encryption settings, flagged RuntimeEntry and ShowOnLauncher.
                // It runs only after the endpoint test has passed.
                ServiceConfig lConfig = ConfigGlobals.g_CurServiceSet.clsSPIComConfig.FindOrCreateServiceConfig(lSvcConfig.ComputerName, lSvcConfig.ServiceName,
                    MFTEnums.AgentConfig_Flags.None, lSvcConfig.BindingType, lSvcConfig.EncryptionType, lSvcConfig.EncryptionKeyIndex, lFlags: MFTEnums.Server_ServiceConfigsFlags.RuntimeEntry | MFTEnums.Server_ServiceConfigsFlags.ShowOnLauncher);



                // Save is enabled only after every step above has succeeded.
                btnSave.IsEnabled = true;
                ConfigGlobals.g_WPFThemes.ClearMsgDisplay();

                // Success is reported only after the config has been registered.
                ConfigGlobals.g_WPFThemes.DisplayAlert("The Service  was found, and the data folder has been retrieved automatically. ",
                    (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
            }
            catch (Exception ex)
            {
                // The exception may come after SetMsgDisplay, so the progress text is cleared
                // first.
                ConfigGlobals.g_WPFThemes.ClearMsgDisplay();
                // Falls back from the parsed name to the text box, then to message 4626, so the
                // alert always names something.
                if ((lServerName ?? "").Length == 0)
                {
                    lServerName = txtComputerName.Text;
                    if ((lServerName ?? "").Length == 0)
                        lServerName = SPIErr.SPI_Msg(4626);
                }

                // The null check covers exceptions thrown before ApprItem was assigned, which then
                // get the non-hub message.
                if (ApprItem != null && ApprItem.ProductId == SPIBase.ProductIds.HubSvc)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIErr.SPI_Msg(6041, lServerName) +
                        "\r\n" + ex.Message,
                        (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                }
                else
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIErr.SPI_Msg(6040, lServerName) + "\r\n" +
                        ex.Message,
                        (ContentControl)Application.Current.MainWindow, null, WindowStartupLocation.CenterOwner, null, 400);
                }
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }

        /// <summary>
        /// Clearing lValidated before Close makes AddNewServer return "".
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.btnCancel_Click", SPIBase.EnterExitTraceLevels.Low);

                lValidated = false;
                Close();
            }
            catch (Exception ex)
            {
                SPIErr.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.btnSave_Click", SPIBase.EnterExitTraceLevels.Low);

                // Validation runs through InputChecker, which is bound to this window and to
                // Validator.
                InputChecker inputChecker = new InputChecker(SPIBaseSource.cSPI, this, Validator);

                // Save proceeds only when InputChecker accepts every field.
                if (inputChecker.ValidateOverallState() == false)
                    return;

                // Set before Close, so the flag is already true when ShowDialog returns in
                // AddNewServer.
                lValidated = true;

                // For a remote host the name returned is the text box content as typed, untrimmed.
                if (radioLocalHost.IsChecked == true)
                    lServerName = MachineName.LocalMachine.ComputerName;
                else
                    lServerName = txtComputerName.Text;
                Close();
            }
            catch (Exception ex)
            {
                // Unlike most handlers here, the error is shown in a message box titled with
                // message 856 and is not rethrown.
                SPIErr.SPI_AssertErrAttach(ex);
                MessageBox.Show(SPIIntercept.ExceptionMessage(ex), SPIErr.SPI_Msg(856), MessageBoxButton.OK);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }

        private void txtComputerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.txtComputerName_TextChanged", SPIBase.EnterExitTraceLevels.Low);

                // Every edit overwrites lServerName; btnTest_Click trims it again and
                // btnSave_Click reads it afresh.
                lServerName = txtComputerName.Text;
                if ((lServerName ?? "").Length == 0)
                {
                    btnSave.IsEnabled = false;
                    btnTest.IsEnabled = false;
                }
                else
                {
                    // Test is available for any non-empty name. Save is enabled only when both
                    // remembered folders are known; otherwise Test must succeed first. Clearing
                    // the name disables both.
                    if ((lProgPath ?? "").Length > 0 && (lProgDataPath ?? "").Length > 0)
                    {
                        // For example, if both restored folders are non-empty, typing a name
                        // enables Save with no Test. If either folder is "", Save keeps whatever
                        // state it had before.
                        btnSave.IsEnabled = true;
                    }
                    btnTest.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                SPIErr.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }



        /// <summary>
        /// Help button handler; errors are logged and rethrown like those of the other handlers.
        /// </summary>
        private void btnHelpXref_Click(object sender, RoutedEventArgs e)
        {
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.btnHelpXref_Click", SPIBase.EnterExitTraceLevels.Low);

                ConfigGlobals.DisplayHelpTopic("2-3");
            }
            catch (Exception ex)
            {
                SPIErr.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }

        /// <summary>
        /// Runs during ShowDialog, after AddNewServer has loaded the folder fields, so the
        /// displayed paths are the ones restored from settings; folders found later by Test are not
        /// shown again here.
        /// </summary>
        private void WinForm_Loaded(object sender, RoutedEventArgs e)
        {
            int NPosn = 0;

            try
            {
                NPosn = SPIBaseSource.cSPI.SPIEnter("ServerAddForm.WinForm_Loaded", SPIBase.EnterExitTraceLevels.Low);

                // Stored folders are decrypted for display when EncryptData is on.
                if (ConfigGlobals.g_StatusWebConfiguration.EncryptData)
                    lDataFolderPath.Text = SPIBaseSource.cSPI.DecryptData(lProgDataPath);
                else
                    lDataFolderPath.Text = lProgDataPath;

                if (ConfigGlobals.g_StatusWebConfiguration.EncryptData)
                    txtProgramPath.Text = SPIBaseSource.cSPI.DecryptData(lProgPath);
                else
                    txtProgramPath.Text = lProgPath;

                // The window is fitted onto the screen after its fields are filled.
                WPFScreen.FitOntoScreen(this);
            }
            catch (Exception ex)
            {
                SPIErr.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(NPosn);
            }
        }

    }
}
