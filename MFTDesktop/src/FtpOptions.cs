/*
 * Backs a WPF editor for FTP and SFTP connection profiles kept in the MFT database: it lists the
 * profiles, copies the selected FtpProfile entity into private fields, lets bound controls edit
 * those fields, and writes the changed ones back. SetOriginalValues loads the fields from
 * m_FtpProfile and caches them as the baseline. ApplyUpdates then walks the keys of m_ChangedHash
 * and copies only those fields onto the entity before saving. In wizard mode, CreateWithWizard
 * builds a new entity with defaults that ApplyUpdates adds rather than attaches, and CancelUpdates
 * drops it and restores the earlier selection from m_SavedFtpProfileId. A successful save, and any
 * DeleteItem call that does not throw, sends an FTPProfile change record to the hub and refreshes
 * the Computer tree nodes.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Collections.ObjectModel;
using WelreRix;
using MFTConnectorLib;
using JalmeDor;
using MFTDbHubLib;
using Rebex.Net;
using LandaRia;
using SPIStdBaseWLib;
using System.Linq;
using System.Linq.Expressions;
using static SPIBaseSource;  
using SPIFileIOShared = JalmeDor;

namespace MFTDesktop
{
    /// <summary>
    /// View model for one FTP profile editor: the private fields are the editable copies,
    /// m_FtpProfile is the entity they came from, and the base class's m_OriginalHash and
    /// m_ChangedHash track the baseline and the edits.
    /// </summary>
    public class FtpOptions : MFTObject
    {
        private const string ModuleName = "FtpOptions";
        /// <summary>
        /// The four lookup collections below start empty and are filled on the first read of their
        /// property, then reused, so bound combo boxes keep the same instance.
        /// </summary>
        private ObservableCollection<FtpConnectionType> m_ConnectionTypes = new ObservableCollection<FtpConnectionType>();
        private ObservableCollection<FtpSecurityType> m_SecurityTypesCollection = new ObservableCollection<FtpSecurityType>();
        private ObservableCollection<CipherSuiteItem> m_CipherSuitesCollection = new ObservableCollection<CipherSuiteItem>();
        private ObservableCollection<ProxyTypeItem> m_FtpProxyTypeCollection = new ObservableCollection<ProxyTypeItem>();
        private string m_ProfileName = "";
        /// <summary>
        /// Id the editor currently selects; its setter only raises notifications and does not load
        /// a profile.
        /// </summary>
        private Guid m_SelectedFtpProfileId = Guid.Empty;
        /// <summary>
        /// Holds the selection taken when the wizard starts, so CancelUpdates can restore it;
        /// DeleteItem reuses it to carry the deleted profile's id into the hub message.
        /// </summary>
        private Guid m_SavedFtpProfileId = Guid.Empty;
        private ObservableCollection<MFTDbHubLib.FtpProfile> m_FtpProfiles = new ObservableCollection<MFTDbHubLib.FtpProfile>();
        /// <summary>
        /// Entity being edited, or null when nothing is selected; a null value makes
        /// SetOriginalValues reset every field and turns EnableDetailGrid off outside wizard mode.
        /// </summary>
        private MFTDbHubLib.FtpProfile m_FtpProfile;
        private SPIFileIOShared.MELRADEXFtpProperties.ConnectionType m_ConnectionType;
        private int m_PortNumber;
        /// <summary>
        /// Holds the Type of an FtpSecurityTypes entry (0, 1 or 2); any nonzero value shows the
        /// secure controls.
        /// </summary>
        private int m_FtpSecurity;
        private bool m_UseTLS10;
        private bool m_UseTLS11;
        private bool m_UseTLS12;
        private bool m_UseSSL30;
        private bool m_UseAny;
        /// <summary>
        /// Holds one of the two CipherSuites Type values once a profile is loaded, or 0 after a
        /// reset with no profile.
        /// </summary>
        private long m_TlsCipherSuites;
        private bool m_UsePassive;
        private bool m_UseClearCommandChannel;
        private bool m_IgnoreCertErrors;
        private string m_ProxyName = "";
        /// <summary>
        /// Holds the Type of a ProxyTypes entry, 0 to 4.
        /// </summary>
        private int m_ProxyType;
        private int m_ProxyPortNumber;
        private string m_ProxyBypass = "";
        private string m_ProxyUserName = "";
        private string m_ProxyPassword = "";


        public  override string TreeNodeText
        {
            // The tree label is whatever was assigned to ObjectName.
            get { return ObjectName; }
        }

        public bool EnableDetailGrid
        {
            // The detail grid is enabled while creating a new profile, or when an existing profile
            // is loaded; SelectedFtpProfileId and CreateWithWizard raise this property so the
            // binding re-reads it.
            get { return AsWizard || m_FtpProfile != null; }
        }

        public string ProfileName
        {
            get { return m_ProfileName; }
            set
            {
                // Null becomes empty, and only spaces are trimmed before comparing, so typing "
                // Main " when the name is "Main" raises no change, and a name made only of spaces
                // becomes "" and later fails ValidateProfileName.
                if ((value ?? string.Empty).Trim(' ') != ProfileName)
                {
                    m_ProfileName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("ProfileName");

                }
            }
        }



        public SPIFileIOShared.MELRADEXFtpProperties.ConnectionType ConnectionType
        {
            get { return m_ConnectionType; }
            set
            {
                // The port resets only when the type really changes: switching to SFTP sets 22 and
                // switching to anything else sets 21, which overwrites a custom port. PortNumber
                // raises its own change before ConnectionType does.
                if (value != m_ConnectionType)
                {
                    m_ConnectionType = value;
                    if (value == SPIFileIOShared.MELRADEXFtpProperties.ConnectionType.SFTP)
                    {
                        PortNumber = 22;
                    }
                    else
                    {
                        PortNumber = 21;
                    }
                    OnPropertyChanged("ConnectionType");
                }
            }
        }

        public int PortNumber
        {
            get { return m_PortNumber; }
            set
            {
                if (value != m_PortNumber)
                {
                    m_PortNumber = value;
                    OnPropertyChanged("PortNumber");
                }
            }
        }

        public int FtpSecurity
        {
            get { return m_FtpSecurity; }
            set
            {
                if (value != m_FtpSecurity)
                {
                    m_FtpSecurity = value;
                    OnPropertyChanged("FtpSecurity");
                    // SecureControlsVisibility is computed from m_FtpSecurity, so it has to be
                    // raised here for the secure controls to show or hide.
                    OnPropertyChanged("SecureControlsVisibility", true);

                }
            }
        }

        public bool UseTLS10
        {
            get { return m_UseTLS10; }
            set
            {
                if (value != m_UseTLS10)
                {
                    m_UseTLS10 = value;
                    // Unchecking any one protocol also clears UseAny, so UseAny cannot stay
                    // checked while a protocol is off. Checking a protocol does not set UseAny
                    // again.
                    if (!m_UseTLS10)
                    {
                        UseAny = false;
                    }
                    OnPropertyChanged("UseTLS10");
                }
            }
        }

        public bool UseTLS11
        {
            get { return m_UseTLS11; }
            set
            {
                if (value != m_UseTLS11)
                {
                    m_UseTLS11 = value;
                    // Same rule as UseTLS10: clearing this protocol clears UseAny.
                    if (!m_UseTLS11)
                    {
                        UseAny = false;
                    }
                    OnPropertyChanged("UseTLS11");
                }
            }
        }

        public bool UseTLS12
        {
            get { return m_UseTLS12; }
            set
            {
                if (value != m_UseTLS12)
                {
                    m_UseTLS12 = value;
                    // Same rule as UseTLS10: clearing this protocol clears UseAny.
                    if (!m_UseTLS12)
                    {
                        UseAny = false;
                    }
                    OnPropertyChanged("UseTLS12");
                }
            }

        }

        public bool UseSSL30
        {
            get { return m_UseSSL30; }
            set
            {
                if (value != m_UseSSL30)
                {
                    m_UseSSL30 = value;
                    // Same rule as UseTLS10: clearing this protocol clears UseAny.
                    if (!m_UseSSL30)
                    {
                        UseAny = false;
                    }
                    OnPropertyChanged("UseSSL30");
                }
            }

        }

        public bool UseAny
        {
            get { return m_UseAny; }
            set
            {
                if (value != m_UseAny)
                {
                    // m_UseAny is assigned before the four setters run. They only touch UseAny
                    // when set to false, so setting them to true here cannot loop back. Turning
                    // UseAny off leaves the individual protocols as they are.
                    m_UseAny = value;
                    if (m_UseAny)
                    {
                        UseTLS10 = true;
                        UseTLS11 = true;
                        UseTLS12 = true;
                        UseSSL30 = true;
                    }
                    OnPropertyChanged("UseAny");
                }
            }

        }

        public long TlsCipherSuites
        {
            get { return m_TlsCipherSuites; }
            set
            {
                // ApplyUpdates maps this value onto Flags bits 4 and 2 instead of storing it
                // directly.
                if (value != m_TlsCipherSuites)
                {
                    m_TlsCipherSuites = value;
                    OnPropertyChanged("TlsCipherSuites");
                }
            }
        }

        public bool UsePassive
        {
            get { return m_UsePassive; }
            set
            {
                if (value != m_UsePassive)
                {
                    m_UsePassive = value;
                    OnPropertyChanged("UsePassive");
                }
            }
        }

        public bool UseClearCommandChannel
        {
            get { return m_UseClearCommandChannel; }
            set
            {
                if (value != m_UseClearCommandChannel)
                {
                    m_UseClearCommandChannel = value;
                    OnPropertyChanged("UseClearCommandChannel");
                }
            }
        }

        public string ProxyName
        {
            get { return m_ProxyName; }
            set
            {
                // Trimmed the same way as ProfileName: null becomes empty and surrounding spaces
                // are removed before comparing.
                if ((value ?? string.Empty).Trim(' ') != m_ProxyName)
                {
                    m_ProxyName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("ProxyName");
                }
            }
        }

        public bool IgnoreCertErrors
        {
            get { return m_IgnoreCertErrors; }
            set
            {
                if (value != m_IgnoreCertErrors)
                {
                    m_IgnoreCertErrors = value;
                    OnPropertyChanged("IgnoreCertErrors");
                }
            }
        }

        public int ProxyType
        {
            get { return m_ProxyType; }
            set
            {
                if (value != m_ProxyType)
                {
                    m_ProxyType = value;
                    OnPropertyChanged("ProxyType");
                }
            }
        }

        public int ProxyPortNumber
        {
            get { return m_ProxyPortNumber; }
            set
            {
                if (value != m_ProxyPortNumber)
                {
                    m_ProxyPortNumber = value;
                    OnPropertyChanged("ProxyPortNumber");
                }
            }
        }

        public string ProxyBypass
        {
            get { return m_ProxyBypass; }
            set
            {
                // Trimmed like ProxyName, so a bypass entry of spaces alone is stored as "".
                if ((value ?? string.Empty).Trim(' ') != m_ProxyBypass)
                {
                    m_ProxyBypass = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("ProxyBypass");
                }
            }
        }

        public string ProxyUserName
        {
            get { return m_ProxyUserName; }
            set
            {
                // Unlike ProxyName, this value is neither trimmed nor null-coalesced, so null is
                // stored as given.
                if (value != m_ProxyUserName)
                {
                    m_ProxyUserName = value;
                    OnPropertyChanged("ProxyUserName");
                }
            }
        }

        public string ProxyPassword
        {
            get { return m_ProxyPassword; }
            set
            {
                // SetProxyCredentials fills this with the key the credentials dialog returns; it
                // reaches the entity only through ApplyUpdates.
                if (value != m_ProxyPassword)
                {
                    m_ProxyPassword = value;
                    OnPropertyChanged("ProxyPassword");
                }
            }
        }

        public Visibility SecureControlsVisibility
        {
            get
            {
                // The result is Collapsed for FtpSecurity 0 ("Unsecure") and Visible for 1, 2 or
                // any other nonzero value.
                Visibility result = Visibility.Visible;
                result = Visibility.Collapsed;
                if (m_FtpSecurity != 0)
                {
                    result = Visibility.Visible;
                }

                return result;
            }
        }

        public ObservableCollection<FtpProfile> FtpProfiles
        {
            get
            {
                // Every read runs a fresh query and refills the same collection instance, so bound
                // lists see a Clear followed by one Add per row. The entities come from a context
                // that is disposed before the getter returns, which is why ApplyUpdates and
                // DeleteItem attach the entity to a new context before changing it.
                m_FtpProfiles.Clear();
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities AgentEntities = EntitiesWrapper.MFTEntities;
                    foreach (FtpProfile ftpProfile in AgentEntities.FtpProfiles)
                    {
                        // Rows whose id is Guid.Empty are left out of the list.
                        if (ftpProfile.FtpProfileId != Guid.Empty)
                        {
                            m_FtpProfiles.Add(ftpProfile);
                        }
                    }

                }
                return m_FtpProfiles;
            }
        }

        public ObservableCollection<FtpConnectionType> ConnectionTypes
        {
            get
            {
                // Built once with two entries, FTP then SFTP; the chosen Type is what the
                // ConnectionType property holds.
                if (m_ConnectionTypes.Count == 0)
                {
                    FtpConnectionType item = new FtpConnectionType();
                    item.DisplayName = "FTP";
                    item.Type = SPIFileIOShared.MELRADEXFtpProperties.ConnectionType.FTP;
                    m_ConnectionTypes.Add(item);
                    item = new FtpConnectionType();
                    item.DisplayName = "SFTP";
                    item.Type = SPIFileIOShared.MELRADEXFtpProperties.ConnectionType.SFTP;
                    m_ConnectionTypes.Add(item);
                }

                return m_ConnectionTypes;

            }
        }
        /// <summary>
        /// Pairs a connection type with the text shown for it in the selector.
        /// </summary>
        public class FtpConnectionType
        {
            public SPIFileIOShared.MELRADEXFtpProperties.ConnectionType Type { get; set; }

            public string DisplayName { get; set; }
        }

        public ObservableCollection<FtpSecurityType> FtpSecurityTypes
        {
            get
            {
                // The Type values 0, 1 and 2 are what FtpSecurity stores and what
                // SecureControlsVisibility tests against 0.
                if (m_SecurityTypesCollection.Count == 0)
                {
                    FtpSecurityType item = new FtpSecurityType();
                    item.TypeName = "Unsecure";
                    item.Type = 0;
                    m_SecurityTypesCollection.Add(item);
                    item = new FtpSecurityType();
                    item.TypeName = "Implicit";
                    item.Type = 1;
                    m_SecurityTypesCollection.Add(item);
                    item = new FtpSecurityType();
                    item.TypeName = "Explicit";
                    item.Type = 2;
                    m_SecurityTypesCollection.Add(item);

                }

                return m_SecurityTypesCollection;
            }
        }

        public class FtpSecurityType
        {

            public int Type { get; set; }

            public string TypeName { get; set; }

        }

        public ObservableCollection<CipherSuiteItem> CipherSuites
        {
            get
            {
                // Two entries only. ApplyUpdates stores the second one as Flags bit 4 and anything
                // else as bit 2, and SetOriginalValues maps bit 4 back to the second entry and
                // everything else to the first.
                if (m_CipherSuitesCollection.Count == 0)
                {
                    CipherSuiteItem item = new CipherSuiteItem();
                    item.Type = 873698327709876223L;
                    item.TypeName = "All suites";
                    m_CipherSuitesCollection.Add(item);
                    item = new CipherSuiteItem();
                    item.Type = 873483661670875136L;
                    item.TypeName = "Secure suites only";
                    m_CipherSuitesCollection.Add(item);
                }

                return m_CipherSuitesCollection;
            }
        }

        public class CipherSuiteItem
        {
            public long Type { get; set; }

            public string TypeName { get; set; }
        }

        public ObservableCollection<ProxyTypeItem> ProxyTypes
        {
            get
            {
                // The Type values 0 to 4 are stored unchanged in ProxyType and written to the
                // entity's ProxyType.
                if (m_FtpProxyTypeCollection.Count == 0)
                {
                    ProxyTypeItem item = new ProxyTypeItem();
                    item.TypeName = "None";
                    item.Type = 0;
                    m_FtpProxyTypeCollection.Add(item);
                    item = new ProxyTypeItem();
                    item.TypeName = "Socks4";
                    item.Type = 1;
                    m_FtpProxyTypeCollection.Add(item);
                    item = new ProxyTypeItem();
                    item.TypeName = "Socks4a";
                    item.Type = 2;
                    m_FtpProxyTypeCollection.Add(item);
                    item = new ProxyTypeItem();
                    item.TypeName = "Socks5";
                    item.Type = 3;
                    m_FtpProxyTypeCollection.Add(item);
                    item = new ProxyTypeItem();
                    item.TypeName = "Http Connect";
                    item.Type = 4;
                    m_FtpProxyTypeCollection.Add(item);
                }

                return m_FtpProxyTypeCollection;
            }
        }

        public class ProxyTypeItem
        {
            public int Type { get; set; }

            public string TypeName { get; set; }
        }

        public Guid SelectedFtpProfileId
        {
            get { return m_SelectedFtpProfileId; }
            set
            {
                // Only the id and the notifications change here; loading the matching entity is
                // done by assigning SelectedFtpProfile.
                if (value != m_SelectedFtpProfileId)
                {
                    m_SelectedFtpProfileId = value;
                    OnPropertyChanged("SelectedFtpProfileId", true);
                    OnPropertyChanged("EnableDetailGrid", true);
                }
            }
        }

        public MFTDbHubLib.FtpProfile SelectedFtpProfile
        {
            get { return m_FtpProfile; }
            set
            {
                // Assigning a different profile reloads every field through SetOriginalValues,
                // which also clears m_ChangedHash, so unsaved edits to the previous profile are
                // dropped without a prompt.
                if (value != m_FtpProfile)
                {
                    m_FtpProfile = value;
                    SetOriginalValues(false, true);
                    OnPropertyChanged("SelectedFtpProfile", true);
                }
            }
        }

        public FtpOptions()
            : base()
        {

        }

        /// <summary>
        /// Validates first and returns without touching the database when errors remain. It then
        /// copies the changed fields onto the entity inside one context, stamps the audit fields,
        /// saves, resets the baseline and notifies the hub. Exceptions are reported and rethrown,
        /// and HasChanges is raised in every case, including the early return.
        /// </summary>
        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int MELRADEXProcId = 0;
            bool TlsProtocolChanged = false;
            try
            {
                MELRADEXProcId = cSPI.SPIEnter("FtpOptions.ApplyUpdates");
                ValidateProfile();
                // On errors the user sees the combined Error text, and the properties in error are
                // raised so their controls can show the message.
                if (HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert("Following errors must be fixed before saving changes: " + System.Environment.NewLine + string.Format("{0}", Error));
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities AgentEntities = EntitiesWrapper.MFTEntities;
                    // An existing profile comes from a disposed context and is attached so that
                    // the assignments below are tracked as changes; a wizard-created profile is
                    // new and is added so the save inserts it.
                    if (!AsWizard)
                    {
                        AgentEntities.FtpProfiles.Attach(m_FtpProfile);
                    }
                    else
                    {
                        AgentEntities.FtpProfiles.Add(m_FtpProfile);
                    }
                    // Only properties recorded in m_ChangedHash are copied, so entity columns the
                    // user did not touch keep their stored values.
                    foreach (string key in m_ChangedHash.Keys.Cast<string>())
                    {
                        switch (key)
                        {
                            case "ProfileName":
                                m_FtpProfile.ProfileName = m_ProfileName;
                                break;
                            case "ConnectionType":
                                m_FtpProfile.ConnectionType = (int)m_ConnectionType;
                                break;
                            case "PortNumber":
                                m_FtpProfile.Port = m_PortNumber;
                                break;
                            case "FtpSecurity":
                                m_FtpProfile.FtpSecurity = m_FtpSecurity;
                                break;
                            case "UseAny":
                            case "UseTLS10":
                            case "UseTLS11":
                            case "UseTLS12":
                            case "UseSSL30":
                                // The five protocol keys all rebuild the same mask from all the
                                // current flags, so the guard makes it run once even when several
                                // of them changed.
                                if (TlsProtocolChanged)
                                {
                                    break;
                                }
                                // The mask is rebuilt from scratch. For example, with UseAny off
                                // and TLS 1.1 and 1.2 checked it becomes 4 | 8 = 12; with UseAny
                                // on it is 14, the sum of the TLS10, TLS11 and TLS12 bits (2 + 4 +
                                // 8).
                                m_FtpProfile.TlsProtocols = 0;
                                if (m_UseAny)
                                {
                                    m_FtpProfile.TlsProtocols = 14;
                                }
                                else
                                {
                                    if (m_UseTLS10)
                                    {
                                        m_FtpProfile.TlsProtocols = m_FtpProfile.TlsProtocols | 2;
                                    }
                                    if (m_UseTLS11)
                                    {
                                        m_FtpProfile.TlsProtocols = m_FtpProfile.TlsProtocols | 4;
                                    }
                                    if (m_UseTLS12)
                                    {
                                        m_FtpProfile.TlsProtocols = m_FtpProfile.TlsProtocols | 8;
                                    }
                                    if (m_UseSSL30)
                                    {
                                        m_FtpProfile.TlsProtocols = m_FtpProfile.TlsProtocols | 1;
                                    }
                                }

                                TlsProtocolChanged = true;
                                break;
                            case "TlsCipherSuites":
                                // Bits 2 and 4 are cleared together and one of them is set again,
                                // while bit 1 (IgnoreCertErrors) is kept. For example, Flags 5
                                // (1|4) with "All suites" chosen gives 5 & ~6 = 1, then 1 | 2 = 3.
                                m_FtpProfile.Flags = m_FtpProfile.Flags & ~(2 | 4);
                                switch (m_TlsCipherSuites)
                                {
                                    case 873483661670875136L:
                                        m_FtpProfile.Flags = m_FtpProfile.Flags | 4;
                                        break;
                                    default:
                                        m_FtpProfile.Flags = m_FtpProfile.Flags | 2;
                                        break;
                                }
                                break;
                            case "UsePassive":
                                m_FtpProfile.Passive = m_UsePassive;
                                break;
                            case "UseClearCommandChannel":
                                m_FtpProfile.UseClearCommandChannel = m_UseClearCommandChannel;
                                break;
                            case "IgnoreCertErrors":
                                // Only bit 1 changes here, so the cipher-suite bits 2 and 4
                                // survive either branch.
                                if (m_IgnoreCertErrors)
                                {

                                    m_FtpProfile.Flags = m_FtpProfile.Flags | 1;
                                }
                                else
                                {
                                    m_FtpProfile.Flags = m_FtpProfile.Flags & ~1;
                                }

                                break;
                            case "ProxyType":
                                m_FtpProfile.ProxyType = m_ProxyType;
                                break;
                            case "ProxyName":
                                m_FtpProfile.ProxyName = m_ProxyName;
                                break;
                            case "ProxyPortNumber":
                                m_FtpProfile.ProxyPort = m_ProxyPortNumber;
                                break;
                            case "ProxyBypass":
                                m_FtpProfile.ProxyBypass = m_ProxyBypass;
                                break;
                            case "ProxyPassword":
                                m_FtpProfile.ProxyPassword = m_ProxyPassword;
                                break;
                            case "ProxyUserName":
                                m_FtpProfile.ProxyUserName = m_ProxyUserName;
                                break;
                        }

                    }
                    // The audit columns are stamped on every save, even when m_ChangedHash was
                    // empty.
                    m_FtpProfile.AlterDate = DateTime.UtcNow;
                    m_FtpProfile.AlterUser = SPIBaseW.UserAndMachineNames;
                    m_FtpProfile.AlterHubId = Globals.g_DBHubId;
                    Globals.g_cMFTDb.SaveChanges(AgentEntities);
                }
                // Once saved, the entity's values become the new baseline, so HasChanges reads
                // false and the error list starts empty.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues(false, true);
                // A newly created profile is only now in the database, so the list is re-queried
                // and the new id is selected. The field is set directly and then raised, which
                // skips the setter's EnableDetailGrid notification.
                if (AsWizard)
                {
                    OnPropertyChanged("FtpProfiles", true);
                    m_SelectedFtpProfileId = m_FtpProfile.FtpProfileId;
                    OnPropertyChanged("SelectedFtpProfileId", true);

                }
                // Other parts of the system learn about the change through this record, which is
                // keyed by the profile id.
                MFTDBUpdate DBUpdate = new MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.FTPProfile,
                    KeyGUID = m_FtpProfile.FtpProfileId
                };
                Globals.SendDbUpdateToHub(DBUpdate);
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Computer, true);
                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                OnPropertyChanged("HasChanges", true);
                cSPI.SPIExit(MELRADEXProcId);
            }
        }

        /// <summary>
        /// Drops pending edits and errors. In wizard mode it also discards the unsaved new entity
        /// and restores the id that was selected before the wizard, so SetOriginalValues then
        /// resets the fields to empty defaults. Exceptions are reported but not rethrown, and the
        /// finally block leaves wizard mode and raises the selection and HasChanges in every case.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                if (AsWizard)
                {
                    m_FtpProfile = null;
                    m_SelectedFtpProfileId = m_SavedFtpProfileId;
                    m_SavedFtpProfileId = Guid.Empty;
                }
                SetOriginalValues(false, true);
                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                return;
            }
            finally
            {
                AsWizard = false;
                OnPropertyChanged("SelectedFtpProfileId", true);
                OnPropertyChanged("HasChanges", true);
            }

        }

        /// <summary>
        /// The order matters: the current selection is saved for CancelUpdates, the selection is
        /// cleared, wizard mode is set so ApplyUpdates will add instead of attach, and the new
        /// entity's defaults become the baseline. Only after that is the name blanked, so the name
        /// field starts empty while the entity keeps its generated name until a new name is saved.
        /// An empty name fails ValidateProfileName.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool Result = false;
            int MELRADEXProcId = 0;
            Result = false;
            try
            {
                MELRADEXProcId = cSPI.SPIEnter("FtpOptions.CreateWithWizard");
                m_SavedFtpProfileId = m_SelectedFtpProfileId;
                SelectedFtpProfileId = Guid.Empty;
                AsWizard = true;
                OnPropertyChanged("AsWizard", true);
                CreateNewFtpProfile();
                SetOriginalValues(false, true);
                ProfileName = ("");
                Result = true;
                return Result;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                OnPropertyChanged("EnableDetailGrid", true);
                cSPI.SPIExit(MELRADEXProcId);
            }
        }

        /// <summary>
        /// Deletes the loaded profile after the user confirms. The confirmation text states that
        /// root paths referencing the profile are deleted too. The method returns true whether or
        /// not anything was deleted, and the hub message and tree refresh run in both cases, keyed
        /// by m_SavedFtpProfileId.
        /// </summary>
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            bool result = false;
            int MELRADEXProcId = 0;
            result = false;
            try
            {
                MELRADEXProcId = cSPI.SPIEnter("FtpOptions.DeleteItem");
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities AgentEntities = EntitiesWrapper.MFTEntities;
                    // The id is read before the null check; with no profile selected it is
                    // Guid.Empty.
                    m_SavedFtpProfileId = (m_FtpProfile != null) ? m_FtpProfile.FtpProfileId : Guid.Empty;
                    if (m_FtpProfile != null)
                    {
                        if (Globals.g_WPFThemes.DisplayConfirm(String.Format("Are you sure you want to delete FTP Profile {0}?  All root paths that reference this profile will be deleted as well.", m_FtpProfile.ProfileName)))
                        {
                            // The entity was read in another context, so it has to be attached
                            // before Remove can mark it for deletion.
                            AgentEntities.FtpProfiles.Attach(m_FtpProfile);
                            AgentEntities.FtpProfiles.Remove(m_FtpProfile);
                            Globals.g_cMFTDb.SaveChanges(AgentEntities);
                            // Clearing the selection id and re-querying FtpProfiles removes the
                            // deleted row from the bound list.
                            SelectedFtpProfileId = Guid.Empty;
                            OnPropertyChanged("FtpProfiles", true);
                        }
                    }
                }
                result = true;
                MFTDBUpdate DBUpdate = new MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.FTPProfile,
                    KeyGUID = m_SavedFtpProfileId
                };
                Globals.SendDbUpdateToHub(DBUpdate);
                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.Computer, true);
                return result;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                cSPI.SPIExit(MELRADEXProcId);
            }
        }

        /// <summary>
        /// Plain stored name; TreeNodeText returns it as the tree label.
        /// </summary>
        public override string ObjectName
        {
            get;
            set;
        }

        public override string ObjectTypeName
        {
            get { return "FTP Profile"; }
        }


        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            PropTabItem result = null;

            return result;
        }

        /// <summary>
        /// Either resets every field to its empty default (no profile) or copies each field from
        /// m_FtpProfile and caches it as the original value. The fields are assigned directly
        /// rather than through the setters, so loading does not reset the port, cascade UseAny or
        /// record changes. IsNewItem is not read.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int MELRADEXProcId = 0;
            try
            {
                MELRADEXProcId = cSPI.SPIEnter("FtpOptions.SetOriginalValues");
                m_OriginalHash.Clear();
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                // With no profile, the defaults are raised as changes but nothing is cached, so
                // there is no baseline to compare against until a profile is loaded.
                if (m_FtpProfile == null)
                {
                    m_ProfileName = "";
                    OnPropertyChanged("ProfileName", true);

                    m_ConnectionType = 0;
                    OnPropertyChanged("ConnectionType", true);

                    m_PortNumber = 0;
                    OnPropertyChanged("PortNumber", true);

                    m_FtpSecurity = 0;
                    OnPropertyChanged("FtpSecurity", true);

                    m_UseTLS10 = false;
                    OnPropertyChanged("UseTLS10", true);

                    m_UseTLS11 = false;
                    OnPropertyChanged("UseTLS11", true);

                    m_UseTLS12 = false;
                    OnPropertyChanged("UseTLS12", true);

                    m_UseAny = false;
                    OnPropertyChanged("UseAny", true);

                    m_UseSSL30 = false;
                    OnPropertyChanged("UseSSL30", true);

                    m_TlsCipherSuites = 0L;
                    OnPropertyChanged("TlsCipherSuites", true);

                    m_UsePassive = false;
                    OnPropertyChanged("UsePassive", true);

                    m_UseClearCommandChannel = false;
                    OnPropertyChanged("UseClearCommandChannel", true);

                    m_IgnoreCertErrors = false;
                    OnPropertyChanged("IgnoreCertErrors", true);

                    m_ProxyType = 0;
                    OnPropertyChanged("ProxyType", true);

                    m_ProxyName = "";
                    OnPropertyChanged("ProxyName", true);

                    m_ProxyPortNumber = 0;
                    OnPropertyChanged("ProxyPortNumber", true);

                    m_ProxyBypass = "";
                    OnPropertyChanged("ProxyBypass", true);

                    m_ProxyUserName = "";
                    OnPropertyChanged("ProxyUserName", true);

                    m_ProxyPassword = "";
                    OnPropertyChanged("ProxyPassword", true);

                    return;
                }
                m_ProfileName = m_FtpProfile.ProfileName;
                CacheOriginalPropertyValue("ProfileName", RaiseChangeEvents);

                // The stored int is cast to the enum without a range check, so an out-of-range
                // value passes through as is.
                m_ConnectionType = (SPIFileIOShared.MELRADEXFtpProperties.ConnectionType)m_FtpProfile.ConnectionType;
                CacheOriginalPropertyValue("ConnectionType", RaiseChangeEvents);

                m_PortNumber = m_FtpProfile.Port;
                CacheOriginalPropertyValue("PortNumber", RaiseChangeEvents);

                m_FtpSecurity = m_FtpProfile.FtpSecurity;
                CacheOriginalPropertyValue("FtpSecurity", RaiseChangeEvents);

                // UseAny is true only for a mask of exactly 14. A mask of 15 sets all four
                // individual flags but leaves UseAny false, and 6 sets TLS10 and TLS11 only.
                m_UseAny = (m_FtpProfile.TlsProtocols == 14);
                CacheOriginalPropertyValue("UseAny", RaiseChangeEvents);

                m_UseTLS10 = ((m_FtpProfile.TlsProtocols & 2) != 0);
                CacheOriginalPropertyValue("UseTLS10", RaiseChangeEvents);

                m_UseTLS11 = ((m_FtpProfile.TlsProtocols & 4) != 0);
                CacheOriginalPropertyValue("UseTLS11", RaiseChangeEvents);

                m_UseTLS12 = ((m_FtpProfile.TlsProtocols & 8) != 0);
                CacheOriginalPropertyValue("UseTLS12", RaiseChangeEvents);

                m_UseSSL30 = ((m_FtpProfile.TlsProtocols & 1) != 0);
                CacheOriginalPropertyValue("UseSSL30", RaiseChangeEvents);

                // Only Flags bit 4 selects "Secure suites only"; any other Flags value, including
                // 0 or 2, loads as "All suites".
                m_TlsCipherSuites = 873698327709876223L;
                if ((m_FtpProfile.Flags & 4) != 0)
                {
                    m_TlsCipherSuites = 873483661670875136L;
                }
                CacheOriginalPropertyValue("TlsCipherSuites", RaiseChangeEvents);

                m_UsePassive = m_FtpProfile.Passive;
                CacheOriginalPropertyValue("UsePassive", RaiseChangeEvents);

                m_UseClearCommandChannel = m_FtpProfile.UseClearCommandChannel;
                CacheOriginalPropertyValue("UseClearCommandChannel", RaiseChangeEvents);

                // Bit 1 of Flags is the stored form of IgnoreCertErrors, the same bit that
                // ApplyUpdates sets and clears.
                m_IgnoreCertErrors = ((m_FtpProfile.Flags & 1) != 0);
                CacheOriginalPropertyValue("IgnoreCertErrors", RaiseChangeEvents);


                m_ProxyType = m_FtpProfile.ProxyType;
                CacheOriginalPropertyValue("ProxyType", RaiseChangeEvents);

                m_ProxyName = m_FtpProfile.ProxyName;
                CacheOriginalPropertyValue("ProxyName", RaiseChangeEvents);

                m_ProxyPortNumber = m_FtpProfile.ProxyPort;
                CacheOriginalPropertyValue("ProxyPortNumber", RaiseChangeEvents);

                m_ProxyBypass = m_FtpProfile.ProxyBypass;
                CacheOriginalPropertyValue("ProxyBypass", RaiseChangeEvents);

                m_ProxyUserName = m_FtpProfile.ProxyUserName;
                CacheOriginalPropertyValue("ProxyUserName", RaiseChangeEvents);

                m_ProxyPassword = m_FtpProfile.ProxyPassword;
                CacheOriginalPropertyValue("ProxyPassword", RaiseChangeEvents);


                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                return;
            }
            finally
            {
                // Raised in finally so visibility follows the new FtpSecurity on both the reset
                // and the load paths.
                OnPropertyChanged("SecureControlsVisibility", true);
                cSPI.SPIExit(MELRADEXProcId);
            }
        }

        protected override void SetUIProperties()
        {
        }

        /// <summary>
        /// Builds an unsaved entity with a fresh id and defaults that SetOriginalValues then loads.
        /// Flags 4 loads as "Secure suites only" with certificate errors not ignored, TlsProtocols
        /// 0 leaves every protocol unchecked, and port 21 matches the FTP connection type.
        /// </summary>
        private void CreateNewFtpProfile()
        {
            try
            {

                m_FtpProfile = new FtpProfile();
                m_FtpProfile.FtpProfileId = System.Guid.NewGuid();
                // The generated name includes the new id, so it cannot clash with an existing
                // profile name.
                m_FtpProfile.ProfileName = "New FTP Profile " + m_FtpProfile.FtpProfileId.ToString();
                m_FtpProfile.ConnectionType = (int)(SPIFileIOShared.MELRADEXFtpProperties.ConnectionType.FTP);
                m_FtpProfile.HostName = "127.0.0.1";
                m_FtpProfile.Port = 21;
                m_FtpProfile.CertificateHash = "";
                m_FtpProfile.CertificatePassword = "";
                m_FtpProfile.CertificatePath = "";
                m_FtpProfile.CertificateStoreLocation = 0;
                m_FtpProfile.CertificateStoreName = 0;
                m_FtpProfile.ClientIdentifier = "";
                m_FtpProfile.CongestionControlAggression = 0;
                m_FtpProfile.CongestionControlStrategy = 0;
                m_FtpProfile.LocalWorkingDirectory = "";
                m_FtpProfile.SSHFingerPrint = "";
                m_FtpProfile.Passive = true;
                m_FtpProfile.Flags = 4;
                m_FtpProfile.AlterUser = SPIBaseW.UserAndMachineNames;
                m_FtpProfile.AlterDate = DateTime.UtcNow;
                m_FtpProfile.AlterHubId = Globals.g_DBHubId;
                m_FtpProfile.TlsProtocols = 0;
                m_FtpProfile.TlsCipherSuites = 0;
                m_FtpProfile.FtpSecurity = Convert.ToInt32(SPIStdEnumLib.SPIEnums.SslMode.None);
                m_FtpProfile.UseClearCommandChannel = false;
                m_FtpProfile.ProxyType = 0;
                m_FtpProfile.ProxyName = "127.0.0.1";
                // The proxy port is copied from Port after Port is set, so it starts at 21.
                m_FtpProfile.ProxyPort = m_FtpProfile.Port;
                m_FtpProfile.ProxyUserName = "";
                m_FtpProfile.ProxyPassword = "";
                m_FtpProfile.ProxyBypass = "<local>";


                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        /// <summary>
        /// Opens the credentials dialog, owned by the main window and pre-filled with the current
        /// proxy user name. A null or empty returned key counts as cancel and leaves both fields
        /// unchanged. Otherwise the user name and key go through the setters, so they are recorded
        /// as changes and saved only by ApplyUpdates. The certificate find type and thumbprint are
        /// passed by reference but not read afterwards. Exceptions are reported and not rethrown.
        /// </summary>
        public void SetProxyCredentials()
        {
            try
            {
                CredentialsWindow ProxyCredentialsWindow = new CredentialsWindow();
                ProxyCredentialsWindow.Owner = Globals.g_MainWindow;
                X509FindType CertFindType = X509FindType.FindByTimeNotYetValid;
                string ThumbPrint = "";
                string UserName = ProxyUserName;
                string ProtectedKey = ProxyCredentialsWindow.GetCredentials(ref UserName, null, ref CertFindType,ref ThumbPrint, MFTTreeNode.MFTNodeType.FtpProxyServer);
                if ((ProtectedKey ?? string.Empty).Length == 0)
                {
                    return;
                }
                ProxyUserName = UserName;
                ProxyPassword = ProtectedKey;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Runs the profile checks inside SPIEnter/SPIExit; ApplyUpdates reads HasErrors right
        /// after this returns.
        /// </summary>
        private void ValidateProfile()
        {
            int MELRADEXProcId = 0;
            try
            {
                MELRADEXProcId = cSPI.SPIEnter("FtpOptions.ValidateProfile");
                ValidateProfileName();
                return;

            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;

            }
            finally
            {
                cSPI.SPIExit(MELRADEXProcId);
            }
        }

        /// <summary>
        /// Clears the name error first so a stale message does not survive a corrected name. An
        /// empty name fails at once. The uniqueness query runs only when the name is in
        /// m_ChangedHash and excludes the profile's own id, so saving a profile that keeps its name
        /// passes.
        /// </summary>
        private void ValidateProfileName()
        {
            try
            {
                UpdatePropertyError("ProfileName", "");
                if (string.IsNullOrEmpty(m_ProfileName))
                {
                    UpdatePropertyError("ProfileName", "You must specify a unique profile name.");
                }
                else
                {
                    if (m_ChangedHash.Contains("ProfileName"))
                    {

                        using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                        {
                            MftEntities AgentEntities = EntitiesWrapper.MFTEntities;
                            // The query yields true when another profile already has this exact
                            // name, and false from FirstOrDefault when no row matches.
                            // AsNoTracking keeps the matched rows out of the context.
                            if (EntityHelper.ExecuteLinqQuery<bool>(() =>
                                AgentEntities.FtpProfiles.AsNoTracking().Where(s =>
                                    s.ProfileName == m_ProfileName &&
                                    (s.FtpProfileId != m_FtpProfile.FtpProfileId)).Select(s => true).FirstOrDefault(), "AlreadyExists"))
                            {
                                UpdatePropertyError("ProfileName", "Your new FTP profile name is already in use. You must choose a different name or cancel your changes. ");
                            }
                        }

                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }


        internal override void SetObjectImageName()
        {
            // Selects the image the tree uses for this object by name.
            ObjectImageName = "AgentIcon";
        }
    }
}
