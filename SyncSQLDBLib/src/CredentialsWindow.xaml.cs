/*
 * Collects an account name and a password in a modal dialog and hands them back in encrypted form.
 * GetCredentials first fills the account box from a stored encrypted value, using either
 * certificate decryption or SPICrypto.Symmetric.TranslateFrom, and then shows the window. The Save
 * handler validates the input and stores the encrypted pair in two fields before closing with a
 * true result. GetCredentials reads those fields only when the dialog result is true. Each handler
 * runs inside SPIEnter/SPIExit tracing and reports exceptions through DebugNotify instead of
 * rethrowing them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SPICryptoLib;
using SPIStdBaseWLib;


namespace SyncSQLDBLib
{
    /// <summary>
    /// Interaction logic for CredentialsWindow.xaml
    /// </summary>
    public partial class CredentialsWindow : Window
    {
        const string ModuleName = "CredentialsWindow";

        /// <summary>
        /// Set only by cmdSave_Click after validation passes, and read by GetCredentials once
        /// ShowDialog returns with a true result.
        /// </summary>
        string m_EncryptedUserId;
        string m_EncryptedPassword;

        #region event handling


        /// <summary>
        /// Guards SubscribeToEvents so that a second call cannot attach every handler twice.
        /// </summary>
        bool EventsSubscribed = false;

        public CredentialsWindow()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {

            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            //	subscribe to events
            cmdCancel.Click += cmdCancel_Click;
            cmdSave.Click += cmdSave_Click;
            Loaded += CredentialsWindow_Loaded;

            SizeChanged += CredentialsWindow_SizeChanged; ;
        }

        private void CredentialsWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SPIWPFLib.WPFScreen.FitOntoScreen(this, e);
        }

        private void CredentialsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int h = 0;

            try
            {
                // h stays 0 if SPIEnter throws, so the finally block still has a value to pass to
                // SPIExit.
                h = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{nameof(CredentialsWindow_Loaded)}");

                SyncSQLDB.g_WPFThemes.SetWindowToTheme(this);
                txtAccountName.Focus();


            }
            catch (Exception ex)
            {
                SyncSQLDB.g_WPFThemes.DebugNotify(ex, this);
            }
            finally { SPIBaseSource.cSPI.SPIExit(h); }



        }


        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            int h = 0;

            try
            {
                h = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{nameof(cmdSave_Click)}");

                // Only space characters are trimmed. The trimmed text is written back into the
                // boxes, so the checks and the encryption below both use it.
                txtAccountName.Text = (txtAccountName.Text ?? string.Empty).Trim(' ');
                txtPassword.Password =  Convert.ToString(  txtPassword.Password).Trim(' ');

                txtRepeatPassword.Password =Convert.ToString(  txtRepeatPassword.Password).Trim(' ');

                // Checks run in this order: blank name, blank password, then mismatch. Each
                // failure shows one alert and returns with the window still open.
                if ((txtAccountName.Text ?? string.Empty).Length == 0)
                {
                    SyncSQLDB.g_WPFThemes.DisplayAlert("You cannot have a blank account name. ", this);
                    return;
                }

                if ((txtPassword.Password).Length == 0)
                {
                    SyncSQLDB.g_WPFThemes.DisplayAlert("You cannot have a blank password. ", this);
                    return;
                }
                

                // String inequality is an ordinal, case-sensitive comparison, so "Secret" and
                // "secret" count as different.
                if (txtRepeatPassword.Password != txtPassword.Password)
                {
                    SyncSQLDB.g_WPFThemes.DisplayAlert("Your passwords do not match. Passwords are case sensitive. ", this);
                    return;
                }

                // The name and the password go through TranslateTo with different second
                // arguments, 1 and 2. GetCredentials decodes a non-certificate Register1 with
                // TranslateFrom and the same argument 1.
                m_EncryptedUserId = SPICrypto.Symmetric.TranslateTo(txtAccountName.Text, 1);
                m_EncryptedPassword = SPICrypto.Symmetric.TranslateTo(txtPassword.Password, 2);


                // DialogResult may only be set on a window opened with ShowDialog, as
                // GetCredentials does; otherwise WPF throws and the catch below reports it.
                DialogResult = true;
                Close();

            }
            catch (Exception ex)
            {
                SyncSQLDB.g_WPFThemes.DebugNotify(ex, this);
            }
            finally { SPIBaseSource.cSPI.SPIExit(h); }

        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            int h = 0;

            try
            {
                h = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{nameof(cmdCancel_Click)}");

                DialogResult = false;
                Close();

            }
            catch (Exception ex)
            {
                SyncSQLDB.g_WPFThemes.DebugNotify(ex, this);
            }
            finally { SPIBaseSource.cSPI.SPIExit(h); }

        }
        #endregion

        /// <summary>
        /// Shows the dialog owned by Owner and returns the encrypted password, or an empty string
        /// on cancel or error. Register1 brings the stored encrypted account name in and takes the
        /// new one out. CertFindType and CertMatchValue may be replaced by a default rule.
        /// DBAccount receives the plain account name, and Register4 receives a second TranslateTo
        /// encoding of the password. On cancel, Register1 and Register4 keep their values.
        /// </summary>
        public string GetCredentials(
            ref string Register1, 
            Window Owner, 
            ref System.Security.Cryptography.X509Certificates.X509FindType CertFindType,
            ref string CertMatchValue,
            ref string DBAccount,
            ref string Register4)
        {
            int h = 0;
            string s = null;

            s = "";
            // Cleared first, so DBAccount is empty whenever the dialog is cancelled or an
            // exception occurs before a save.
            DBAccount = "";

            try
            {
                h = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{nameof(GetCredentials)}");

                // populate the user id
                if ((Register1 ?? string.Empty).Length > 0 )
                {
                    // A "*7" prefix marks a Base64 value that is decrypted with a certificate's
                    // private key after Substring(2) strips the prefix. Any other non-empty value
                    // is passed whole to TranslateFrom.
                    if (Register1.StartsWith("*7"))
                    {
                        // x509 cert decryption
                        string message = "SPISureSync-" + SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;

                        // if no cert match rule was supplied
                        // fall back to the subject name built from the machine name
                        if (CertFindType == X509FindType.FindByTimeExpired)
                        {
                            CertFindType = X509FindType.FindBySubjectDistinguishedName;
                            CertMatchValue = $"CN={message}, O=BravaDor";
                        }

                        // Searches the local machine store. If no certificate is found, the
                        // account box stays empty and the dialog still opens.
                        X509Certificate2 foo = CertificateCreator.FindCert(StoreLocation.LocalMachine
                            , CertMatchValue, CertFindType);

                        if (foo != null)
                        {
                            try
                            {
                                // ToXmlString(true) exports the private parameters that Decrypt
                                // needs. A missing or unreadable key fails here and lands in the
                                // inner catch.
                                string privKey = foo.PrivateKey.ToXmlString(true);

                                using (SPICrypto.Asymmetric ac1 = new SPICrypto.Asymmetric())
                                {
                                    txtAccountName.Text = ac1.Decrypt(new SPICrypto.Data() { Base64 = Register1.Substring(2) }, privKey).Text;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A decryption failure is attached through SPI_AssertErrAttach
                                // instead of aborting, so the user can still type the name.
                                SPIBaseSource.SPI_AssertErrAttach(ex);
                            }
                        }
                    }
                    else
                    {
                        // non x509 crypt
                        txtAccountName.Text = SPICrypto.Symmetric.TranslateFrom(Register1, 1);
                    }
                }
                                 


                this.Owner = Owner;
                this.ShowDialog();


                // A null result is treated the same as false, that is, as a cancel.
                if ((this.DialogResult ?? false))
                {
                    Register1 = m_EncryptedUserId;
                    s = m_EncryptedPassword;
                    DBAccount = txtAccountName.Text;
                    Register4 = SPICrypto.Symmetric.TranslateTo( txtPassword.Password, 2);
                }
            }
            catch (Exception ex)
            {
                SyncSQLDB.g_WPFThemes.DebugNotify(ex, this);
            }
            finally{ SPIBaseSource.cSPI.SPIExit(h); }

            return s;
        }

    }
}
