using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using LandaRia;
using MFTDbHubLib;

namespace MFTDbUILib
{
    /// <summary>
    /// Asks which hub database to open (a recent one or a named SQL Server instance and database)
    /// or which new one to create, with its credentials, and gives back its configuration row.
    /// </summary>
    internal partial class OpenDatabaseWindow : Window
    {
        private const string ModuleName = "OpenDatabaseWindow";
        private MFTDbHub m_HubDB;
        private MftDBConfig.DBConfigRow m_ConfigRow;
        private bool m_CreateDB;

        public OpenDatabaseWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog. On Continue returns the configuration row of the chosen database (a new,
        /// detached row when the database is not yet configured), sets InstanceName to its SQL Server
        /// instance and CreateDB when the database was created here. On Cancel DialogResult is false
        /// and null is returned.
        /// </summary>
        public MftDBConfig.DBConfigRow OpenOrCreateDatabase(ref string InstanceName, ref string CalledFrom, ref bool CreateDB, MFTDbHub HubDB)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".OpenOrCreateDatabase");
                m_HubDB = HubDB;
                if (!string.IsNullOrEmpty(InstanceName))
                    txtSQLInstanceName.Text = InstanceName;
                ShowDialog();
                if (DialogResult != true)
                    return null;
                InstanceName = m_ConfigRow.SQLInstanceName;
                CreateDB = m_CreateDB;
                return m_ConfigRow;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Window_Loaded");
                MFTDbUI.g_WPFThemes.SetWindowToTheme(this);
                MFTDbUI.g_WPFThemes.SetPanelToTheme(panelOptions);
                comboMRU.ItemsSource = m_HubDB.DbMRUList;
                // A named instance from the caller is kept; otherwise the most recent database is offered.
                if (string.IsNullOrEmpty(txtSQLInstanceName.Text) && m_HubDB.DbMRUList.Count > 0)
                    comboMRU.SelectedIndex = 0;
                panelMRU.Visibility = m_HubDB.DbMRUList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            { MFTDbUI.g_WPFThemes.DebugNotify(ex, this); }
            finally
            { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
        }

        private void OpenType_Checked(object sender, RoutedEventArgs e)
        {
            // Called while InitializeComponent checks the first button, before the panels exist.
            if (panelCreate == null || panelMRU == null)
                return;
            bool lCreate = rbCreateNew.IsChecked == true;
            panelCreate.Visibility = lCreate ? Visibility.Visible : Visibility.Collapsed;
            panelMRU.Visibility = !lCreate && m_HubDB?.DbMRUList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void comboMRU_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (comboMRU.SelectedItem is DbMRUItem lItem)
            {
                txtSQLInstanceName.Text = lItem.SQLInstanceName;
                txtDatabaseName.Text = lItem.DatabaseName;
            }
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Checks the names, asks for the database credentials (and, for a new database, the agent
        /// credentials), creates the database when asked, and closes with the configuration row.
        /// Any failure is shown and leaves the dialog open.
        /// </summary>
        private async void cmdContinue_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".cmdContinue_Click");
                string lInstance = (txtSQLInstanceName.Text ?? "").Trim();
                string lDatabase = (txtDatabaseName.Text ?? "").Trim();
                string lFailover = (txtFailoverServer.Text ?? "").Trim();
                m_CreateDB = rbCreateNew.IsChecked == true;
                if (lInstance.Length == 0 || lDatabase.Length == 0)
                {
                    MFTDbUI.g_WPFThemes.DisplayAlert("You must specify the SQL Server instance and the database name. ", this);
                    return;
                }

                // A database already configured on this machine keeps its row, with new credentials.
                MftDBConfig.DBConfigRow lRow = m_HubDB.MftDBDataSet?.DBConfig.FirstOrDefault(r =>
                    string.Equals(r.SQLInstanceName, lInstance, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.DatabaseName, lDatabase, StringComparison.OrdinalIgnoreCase));

                CredentialsWindow lCredWindow = new CredentialsWindow { Owner = this };
                CredentialsWindow.GetCredentialsResponse lCreds = lCredWindow.GetCredentials(lRow?.Register1 ?? "",
                    lRow == null || lRow.IsCertFindTypeNull() ? X509FindType.FindByTimeExpired : (X509FindType)lRow.CertFindType,
                    lRow == null || lRow.IsCertMatchValueNull() ? "" : lRow.CertMatchValue,
                    lRow != null && !lRow.IsSqlOnlyForHubNull() && lRow.SqlOnlyForHub, false, m_CreateDB, true, lFailover);
                if (lCreds == null)
                    return;

                if (m_CreateDB)
                {
                    string lAgentReg1 = "";
                    X509FindType lAgentFindType = X509FindType.FindByTimeNotYetValid;
                    string lAgentMatch = "";
                    string lAgentReg2 = new AgentCredentialsWindow { Owner = this }.GetAgentCredentials(ref lAgentReg1, ref lAgentFindType, ref lAgentMatch);
                    if (string.IsNullOrEmpty(lAgentReg1))
                        return;
                    IsEnabled = false;
                    // The SQL login is given in plain; CredentialsWindow returns it encrypted (kept so in the entry).
                    MFTDbHub.CreateHubDatabaseResponse lCreated = await m_HubDB.CreateHubDatabaseAsync(MFTDbHub.InitializeHubDBOptions.None,
                        lInstance, lDatabase, (txtDatabasePath.Text ?? "").Trim(), SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(lCreds.DBReg1, SPICryptoLib.SPICrypto.Symmetric.eKeyType.kUserId),
                        SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(lCreds.DBReg2, SPICryptoLib.SPICrypto.Symmetric.eKeyType.kPassword), lFailover,
                        lAgentReg1, lAgentReg2, lAgentFindType, lAgentMatch);
                    IsEnabled = true;
                    if (lCreated.MELRADEXEx != null)
                    {
                        MFTDbUI.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(lCreated.MELRADEXEx), this);
                        return;
                    }
                }

                if (lRow == null)
                {
                    lRow = m_HubDB.MftDBDataSet.DBConfig.NewDBConfigRow();
                    lRow.DBConfigId = Guid.NewGuid();
                    lRow.SQLInstanceName = lInstance;
                    lRow.DatabaseName = lDatabase;
                    lRow.HubId = 0;
                    lRow.HubName = "";
                    lRow.Flags = 0;
                    // No certificate named yet: the machine's own certificate is looked up (see CredentialsWindow).
                    lRow.CertFindType = (int)X509FindType.FindByTimeExpired;
                    lRow.CertMatchValue = "";
                }
                lRow.FailoverPartner = lCreds.FailOverServer;
                lRow.Register1 = lCreds.DBReg1;
                lRow.Register2 = lCreds.DBReg2;
                lRow.SqlOnlyForHub = lCreds.SqlOnlyForHub;
                lRow.LastAccess = DateTime.UtcNow;
                m_ConfigRow = lRow;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                IsEnabled = true;
                MFTDbUI.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            { SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
        }
    }
}
