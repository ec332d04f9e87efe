/*
 * Holds one SMTP profile entity for editing, exposes its columns as bindable properties, and
 * creates, saves, cancels or deletes it in the MFT database. The constructor or CreateSMTPProfile
 * copies the entity into the m_ fields through SetOriginalValues, which also caches those values
 * as the originals. ApplyUpdates validates the fields, copies back only the properties named in
 * m_ChangedHash, saves the entity and reloads it. CreateWithWizard builds a new entity and shows a
 * one-page WizardWindow that uses RunWizard; on success it saves through ApplyUpdates. After a
 * save, and after a delete of a profile with a non-empty id, an MFTDBUpdate carrying the profile
 * id goes to the hub.
 */
using Microsoft.Win32;
using MFTCommonLib;
using MFTDbHubLib;
using MFTConnectorLib;
using JalmeDor;
using LandaRia;
using SPIEMailLib;
using SPIStdBaseWLib;
using WelreRix;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Security.Cryptography.X509Certificates;
using System.Linq.Expressions;

namespace MFTDesktop
{
    using static SPIBaseSource;

    #region SmtpProfileObject
    /// <summary>
    /// Wraps an MFTDbHubLib.SmtpProfile entity. The m_ fields below hold the values being edited,
    /// and the entity keeps the stored values until ApplyUpdates copies the changed ones across.
    /// </summary>
    public class SmtpProfileObject : MFTObject
    {
        private const string ModuleName = "SmtpProfileObject";

        // Bit in SmtpProfile.Flags that marks the use of TLS
        private const int UseTLSFlag = 1;

        #region Class Variables

        /// <summary>
        /// The entity being edited. It is null when the object is constructed without one, until
        /// CreateSMTPProfile builds a new one. CancelUpdates sets it back to null when a
        /// wizard-created profile is discarded.
        /// </summary>
        private MFTDbHubLib.SmtpProfile m_SMTPProfile;
        /// <summary>
        /// Set only while the wizard dialog is open, so RunWizard can attach its validation alert
        /// to that window. The finally block in CreateWithWizard clears it.
        /// </summary>
        private WizardWindow m_WizardWindow;

        #endregion

        #region Constructors

        /// <summary>
        /// Accepts null for a profile that does not exist yet. In that case the UI fields keep
        /// their defaults and no property tab is built until CreateWithWizard runs.
        /// </summary>
        public SmtpProfileObject(MFTDbHubLib.SmtpProfile ExistingProfile)
        {
            m_SMTPProfile = ExistingProfile;
            // Runs before the null check, so the tree icon is set even for an empty object.
            SetObjectImageName();

            //For MFT objects extracted from the DB, save the current property values as the original values and then set the UI properties
            if (m_SMTPProfile != null)
            {
                // Loads the entity's columns into the fields and marks them as unchanged. This
                // must happen before SetUIProperties, so the tab shows stored values rather than
                // the defaults.
                SetOriginalValues();
                SetUIProperties();
            }
        }

        #endregion

        #region UI Variables

        /// <summary>
        /// Defaults used only before a profile is loaded. SetOriginalValues overwrites every one of
        /// them from the entity.
        /// </summary>
        private string m_SMTPProfileName = "";
        private string m_SMTPAddress = "";
        private int m_SMTPPort = 25;
        private bool m_SMTPUseTLS = true;
        private string m_SMTPSenderName = "";
        private string m_SMTPSenderAddress = "";
        private string m_SMTPReplyAddress = "";
        private string m_SMTPUserName = "";
        private string m_SMTPPassword = "";

        #endregion

        #region UIAccessors

        public string SMTPProfileName
        {
            get { return m_SMTPProfileName; }
            set
            {
                // A null value becomes empty, and only space characters are trimmed from the ends;
                // tabs are not. For example, "  Alerts " is stored as "Alerts", and setting it
                // again when "Alerts" is already stored raises no change event.
                if ((value ?? string.Empty).Trim(' ') != m_SMTPProfileName)
                {
                    m_SMTPProfileName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("SMTPProfileName");
                }
            }
        }

        public string SMTPAddress
        {
            get { return m_SMTPAddress; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_SMTPAddress)
                {
                    m_SMTPAddress = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("SMTPAddress");
                }
            }
        }

        /// <summary>
        /// The setter takes any int. Neither it nor ValidateSMTPProfile checks the port's range.
        /// </summary>
        public int SMTPPort
        {
            get { return m_SMTPPort; }
            set
            {
                if (value != m_SMTPPort)
                {
                    m_SMTPPort = value;
                    OnPropertyChanged("SMTPPort");
                }
            }
        }
        public bool SMTPUseTLS
        {
            get { return m_SMTPUseTLS; }
            set
            {
                if (value != m_SMTPUseTLS)
                {
                    m_SMTPUseTLS = value;
                    OnPropertyChanged("SMTPUseTLS");
                }
            }
        }
        public string SMTPSenderName
        {
            get { return m_SMTPSenderName; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_SMTPSenderName)
                {
                    m_SMTPSenderName = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("SMTPSenderName");
                }
            }
        }
        public string SMTPSenderAddress
        {
            get { return m_SMTPSenderAddress; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_SMTPSenderAddress)
                {
                    m_SMTPSenderAddress = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("SMTPSenderAddress");
                }
            }
        }
        public string SMTPReplyAddress
        {
            get { return m_SMTPReplyAddress; }
            set
            {
                if ((value ?? string.Empty).Trim(' ') != m_SMTPReplyAddress)
                {
                    m_SMTPReplyAddress = (value ?? string.Empty).Trim(' ');
                    OnPropertyChanged("SMTPReplyAddress");
                }
            }
        }
        /// <summary>
        /// The user name and password are stored exactly as given. They skip the null-to-empty step
        /// and the trimming the other text setters apply, so surrounding spaces are kept.
        /// </summary>
        public string SMTPUserName
        {
            get { return m_SMTPUserName; }
            set
            {
                if (value != m_SMTPUserName)
                {
                    m_SMTPUserName = value;
                    OnPropertyChanged("SMTPUserName");
                }
            }
        }
        public string SMTPPassword
        {
            get { return m_SMTPPassword; }
            set
            {
                if (value != m_SMTPPassword)
                {
                    m_SMTPPassword = value;
                    OnPropertyChanged("SMTPPassword");
                }
            }
        }
        #endregion UIAccessors

        #region General Overrides

        public override bool HasChanges { get { return base.HasChanges; } }
        /// <summary>
        /// The setter goes through SMTPProfileName, so trimming and change notification apply to
        /// tree renames as well.
        /// </summary>
        public override string ObjectName { get { return m_SMTPProfileName; } set { SMTPProfileName = value; } }
        public override string ObjectTypeName { get { return "Smtp Profile"; } }
        public override string TreeNodeText { get { return ObjectName; } }

        #endregion

        #region MFT Object Region

        /// <summary>
        /// Validates first; any error is shown and the method returns before touching the database.
        /// Otherwise it copies the changed fields to the entity, stamps the audit columns, saves,
        /// resets the change state and notifies the hub and the tree.
        /// </summary>
        public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
        {
            int Depth = 0;
            MFTEntitiesWrapper EntitiesWrapper = null;

            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".ApplyUpdates", SPIBase.EnterExitTraceLevels.L2);

                ValidateSMTPProfile();
                if (HasErrors)
                {
                    string ErrorMsg = string.Format("Following SMTP Profile errors must be fixed before saving changes: " + System.Environment.NewLine + "{0}", this.Error);
                    Globals.g_WPFThemes.DisplayAlert(ErrorMsg, null, null, WindowStartupLocation.CenterOwner);
                    RaisePropChngOnChangedPropertyErrors();
                    return;
                }

                // A context passed in by the caller is used as is and is not disposed here. Only
                // the wrapper created locally is disposed in finally.
                MftEntities MFTDBContext = PassedContext;
                if (MFTDBContext == null)
                {
                    EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0);
                    MFTDBContext = EntitiesWrapper.MFTEntities;
                }
                // A wizard-created entity is added, so SaveChanges inserts it. An existing entity
                // is attached, so only properties modified after attaching are written as updates.
                if (AsWizard)
                    MFTDBContext.SmtpProfiles.Add(m_SMTPProfile);
                else
                    MFTDBContext.SmtpProfiles.Attach(m_SMTPProfile);

                // Keys are property names. A key with no case below is ignored, so a new editable
                // property needs its own case here to reach the entity.
                foreach (var Key in m_ChangedHash.Keys.Cast<string>())
                {
                    switch (Key)
                    {
                        case "SMTPProfileName":
                            m_SMTPProfile.ProfileName = m_SMTPProfileName;
                            break;
                        case "SMTPAddress":
                            m_SMTPProfile.SmtpAddress = m_SMTPAddress;
                            break;
                        case "SMTPPort":
                            m_SMTPProfile.SmtpPort = m_SMTPPort;
                            break;
                        case "SMTPUseTLS":
                            // TLS is bit 1 of Flags and the other bits are preserved. For example,
                            // Flags 6 becomes 7 when TLS is switched on, and 7 becomes 6 when it
                            // is switched off.
                            if (m_SMTPUseTLS)
                                m_SMTPProfile.Flags |= UseTLSFlag;
                            else
                                m_SMTPProfile.Flags &= ~UseTLSFlag;
                            break;
                        case "SMTPSenderName":
                            m_SMTPProfile.SenderName = m_SMTPSenderName;
                            break;
                        case "SMTPSenderAddress":
                            m_SMTPProfile.SenderAddress = m_SMTPSenderAddress;
                            // When no reply address is set, the sender address is also stored as
                            // ReplyAddress. This only happens in a save where the sender address
                            // itself changed.
                            if (string.IsNullOrEmpty(m_SMTPReplyAddress))
                                m_SMTPProfile.ReplyAddress = m_SMTPSenderAddress;
                            break;
                        case "SMTPReplyAddress":
                            m_SMTPProfile.ReplyAddress = m_SMTPReplyAddress;
                            break;
                        case "SMTPUserName":
                            m_SMTPProfile.SmtpRegister1 = m_SMTPUserName;
                            break;
                        case "SMTPPassword":
                            m_SMTPProfile.SmtpRegister2 = m_SMTPPassword;
                            break;
                    }
                }

                // The audit columns are stamped on every successful save, even when m_ChangedHash
                // was empty.
                m_SMTPProfile.AlterDate = DateTime.UtcNow;
                m_SMTPProfile.AlterUser = SPIBaseW.UserAndMachineNames;
                m_SMTPProfile.AlterHubId = Globals.g_DBHubId;
                Globals.g_cMFTDb.SaveChanges(MFTDBContext);

                m_ChangedHash.Clear();
                ClearPropertyErrors();
                // Re-reads the saved entity into the fields and caches the values as the new
                // originals, raising change events so bound controls refresh.
                SetOriginalValues(false, true);

                Globals.SendDbUpdateToHub(new MFTDBUpdate
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.SMTPProfile,
                    KeyGUID = m_SMTPProfile.SMTPProfileId,
                });

                Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.SMTPServer, false);

                return;
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                if (EntitiesWrapper != null)
                {
                    EntitiesWrapper.Dispose();
                    EntitiesWrapper = null;
                }
                // After a validation failure the object stays in wizard mode, so a later save
                // still adds the entity rather than attaching it. In every other case it leaves
                // wizard mode.
                if (!HasErrors)
                {
                    AsWizard = false;
                    OnPropertyChanged("AsWizard", true);
                    OnPropertyChanged("HasChanges", true);
                }
                cSPI.SPIExit(Depth);
            }
        }

        /// <summary>
        /// Discards the edits. A wizard's new entity is dropped entirely, while an existing
        /// entity's stored values are reloaded into the fields. Exceptions are reported and not
        /// rethrown.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                if (AsWizard)
                    m_SMTPProfile = null;
                else
                    SetOriginalValues(false, true);
                return;
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                return;
            }
            finally
            {
                // Runs even after an exception, so the object always leaves wizard mode and
                // HasChanges is re-evaluated.
                AsWizard = false;
                OnPropertyChanged("HasChanges", true);
            }
        }

        /// <summary>
        /// Copies each entity column into its field and caches it as an original value. It requires
        /// a non-null m_SMTPProfile. Both hashes and the property errors are cleared first, so
        /// originals and changes from an earlier load cannot survive.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int Depth = 0;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".SetOriginalValues", SPIBase.EnterExitTraceLevels.L2);
                m_OriginalHash.Clear();
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                m_SMTPProfileName = m_SMTPProfile.ProfileName;
                CacheOriginalPropertyValue("SMTPProfileName", RaiseChangeEvents);
                m_SMTPAddress = m_SMTPProfile.SmtpAddress;
                CacheOriginalPropertyValue("SMTPAddress", RaiseChangeEvents);
                m_SMTPPort = m_SMTPProfile.SmtpPort;
                CacheOriginalPropertyValue("SMTPPort", RaiseChangeEvents);
                // Any entity whose Flags value has bit 1 set loads as TLS on. Flags 0, as written
                // by CreateSMTPProfile, loads as off.
                m_SMTPUseTLS = (m_SMTPProfile.Flags & UseTLSFlag) != 0;
                CacheOriginalPropertyValue("SMTPUseTLS", RaiseChangeEvents);
                m_SMTPSenderName = m_SMTPProfile.SenderName;
                CacheOriginalPropertyValue("SMTPSenderName", RaiseChangeEvents);
                m_SMTPSenderAddress = m_SMTPProfile.SenderAddress;
                CacheOriginalPropertyValue("SMTPSenderAddress", RaiseChangeEvents);
                m_SMTPReplyAddress = m_SMTPProfile.ReplyAddress;
                CacheOriginalPropertyValue("SMTPReplyAddress", RaiseChangeEvents);
                m_SMTPUserName = m_SMTPProfile.SmtpRegister1;
                CacheOriginalPropertyValue("SMTPUserName", RaiseChangeEvents);
                m_SMTPPassword = m_SMTPProfile.SmtpRegister2;
                CacheOriginalPropertyValue("SMTPPassword", RaiseChangeEvents);
                return;
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                cSPI.SPIExit(Depth);
            }
        }
        #endregion

        #region Wizard Handling

        /// <summary>
        /// Used to run the wizard to create a new SMTP Profile. Returns true when the wizard was completed and the profile saved.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            bool WizardComplete = false;
            int Depth = 0;
            WizardComplete = false;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".CreateWithWizard", SPIBase.EnterExitTraceLevels.L2);

                // Set Wizard
                AsWizard = true;
                // Builds the single property tab before any entity exists. SetUIProperties does
                // not read m_SMTPProfile, so it is safe to call while the entity is still null.
                SetUIProperties();

                // Initialize 
                CreateSMTPProfile();
                SetOriginalValues();
                BindingObject = this;

                // Create wizard window and pages
                WizardNavigation WizNav = new WizardNavigation();
                WizNav.NextOperation = WizardNavigation.Direction.Start;

                WizardFormTitle = "Create Smtp Profile";
                // Create the wizard window
                m_WizardWindow = new WizardWindow(ref WizNav, this);
                // Set the owner of the window so the correct theme is set
                m_WizardWindow.Owner = (Window)Globals.g_MainWindow;
                // Execute the wizard windows
                bool? DialogResult = m_WizardWindow.ShowDialog();

                if (DialogResult == true)
                {
                    // The context is created here and handed to ApplyUpdates. ApplyUpdates does
                    // not dispose a passed context, so this using block owns and disposes it.
                    using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0))
                    {
                        MftEntities MFTDBContext = EntitiesWrapper.MFTEntities;
                        ApplyUpdates(MFTDBContext);
                        Globals.g_cMFTDb.SaveChanges(MFTDBContext);
                    }
                    // ApplyUpdates returns quietly when validation fails, so HasErrors is the only
                    // sign here that nothing was saved.
                    if (HasErrors)
                        return false;
                    // Send MFTDBUpdate to Hub.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.SMTPProfile,
                        Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                        KeyGUID = m_SMTPProfile.SMTPProfileId,
                    });

                    WizardComplete = true;
                }
            }
            catch (Exception Exc)
            {
                // Exceptions are reported and swallowed, so the caller simply receives false.
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
            finally
            {
                AsWizard = false;
                m_WizardWindow = null;
                // Rebuilds the tab list in its normal, non-wizard state, whatever the outcome.
                SetUIProperties();
                cSPI.SPIExit(Depth);
            }

            return WizardComplete;
        }

        /// <summary>
        /// Asks for confirmation, then removes the profile and returns true. Declining the prompt,
        /// or any exception along the way, returns false.
        /// </summary>
        public override bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null)
        {
            bool Deleted = false;
            int Depth = 0;
            MFTEntitiesWrapper EntitiesWrapper = null;
            Deleted = false;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".DeleteItem", SPIBase.EnterExitTraceLevels.L2);

                // The id is captured before the entity is removed, because the hub message needs
                // it afterwards.
                Guid SMTPProfileDeleteId = m_SMTPProfile.SMTPProfileId;

                MftEntities MFTDBContext = PassedContext;
                if (MFTDBContext == null)
                {
                    EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0);
                    MFTDBContext = EntitiesWrapper.MFTEntities;
                }

                if (Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete SMTP Profile {0}?  All Alert Profiles that reference this profile will also be deleted.", m_SMTPProfile.ProfileName), null, null, WindowStartupLocation.CenterOwner))
                {
                    Guid SMTPPRofileId = m_SMTPProfile.SMTPProfileId;
                    // The entity is attached so this context tracks it; Remove then marks it for
                    // deletion at SaveChanges.
                    MFTDBContext.SmtpProfiles.Attach(m_SMTPProfile);

                    MFTDBContext.SmtpProfiles.Remove(m_SMTPProfile);

                    Globals.g_cMFTDb.SaveChanges(MFTDBContext);

                    Deleted = true;

                    if (SMTPPRofileId != Guid.Empty)
                    {
                        Globals.SendDbUpdateToHub(new MFTDBUpdate
                        {
                            ChangeId = Guid.NewGuid(),
                            ChangeType = MFTDBUpdate.MFTDBUpdate_Types.SMTPProfile,
                            KeyGUID = SMTPProfileDeleteId,
                        });
                    }


                }

            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
            finally
            {
                if (EntitiesWrapper != null)
                {
                    EntitiesWrapper.Dispose();
                    EntitiesWrapper = null;
                }
                cSPI.SPIExit(Depth);
            }
            return Deleted;
        }
        #endregion Wizard Handling

        #region AssignSMTP Server
        /// <summary>
        /// Prompts for credentials, pre-filled with the current user name. An empty or null
        /// password is treated as cancel and leaves both properties unchanged.
        /// </summary>
        public void SetSMTPServerCredentials()
        {
            try
            {
                CredentialsWindow CredentialsWin = new CredentialsWindow();
                CredentialsWin.Owner = (Window)Globals.g_MainWindow;
                string UserName = SMTPUserName;
                // These two locals only fill the certificate ref parameters of GetCredentials.
                // Their values after the call are not read.
                X509FindType CertFindTypeNotUsed = X509FindType.FindByTimeNotYetValid;
                string ThumbprintNotUsed = "";


                string Password = CredentialsWin.GetCredentials(ref UserName, null, ref CertFindTypeNotUsed, ref ThumbprintNotUsed, MFTTreeNode.MFTNodeType.SMTPServer);

                if ((Password ?? string.Empty).Length == 0)
                    return;

                // Assigned through the properties rather than the fields, so change notifications
                // are raised.
                SMTPUserName = UserName;
                SMTPPassword = Password;
            }

            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        #endregion

        #region SMTP Object Functions

        /// <summary>
        /// Builds a new entity with a fresh id, empty text columns, port 25 and Flags 0, and loads
        /// it as the original values. It then clears the name so the user must enter one.
        /// </summary>
        public void CreateSMTPProfile()
        {
            int Depth = 0;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".CreateSMTPProfile", SPIBase.EnterExitTraceLevels.L2);
                AsWizard = true;
                OnPropertyChanged("AsWizard", true);
                m_SMTPProfile = new SmtpProfile();
                m_SMTPProfile.ProfileName = "new";
                m_SMTPProfile.SMTPProfileId = Guid.NewGuid();
                m_SMTPProfile.Flags = 0;  // Included for completeness
                m_SMTPProfile.ReplyAddress = "";
                m_SMTPProfile.SenderAddress = "";
                m_SMTPProfile.SenderName = "";
                m_SMTPProfile.SmtpAddress = "";
                m_SMTPProfile.SmtpPort = 25;
                m_SMTPProfile.SmtpRegister1 = "";
                m_SMTPProfile.SmtpRegister2 = "";
                // Raising change events here pushes the new entity's values into bound controls.
                SetOriginalValues(false, true);
                // Set after SetOriginalValues, so the empty name differs from the cached original
                // "new". Validation rejects an empty name.
                SMTPProfileName = "";
                return;

            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                // Raised even when creation fails, so the detail grid's enabled state is always
                // refreshed.
                OnPropertyChanged("EnableSMTPDetailGrid", true);
                cSPI.SPIExit(Depth);
            }
        }

        /// <summary>
        /// The one SMTP profile tab, shown both as property sheet and as the wizard's only step.
        /// </summary>
        protected override void SetUIProperties()
        {
            // Cleared first, because this runs from the constructor and at both the start and end
            // of a wizard; without it, repeated calls would stack duplicate tabs.
            UIPropertyControls.Clear();
            PropTabItem propItem = new PropTabItem(PropTabItem.UIPropertyTabs.SmtpProfile);
            propItem.IsSelected = true;
            propItem.MFTObject = this;
            UIPropertyControls.Add(propItem);
        }

        /// <summary>
        /// Steps the one-page wizard: Start shows the profile tab; Finish validates it and ends navigation.
        /// </summary>
        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            int Depth = 0;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".RunWizard", SPIBase.EnterExitTraceLevels.L2);
                // Cleared on every step, so an error from an earlier Finish does not carry over.
                WizNav.HasErrors = false;
                switch (WizNav.NextOperation)
                {
                    case WizardNavigation.Direction.Start:
                        // Index 0 is the only tab SetUIProperties adds.
                        WizPropertyIdx = 0;
                        break;
                    case WizardNavigation.Direction.Cancel:
                        // Cancel empties the tab list and returns null, with no page to show.
                        WizPropertyIdx = -1;
                        UIPropertyControls.Clear();
                        return null;
                    case WizardNavigation.Direction.Finish:
                        ValidateSMTPProfile();
                        // When validation fails, the errors are shown over the wizard window and
                        // flagged to the navigator through WizNav.HasErrors. Success sets the
                        // index to -1. Both branches return null.
                        if (HasErrors)
                        {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: {0}{1}", Environment.NewLine, Error), m_WizardWindow);
                            WizNav.HasErrors = true;
                            this.RaisePropChngOnChangedPropertyErrors();
                        }
                        else
                        {
                            WizPropertyIdx = -1;
                        }
                        return null;
                    default:
                        // Any other direction throws, because the single page has no neighbours.
                        throw new ArgumentException("Invalid NextOperation passed.");
                }

                // Neither Next nor Previous is offered, so Finish and Cancel are the only ways
                // forward.
                WizNav.HasNext = false;
                WizNav.HasPrevious = false;
                WizardHeader = "Define Smtp Profile";
                return UIPropertyControls[WizPropertyIdx];
            }
            finally
            {
                cSPI.SPIExit(Depth);
            }
        }

        /// <summary>
        /// Runs every field check in turn. Each check clears its own error before testing, so an
        /// error disappears once it is fixed. Each check also reports and swallows its own
        /// exceptions. Port and TLS are not checked.
        /// </summary>
        private void ValidateSMTPProfile()
        {
            int Depth = 0;
            try
            {
                Depth = cSPI.SPIEnter(ModuleName + ".ValidateSMTPProfile", SPIBase.EnterExitTraceLevels.L2);

                ValidateProfileName();

                ValidateSMTPAddress();

                ValidateSMTPSenderName();

                ValidateSMTPSenderAddress();

                ValidateSMTPReplyAddress();

                ValidateCredentials();

                return;
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
                throw;
            }
            finally
            {
                cSPI.SPIExit(Depth);
            }
        }

        private void ValidateProfileName()
        {
            try
            {
                UpdatePropertyError("SMTPProfileName", "");

                if (string.IsNullOrEmpty(m_SMTPProfileName))
                {
                    UpdatePropertyError("SMTPProfileName", "You must specify a unique profile name.");
                }
                else
                {
                    // The database is queried only when the name has changed, so saving with an
                    // unchanged stored name never hits the database.
                    if (m_ChangedHash.Contains("SMTPProfileName"))
                    {
                        using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0))
                        {
                            MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                            // Finds another profile with the same name, excluding this profile's
                            // own id, without tracking the result. Select(v =>
                            // true).FirstOrDefault() gives false when no such row exists.
                            if (EntityHelper.ExecuteLinqQuery(() => EntitiesContext.SmtpProfiles.AsNoTracking().Where(v => v.ProfileName == m_SMTPProfileName && v.SMTPProfileId != m_SMTPProfile.SMTPProfileId).Select(v => true).FirstOrDefault(), "AlreadyExists"))
                                UpdatePropertyError("SMTPProfileName", "Your new SMTP Profile name is already in use. You must choose a different name or cancel your changes. ");
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        private void ValidateSMTPAddress()
        {
            try
            {
                UpdatePropertyError("SMTPAddress", "");
                // Only emptiness is checked. Any non-empty host name or IP text passes.
                if (string.IsNullOrEmpty(m_SMTPAddress))
                    UpdatePropertyError("SMTPAddress", "You must specify a SMTP server domain or IP address.");
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        private void ValidateSMTPSenderName()
        {
            try
            {
                UpdatePropertyError("SMTPSenderName", "");
                if (string.IsNullOrEmpty(m_SMTPSenderName))
                    UpdatePropertyError("SMTPSenderName", "You must specify a sender name.");
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        private void ValidateSMTPSenderAddress()
        {
            try
            {
                UpdatePropertyError("SMTPSenderAddress", "");
                // An empty sender is reported first. The format check runs only when some text is
                // present.
                if (string.IsNullOrEmpty(m_SMTPSenderAddress))
                    UpdatePropertyError("SMTPSenderAddress", "You must set the sender's e-mail address. ");
                else if (!SendEMail.IsValidEMailFormat(m_SMTPSenderAddress))
                    UpdatePropertyError("SMTPSenderAddress", "The sender's e-mail address is not in a valid format. ");
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        private void ValidateSMTPReplyAddress()
        {
            try
            {
                UpdatePropertyError("SMTPReplyAddress", "");
                // The reply address is optional; it is format-checked only when it is filled in.
                if (!string.IsNullOrEmpty(m_SMTPReplyAddress) && !SendEMail.IsValidEMailFormat(m_SMTPReplyAddress))
                    UpdatePropertyError("SMTPReplyAddress", "The reply e-mail address is not in a valid format. ");
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }

        private void ValidateCredentials()
        {
            try
            {
                UpdatePropertyError("SMTPUserName", "");
                // User name and password must be given together or not at all. For example, user
                // "ops" with an empty password puts an error only on SMTPPassword, and a password
                // with no user name puts one only on SMTPUserName.
                if (!string.IsNullOrEmpty(m_SMTPPassword) && string.IsNullOrEmpty(m_SMTPUserName))
                    UpdatePropertyError("SMTPUserName", "You must specify a user name. ");

                UpdatePropertyError("SMTPPassword", "");
                if (!string.IsNullOrEmpty(m_SMTPUserName) && string.IsNullOrEmpty(m_SMTPPassword))
                    UpdatePropertyError("SMTPPassword", "You must specify a password. ");
            }
            catch (Exception Exc)
            {
                Globals.g_WPFThemes.DebugNotify(Exc);
            }
        }
        #endregion

        #region Class TreeNode Methods Override
        override internal void SetObjectImageName()
        {
            ObjectImageName = @"AgentIcon";
        }
        #endregion
    }
    #endregion
}
