/*
 * Shows a modal dialog that collects a database account name and password and hands them back
 * encrypted. GetCredentials sets three Visibility properties to pick which sections show,
 * pre-fills the account name by decrypting a previously stored value, and then blocks in
 * ShowDialog. The Save handler validates the input, stores the encrypted user id and password in
 * two fields and sets DialogResult to true. GetCredentials copies those fields into a
 * GetCredentialsResponse once ShowDialog returns. Cancel, or any exception, leads to a null result
 * instead.
 */
using MFTDbHistoryLib;
using LandaRia;
using SPIWPFLib;
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using MFTDbHubLib;
using Telerik.Windows.Data;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.Input;
using System.Security.Cryptography.X509Certificates;
using SPICryptoLib;
using SPIStdBaseWLib;
using System.Security.Cryptography;

namespace MFTDbUILib
{
    internal partial class CredentialsWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private const string ModuleName = "CredentialsWindow";

        /// <summary>
        /// Written only by cmdSave_Click just before DialogResult becomes true, and read by
        /// GetCredentials after ShowDialog returns; the paired password field follows the same
        /// rule.
        /// </summary>
        private string m_EncryptedUserId;
        private string m_EncryptedPassword;
        /// <summary>
        /// Guards against attaching the handlers twice, which would make a single Save or Cancel
        /// click run its handler twice.
        /// </summary>
        private bool EventsSubscribed;

        public CredentialsWindow()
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
            cmdCancel.Click += cmdCancel_Click;
            cmdSave.Click += cmdSave_Click;
            this.Loaded += CredentialsWindow_Loaded;
            this.SizeChanged += CredentialsWindow_SizeChanged;
        }

        /// <summary>
        /// The null check means nothing is raised, and no exception occurs, while no listener is
        /// attached.
        /// </summary>
        private void OnWindowPropertyChanged(string PropertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private Visibility _DisplayOnlyForHub;
        /// <summary>
        /// The setter raises PropertyChanged only when the value really changes, so assigning the
        /// current value again notifies nothing.
        /// </summary>
        public Visibility DisplayOnlyForHub
        {
            get
            {
                return _DisplayOnlyForHub;
            }
            set
            {
                if (_DisplayOnlyForHub != value)
                {
                    _DisplayOnlyForHub = value;
                    OnWindowPropertyChanged("DisplayOnlyForHub");
                }
            }

        }

        private Visibility _DisplayForDBCreate;
        public Visibility DisplayForDBCreate
        {
            get
            {
                return _DisplayForDBCreate;
            }
            set
            {
                if (_DisplayForDBCreate != value)
                {
                    _DisplayForDBCreate = value;
                    OnWindowPropertyChanged("DisplayForDBCreate");
                }
            }

        }

        /// <summary>
        /// Starts as Collapsed, while the other two backing fields start at default(Visibility),
        /// which is Visible.
        /// </summary>
        private Visibility _DisplayOnlyForHistoryChange = Visibility.Collapsed;
        public Visibility DisplayOnlyForHistoryChange
        {
            get
            {
                return _DisplayOnlyForHistoryChange;
            }
            set
            {
                if (value != _DisplayOnlyForHistoryChange)
                {
                    _DisplayOnlyForHistoryChange = value;
                    OnWindowPropertyChanged("DisplayOnlyForHistoryChange");
                }
            }
        }


        /// <summary>
        /// Returns null when the user cancels or closes the dialog, or when an exception occurs.
        /// PriorCertFindType and PriorCertMatchValue are used only when PriorDBReg1 carries the
        /// "*7" prefix.
        /// </summary>
        public GetCredentialsResponse GetCredentials(string PriorDBReg1, X509FindType PriorCertFindType, string PriorCertMatchValue, bool PriorSqlOnlyForHub, bool ForHistoryChange, bool ForDatabaseCreate, bool ForHub, string PriorFailOverServer)
        {

            int lvSPITrace = 0;
            GetCredentialsResponse aCredentialsWindowResponse = new GetCredentialsResponse();
            try
            {
                lvSPITrace = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.GetCredentials", SPIBase.EnterExitTraceLevels.Mid);

                // The fail-over server box is pre-filled only for a history change, but its text
                // is read back into the response in every mode.
                if (ForHistoryChange)
                {
                    DisplayOnlyForHistoryChange = Visibility.Visible;
                    txtFailOverServer.Text = PriorFailOverServer;

                }
                else
                {
                    DisplayOnlyForHistoryChange = Visibility.Collapsed;
                }

                if (ForHub)
                {
                    DisplayOnlyForHub = Visibility.Visible;
                }
                else
                {
                    DisplayOnlyForHub = Visibility.Collapsed;
                }

                if (ForDatabaseCreate)
                {
                    DisplayForDBCreate = Visibility.Visible;
                }
                else
                {
                    DisplayForDBCreate = Visibility.Collapsed;
                }

                // With an empty or null prior value, the account box is left as loaded and only
                // the password has to be typed.
                if (string.IsNullOrEmpty(PriorDBReg1) == false)
                {
                    // A "*7" prefix selects certificate-based decryption, and the Base64
                    // ciphertext starts after those two characters; values without it take the
                    // symmetric path below.
                    if (PriorDBReg1.StartsWith("*7") == true)
                    {
                        string ThumbprintName = "SPIMFT-" + MachineName.LocalMachine.ComputerName;
                        //we should not be using Old Archived certificates
                        if (PriorCertFindType == X509FindType.FindByTimeExpired)
                        {
                            // The expired-certificate lookup is replaced by a subject-name lookup
                            // built from the local computer name: a computer called PC1 gives a CN
                            // of SPIMFT-PC1.
                            PriorCertFindType = X509FindType.FindBySubjectDistinguishedName;
                            PriorCertMatchValue = string.Format("CN={0}, O=BravaDor", ThumbprintName);
                        }

                        StoreLocation aStoreLocation = StoreLocation.LocalMachine;
                        // If no certificate matches, FindCert's null result skips decryption, so
                        // the account box stays blank and no alert is shown.
                        X509Certificate2 aCert = CertificateCreator.FindCert(aStoreLocation, PriorCertMatchValue, PriorCertFindType);
                        if (aCert != null)
                        {
                            try
                            {
                                // ToXmlString(true) exports the private parameters as XML, which
                                // is the key form Decrypt takes here. A certificate without an RSA
                                // private key makes GetRSAPrivateKey return null, and the
                                // resulting exception lands in the catch below.
                                string PrivateKey = aCert.GetRSAPrivateKey().ToXmlString(true);
                                using (SPICrypto.Asymmetric AsymmetricCryto = new SPICrypto.Asymmetric())
                                {
                                    txtAccountName.Text = AsymmetricCryto.Decrypt(new SPICrypto.Data() { Base64 = PriorDBReg1.Substring(2) }, PrivateKey).Text;
                                }
                            }
                            catch (Exception aException)
                            {
                                // A decryption failure is only reported; the dialog still opens
                                // with an empty account name.
                                SPIBaseSource.SPI_AssertErrAttach(aException);
                            }
                        };
                    }
                    else
                    {
                        // The kUserId key must match the one cmdSave_Click uses in TranslateTo, or
                        // the stored value cannot be read back.
                        txtAccountName.Text = SPICrypto.Symmetric.TranslateFrom(PriorDBReg1, SPICrypto.Symmetric.eKeyType.kUserId);
                    }
                }

                chkSqlOnlyForHub.IsChecked = PriorSqlOnlyForHub;

                // Blocks until Save or Cancel sets DialogResult. Loaded, and so the theme and
                // DataContext, run during this call, after the Display properties above are
                // already set.
                ShowDialog();
                // DialogResult is a nullable bool, so closing the window any other way than Save
                // yields a null return, just like Cancel.
                if (this.DialogResult == true)
                {
                    aCredentialsWindowResponse.DBReg1 = m_EncryptedUserId;
                    aCredentialsWindowResponse.DBReg2 = m_EncryptedPassword;
                    aCredentialsWindowResponse.SqlOnlyForHub = Convert.ToBoolean(chkSqlOnlyForHub.IsChecked);
                    aCredentialsWindowResponse.DBAccount = txtAccountName.Text;
                    // Register4 is always a symmetric kPassword encryption of the trimmed
                    // password, computed here independently of how DBReg2 was produced.
                    aCredentialsWindowResponse.Register4 = SPICrypto.Symmetric.TranslateTo(txtPassword.Password, SPICrypto.Symmetric.eKeyType.kPassword);
                    // The null-coalescing yields "" rather than null for an empty box, and
                    // surrounding whitespace is removed.
                    aCredentialsWindowResponse.FailOverServer = (txtFailOverServer.Text ?? "").Trim();

                    return aCredentialsWindowResponse;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception aException)
            {
                // Callers get the same null for an exception as for a cancel and cannot tell the
                // two apart.
                MFTDbUILib.MFTDbUI.g_WPFThemes.DebugNotify(aException, this);
                return null;
            }
            finally
            {
                // Running in finally pairs SPIExit with SPIEnter on every path, including the
                // early returns.
                SPIBaseSource.cSPI.SPIExit(lvSPITrace);
            }
        }

        public class GetCredentialsResponse
        {
            public string DBReg1 { get; set; }
            public string DBReg2 { get; set; }
            public bool SqlOnlyForHub { get; set; }
            public X509FindType CertFindType { get; set; }
            public string CertMatchValue { get; set; }
            public string DBAccount { get; set; }
            public string Register4 { get; set; }
            public string FailOverServer { get; set; }
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            int lvSPITrace = 0;
        
            try
            {
                lvSPITrace = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.cmdCancel_Click", SPIBase.EnterExitTraceLevels.Mid);
                // A false result makes GetCredentials return null.
                this.DialogResult = false;
                this.Close();
            }
            catch (Exception aException)
            {
                MFTDbUILib.MFTDbUI.g_WPFThemes.DebugNotify(aException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(lvSPITrace);
            }
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            int lvSPITrace = 0;
           
            try
            {
                lvSPITrace = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.cmdSave_Click", SPIBase.EnterExitTraceLevels.Mid);

                // Only space characters are trimmed, not tabs. For example "  sa " becomes "sa",
                // and the trimmed text is written back into the box, so it stays visible even when
                // validation then fails.
                txtAccountName.Text = (txtAccountName.Text ?? string.Empty).Trim(new char[] { ' ' });
                txtPassword.Password = Convert.ToString(txtPassword.Password).Trim(new char[] { ' ' });
                txtRepeatPassword.Password = Convert.ToString(txtRepeatPassword.Password).Trim(new char[] { ' ' });

                // The checks run in order: blank account, blank password, mismatch. Each one shows
                // an alert and returns without setting DialogResult, so the dialog stays open for
                // correction.
                if ((txtAccountName.Text ?? string.Empty).Length == 0)
                {
                    MFTDbUILib.MFTDbUI.g_WPFThemes.DisplayAlert("You cannot have a blank account name. ", this);
                    return;
                }

                if (txtPassword.Password.Length == 0)
                {
                    MFTDbUILib.MFTDbUI.g_WPFThemes.DisplayAlert("You cannot have a blank password. ", this);
                    return;
                }

                // An ordinal, case-sensitive comparison, so "Abc" and "abc" count as different.
                if (txtRepeatPassword.Password != txtPassword.Password)
                {
                    MFTDbUILib.MFTDbUI.g_WPFThemes.DisplayAlert("Your passwords do not match. Passwords are case sensitive. ", this);
                    return;
                }

                // Each path encrypts the account with the kUserId key and the password with the
                // kPassword key. The "*7"-prefixed form matches what GetCredentials recognises on
                // a later call.
                if (chkSqlOnlyForHub.IsChecked.GetValueOrDefault() == true)
                {
                    string PublicKey = "";
                    if ((PublicKey ?? string.Empty).Length == 0)
                    {
                        m_EncryptedUserId = SPICrypto.Symmetric.TranslateTo(txtAccountName.Text, SPICrypto.Symmetric.eKeyType.kUserId);
                        m_EncryptedPassword = SPICrypto.Symmetric.TranslateTo(txtPassword.Password, SPICrypto.Symmetric.eKeyType.kPassword);
                    }
                    else
                    {
                        SPICrypto.Data aData = new SPICrypto.Data() { Text = txtAccountName.Text };
                        using (SPICrypto.Asymmetric AsymmetricCrypto = new SPICrypto.Asymmetric())
                        {
                            m_EncryptedUserId = "*7" + AsymmetricCrypto.Encrypt(aData, PublicKey).Base64;
                            aData = new SPICrypto.Data() { Text = txtPassword.Password };
                            m_EncryptedPassword = "*7" + AsymmetricCrypto.Encrypt(aData, PublicKey).Base64;
                        }
                    }
                }
                else
                {
                    //encrypt with key1 for symmetric mode
                    m_EncryptedUserId = SPICrypto.Symmetric.TranslateTo(txtAccountName.Text, SPICrypto.Symmetric.eKeyType.kUserId);
                    // These unprefixed values make a later GetCredentials call take the symmetric
                    // branch for the account name.
                    m_EncryptedPassword = SPICrypto.Symmetric.TranslateTo(txtPassword.Password, SPICrypto.Symmetric.eKeyType.kPassword);
                }

                // DialogResult is set only after both encrypted fields are assigned. If encryption
                // throws, the catch below leaves the dialog open and the fields are not read.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception aException)
            {
                MFTDbUILib.MFTDbUI.g_WPFThemes.DebugNotify(aException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(lvSPITrace);
            }
        }

        private void CredentialsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int lvSPITrace = 0;

            try
            {
                lvSPITrace = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.CredentialsWindow_Loaded", SPIBase.EnterExitTraceLevels.Mid);

                // The theme is applied when the window loads, during ShowDialog, rather than in
                // the constructor.
                MFTDbUILib.MFTDbUI.g_WPFThemes.SetWindowToTheme(this);

                // Using the window itself as DataContext makes the Display properties available to
                // bindings. Their PropertyChanged events keep the sections in step if the values
                // change later.
                this.DataContext = this;
            }
            catch (Exception aException)
            {
                MFTDbUILib.MFTDbUI.g_WPFThemes.DebugNotify(aException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(lvSPITrace);
            }
        }

        private void CredentialsWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the window within the screen each time its size changes.
            WPFScreen.FitOntoScreen(this, e);
        }

    }
}
