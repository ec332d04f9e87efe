/*
 * Collects the SQL Server instance, database name, path and failover server of a new history
 * database, asks CredentialsWindow for the SQL login, creates the database through MFTDBHistory
 * and then records it as a HistoryDatabase row in the hub. CreateHistoryDatabase shows the window
 * modally and hands back m_Response once it closes. cmdCreate_Click fills that response and closes
 * the window only after both the database and its hub row exist. Any failure leaves the window
 * open for another try.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using LandaRia;
using MFTDbHistoryLib;
using MFTDbHubLib;

namespace MFTDbUILib
{
    /// <summary>
    /// Asks for the SQL Server instance, name and credentials of a new history database, creates
    /// it and adds it to the hub's history databases under the next free DbId.
    /// </summary>
    internal partial class CreateHistoryDBWindow : Window
    {
        private const string ModuleName = "CreateHistoryDBWindow";
        /// <summary>
        /// Kept across tries: each try that reaches creation overwrites MELRADEXEx. After Cancel it
        /// therefore holds the last try's error, or null if creation was never attempted.
        /// </summary>
        private OpenOrCreateHistoryResponse m_Response = new OpenOrCreateHistoryResponse();

        /// <summary>Result of the dialog; MELRADEXEx holds the error when creating failed.</summary>
        public class OpenOrCreateHistoryResponse
        {
            public SPIException MELRADEXEx { get; set; }
        }

        public CreateHistoryDBWindow()
        {
            InitializeComponent();
        }

        /// <summary>Shows the dialog and returns its result; DialogResult is false on Cancel.</summary>
        public OpenOrCreateHistoryResponse CreateHistoryDatabase()
        {
            int RoutineIdx = 0;
            try
            {
                // RoutineIdx stays 0 if SPIEnter throws, and the finally block passes whatever it
                // holds to SPIExit.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateHistoryDatabase");
                // Blocks until cmdCancel_Click or a successful cmdCreate_Click closes the window.
                // m_Response is only read after that.
                ShowDialog();
                return m_Response;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MFTDbUI.g_WPFThemes.SetWindowToTheme(this);
            MFTDbUI.g_WPFThemes.SetPanelToTheme(panelOptions);
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Creates the database and its hub entry. A creation error is shown and kept in the response;
        /// the dialog then stays open for another try.
        /// </summary>
        private async void cmdCreate_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".cmdCreate_Click");
                // Null text becomes empty and spaces are trimmed, so a name made only of spaces
                // counts as missing.
                string lInstance = (txtSQLInstanceName.Text ?? "").Trim();
                string lDatabase = (txtDatabaseName.Text ?? "").Trim();
                if (lInstance.Length == 0 || lDatabase.Length == 0)
                {
                    MFTDbUI.g_WPFThemes.DisplayAlert("You must specify the SQL Server instance and the database name. ", this);
                    return;
                }

                CredentialsWindow lCredWindow = new CredentialsWindow { Owner = this };
                CredentialsWindow.GetCredentialsResponse lCreds = lCredWindow.GetCredentials("", X509FindType.FindByTimeExpired, "",
                    false, false, true, false, (txtFailoverServer.Text ?? "").Trim());
                // With no credentials returned nothing is created and the dialog stays open.
                if (lCreds == null)
                    return;
                // The failover server from the credentials window wins; the textbox value is used
                // only when that one is empty.
                string lFailover = string.IsNullOrEmpty(lCreds.FailOverServer) ? (txtFailoverServer.Text ?? "").Trim() : lCreds.FailOverServer;

                // Disabled during the awaits so a second click cannot start another creation. Each
                // error path below enables it again.
                IsEnabled = false;
                using (MFTEntitiesWrapper EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // The new DbId is the highest existing DbId plus one. For example, DbIds 1, 2
                    // and 5 give 6. The nullable cast makes MaxAsync yield null on an empty table,
                    // so the first DbId is 1.
                    int lDbId = (await EntitiesContext.HistoryDatabases.Select(h => (int?)h.DbId).MaxAsync() ?? 0) + 1;

                    MFTDBHistory cHistDB = new MFTDBHistory(SPIBaseSource.cSPI, MFTDbUI.g_MFTDBHub.HubId, MFTDbUI.g_MFTDBHub.HubDBGuid, lDbId);
                    // The SQL login is given in plain; CredentialsWindow returns it encrypted (kept so in the entry).
                    MFTDBHistory.CreateHistoryDatabaseResponse lCreated = await cHistDB.CreateHistoryDatabaseAsync(MFTDBHistory.InitializeHistoryDBOptions.None,
                        lInstance, lDatabase, (txtDatabasePath.Text ?? "").Trim(), SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(lCreds.DBReg1, SPICryptoLib.SPICrypto.Symmetric.eKeyType.kUserId),
                        SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(lCreds.DBReg2, SPICryptoLib.SPICrypto.Symmetric.eKeyType.kPassword), lFailover);
                    // On success this also clears an error left by an earlier try.
                    m_Response.MELRADEXEx = lCreated.MELRADEXEx;
                    if (lCreated.MELRADEXEx != null)
                    {
                        IsEnabled = true;
                        MFTDbUI.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(lCreated.MELRADEXEx), this);
                        return;
                    }

                    // Added only after the database exists. The credentials are stored still
                    // encrypted, as CredentialsWindow returned them.
                    EntitiesContext.HistoryDatabases.Add(new HistoryDatabase
                    {
                        DbId = lDbId,
                        DBServer = lInstance,
                        DBDatabase = lDatabase,
                        DBFailoverServer = lFailover,
                        DBReg1 = lCreds.DBReg1,
                        DBReg2 = lCreds.DBReg2,
                        Flags = 0,
                        AlterHubId = MFTDbUI.g_MFTDBHub.HubId,
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames
                    });
                    await MFTDbUI.g_MFTDBHub.SaveChangesAsync(EntitiesContext);
                }
                // Reached only after the save succeeded; an exception skips the close.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                IsEnabled = true;
                // The exception is kept in the response so the caller sees it even if the user
                // then cancels.
                m_Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, ex);
                MFTDbUI.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
        }
    }
}
