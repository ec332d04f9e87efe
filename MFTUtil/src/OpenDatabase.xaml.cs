/*
 * A WPF dialog that collects where a SureSync database lives: a Jet .mdb file path, or SQL Server
 * connection details (server, failover partner, database name, optional account). One of two
 * public entry methods sets the dialog's mode, fills in defaults and shows it modally.
 * Continue_Click then validates the input according to that mode. It either returns the result as
 * a DbMRUItem or writes it into the shared Globals.cAdoNet connection object. EnableControls is
 * called on every text change and on every radio change, and keeps which fields are visible, which
 * are enabled and whether Continue can be pressed in step with the chosen engine and mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using SPIO = VelvaTec;
using SPIException = LandaRia.SPIException;
using MFTCommonLib;
using SPIStdEnumLib;
using System.Data.SqlClient;
using SyncDBLib;
using SyncSQLDBLib;
using Microsoft.VisualBasic;
using SPIWPFLib;
using System.IO;
using System.Security.Permissions;
using System.Security;
using IxlaLia;
using System.Windows.Interop;
using SPICryptoLib;
using LandaRia;

namespace MFTUtil
{
    /// <summary>
    /// Interaction logic for OpenDatabase.xaml
    /// </summary>
    public partial class OpenDatabase : Window
    {
        /// <summary>
        /// Prefix for the SPIEnter trace names, giving for example "OpenDatabase.Continue_Click".
        /// </summary>
        private const string ModuleName = nameof(OpenDatabase);
        /// <summary>
        /// Result handed back by OpenExistingSureSyncDB; only Continue_Click in OpenExisting mode
        /// fills it, and Cancel_Click resets it to null.
        /// </summary>
        private SyncSQLDBLib.DbMRUItem m_MRUItem = null;

        /// <summary>
        /// Mode of the dialog; it decides which fields are validated, whether Browse opens a file
        /// picker, and where Continue_Click puts its result.
        /// </summary>
        private enum OpenType { CreateNewDB = 1, OpenOldExisting = 2, SelectType = 3, OpenExisting = 4 };
        /// <summary>
        /// Stays OpenOldExisting unless an entry method changes it; each public entry method sets
        /// it before showing the window.
        /// </summary>
        private OpenType m_DBOpenType = OpenType.OpenOldExisting;

        public OpenDatabase()
        {
            InitializeComponent();
            Globals.g_WPFThemes.SetWindowToTheme(this);
            Globals.g_WPFThemes.SetPanelToTheme(panelOptions, null, null, null);
            // Wires the text-change handlers here, once, so that EnableControls runs whenever any
            // input field is edited.
            SubscribeToEvents();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Ensures that OpenExistingSureSyncDB returns null after a cancel.
            m_MRUItem = null;

            // Clears the path, database and failover values on the shared connection object so
            // that a cancelled dialog leaves none of them set.
            if (Globals.cAdoNet != null)
            {
                Globals.cAdoNet.JetPath = string.Empty;
                Globals.cAdoNet.SQLDBName = string.Empty;
                Globals.cAdoNet.SQLFailoverPartner = string.Empty;
            }
            // Setting DialogResult closes a window shown with ShowDialog, and ShowDialog returns
            // false.
            this.DialogResult = false;
            return;
        }

        /// <summary>
        /// Validates the input for the current mode, then either closes with true (SelectType and
        /// OpenExisting) or saves the connection details into Globals.cAdoNet before closing. Each
        /// failed check shows an alert, focuses the offending field and returns with the dialog
        /// still open.
        /// </summary>
        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            int lngPos = 0;

            try
            {
                // The returned token must reach MELRADEXExit in the finally block, including on
                // the early returns after validation alerts.
                lngPos = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + nameof(Continue_Click), (SPIBase.EnterExitTraceLevels)SPIBase.EnterExitTraceLevels.Routine);

                // Trims the fields and converts the path to UNC form in place, so that the values
                // checked below are the same ones that get saved.
                txtDbPath.Text = txtDbPath.Text.Trim();
                txtDbPath.Text = Globals.g_cSPIW.MELRADEX_UNCPath(txtDbPath.Text);
                txtAccount.Text = txtAccount.Text.Trim();
                txtPassword.Password = txtPassword.Password.Trim();
                txtPassword2.Password = txtPassword2.Password.Trim();

                // Every mode except OpenExisting requires a file path; OpenExisting, the SQL-only
                // mode, checks only the credentials.
                if (m_DBOpenType != OpenType.OpenExisting)
                {
                    if ((txtDbPath.Text ?? string.Empty).Length == 0)
                    {
                        Globals.g_WPFThemes.DisplayAlert("You must specify a full path and file name for your database. ", this, null, WindowStartupLocation.CenterOwner, null);
                        txtDbPath.Focus();
                        return;
                    }

                    // Accepts only a UNC path (starting with two backslashes) or a path passing
                    // the drive-letter colon test; a relative name such as "sync.mdb" is rejected.
                    if (!(txtDbPath.Text.StartsWith("\\\\") || SPIBase.Mid(txtDbPath.Text, 2, 1) == ":"))
                    {
                        Globals.g_WPFThemes.DisplayAlert("You must specify a full path and file name for your database. ", this, null, WindowStartupLocation.CenterOwner, null);
                        txtDbPath.Focus();
                        return;
                    }

                    if (rbExistingAccess.IsChecked == true)
                    {
                        if (!(txtDbPath.Text.ToLower().EndsWith(".mdb")))
                        {
                            Globals.g_WPFThemes.DisplayAlert("Your Jet database must use a file extension of '.mdb'. ", this, null, WindowStartupLocation.CenterOwner, null);
                            txtDbPath.Focus();
                            return;
                        }

                        // SelectType only needs a valid choice, so it closes here without encoding
                        // credentials or saving connection info.
                        if (m_DBOpenType == OpenType.SelectType)
                        {
                            this.DialogResult = true;
                            return;
                        }
                    }
                    else
                    {
                        if (!(txtDbPath.Text.ToLower().EndsWith(".mdf")))
                        {
                            Globals.g_WPFThemes.DisplayAlert("Your SQL/Server database must use a file extension of '.mdf'. ", this, null, WindowStartupLocation.CenterOwner, null);
                            txtDbPath.Focus();
                            return;
                        }

                        // An account is optional, but once one is given, a non-empty password that
                        // matches its confirmation box is required.
                        if ((txtAccount.Text ?? string.Empty).Length > 0)
                        {
                            if (txtPassword.Password.Length == 0)
                            {
                                // These credential alerts pass a null owner, unlike the path
                                // alerts above, which pass this window.
                                Globals.g_WPFThemes.DisplayAlert("You must apply a password if you specify a SQL Server account. ", null, null, WindowStartupLocation.CenterOwner, null);
                                txtPassword.Focus();
                                return;
                            }

                            if (txtPassword.Password != txtPassword2.Password)
                            {
                                Globals.g_WPFThemes.DisplayAlert("Your SQL Server passwords do not match. ", null, null, WindowStartupLocation.CenterOwner, null);
                                txtPassword.Focus();
                                return;
                            }
                        }

                        if (m_DBOpenType == OpenType.SelectType)
                        {
                            this.DialogResult = true;
                            return;
                        }
                    }
                }
                else
                {
                    if ((txtAccount.Text ?? string.Empty).Length > 0)
                    {
                        if (txtPassword.Password.Length == 0)
                        {
                            Globals.g_WPFThemes.DisplayAlert("You must apply a password if you specify a SQL Server account. ", null, null, WindowStartupLocation.CenterOwner, null);
                            txtPassword.Focus();
                            return;
                        }

                        if (txtPassword.Password != txtPassword2.Password)
                        {
                            Globals.g_WPFThemes.DisplayAlert("Your SQL Server passwords do not match. ", null, null, WindowStartupLocation.CenterOwner, null);
                            txtPassword.Focus();
                            return;
                        }
                    }
                }

                string Account = txtAccount.Text.Trim();
                string Password = txtPassword.Password.Trim();

                // Account and password are run through TranslateTo (with 1 and 2 respectively)
                // only when both are non-empty; otherwise they pass through as plain trimmed text,
                // and a lone account with no password cannot reach here after validation.
                if ((Account ?? string.Empty).Length > 0)
                {
                    if ((Password ?? string.Empty).Length > 0)
                    {
                        Account = SPICrypto.Symmetric.TranslateTo(Account, 1);
                        Password = SPICrypto.Symmetric.TranslateTo(Password, 2);
                    }
                }

                // A failover partner equal to the main server is dropped; for example, server
                // "SQL01" and failover " sql01" match after trimming and the case-insensitive
                // compare, so the failover box is cleared.
                if (txtServerName.Text.Trim().Equals(txtFailServerName.Text.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    txtFailServerName.Text = "";
                }

                if (m_DBOpenType == OpenType.OpenExisting)
                {
                    // In OpenExisting mode nothing global is changed; the caller reads this item
                    // after ShowDialog returns.
                    m_MRUItem = new SyncSQLDBLib.DbMRUItem
                    {
                        DatabaseName = txtDbName.Text.Trim(),
                        Register1 = Account,
                        Register2 = Password,
                        SQLFailoverPartner = txtFailServerName.Text.Trim(),
                        SQLInstanceName = txtServerName.Text.Trim()
                    };

                    this.DialogResult = true;
                    return;
                }
                else
                {
                    // The encoded credentials go on the shared object before SaveConnectionInfo is
                    // called.
                    Globals.cAdoNet.Register1 = Account;
                    Globals.cAdoNet.Register2 = Password;
                    Globals.cAdoNet.SaveConnectionInfo("", txtFailServerName.Text.Trim(), txtDbPath.Text, txtServerName.Text.Trim(),
                        txtDbName.Text.Trim());

                    // For Jet, the SQL database name and failover are cleared after the save, and
                    // UserMethod records which engine the user chose.
                    if (rbExistingAccess.IsChecked == true)
                    {
                        Globals.cAdoNet.SQLDBName = "";
                        Globals.cAdoNet.SQLFailoverPartner = "";

                        Globals.UserMethod = Globals.DatabaseMethod.OpenExistingJet;
                    }
                    else if (rbExistingSQL.IsChecked == true)
                    {
                        Globals.UserMethod = Globals.DatabaseMethod.OpenExistingSQL;
                    }

                    this.DialogResult = true;
                }

                return;
            }
            catch (SqlException ex)
            {
                // A rejected login with an account given is wrapped in an SPIException carrying a
                // hint about enabling SQL logins; any other SQL error is reported as it is.
                if ((txtAccount.Text.Trim() ?? string.Empty).Length > 0 && ex.Message.Contains("Login failed")) {
                    var newex = new SPIException(SPIBaseSource.cSPI, ex, 0,
                        "Your SQL account login was rejected. Make sure your have enabled SQL account logins on your database server. ",
                        SPIBase.EventSeverity.Critical, SPIBase.EventCategory.AddModifyDelete, "");
                    Globals.g_WPFThemes.DebugNotify(newex, this);
                }
                else
                {
                    Globals.g_WPFThemes.DebugNotify(ex, this);
                }

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(lngPos);
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The file picker is opened only in the two open-existing modes (the default branch);
            // in CreateNewDB and SelectType the click only refreshes the controls.
            switch (m_DBOpenType)
            {
                case OpenType.CreateNewDB:
                case OpenType.SelectType:
                    break;
                default:
                    NewDBPathExisting();
                    break;
            }

            EnableControls();
        }

        /// <summary>
        /// Reentrancy guard: EnableControls may rewrite txtDbPath.Text, which raises TextChanged,
        /// which calls EnableControls again.
        /// </summary>
        bool EnableControls_RoutineBusy = false;
        /// <summary>
        /// Sets labels, visibility, enabled states and the Continue button to match the checked
        /// radio button and m_DBOpenType, and swaps the path extension between .mdb and .mdf when
        /// the engine changes.
        /// </summary>
        private void EnableControls()
        {
            try
            {
                if (this.EnableControls_RoutineBusy)
                {
                    return;
                }

                EnableControls_RoutineBusy = true;

                if (rbExistingAccess.IsChecked == true)
                {
                    lblDBPath.Content = "Jet Database Path and File Name (*.mdb)";

                    txtDbPath.IsEnabled = true;
                    cmdBrowse.IsEnabled = true;
                    cmdBrowse.Visibility = Visibility.Visible;
                    txtDbPath.Visibility = Visibility.Visible;
                    lblDBPath.Visibility = Visibility.Visible;

                    txtServerName.IsEnabled = false;
                    txtFailServerName.IsEnabled = false;
                    txtDbName.IsEnabled = false;

                    // Jet needs only the path, so the SQL panel is hidden and Continue is enabled
                    // as soon as a path is present.
                    panelSQL.Visibility = Visibility.Collapsed;

                    if (txtDbPath.Text.EndsWith(".mdf", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Lower-cases the whole path and replaces every ".mdf"; for example
                        // "D:\Data\Sync.MDF" becomes "d:\data\sync.mdb".
                        txtDbPath.Text = txtDbPath.Text.ToLower().Replace(".mdf", ".mdb");
                    }

                    if (string.IsNullOrEmpty(txtDbPath.Text))
                    {
                        cmdContinue.IsEnabled = false;
                    }
                    else
                    {
                        cmdContinue.IsEnabled = true;
                    }
                }
                else if (rbExistingSQL.IsChecked == true)
                {
                    lblDBPath.Content = "SQL Server Database Path and File Name (*.mdf) (as seen by SQL Server)";

                    // Creating or selecting a SQL database needs a file path plus server and
                    // database name; opening an existing one hides the path and needs only server
                    // and database name.
                    if (m_DBOpenType == OpenType.CreateNewDB || m_DBOpenType == OpenType.SelectType)
                    {
                        txtDbPath.IsEnabled = true;
                        cmdBrowse.IsEnabled = true;
                        cmdBrowse.Visibility = Visibility.Visible;
                        txtDbPath.Visibility = Visibility.Visible;
                        lblDBPath.Visibility = Visibility.Visible;

                        if (string.IsNullOrEmpty(txtDbPath.Text) || string.IsNullOrEmpty(txtServerName.Text) || string.IsNullOrEmpty(txtDbName.Text))
                        {
                            cmdContinue.IsEnabled = false;
                        }
                        else
                        {
                            cmdContinue.IsEnabled = true;
                        }
                    }
                    else
                    {
                        txtDbPath.IsEnabled = false;
                        cmdBrowse.IsEnabled = false;
                        cmdBrowse.Visibility = Visibility.Collapsed;
                        txtDbPath.Visibility = Visibility.Collapsed;
                        lblDBPath.Visibility = Visibility.Collapsed;

                        if (string.IsNullOrEmpty(txtServerName.Text) || string.IsNullOrEmpty(txtDbName.Text))
                        {
                            cmdContinue.IsEnabled = false;
                        }
                        else
                        {
                            cmdContinue.IsEnabled = true;
                        }
                    }

                    txtServerName.IsEnabled = true;
                    txtFailServerName.IsEnabled = true;
                    txtDbName.IsEnabled = true;

                    panelSQL.Visibility = Visibility.Visible;

                    // The reverse swap, so that switching back to SQL turns "x.mdb" into "x.mdf".
                    if (txtDbPath.Text.EndsWith(".mdb", StringComparison.CurrentCultureIgnoreCase))
                    {
                        txtDbPath.Text = txtDbPath.Text.ToLower().Replace(".mdb", ".mdf");
                    }
                }

                // Labels follow their text boxes' enabled state; the failover label is tied to
                // txtServerName, which is enabled and disabled together with txtFailServerName.
                lblDBPath.IsEnabled = txtDbPath.IsEnabled;
                lblServerName.IsEnabled = txtServerName.IsEnabled;
                lblFailServerName.IsEnabled = txtServerName.IsEnabled;
                lblDbName.IsEnabled = txtDbName.IsEnabled;

                EnableControls_RoutineBusy = false;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Shows an Open File dialog to pick an existing database file, seeded from the current
        /// path, and writes the chosen file back as a UNC path.
        /// </summary>
        private void NewDBPathExisting()
        {
            try
            {
                var cdlg = new Microsoft.Win32.OpenFileDialog();
                cdlg.Title = "Locate Database";
                txtDbPath.Text = txtDbPath.Text.Trim();

                // An empty path starts the dialog in the shared data folder for the product
                // version.
                if ((txtDbPath.Text ?? string.Empty).Length == 0)
                {
                    txtDbPath.Text = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;
                }

                txtDbPath.Text = Globals.g_cSPIW.MELRADEX_UNCPath(txtDbPath.Text);
                // A bare folder ending in a backslash gets the default file name
                // "<ProductName>.mdb", so that the directory and file name split below both have
                // values.
                if (txtDbPath.Text.EndsWith("\\"))
                {
                    txtDbPath.Text = txtDbPath.Text + SPIBaseSource.cSPI.ProductName + ".mdb";
                }
                cdlg.InitialDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(txtDbPath.Text, BackSlashAtEnd: true);
                cdlg.FileName = SPIBaseSource.cSPI.SPI_GetFileFromPath(txtDbPath.Text);

                // The filter and default extension follow the selected engine; CheckFileExists
                // makes the dialog accept only files that exist.
                if (rbExistingAccess.IsChecked == true)
                {
                    cdlg.DefaultExt = ".mdb";
                    cdlg.Filter = "Jet/Access Database (*.mdb)|*.mdb|All Files (*.*)|*.*";
                }
                else
                {
                    cdlg.DefaultExt = ".mdf";
                    cdlg.Filter = "SQL Server Database (*.mdf)|*.mdf|All Files (*.*)|*.*";
                }
                cdlg.FilterIndex = 0;
                cdlg.CheckFileExists = true;
                cdlg.CheckPathExists = true;

                // If the dialog is cancelled, txtDbPath keeps the seeded default path set above.
                if (cdlg.ShowDialog(this) == true)
                {
                    txtDbPath.Text = cdlg.FileName;
                    txtDbPath.Text = Globals.g_cSPIW.MELRADEX_UNCPath(txtDbPath.Text);
                }
                cdlg = null;

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Shows the dialog in Jet-first OpenOldExisting mode with a default .mdb path in the
        /// shared data folder, and returns true only when Continue closed it successfully.
        /// </summary>
        public bool OpenExistingOldSureSyncDB()
        {
            bool returnValue = false;
            int lngPos = 0;
            returnValue = false;

            try
            {
                lngPos = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + nameof(OpenExistingOldSureSyncDB), SPIBase.EnterExitTraceLevels.Routine);

                this.Title = "Open an Exiting SureSync Database";
                m_DBOpenType = OpenType.OpenOldExisting;
                txtDbPath.Text = SPIBaseSource.cSPI.SharedDataFolderForProductVersion + SPIBaseSource.cSPI.ProductName + ".mdb";
                txtDbPath.Text = Globals.g_cSPIW.MELRADEX_UNCPath(txtDbPath.Text);
                txtDbName.Text = "SureSync";
                rbExistingAccess.IsChecked = true;
                // Called explicitly so the controls match the Jet selection before the window
                // appears.
                EnableControls();

                if (this.ShowDialog() == true)
                {
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(lngPos);
            }

            return returnValue;
        }

        /// <summary>
        /// Shows the dialog in SQL-only OpenExisting mode and returns the DbMRUItem built by
        /// Continue_Click, or null if the window was cancelled or closed without continuing.
        /// </summary>
        public SyncSQLDBLib.DbMRUItem OpenExistingSureSyncDB()
        {
            SyncSQLDBLib.DbMRUItem returnValue = null;
            int lngPos = 0;
            returnValue = null;

            try
            {
                lngPos = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + nameof(OpenExistingSureSyncDB), SPIBase.EnterExitTraceLevels.Routine);

                this.Title = "Open an Exiting SureSync Database";
                m_DBOpenType = OpenType.OpenExisting;
                rbExistingSQL.IsChecked = true;
                // Hides the engine choice, since this mode always uses SQL Server.
                panelAsk.Visibility = Visibility.Collapsed;
                panelSQL.Visibility = Visibility.Visible;

                cmdContinue.Content = "Open Database";

                txtServerName.Focus();
                txtDbName.Text = "SureSync";

                EnableControls();

                this.ShowDialog();

                // ShowDialog blocks until the window closes, so m_MRUItem already holds whatever
                // Continue_Click or Cancel_Click set.
                return m_MRUItem;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(lngPos);
            }

            return returnValue;
        }

        private void JetButton_Checked(object sender, RoutedEventArgs e)
        {
            EnableControls();
        }

        private void SqlButton_Checked(object sender, RoutedEventArgs e)
        {
            EnableControls();
        }

        /// <summary>
        /// A shared handler for every input box, so that the Continue button's enabled state is
        /// recomputed on each edit.
        /// </summary>
        private void txtServerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableControls();
        }

        private void OpenDatabase_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the window inside the screen's bounds whenever its size changes.
            WPFScreen.FitOntoScreen(this, e);
        }

        /// <summary>
        /// Prevents double subscription, which would run EnableControls more than once for each
        /// edit.
        /// </summary>
        bool EventsSubscribed = false;
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed == true)
            {
                return;
            }
            this.EventsSubscribed = true;

            txtServerName.TextChanged += new TextChangedEventHandler(txtServerName_TextChanged);
            // txtAccount also triggers the refresh, although EnableControls does not read it.
            txtAccount.TextChanged += new TextChangedEventHandler(txtServerName_TextChanged);
            txtDbName.TextChanged += new TextChangedEventHandler(txtServerName_TextChanged);
            txtDbPath.TextChanged += new TextChangedEventHandler(txtServerName_TextChanged);
            txtFailServerName.TextChanged += new TextChangedEventHandler(txtServerName_TextChanged);
            this.SizeChanged += new SizeChangedEventHandler(OpenDatabase_SizeChanged);
        }

        private void CmdHelp_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            Globals.DisplayHelpTopic("1");
        }
    }
}
