/*
 * Shows a modal dialog that collects an agent's user name and password plus the way to locate its
 * certificate, and returns them through ref parameters. The caller invokes GetAgentCredentials,
 * which fills the find-type list, seeds the match value and opens the window. The Loaded handler
 * then selects the caller's find type and applies the theme. Save validates the input and
 * transforms the user name and password into the two m_Encrypted fields, which GetAgentCredentials
 * reads once the dialog returns true. FindByTimeNotYetValid stands for the self-signed option:
 * while it is chosen, the match value panel is hidden, and it clears the returned match value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using MFTDbUILib;
using LandaRia;
using SPIWPFLib;

namespace MFTDbUILib
{
    /// <summary>
    ///   Interaction logic for AgentCredentialsWindow.xaml
    /// </summary>
    internal partial class AgentCredentialsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One entry in the find-type combo, holding a display name, help text and the X509FindType
        /// handed back to the caller. CompareTo orders entries by display name, so "Find by Serial
        /// Number" sorts before "Find by Thumbprint".
        /// </summary>
        protected class CertFindType:IComparable<CertFindType>
        {
            public string FindTypeName { get; set; }
            public string FindDescription { get; set; }
            public System.Security.Cryptography.X509Certificates.X509FindType FindType { get; set; }

            public int CompareTo(CertFindType other)
            {
                return FindTypeName.CompareTo(other.FindTypeName);
            }
        }

        private const string ModuleName = "AgentCredentialsWindow";

        private string m_TextBlock1;

        protected List<CertFindType> CertFindTypes { get; set; } = new List<CertFindType>(4);
        /// <summary>
        /// Holds the find type passed in by the caller until Loaded, which selects it in the combo
        /// once the window shows.
        /// </summary>
        private X509FindType m_InitialCertFindType;

        /// <summary>
        /// Guards SubscribeToEvents so each handler is attached once; a second attachment would
        /// make every click run its handler twice.
        /// </summary>
        private bool EventsSubscribed = false;

        public string TextBlock1
        {
            get { return m_TextBlock1; }
            set
            {
                // Only spaces are trimmed, and null becomes empty, so "  Hi " is stored as "Hi".
                // PropertyChanged fires only when the trimmed text differs from the stored text.
                if (((value ?? string.Empty).Trim(' ') != m_TextBlock1))
                {
                    m_TextBlock1 = (value ?? string.Empty).Trim(' ');
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextBlock1)));
                }
            }
        }

        public AgentCredentialsWindow()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed) return;
            EventsSubscribed = true;
            cmdCancel.Click += cmdCancel_Click;
            cmdSave.Click += cmdSave_Click;
            comboCertFindType.SelectionChanged += comboCertFindType_SelectionChanged;
            Loaded += CredentialsWindow_Loaded;
            SizeChanged += CredentialsWindow_SizeChanged;
        }

        /// <summary>
        /// Set only when Save passes every check. If Save closes with both user name and password
        /// empty, these keep their empty initial values, and GetAgentCredentials returns those.
        /// </summary>
        private string m_EncryptedUserName = "";
        private string m_EncryptedPassword = "";

        public string GetAgentCredentials(ref string Register1, ref System.Security.Cryptography.X509Certificates.X509FindType CertFindType, ref string CertMatchValue)
        {
            string RV = null;
            var TraceLevel = 0;
            // Makes the window's bindings resolve against this instance's properties.
            DataContext = this;
            RV = "";
            // Register1 is cleared up front, and RV is already "". A cancelled dialog or an
            // exception therefore yields empty strings, while CertFindType and CertMatchValue stay
            // as passed in.
            Register1 = "";
            try
            {
                TraceLevel = SPIBaseSource.cSPI.SPIEnter("AgentCredentialsWindow.GetAgentCredentials", LandaRia.SPIBase.EnterExitTraceLevels.Main);
                ServerPanel.Visibility = Visibility.Visible;

                CertFindTypes.Add(new CertFindType()
                {
                    FindTypeName = "Find by Thumbprint",
                    FindDescription = "Match Value must be a string representing the thumbprint of the certificate. ",
                    FindType = X509FindType.FindByThumbprint
                });
                CertFindTypes.Add(new CertFindType()
                {
                    FindTypeName = "Find by Serial Number",
                    FindDescription = "Match Value must be a string that represents the serial number of the certificate as displayed by the certificate dialog box, but without the spaces. ",
                    FindType = X509FindType.FindBySerialNumber
                });
                CertFindTypes.Add(new CertFindType()
                {
                    FindTypeName = "Find by Subject Distinguished Name",
                    FindDescription = "Match Value must be a string representing the subject distinguished name of the certificate. A case-insensitive string comparison is made for the entire distinguished name. ",
                    FindType = X509FindType.FindBySubjectDistinguishedName
                });
                // FindByTimeNotYetValid is not used as a search here; every check in this window
                // treats it as the marker for the self-signed option.
                CertFindTypes.Add(new CertFindType()
                {
                    FindTypeName = "Use a self-signed certificate",
                    FindDescription = "A self-signed certificate will be created as needed. This certificate will not be validated to ensure it has not been revoked. A new certificate is generated periodically. ",
                    FindType = X509FindType.FindByTimeNotYetValid
                });

                comboCertFindType.ItemsSource = CertFindTypes;

                m_InitialCertFindType = CertFindType;

                txtMatchValue.Text = CertMatchValue;

                // Sets the panel's initial state for the caller's type. Hidden, unlike Collapsed,
                // keeps the panel's layout space, so toggling it does not reflow the window.
                if (CertFindType == X509FindType.FindByTimeNotYetValid)
                {
                    panelMatchValue.Visibility = Visibility.Hidden;
                }
                else
                {
                    panelMatchValue.Visibility = Visibility.Visible;
                }

                TextBlock1 = "Specify the user name and password needed to access files on this machine.";
                txtUserName.WatermarkContent = "domain\\account";

                // ShowDialog blocks until Save or Cancel sets DialogResult. Closing the window
                // without a result gives null, which GetValueOrDefault treats as false.
                if (ShowDialog().GetValueOrDefault())
                {
                    Register1 = m_EncryptedUserName;
                    RV = m_EncryptedPassword;
                    // Read after the dialog closes; the combo's SelectedValue is cast directly to
                    // X509FindType.
                    CertFindType = (X509FindType)comboCertFindType.SelectedValue;
                    CertMatchValue = txtMatchValue.Text;

                    if (CertFindType == X509FindType.FindByTimeNotYetValid)
                    {
                        CertMatchValue = "";
                    }
                }
            }
            catch (Exception ex)
            {
                MFTDbUI.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceLevel);
            }
            return RV;
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            var TraceLevel = 0;
            try
            {
                TraceLevel = SPIBaseSource.cSPI.SPIEnter("AgentCredentialsWindow.cmdCancel_Click", LandaRia.SPIBase.EnterExitTraceLevels.Main);
                // Setting DialogResult closes the modal window, and ShowDialog then returns false.
                DialogResult = false;
            }
            catch (Exception ex)
            {
                MFTDbUI.g_WPFThemes.DebugNotify(ex, parent: this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceLevel);
            }
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            var TraceLevel = 0;
            try
            {
                TraceLevel = SPIBaseSource.cSPI.SPIEnter("AgentCredentialsWindow.cmdSave_Click", LandaRia.SPIBase.EnterExitTraceLevels.Main);
                // Spaces are trimmed inside the controls themselves, so the comparisons and the
                // stored values below use the trimmed text.
                txtUserName.Text = (txtUserName.Text ?? string.Empty).Trim(' ');
                txtPassword.Password = Convert.ToString(txtPassword.Password).Trim(' ');
                txtRepeatPassword.Password = Convert.ToString(txtRepeatPassword.Password).Trim(' ');

                // Both fields empty means no credentials. The dialog closes as saved without the
                // password or match value checks, and no translation runs.
                if (string.IsNullOrEmpty(txtUserName.Text) && string.IsNullOrEmpty(txtPassword.Password))
                {
                    DialogResult = true;
                    return;
                }

                // string != compares ordinally and case-sensitively; on a mismatch the dialog
                // stays open for correction.
                if (txtRepeatPassword.Password != txtPassword.Password)
                {
                    MFTDbUI.g_WPFThemes.DisplayAlert("Your passwords do not match. Passwords are case sensitive. ", parent: this);
                    return;
                }

                txtMatchValue.Text = txtMatchValue.Text.Trim();
                // A caller-supplied certificate needs a non-empty trimmed match value; the
                // self-signed marker needs none.
                if ((X509FindType)comboCertFindType.SelectedValue != X509FindType.FindByTimeNotYetValid)
                {
                    if ((txtMatchValue.Text ?? string.Empty).Length == 0)
                    {
                        MFTDbUI.g_WPFThemes.DisplayAlert("A 'Match Value' is required when you supply your own certificate. ", parent: this);
                        return;
                    }
                }

                // The user name and password pass through the same symmetric translation with
                // different second arguments. GetAgentCredentials returns these results after
                // ShowDialog.
                m_EncryptedUserName = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(txtUserName.Text, 1);
                m_EncryptedPassword = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(txtPassword.Password, 2);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MFTDbUI.g_WPFThemes.DebugNotify(ex, parent: this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceLevel);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void comboCertFindType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var TraceLevel = 0;
            try
            {
                TraceLevel = SPIBaseSource.cSPI.SPIEnter("AgentCredentialsWindow.comboCertFindType_SelectionChanged", LandaRia.SPIBase.EnterExitTraceLevels.Main);
                // SelectedValue is null while nothing is selected; that case shows the panel
                // instead of failing the cast.
                if (comboCertFindType.SelectedValue != null && (X509FindType)comboCertFindType.SelectedValue == X509FindType.FindByTimeNotYetValid)
                {
                    panelMatchValue.Visibility = Visibility.Hidden;
                }
                else
                {
                    panelMatchValue.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                MFTDbUI.g_WPFThemes.DebugNotify(ex, parent: this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceLevel);
            }
        }
        private void CredentialsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var TraceLevel = 0;
            try
            {
                TraceLevel = SPIBaseSource.cSPI.SPIEnter("AgentCredentialsWindow.CredentialsWindow_Loaded", LandaRia.SPIBase.EnterExitTraceLevels.Main);
                MFTDbUI.g_WPFThemes.SetWindowToTheme(this);

                MFTDbUI.g_WPFThemes.SetPanelToTheme(panelPage);
                MFTDbUI.g_WPFThemes.SetPanelToTheme(panelServerInfo);

                // The list is already bound by GetAgentCredentials, so selecting here restores the
                // caller's choice when the window first appears.
                comboCertFindType.SelectedValue = m_InitialCertFindType;

                if (m_InitialCertFindType == X509FindType.FindByTimeNotYetValid)
                {
                    panelMatchValue.Visibility = Visibility.Hidden;
                }
                else
                {
                    panelMatchValue.Visibility = Visibility.Visible;
                }

                txtUserName.Focus();
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceLevel);
            }
        }

        private void CredentialsWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Refits the window to the screen on every size change.
            WPFScreen.FitOntoScreen(this, e);
        }
    }
}
