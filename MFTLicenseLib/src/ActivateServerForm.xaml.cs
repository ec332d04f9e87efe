/*
 * Builds a modal dialog that lists every machine activation in the license summaries of products
 * that allow activation. Each row gets a status text, the days remaining and the bytes remaining,
 * and the user can tick rows to activate or deactivate them. DisplayActivationsAsync stores the
 * SyncLicense and fills m_ServersList before showing the window; the Loaded handler then binds the
 * grid to that list and restores the saved checkbox options. Activate and export both run
 * PrepareActivationExportAsync first, which rewrites the activation flags from the ticked rows and
 * saves them. The three filter checkboxes share one handler that rebuilds the grid filter and
 * stores the choice under "LicActOptions".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Resources;
using System.Reflection;

using Telerik.Windows.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

using LandaRia;
using SPIWPFLib;

using NorriVik;
using JalmeDor;

using System.Data.SqlClient;
using Microsoft.Win32;

namespace MFTLicenseLib
{
    public partial class ActivateServerForm : Window
    {
        /// <summary>
        /// Prefixed to each routine name passed to SPIEnter, so trace entries show which form the
        /// call came from.
        /// </summary>
        private const string ModuleName = "ActivateServerForm";

        /// <summary>
        /// Set by DisplayActivationsAsync. The list-filling, prepare, activate and export paths
        /// read it without a null check, so they depend on that call having run first.
        /// </summary>
        private SyncLicense m_cSyncLicense;
        /// <summary>
        /// Backing list for ServerGrid. FillServersListAsync only appends to it, and
        /// PrepareActivationExportAsync reads it back to find the rows the user ticked.
        /// </summary>
        private ObservableCollection<ServerActivationItem> m_ServersList = new ObservableCollection<ServerActivationItem>();

        public ActivateServerForm()
        {
            // The event hookup must follow InitializeComponent, because the handlers attach to
            // named controls that exist only once the XAML has loaded.
            InitializeComponent();

            SubscribeToEvents();
        }

        /// <summary>
        /// Fills the row list before ShowDialog so the grid already has data when Loaded binds it.
        /// Returns true after the dialog closes. It returns false only if setting up or showing the
        /// window throws, because FillServersListAsync handles its own exceptions and its result is
        /// ignored here.
        /// </summary>
        public async Task<bool> DisplayActivationsAsync(Window ParentForm, SyncLicense clsSyncLicense)
        {
            // Starts at 0 so the finally block can pass a value to SPIExit even if SPIEnter
            // throws; every traced method here follows the same pattern.
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayActivationsAsync", SPIBase.EnterExitTraceLevels.Full);

                m_cSyncLicense = clsSyncLicense;
                await FillServersListAsync();

                // The owner and its icon are applied first; the Loaded handler later replaces the
                // icon with the embedded MftIcon.ico.
                Owner = ParentForm;
                this.Icon = ParentForm.Icon;
                ShowDialog();
                return true;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Saves pending license changes first and uses the counts returned by that save for the
        /// summary line. It then turns each active machine of each activating product into one
        /// ServerActivationItem. The status text is built in two parts: a base state chosen by
        /// where the activation came from, then an optional ", expired" or ", limit reached"
        /// suffix.
        /// </summary>
        private async Task<bool> FillServersListAsync()
        {
            int RoutineIdx = 0;
            // ExpiredServerCount counts both expired rows and limit-reached rows. NumDeactivated
            // counts primary-license machines that are not licensed.
            int ExpiredServerCount = 0, NumDeactivated = 0;
            ServerActivationItem cItem = null;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FillServersListAsync", SPIBase.EnterExitTraceLevels.Full);

                // The NumActivated and NumNeedActivation in this response feed the summary text at
                // the end, not counts gathered in the loop below.
                SyncLicense.SaveLicenseChangeResponse Response = await m_cSyncLicense.SaveLicenseChangesAsync(true);
                foreach(SPIBase.ProductIds PID in m_cSyncLicense.cSPILicense.ProductsAllowingActivation)
                {
                    MELRADEXLicense.MELRADEX_LicenseSummary cSummary = m_cSyncLicense.cSPILicense.LicenseSummary(PID);
                    // A product whose summary has no ActiveMachines dictionary contributes no
                    // rows.
                    if ((cSummary.ActiveMachines != null))
                    {
                        foreach (KeyValuePair<string, MELRADEXLicense.MELRADEX_ActiveMachine> Entry in cSummary.ActiveMachines)
                        {
                            cItem = new ServerActivationItem(m_cSyncLicense);

                            StringBuilder cTempStatus = new StringBuilder(256);
                            MELRADEXLicense.MELRADEX_ActiveMachine cMachine = Entry.Value;
                            // The order of the checks decides precedence: primary license first,
                            // then the Demo flag, then temp license, then everything else. For
                            // example, a primary-license machine that also carries the Demo flag
                            // shows licensed or deactivated, never "Trial License".
                            if (cMachine.FromPrimaryLicense)
                            {
                                if (cMachine.IsLicensed)
                                {
                                    cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_licensed));
                                }
                                else
                                {
                                    cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_Deactivated));
                                    NumDeactivated++;
                                }
                            }
                            else if ((cMachine.Flags & MELRADEXLicense.Activations_Flags.Demo) != 0)
                            {
                                cTempStatus.Append("Trial License");
                            }
                            else if (cMachine.FromTempLicense)
                            {
                                // The TestWebCon flag selects LSC_needactiv2 for temp-license
                                // machines and LSC_needactiv3 for the rest. Without the flag, both
                                // share LSC_needactiv.
                                if ((cMachine.Flags & MELRADEXLicense.Activations_Flags.TestWebCon) != 0)
                                {
                                    cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_needactiv2));
                                }
                                else
                                {
                                    cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_needactiv));
                                }
                            }
                            else
                            {
                                if ((cMachine.Flags & MELRADEXLicense.Activations_Flags.TestWebCon) != 0)
                                {
                                    cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_needactiv3));
                                }
                                else
                                {
                                    cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_needactiv));
                                }
                            }

                            // A row counts as expired only when it is licensed, has a real
                            // expiration (not DBDateZero) on or before today, and the product
                            // grants temp activation days. For example, Expiration = today with
                            // TempActivationDays = 30 appends the expired text and adds 1 to
                            // ExpiredServerCount.
                            if ((cMachine.IsLicensed) && (cMachine.Expiration != SPIBase.DBDateZero) && (cMachine.Expiration <= DateTime.Today) && (m_cSyncLicense.cSPILicense.LicenseSummary(PID).TempActivationDays > 0))
                            {
                                if (cTempStatus.Length > 0)
                                {
                                    cTempStatus.Append(", ");
                                }
                                cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_expired));
                                ExpiredServerCount++;
                            }
                            else if ((cMachine.IsLicensed) && (cMachine.Limit1 > 0) && (cMachine.Limit1Current >= cMachine.Limit1))
                            {
                                if (cTempStatus.Length > 0)
                                {
                                    cTempStatus.Append(", ");
                                }
                                cTempStatus.Append(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_limitreached));
                                ExpiredServerCount++;
                            }

                            cItem.ProductId = PID;
                            cItem.FromPrimaryLicense = cMachine.FromPrimaryLicense;
                            cItem.ActivationFlags = cMachine.Flags;

                            // ServerCount takes precedence, so a machine with both counts above
                            // zero is listed as "Server".
                            if (cMachine.ServerCount > 0)
                            {
                                cItem.Type = "Server";
                            }
                            else if (cMachine.WorkstationCount > 0)
                            {
                                cItem.Type = "Workstation";
                            }
                            else
                            {
                                cItem.Type = "Unknown Type";
                            }

                            // Only licensed primary-license machines count as activated, so temp
                            // and demo rows are false even when IsLicensed. This decides whether
                            // PrepareActivationExportAsync treats a ticked row as a deactivation
                            // or an activation request.
                            cItem.IsActivated = (cMachine.FromPrimaryLicense) && (cMachine.IsLicensed);
                            cItem.ComputerName = cMachine.ComputerName;
                            cItem.Status = cTempStatus.ToString();
                            // The ActiveMachines dictionary key, used later to find the same
                            // machine object in its summary.
                            cItem.Key = Entry.Key;

                            // Rows that fail these tests keep whatever default DaysRemaining the
                            // item has.
                            if ((cMachine.IsLicensed) && (cMachine.Expiration != SPIBase.DBDateZero) && (m_cSyncLicense.cSPILicense.LicenseSummary(PID).TempActivationDays > 0))
                            {
                                // Days are shown only for machines with no workstation count, or
                                // for products whose summary has zero servers.
                                if ((cMachine.WorkstationCount == 0) || (m_cSyncLicense.cSPILicense.LicenseSummary(PID).Servers == 0))
                                {
                                    if (cMachine.Expiration <= DateTime.Today)
                                    {
                                        cItem.DaysRemaining = SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_expired3);
                                    }
                                    else
                                    {
                                        // TotalDays of the difference from midnight today; for
                                        // example, an Expiration ten days after today formats 10
                                        // into LSC_expiresdays2.
                                        cItem.DaysRemaining = string.Format(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_expiresdays2), (cMachine.Expiration - DateTime.Today).TotalDays);
                                    }
                                }
                            }

                            // For example, Limit1 = 5000 and Limit1Current = 1200 passes 3800 to
                            // SPI_ByteCountToString. Any nonzero Limit1 enters this branch.
                            if ((cMachine.IsLicensed) && (cMachine.Limit1 != 0))
                            {
                                if (cMachine.Limit1Current >= cMachine.Limit1)
                                {
                                    cItem.BytesRemaining = SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_limitreached);
                                }
                                else
                                {
                                    cItem.BytesRemaining = SPIBaseSource.cSPI.SPI_ByteCountToString(cMachine.Limit1 - cMachine.Limit1Current);
                                }
                            }

                            if (cItem != null)
                            {
                                m_ServersList.Add(cItem);
                            }
                            cItem = null;
                        }
                    }
                }

                // The format arguments are, in order: activated and needing activation (from the
                // save response), expired or limit-reached rows, and deactivated rows.
                txtActivateInfo.Text = string.Format(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_MachinesActivated), Response.NumActivated, Response.NumNeedActivation, ExpiredServerCount, NumDeactivated);
                return true;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SyncLicense.DisplayHelpTopic("1");
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            MarkAllRows(true);
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            MarkAllRows(false);
        }

        /// <summary>
        /// The cast assumes every grid item is a ServerActivationItem, which holds while the grid
        /// is bound to m_ServersList. Rows whose AllowActivate is false are left untouched, so
        /// Select All and Clear All never change them.
        /// </summary>
        private void MarkAllRows(bool activate)
        {
            try
            {
                foreach (object Row in ServerGrid.Items)
                {
                    ServerActivationItem cServer = (ServerActivationItem)Row;
                    if (cServer.AllowActivate)
                    {
                        cServer.RequestActivation = activate;
                    }
                }
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// The order matters: PrepareActivationExportAsync writes and saves the request flags, and
        /// PerformActivateAsync then builds its request from TempLicenseXML. The busy indicator is
        /// cleared in finally, so it also goes away when either step throws.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Activate_Click", SPIBase.EnterExitTraceLevels.Full);
                // Shows the "request sent" text right away. PerformActivateAsync replaces it with
                // counts in its finally block.
                this.txtActivateInfo.Text = SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_sentrequest);
                this.BusyIndicator.BusyContent = SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.BusyPleaseWait);

                this.BusyIndicator.IsBusy = true;
                await PrepareActivationExportAsync();
                await PerformActivateAsync();
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                this.BusyIndicator.IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Works in two passes. The first clears ActivationNeeded and DeactivationRequested on
        /// every machine in every license summary, not only in activating products, and marks each
        /// changed summary UpdatePending. The second re-sets the flags from the rows that are
        /// ticked now. For example, a machine flagged ActivationNeeded earlier but unticked now
        /// ends up with neither flag.
        /// </summary>
        private async Task<bool> PrepareActivationExportAsync()
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".PrepareActivationExportAsync", SPIBase.EnterExitTraceLevels.Full);
                foreach (KeyValuePair<SPIBase.ProductIds, MELRADEXLicense.MELRADEX_LicenseSummary> Entry in m_cSyncLicense.cSPILicense.LicenseSummaries)
                {
                    if (Entry.Value.ActiveMachines != null)
                    {
                        foreach (KeyValuePair<string, MELRADEXLicense.MELRADEX_ActiveMachine> Data in Entry.Value.ActiveMachines)
                        {
                            MELRADEXLicense.MELRADEX_ActiveMachine cMachine = Data.Value;
                            // Only summaries that actually had a flag cleared get UpdatePending,
                            // so untouched summaries are not marked for update.
                            if ((cMachine.Flags & (MELRADEXLicense.Activations_Flags.ActivationNeeded | MELRADEXLicense.Activations_Flags.DeactivationRequested)) != 0)
                            {
                                cMachine.Flags &= ~(MELRADEXLicense.Activations_Flags.ActivationNeeded | MELRADEXLicense.Activations_Flags.DeactivationRequested);
                                Entry.Value.UpdatePending = true;
                            }
                        }
                    }
                }

                // Activated rows can only request deactivation and the other rows can only request
                // activation; a tick in the other column is ignored.
                foreach (ServerActivationItem ServerActivation in m_ServersList)
                {
                    if (ServerActivation.IsActivated)
                    {
                        if (ServerActivation.RequestDeactivation)
                        {
                            MELRADEXLicense.MELRADEX_LicenseSummary Summary = m_cSyncLicense.cSPILicense.LicenseSummary(ServerActivation.ProductId);

                            Summary.UpdatePending = true;
                            // Indexing by Key throws if the machine has left ActiveMachines since
                            // the list was filled. The catch below then returns false, and the
                            // flags changed so far are not saved.
                            Summary.ActiveMachines[ServerActivation.Key].FromTempLicense = true;
                            Summary.ActiveMachines[ServerActivation.Key].Flags |= MELRADEXLicense.Activations_Flags.DeactivationRequested;

                            // WorkstationEnterprise machines are recorded as one workstation and
                            // no servers before the request is sent; the activation branch below
                            // does the same.
                            if (ServerActivation.ProductId == SPIBase.ProductIds.WorkstationEnterprise)
                            {
                                Summary.ActiveMachines[ServerActivation.Key].ServerCount = 0;
                                Summary.ActiveMachines[ServerActivation.Key].WorkstationCount = 1;
                            }
                        }
                    }
                    else
                    {
                        if (ServerActivation.RequestActivation)
                        {
                            MELRADEXLicense.MELRADEX_LicenseSummary Summary = m_cSyncLicense.cSPILicense.LicenseSummary(ServerActivation.ProductId);

                            Summary.UpdatePending = true;
                            MELRADEXLicense.MELRADEX_ActiveMachine cMachine = Summary.ActiveMachines[ServerActivation.Key];
                            cMachine.FromTempLicense = true;
                            cMachine.Flags |= MELRADEXLicense.Activations_Flags.ActivationNeeded;
                            if (ServerActivation.ProductId == SPIBase.ProductIds.WorkstationEnterprise)
                            {
                                cMachine.ServerCount = 0;
                                cMachine.WorkstationCount = 1;
                            }
                        }
                    }
                }

                // Saves the rewritten flags and UpdatePending summaries before the caller goes on
                // to activate or export.
                await m_cSyncLicense.SaveLicenseChangesAsync(true);
                return true;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Sends the temp license XML to ActivateLicenses, which fills Messages by reference. On
        /// failure it shows the error with those messages and returns false. On success it saves
        /// again and sums the per-product counts from SyncLicense.NumActivated. The finally block
        /// always rewrites the summary line, so after a failure or exception it shows zeros.
        /// </summary>
        private async Task<bool> PerformActivateAsync()
        {
            int NumActivated = 0, NumNeedActivation = 0, TotalDeactivated = 0;
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".PerformActivateAsync", SPIBase.EnterExitTraceLevels.Full);

                string Messages = "";
                if (!m_cSyncLicense.cSPILicense.ActivateLicenses(m_cSyncLicense.cSPILicense.TempLicenseXML(), ref Messages))
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_Error) + "\r\n" + Messages, this);
                    return false;
                }
                await m_cSyncLicense.SaveLicenseChangesAsync(true);

                // For example, three products returning activated 2, 1, 0, deactivated 0, 1, 0 and
                // needing activation 0, 0, 4 give totals of 3, 1 and 4.
                foreach (SPIBase.ProductIds PID in m_cSyncLicense.cSPILicense.ProductsAllowingActivation)
                {
                    int NumNA = 0, NumDA = 0;
                    int NumA = m_cSyncLicense.NumActivated(PID, ref NumNA, ref NumDA);
                    NumActivated += NumA;
                    NumNeedActivation += NumNA;
                    TotalDeactivated += NumDA;
                }

                // Asks for fresh machine info only when the local service is connected; otherwise
                // the completion alert still appears.
                if (SyncLicense.ServiceSet.LocalServiceItem.StatusConnected)
                {
                    SyncLicense.ServiceSet.LocalServiceItem.StatusGetServiceStatus(StatusServiceStatus.Status_Flags.GetMachineInfo);
                }
                SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_activationcomplete) + SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_refreshtomonitor) + "\r\n" + Messages, this);
                return true;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                // With the totals 3, 1 and 4 this gives "3 Licenses Activated, 1 Licenses
                // Deactivated, 4 Activations Needed". The deactivated part is left out when it is
                // 0, and {0:n0} adds group separators, such as 1,234.
                txtActivateInfo.Text = string.Format("{0:n0} Licenses Activated", NumActivated) + ((TotalDeactivated > 0) ? string.Format(", {0:n0} Licenses Deactivated", TotalDeactivated) : "") + string.Format(", {0:n0} Activations Needed", NumNeedActivation);
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Prepares the flags as activation does, then hands the SyncLicense to
        /// ExportActivationForm. Copying its DialogResult back means a true or false result from
        /// the export form also closes this dialog with the same result.
        /// </summary>
        private async void ExportActivation_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExportActivation_Click", SPIBase.EnterExitTraceLevels.Full);

                this.BusyIndicator.BusyContent = SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.BusyExportingLicense);
                this.BusyIndicator.IsBusy = true;
                await PrepareActivationExportAsync();

                ExportActivationForm cExportForm = new ExportActivationForm();
                cExportForm.DisplayExport(this, m_cSyncLicense);
                this.DialogResult = cExportForm.DialogResult;
                cExportForm = null;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                this.BusyIndicator.IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it, and
            // DisplayActivationsAsync then returns true.
            this.DialogResult = false;
        }

        /// <summary>
        /// Applies themes, sets the icon, binds the grid to m_ServersList and restores the checkbox
        /// states saved by the filter handler.
        /// </summary>
        private async void ActivateServerForm_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ActivateServerForm_Loaded", SPIBase.EnterExitTraceLevels.Full);

                SyncLicense.g_WPFThemes.SetWindowToTheme(this);
                SyncLicense.g_WPFThemes.SetRadGridviewTheme(ServerGrid);
                SyncLicense.g_WPFThemes.SetPanelToTheme(panelPage);

                ResourceManager _educatedRm = new ResourceManager(Assembly.GetExecutingAssembly().GetName().Name + ".SPIResources", Assembly.GetExecutingAssembly());
                this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/MFTLicenseLib;component/MftIcon.ico", UriKind.RelativeOrAbsolute));

                ServerGrid.DataContext = m_ServersList;

                // Reads the stored option bits with 0 as the default. A stored 0, meaning nothing
                // was ever saved, ticks all three boxes.
                ServerActivationItem.ActivationDisplayOptions AOptions = (ServerActivationItem.ActivationDisplayOptions)await SyncLicense.g_cMftDb.ControlValueGetAsync("LicActOptions", 0);
                if (AOptions != 0)
                {
                    chkShowActivated.IsChecked = ((AOptions & ServerActivationItem.ActivationDisplayOptions.Activated) != 0);
                    chkShowDeactivated.IsChecked = ((AOptions & ServerActivationItem.ActivationDisplayOptions.Deactivated) != 0);
                    chkShowUnactivated.IsChecked = ((AOptions & ServerActivationItem.ActivationDisplayOptions.Unactivated) != 0);
                }
                else
                {
                    chkShowActivated.IsChecked = true;
                    chkShowDeactivated.IsChecked = true;
                    chkShowUnactivated.IsChecked = true;
                }

                // Runs last, after theming and content are in place, so the final window size is
                // fitted onto the screen.
                WPFScreen.FitOntoScreen(this);
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void btnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            // Captured before the try so the finally block can restore the user's visibility for
            // these two columns, even on cancel or failure.
            bool bShowDays = ServerGrid.Columns["colDays"].IsVisible;
            bool bShowBytes = ServerGrid.Columns["colBytes"].IsVisible;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnExportExcel_Click", SPIBase.EnterExitTraceLevels.Full);

                string DefaultExt = "xml";
                SaveFileDialog SaveFileDialog = new SaveFileDialog()
                {
                    DefaultExt = DefaultExt,
                    Filter = string.Format("{1} files (*.{0})|*.{0}|All files (*.*)|*.*", DefaultExt, "Excel Xml"), // Filter files by extension
                    FilterIndex = 1,
                };

                // A null result from the dialog counts as cancel, and the finally block still
                // restores the columns.
                if (SaveFileDialog.ShowDialog(this).GetValueOrDefault() == true)
                {
                    // The export hides the tick-box, days and bytes columns and shows colActivated
                    // instead; the finally block reverses this.
                    ServerGrid.Columns["colAct"].IsVisible = false;
                    ServerGrid.Columns["colDeact"].IsVisible = false;
                    ServerGrid.Columns["colDays"].IsVisible = false;
                    ServerGrid.Columns["colBytes"].IsVisible = false;
                    ServerGrid.Columns["colActivated"].IsVisible = true;

                    using (System.IO.Stream fileStream = SaveFileDialog.OpenFile())
                    {
                        // Writes the grid as ExcelML, an XML spreadsheet, with column headers and
                        // no footers, into the stream opened from the chosen path.
                        ServerGrid.Export(fileStream, new GridViewExportOptions()
                        {
                            Format = ExportFormat.ExcelML,
                            ShowColumnHeaders = true,
                            ShowColumnFooters = false,
                            ShowGroupFooters = false
                        });
                    }

                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_Exportsucceeded) + SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_Exportnotsupported), this);
                }
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                ServerGrid.Columns["colAct"].IsVisible = true;
                ServerGrid.Columns["colDeact"].IsVisible = true;
                ServerGrid.Columns["colDays"].IsVisible = bShowDays;
                ServerGrid.Columns["colBytes"].IsVisible = bShowBytes;
                ServerGrid.Columns["colActivated"].IsVisible = false;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void ServerGrid_ElementExporting(object sender, GridViewElementExportingEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ServerGrid_ElementExporting", SPIBase.EnterExitTraceLevels.Full);
                object cElement = e.Element;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Covers the eight combinations of the three boxes. None ticked or all ticked means no
        /// filter. Activated only keeps IsActivated true, and Activated with Unactivated keeps
        /// Status not equal to the deactivated text. Activated with Deactivated keeps IsUnactivated
        /// false, and Deactivated with Unactivated keeps IsActivated false. Deactivated only keeps
        /// Status equal to the deactivated text, and Unactivated only keeps IsUnactivated true.
        /// </summary>
        private async void chkShowActivated_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".chkShowActivated_Click", SPIBase.EnterExitTraceLevels.Full);

                // Without a filter collection, the handler returns before the option is saved.
                if (ServerGrid.FilterDescriptors == null)
                {
                    return;
                }
                // Cleared first so that only one descriptor is ever present; each click fully
                // replaces the filter.
                ServerGrid.FilterDescriptors.Clear();

                ServerActivationItem.ActivationDisplayOptions cOptions = 0;
                if (chkShowActivated.IsChecked.GetValueOrDefault())
                {
                    cOptions |= ServerActivationItem.ActivationDisplayOptions.Activated;
                }
                if (chkShowDeactivated.IsChecked.GetValueOrDefault())
                {
                    cOptions |= ServerActivationItem.ActivationDisplayOptions.Deactivated;
                }
                if (chkShowUnactivated.IsChecked.GetValueOrDefault())
                {
                    cOptions |= ServerActivationItem.ActivationDisplayOptions.Unactivated;
                }

                if ((cOptions != 0) && (cOptions != (ServerActivationItem.ActivationDisplayOptions.Activated | ServerActivationItem.ActivationDisplayOptions.Deactivated | ServerActivationItem.ActivationDisplayOptions.Unactivated)))
                {
                    if (chkShowActivated.IsChecked.GetValueOrDefault())
                    {
                        if (!chkShowDeactivated.IsChecked.GetValueOrDefault())
                        {
                            if (!chkShowUnactivated.IsChecked.GetValueOrDefault())
                            {
                                FilterDescriptor fd = new FilterDescriptor();
                                fd.Member = nameof(ServerActivationItem.IsActivated);
                                fd.Operator = FilterOperator.IsEqualTo;
                                fd.Value = true;
                                fd.IsCaseSensitive = false; // now any string comparisons will be case-insensitive
                                ServerGrid.FilterDescriptors.Add(fd);
                            }
                            else
                            {
                                FilterDescriptor fd = new FilterDescriptor();
                                // The status of a deactivated row is exactly the LSC_Deactivated
                                // text, because both suffixes require IsLicensed. An exact text
                                // comparison therefore picks out deactivated rows.
                                fd.Member = nameof(ServerActivationItem.Status);
                                fd.Operator = FilterOperator.IsNotEqualTo;
                                fd.Value = SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_Deactivated);
                                fd.IsCaseSensitive = false;
                                ServerGrid.FilterDescriptors.Add(fd);
                            }
                        }
                        else if (!chkShowUnactivated.IsChecked.GetValueOrDefault())
                        {
                            FilterDescriptor fd = new FilterDescriptor();
                            fd.Member = nameof(ServerActivationItem.IsUnactivated);
                            fd.Operator = FilterOperator.IsEqualTo;
                            fd.Value = false;
                            fd.IsCaseSensitive = false; // now any string comparisons will be case-insensitive
                            ServerGrid.FilterDescriptors.Add(fd);
                        }
                    }
                    else if (chkShowDeactivated.IsChecked.GetValueOrDefault())
                    {
                        if (chkShowUnactivated.IsChecked.GetValueOrDefault())
                        {
                            FilterDescriptor fd = new FilterDescriptor();
                            fd.Member = nameof(ServerActivationItem.IsActivated);
                            fd.Operator = FilterOperator.IsEqualTo;
                            fd.Value = false;
                            fd.IsCaseSensitive = false; // now any string comparisons will be case-insensitive
                            ServerGrid.FilterDescriptors.Add(fd);
                        }
                        else
                        {
                            FilterDescriptor fd = new FilterDescriptor();
                            fd.Member = nameof(ServerActivationItem.Status);
                            fd.Operator = FilterOperator.IsEqualTo;
                            fd.Value = SPIBaseSource.SPI_Msg((int)SPIBaseSource.SPI_MsgNbrs.LSC_Deactivated);
                            fd.IsCaseSensitive = false;
                            ServerGrid.FilterDescriptors.Add(fd);
                        }
                    }
                    else
                    {
                        FilterDescriptor fd = new FilterDescriptor();
                        fd.Member = nameof(ServerActivationItem.IsUnactivated);
                        fd.Operator = FilterOperator.IsEqualTo;
                        fd.Value = true;
                        fd.IsCaseSensitive = false; // now any string comparisons will be case-insensitive
                        ServerGrid.FilterDescriptors.Add(fd);
                    }
                }
                // Only a nonzero choice is saved. If all three boxes are cleared, the previous
                // choice stays stored and is restored on the next load.
                if (cOptions != 0)
                {
                    await SyncLicense.g_cMftDb.ControlValueSetAsync("LicActOptions", Convert.ToInt32(cOptions));
                }
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Guards against attaching the handlers twice, which would run each one twice per event.
        /// </summary>
        private bool EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;

            this.Loaded += new RoutedEventHandler(ActivateServerForm_Loaded);

            btnExportExcel.Click += new RoutedEventHandler(btnExportExcel_Click);
            ServerGrid.ElementExporting += new EventHandler<GridViewElementExportingEventArgs>(ServerGrid_ElementExporting);

            // All three checkboxes use the same handler, because it reads the state of every box
            // on each click.
            chkShowActivated.Click += new RoutedEventHandler(chkShowActivated_Click);
            chkShowDeactivated.Click += new RoutedEventHandler(chkShowActivated_Click);
            chkShowUnactivated.Click += new RoutedEventHandler(chkShowActivated_Click);
        }
    }
}
