/*
 * Shows a modal dialog that collects a user name and password, or an access key, for one kind of
 * tree node. For Computer nodes it also collects how to find a certificate. GetCredentials sets up
 * the panels and text for the node type, fills in the user name and calls ShowDialog.
 * cmdSave_Click checks the input and stores the translated name and password in fields. After
 * ShowDialog returns true, GetCredentials reads those fields and writes them back through its ref
 * parameters. The starting certificate choice is saved in GetCredentials but only put into the
 * combo box in the Loaded handler, after the window has been built.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Windows;
using LandaRia;
using SPIWPFLib;
using MFTDesktop;
using SPICryptoLib;
using System.Windows.Controls;
using MFTCommonLib;

namespace MFTDesktop
{
    public partial class CredentialsWindow : Window, INotifyPropertyChanged
    {
        //Implements INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        // must subscribe to events in constructor since InitializeComponent is regenerted
        // in different languages and will blow away the constructor code
        private bool EventsSubscribed = false;

        //Constants
        private const string ModuleName = "CredentialsWindow";


        /// <summary>
        /// Filled by GetCredentials only for Computer nodes and then used as the combo box's item
        /// source; the capacity of 4 matches the four entries added there.
        /// </summary>
        protected List<CertFindType> CertFindTypes { get; set; } = new List<CertFindType>(4);

        // members

        private string m_EncryptedUserName = "";
        /// <summary>
        /// Set only when cmdSave_Click gets through every check. If Save takes one of the early
        /// "clear" exits, both translated fields stay "", so GetCredentials returns "" and sets
        /// Register1 to "", which clears the stored credentials.
        /// </summary>
        private string m_EncryptedPassword = "";

        //Class Constructors
        public CredentialsWindow()
        {
            //The code to create the window is generated as InitializeComponent() by the WPF Interface Designer
            InitializeComponent();

            //Now life outside the interface designer.  Events are subscribed to.
            SubscribeToEvents();
        }

        /// <summary>
        /// The flag makes a second call do nothing, so each handler is attached only once and no
        /// click is handled twice.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;
            cmdCancel.Click += cmdCancel_Click;
            cmdSave.Click += cmdSave_Click;
            comboCertFindType.SelectionChanged += comboCertFindType_SelectionChanged;
            //
            Loaded += CredentialsWindow_Loaded;
            SizeChanged += CredentialsWindow_SizeChanged;
        }

        /// <summary>
        /// Read by cmdSave_Click to decide which checks apply, so GetCredentials must set it before
        /// the dialog is shown.
        /// </summary>
        private MFTTreeNode.MFTNodeType m_ObjectType;
        /// <summary>
        /// Holds the caller's certificate find type until CredentialsWindow_Loaded assigns it to
        /// the combo box.
        /// </summary>
        private System.Security.Cryptography.X509Certificates.X509FindType m_InitialCertFindType;

        /// <summary>
        /// Register1 is both input and output: it brings in the stored user name and, on Save,
        /// takes back the translated one. The return value is the translated password, or "" when
        /// the dialog is cancelled. If the dialog is cancelled, Register1, CertFindType and
        /// CertMatchValue keep the values the caller passed in. ObjectType picks the panels and
        /// text shown and the rules cmdSave_Click applies.
        /// </summary>
        public string GetCredentials(ref string Register1,
            Window Owner,
            ref System.Security.Cryptography.X509Certificates.X509FindType CertFindType,
            ref string CertMatchValue,
            MFTTreeNode.MFTNodeType ObjectType)
        {
            string functionReturnValue = null;
            const string DefaultV = "";
            int SPITrackingCntr = 0;
            // Bindings in the window, such as TextBlock1 and the visibility properties, look up
            // their values on this object.
            this.DataContext = this; // PropertyChanged
            functionReturnValue = DefaultV;

            try
            {
                SPITrackingCntr = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.GetCredentials");
                m_ObjectType = ObjectType;
                if (m_ObjectType == MFTTreeNode.MFTNodeType.Computer)
                {
                    ServerPanel.Visibility = Visibility.Visible;
                    CertFindTypes.Add(new CertFindType
                    {
                        FindTypeName = "Find by Thumbprint",
                        FindDescription = "Match Value must be a string representing the thumbprint of the certificate. ",
                        FindType = X509FindType.FindByThumbprint
                    });
                    CertFindTypes.Add(new CertFindType
                    {
                        FindTypeName = "Find by Serial Number",
                        FindDescription = "Match Value must be a string that represents the serial number of the certificate as displayed by the certificate dialog box, but without the spaces. ",
                        FindType = X509FindType.FindBySerialNumber
                    });
                    CertFindTypes.Add(new CertFindType
                    {
                        FindTypeName = "Find by Subject Distinguished Name",
                        FindDescription = "Match Value must be a string representing the subject distinguished name of the certificate. A case-insensitive string comparison is made for the entire distinguished name. ",
                        FindType = X509FindType.FindBySubjectDistinguishedName
                    });
                    // FindByTimeNotYetValid is reused here to mean "self-signed"; every check in
                    // this class treats that value as "no match value needed".
                    CertFindTypes.Add(new CertFindType
                    {
                        FindTypeName = "Use a self-signed certificate",
                        FindDescription = "A self-signed certificate will be created as needed. This certificate will not be validated to ensure it has not been revoked. A new certificate is generated periodically. ",
                        FindType = X509FindType.FindByTimeNotYetValid
                    });
                    comboCertFindType.ItemsSource = CertFindTypes;
                    m_InitialCertFindType = CertFindType;
                    txtMatchValue.Text = CertMatchValue;

                    // The true certificate find type will be selected when the window loads.

                    if (CertFindType == X509FindType.FindByTimeNotYetValid)
                    {
                        panelMatchValue.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        panelMatchValue.Visibility = Visibility.Visible;
                    }
                    TextBlock1 = "Specify the user name and password needed to access files on this machine. ";
                    txtUserName.WatermarkContent = "domain\\account";
                }
                else if (m_ObjectType == MFTTreeNode.MFTNodeType.RootPath)
                {
                    TextBlock1 = "Specify any user name and password needed to access this Root Path.  These are the credentials used to access a UNC path. ";
                    txtUserName.WatermarkContent = "domain\\account";
                }
                else if (m_ObjectType == MFTTreeNode.MFTNodeType.SMTPServer)
                {
                    LoginNameMsgVisibility = Visibility.Collapsed;
                    TextBlock1 = "Specify the user name and password needed to access the SMTP server.  You may leave the values blank if not required by the server. ";
                }
                else if (m_ObjectType == MFTTreeNode.MFTNodeType.StorageAccount)
                {
                    // Hiding the name makes cmdSave_Click skip the name check and blank the name,
                    // so only the key is checked and translated.
                    LoginNameVisibility = Visibility.Collapsed;
                    LoginNameMsgVisibility = Visibility.Collapsed;
                    TextBlock1 = "Set the key required to access your storage account. ";
                    lblPassword1.Content = "Access Key";
                    lblPassword2.Content = "Repeat Access Key";
                }
                else if (m_ObjectType == MFTTreeNode.MFTNodeType.FtpProxyServer)
                {
                    LoginNameMsgVisibility = Visibility.Collapsed;
                    TextBlock1 = "Specify the account name and password needed to access this FTP server. ";
                    txtUserName.WatermarkContent = "FTP Account Name";
                }
                //this.Owner sets the owner of the window in C#
                if (Owner != null)
                {
                    this.Owner = Owner;
                }
                else
                {
                    this.Owner = Globals.g_MainWindow;
                }

                // A stored name that starts with "*" is treated as already translated and is
                // turned back with TranslateFrom before it is shown; any other name is shown
                // exactly as given.
                if (Register1.StartsWith("*"))
                {
                    txtUserName.Text = SPICrypto.Symmetric.TranslateFrom(Register1, 1);
                }
                else
                {
                    txtUserName.Text = Register1;
                }
                // ShowDialog blocks until a handler sets DialogResult; only cmdSave_Click sets it
                // to true, so cancel and close both skip the write-back below.
                if (ShowDialog() == true)
                {
                    // The name comes back translated even if the caller passed plain text, so a
                    // later call will see the leading "*" form only if TranslateTo produces it.
                    Register1 = m_EncryptedUserName;
                    functionReturnValue = m_EncryptedPassword;
                    if (m_ObjectType == MFTTreeNode.MFTNodeType.Computer)
                    {
                        // The match value is trimmed again here and cleared for the self-signed
                        // choice. For example, "  AB12 " comes back as "AB12", but with the
                        // self-signed choice it comes back as "".
                        CertFindType = (X509FindType)comboCertFindType.SelectedValue;
                        txtMatchValue.Text = txtMatchValue.Text.Trim();
                        CertMatchValue = txtMatchValue.Text.Trim();
                        if (CertFindType == X509FindType.FindByTimeNotYetValid)
                        {
                            CertMatchValue = "";
                        }
                    }
                    else
                    {
                        // These are not used
                        CertFindType = X509FindType.FindByTimeNotYetValid;
                        CertMatchValue = "";
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is reported and the method goes on to return whatever
                // functionReturnValue holds, which is "" unless the write-back had already set it.
                Globals.g_WPFThemes.DebugNotify(ex, null, "", "");
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPITrackingCntr);
            }
            return functionReturnValue;
        }

        private void cmdCancel_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            int SPITrackingCntr = 0;
            try
            {
                SPITrackingCntr = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.cmdCancel_Click");
                // Setting DialogResult on a modal window closes it, so ShowDialog in
                // GetCredentials returns false.
                DialogResult = false;
                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPITrackingCntr);
            }
        }
        /// <summary>
        /// The checks run in this order: name, both-empty clear, name required, password required,
        /// passwords match, then Computer match value. An alert returns without setting
        /// DialogResult, so the dialog stays open for the user to correct the input.
        /// </summary>
        private void cmdSave_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            int SPITrackingCntr = 0;
            try
            {
                SPITrackingCntr = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.cmdSave_Click");


                // user name

                if (LoginNameVisibility == Visibility.Visible)
                {
                    // Only space characters are trimmed, so a tab or newline at either end is kept
                    // in the name.
                    txtUserName.Text = (txtUserName.Text ?? "").Trim(' ');
                    // For these three node types, an empty name means "remove the credentials".
                    // The password boxes are emptied and the dialog is accepted without
                    // translating anything, so GetCredentials returns "" values.
                    if (string.IsNullOrEmpty(txtUserName.Text) && (m_ObjectType == MFTTreeNode.MFTNodeType.Computer || m_ObjectType == MFTTreeNode.MFTNodeType.StorageAccount || m_ObjectType == MFTTreeNode.MFTNodeType.RootPath)) {
                        // Allow them to clear the settings.
                        txtPassword.Password = "";
                        txtRepeatPassword.Password = "";
                        DialogResult = true;
                        return;
                    }
                }
                else
                {
                    // With the name field hidden, the name is forced to "", and later "" is what
                    // gets translated as the user name.
                    txtUserName.Text = "";
                }

                // password

                txtPassword.Password = Convert.ToString(txtPassword.Password).Trim(' ');
                txtRepeatPassword.Password = Convert.ToString(txtRepeatPassword.Password).Trim(' ');

                // For example, an SMTP server with an empty name and an empty password is accepted
                // as "no credentials". An FtpProxyServer in the same state is not in this list, so
                // it goes on to the "Account Name is required" alert.
                if (string.IsNullOrEmpty(txtUserName.Text) && string.IsNullOrEmpty(txtPassword.Password))
                {
                    if (m_ObjectType == MFTTreeNode.MFTNodeType.Computer || m_ObjectType == MFTTreeNode.MFTNodeType.StorageAccount || m_ObjectType == MFTTreeNode.MFTNodeType.RootPath || m_ObjectType == MFTTreeNode.MFTNodeType.SMTPServer)
                    {
                        DialogResult = true;
                        return;
                    }
                }

                if (LoginNameVisibility == Visibility.Visible)
                {
                    if ((txtUserName.Text ?? "").Length == 0)
                    {
                        Globals.g_WPFThemes.DisplayAlert(("An Account Name is required. To clear your credential, clear both the name and password. "), null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }
                }
                if (txtPassword.Password.Length == 0)
                {
                    Globals.g_WPFThemes.DisplayAlert(("A Password is required. "), null, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }
                // String inequality here is ordinal, so "Secret" and "secret" do not match, as the
                // message says.
                if (txtRepeatPassword.Password != txtPassword.Password)
                {
                    Globals.g_WPFThemes.DisplayAlert(("Your passwords do not match. Passwords are case sensitive. "), this, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                if (m_ObjectType == MFTTreeNode.MFTNodeType.Computer)
                {
                    X509FindType EncryptionCertFindType = (X509FindType)comboCertFindType.SelectedValue;

                    txtMatchValue.Text = txtMatchValue.Text.Trim();
                    // Only a certificate the user supplies needs a match value; the self-signed
                    // choice accepts an empty one.
                    if (EncryptionCertFindType != X509FindType.FindByTimeNotYetValid)
                    {
                        if ((txtMatchValue.Text ?? "").Length == 0)
                        {
                            Globals.g_WPFThemes.DisplayAlert(("Your must specify a 'Match Value' when supplying your own certificate. "), this, null, WindowStartupLocation.CenterOwner, null, 400);
                            return;
                        }
                    }


                }

                // Translation happens only after every check has passed; GetCredentials takes
                // these two fields as its results.
                m_EncryptedUserName = SPICrypto.Symmetric.TranslateTo(txtUserName.Text, 1);
                m_EncryptedPassword = SPICrypto.Symmetric.TranslateTo(txtPassword.Password, 2);
                DialogResult = true;
                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPITrackingCntr);
            }
        }

        /// <summary>
        /// One entry in the certificate combo box: a display name, a help text and the X509FindType
        /// value that GetCredentials passes back to the caller.
        /// </summary>
        protected class CertFindType : IComparable<CertFindType>
        {
            public string FindTypeName { get; set; }
            public string FindDescription { get; set; }

            public X509FindType FindType { get; set; }
            /// <summary>
            /// Entries are ordered by a culture-sensitive comparison of their display names.
            /// </summary>
            public int CompareTo(CredentialsWindow.CertFindType other)
            {
                return this.FindTypeName.CompareTo(other.FindTypeName);
            }
        }
        /// <summary>
        /// Setting this raises PropertyChanged only when the value, after trimming spaces, differs
        /// from the stored one. For example, setting "Text " and then "Text" raises it once. The
        /// first set always raises it, because the stored value starts out null and even "" differs
        /// from null.
        /// </summary>
        public string TextBlock1
        {
            get { return m_TextBlock1; }
            set
            {
                if ((value ?? "").Trim(' ') != m_TextBlock1)
                {
                    m_TextBlock1 = (value ?? "").Trim(' ');
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("TextBlock1"));
                    }
                }
            }
        }
        /// <summary>
        /// This has no change notification. Its starting value is Visible because Visible is the
        /// zero value of the Visibility enum, so the name is required unless GetCredentials
        /// collapses it before the dialog is shown.
        /// </summary>
        public Visibility LoginNameVisibility { get; set; }
        public Visibility LoginNameMsgVisibility { get; set; }
        private string m_TextBlock1;
        /// <summary>
        /// The null check covers an empty selection, which can happen before
        /// CredentialsWindow_Loaded has put in the starting value.
        /// </summary>
        private void comboCertFindType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int SPITrackingCntr = 0;
            try
            {
                SPITrackingCntr = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.comboCertFindType_SelectionChanged");
                // The match-value panel is hidden only for the self-signed choice; any other
                // selection, or no selection, shows it.
                if (comboCertFindType.SelectedValue != null && (X509FindType)comboCertFindType.SelectedValue == X509FindType.FindByTimeNotYetValid)
                {
                    panelMatchValue.Visibility = Visibility.Collapsed;
                }
                else
                {
                    panelMatchValue.Visibility = Visibility.Visible;
                }

                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPITrackingCntr);
            }
        }
        private void CredentialsWindow_Loaded(object sender, RoutedEventArgs ea)
        {
            int SPITrackingCntr = 0;
            try
            {
                SPITrackingCntr = SPIBaseSource.cSPI.SPIEnter("CredentialsWindow.CredentialsWindow_Loaded");

                Globals.g_WPFThemes.SetWindowToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelServerInfo, null, null, null, true, true, false);

                // This assignment can itself raise SelectionChanged; the explicit visibility
                // setting below keeps the panel correct whether or not it does.
                comboCertFindType.SelectedValue = m_InitialCertFindType;

                if (m_InitialCertFindType == X509FindType.FindByTimeNotYetValid)
                {
                    panelMatchValue.Visibility = Visibility.Collapsed;
                }
                else
                {
                    panelMatchValue.Visibility = Visibility.Visible;
                }

                // Focus goes to the user name so typing can start at once, even for node types
                // where the name field is hidden.
                txtUserName.Focus();
                return;
            }
            catch (Exception ex)
            {
                // Errors during loading are reported through the assert channel rather than the
                // DebugNotify alert used by the other handlers.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPITrackingCntr);
            }
        }
        /// <summary>
        /// Runs on every resize, so growing content cannot push the window past the screen edges.
        /// </summary>
        private void CredentialsWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            SPIWPFLib.WPFScreen.FitOntoScreen(this, e);
        }
 
    }
}
