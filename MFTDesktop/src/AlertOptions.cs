/*
 * Holds the editable state behind the alert options screen: one SMTP profile, one alert
 * definition, and the filters of the default alert definition. SetOriginalValues copies the
 * selected entities' columns into private working fields and caches them as originals. The
 * property setters change only those fields. ApplyUpdates validates them, copies each changed
 * property back onto its entity, and commits the profile, the definition and the filters in one
 * SaveChanges. It then sends hub notices. CreateSMTPProfile and CreateAlertDefn switch into wizard
 * mode with a fresh entity, and CancelUpdates or a successful ApplyUpdates leaves that mode and
 * restores the previous selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections.ObjectModel;
using System.Windows;
using MFTConnectorLib;
using JalmeDor;
using MFTObjSecurityLib;
using LandaRia;
using SPIStdEnumLib;
using SPIEMailLib;
namespace MFTDesktop
{
    /// <summary>
    /// Managed properties of MFT Options.
    /// </summary>
    public class AlertOptions : MFTObject
    {
        const string ModuleName = "AlertOptions";

        #region Private members

        /// <summary>
        /// Working copies of the SMTP profile's columns. SetOriginalValues fills them from
        /// m_SMTPProfile, the setters edit them, and ApplyUpdates is the only place that writes
        /// them back onto the entity.
        /// </summary>
        private string m_SMTPProfileName = "";
        private string m_SMTPAddress = "";
        /// <summary>
        /// This initial 25 does not survive construction. The constructor calls SetOriginalValues
        /// with no profile loaded, and that sets the port to 0 and TLS to false.
        /// </summary>
        private int m_SMTPPort = 25;
        private bool m_SMTPUseTLS = true;
        private string m_SMTPSenderName = "";
        private string m_SMTPSenderAddress = "";
        private string m_SMTPReplyAddress = "";
        private string m_SMTPUserName = "";
        private string m_SMTPPassword = "";
        /// <summary>
        /// Current and parked SMTP selections. ApplyUpdates and CreateSMTPProfile park an id in
        /// m_SavedSelectedSMTPProfileId. The SelectedSMTPProfileId getter moves it back into the
        /// current id on its next read outside wizard mode.
        /// </summary>
        private Guid m_SelectedSMTPProfileId = Guid.Empty;
        private MFTDbHubLib.SmtpProfile m_SMTPProfile = null;
        /// <summary>
        /// True only from CreateSMTPProfile until ApplyUpdates succeeds or CancelUpdates runs.
        /// Together with AsWizard, it makes ApplyUpdates Add the profile as a new row instead of
        /// Attaching it as an existing one.
        /// </summary>
        private bool m_SMTPProfileIsNew = false;
        private Guid m_SavedSelectedSMTPProfileId = Guid.Empty;
        private Guid m_SelectedAlertDefnId = Guid.Empty;
        /// <summary>
        /// Parked alert definition selection, handled like m_SavedSelectedSMTPProfileId and
        /// consumed by the SelectedAlertDefnId getter.
        /// </summary>
        private Guid m_SaveSelectedAlertDefnId = Guid.Empty;
        private string m_AlertDefnAlertName = "";
        private string m_AlertDefnAlertAddress = "";
        private Guid m_AlertDefnSmtpProfileId = Guid.Empty;
        /// <summary>
        /// Alert definition being edited, or null. When this is null, ApplyUpdates skips alert
        /// validation, the Add or Attach step, the audit stamp and the hub notice.
        /// </summary>
        private MFTDbHubLib.AlertDefn m_AlertDfn = null;
        private bool m_AlertDfnIsNew = false;
        /// <summary>
        /// Holds the WriteToLog and SuppressEMail bits together. ApplyUpdates writes the whole
        /// value onto AlertDefn.Flags, so any other bits read from the entity are carried through
        /// unchanged.
        /// </summary>
        private MFTEnums.AlertDefn_Flags m_AlertDefnFlags = MFTEnums.AlertDefn_Flags.None;
        /// <summary>
        /// Filters of the default alert definition that have an empty rule set id. LoadAlertFilters
        /// pads them with placeholders until the collection covers each filter type.
        /// </summary>
        private ObservableCollection<AlertFilterObject> m_DefaultAlertFilters = new ObservableCollection<AlertFilterObject>();
        /// <summary>
        /// Mirrors the "AlertDefnId" control value. SetOriginalValues rereads it, and ApplyUpdates
        /// writes it back through ControlValueSet.
        /// </summary>
        private Guid m_DefaultAlertDfnId = Guid.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor runs SetOriginalValues while no profile or definition is loaded, so
        /// every working field starts blank and the default alert id and its filters are read. It
        /// then computes Permissions for the alerts root node from the current user's security
        /// groups.
        /// </summary>
        public AlertOptions()
            : base()
        {
            SetObjectImageName();
            SetOriginalValues(false, false);
            Permissions = Globals.g_ObjSecurity.EffectiveRights(Guid.Empty, System.Guid.Empty, MFTEnums.DesktopRootNodeTypes.MFTAlerts,
                                                0, Guid.Empty, Guid.Empty, Globals.CurUserSecurityGroups);
        }

        #endregion

        #region Properties

        public override string TreeNodeText
        {
            get { return ObjectName; }
        }

        /// <summary>
        /// Returns the live collection rather than a copy, so anything bound to it sees the inserts
        /// that LoadAlertFilters makes.
        /// </summary>
        public ObservableCollection<AlertFilterObject> AlertFilters
        {
            get
            {
                return m_DefaultAlertFilters;
            }
        }

        public override bool CanUpdate
        {
            get
            {
                return base.CanUpdate;
            }
        }

        /// <summary>
        /// LoadAlertFilters returns early once the collection holds anything, so changing this id
        /// does not reload the filter list by itself. Instead, ApplyUpdates later retargets the
        /// filters in the Modified state to the new id.
        /// </summary>
        public Guid DefaultAlertDefnId
        {
            get { return m_DefaultAlertDfnId; }
            set
            {
                if (value != m_DefaultAlertDfnId)
                {
                    m_DefaultAlertDfnId = value;
                    LoadAlertFilters();
                    OnPropertyChanged("DefaultAlertDefnId", false, false);
                }
            }
        }

        /// <summary>
        /// Only spaces are trimmed and null becomes empty, and the comparison uses the trimmed
        /// text. Setting "  Main " when the field already holds "Main" therefore raises no change.
        /// The property name passed here is the key ApplyUpdates switches on.
        /// </summary>
        public string SMTPProfileName
        {
            get { return m_SMTPProfileName; }
            set
            {
                if ((value ?? "").Trim(' ') != m_SMTPProfileName)
                {
                    m_SMTPProfileName = (value ?? "").Trim(' ');
                    OnPropertyChanged("SMTPProfileName", false, false);
                }
            }
        }

        /// <summary>
        /// Stored as given with no range check. Nothing in the shown validators checks the port.
        /// </summary>
        public int SMTPPort
        {
            get { return m_SMTPPort; }
            set
            {
                if (value != m_SMTPPort)
                {
                    m_SMTPPort = value;
                    OnPropertyChanged("SMTPPort", false, false);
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
                    OnPropertyChanged("SMTPUseTLS", false, false);
                }
            }
        }

        public string SMTPSenderName
        {
            get { return m_SMTPSenderName; }
            set
            {
                if ((value ?? "").Trim(' ') != m_SMTPSenderName)
                {
                    m_SMTPSenderName = (value ?? "").Trim(' ');
                    OnPropertyChanged("SMTPSenderName", false, false);
                }
            }
        }

        public string SMTPSenderAddress
        {
            get { return m_SMTPSenderAddress; }
            set
            {
                if ((value ?? "").Trim(' ') != m_SMTPSenderAddress)
                {
                    m_SMTPSenderAddress = (value ?? "").Trim(' ');
                    OnPropertyChanged("SMTPSenderAddress", false, false);
                }
            }
        }

        public string SMTPReplyAddress
        {
            get { return m_SMTPReplyAddress; }
            set
            {
                if ((value ?? "").Trim(' ') != m_SMTPReplyAddress)
                {
                    m_SMTPReplyAddress = (value ?? "").Trim(' ');
                    OnPropertyChanged("SMTPReplyAddress", false, false);
                }
            }
        }

        /// <summary>
        /// Unlike the address and name setters, the user name and password are neither trimmed nor
        /// null-coalesced, so the field holds exactly what the caller passes.
        /// </summary>
        public string SMTPUserName
        {
            get { return m_SMTPUserName; }
            set
            {
                if (value != m_SMTPUserName)
                {
                    m_SMTPUserName = value;
                    OnPropertyChanged("SMTPUserName", false, false);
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
                    OnPropertyChanged("SMTPPassword", false, false);
                }
            }
        }

        /// <summary>
        /// Checks the base state first and then each default filter, stopping at the first filter
        /// that reports changes. An edit made only in a filter therefore still counts as a pending
        /// change.
        /// </summary>
        public override bool HasChanges
        {
            get
            {
                bool ret = false;

                ret = base.HasChanges;
                if (ret == false)
                {
                    foreach (AlertFilterObject Flt in m_DefaultAlertFilters)
                    {
                        ret = Flt.HasChanges;
                        if (ret) break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Each read opens its own context and copies every profile row into a new list.
        /// ApplyUpdates and DeleteSMTPProfile raise a change under this name after saving, so that
        /// a fresh read picks up the new rows.
        /// </summary>
        public List<MFTDbHubLib.SmtpProfile> SMTPProfiles
        {
            get
            {
                List<MFTDbHubLib.SmtpProfile> DbItems = null;

                DbItems = new List<MFTDbHubLib.SmtpProfile>();
                using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;
                    DbItems.AddRange(EntitiesContext.SmtpProfiles);
                }
                return DbItems;
            }
        }

        public string SMTPAddress
        {
            get { return m_SMTPAddress; }
            set
            {
                if ((value ?? "").Trim(' ') != m_SMTPAddress)
                {
                    m_SMTPAddress = (value ?? "").Trim(' ');
                    OnPropertyChanged("SMTPAddress", false, false);
                }
            }
        }

        /// <summary>
        /// The getter has a side effect. Outside wizard mode it consumes a parked id once. For
        /// example, after profile X is saved, ApplyUpdates parks X and empties the current id, and
        /// the next read here returns X and clears the parked value.
        /// </summary>
        public Guid SelectedSMTPProfileId
        {
            get
            {
                if (m_SavedSelectedSMTPProfileId != Guid.Empty && !AsWizard)
                {
                    m_SelectedSMTPProfileId = m_SavedSelectedSMTPProfileId;
                    m_SavedSelectedSMTPProfileId = Guid.Empty;
                }
                return m_SelectedSMTPProfileId;
            }
            set
            {
                if (value != m_SelectedSMTPProfileId)
                {
                    m_SelectedSMTPProfileId = value;
                    // EnableSMTPDetailGrid is computed, so it is signalled here alongside the
                    // selection.
                    OnPropertyChanged("SelectedSMTPProfileId", true, false);
                    OnPropertyChanged("EnableSMTPDetailGrid", true, false);
                }
            }
        }

        /// <summary>
        /// Assigning a different entity runs SetOriginalValues, which reloads every working field
        /// for both the profile and the alert definition and clears the changed set. Unsaved edits
        /// to either one are discarded.
        /// </summary>
        public MFTDbHubLib.SmtpProfile SelectedSMTPProfile
        {
            get { return m_SMTPProfile; }
            set
            {
                if (value != m_SMTPProfile)
                {
                    m_SMTPProfile = value;
                    SetOriginalValues(false, true);
                    OnPropertyChanged("SelectedSMTPProfile", true, false);
                }
            }
        }

        public string AlertDefnAlertName
        {
            get { return m_AlertDefnAlertName; }
            set
            {
                if ((value ?? "").Trim(' ') != m_AlertDefnAlertName)
                {
                    m_AlertDefnAlertName = (value ?? "").Trim(' ');
                    OnPropertyChanged("AlertDefnAlertName", false, false);
                }
            }
        }

        public string AlertDefnAlertAddress
        {
            get { return m_AlertDefnAlertAddress; }
            set
            {
                if ((value ?? "").Trim(' ') != m_AlertDefnAlertAddress)
                {
                    m_AlertDefnAlertAddress = (value ?? "").Trim(' ');
                    OnPropertyChanged("AlertDefnAlertAddress", false, false);
                }
            }
        }

        /// <summary>
        /// The getter tests the bit in the shared flags field. The setter builds the new flags
        /// value first and raises a change only when the bit actually flips, so setting true on an
        /// already set bit does nothing.
        /// </summary>
        public bool WriteToLog
        {
            get
            {
                bool ret =
                    (m_AlertDefnFlags & MFTEnums.AlertDefn_Flags.WriteToLog) ==
                        MFTEnums.AlertDefn_Flags.WriteToLog;
                return ret;
            }
            set
            {
                MFTEnums.AlertDefn_Flags NewFlags = m_AlertDefnFlags;
                if (value == true)
                {
                    NewFlags |= MFTEnums.AlertDefn_Flags.WriteToLog;
                }
                else
                {
                    NewFlags &= ~MFTEnums.AlertDefn_Flags.WriteToLog;
                }
                if (NewFlags != m_AlertDefnFlags)
                {
                    m_AlertDefnFlags = NewFlags;
                    OnPropertyChanged("WriteToLog", false, false);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as WriteToLog, on its own bit of the same flags field.
        /// ApplyUpdates handles both names with one case.
        /// </summary>
        public bool SuppressEMail
        {
            get
            {
                bool ret =
                    (m_AlertDefnFlags & MFTEnums.AlertDefn_Flags.SuppressEMail) ==
                        MFTEnums.AlertDefn_Flags.SuppressEMail;
                return ret;
            }
            set
            {
                MFTEnums.AlertDefn_Flags NewFlags = m_AlertDefnFlags;
                if (value == true)
                {
                    NewFlags |= MFTEnums.AlertDefn_Flags.SuppressEMail;
                }
                else
                {
                    NewFlags &= ~MFTEnums.AlertDefn_Flags.SuppressEMail;
                }
                if (NewFlags != m_AlertDefnFlags)
                {
                    m_AlertDefnFlags = NewFlags;
                    OnPropertyChanged("SuppressEMail", false, false);
                }
            }
        }

        public Guid AlertDefnSmtpProfileId
        {
            get { return m_AlertDefnSmtpProfileId; }
            set
            {
                if (value != m_AlertDefnSmtpProfileId)
                {
                    m_AlertDefnSmtpProfileId = value;
                    OnPropertyChanged("AlertDefnSmtpProfileId", false, false);
                }
            }
        }

        /// <summary>
        /// The getter consumes m_SaveSelectedAlertDefnId once outside wizard mode, just as the SMTP
        /// selection does. The setter does not signal EnableAlertDefnDetailGrid; the
        /// SelectedAlertDefn setter does that.
        /// </summary>
        public Guid SelectedAlertDefnId
        {
            get
            {
                if (m_SaveSelectedAlertDefnId != Guid.Empty && !AsWizard)
                {
                    m_SelectedAlertDefnId = m_SaveSelectedAlertDefnId;
                    m_SaveSelectedAlertDefnId = Guid.Empty;
                }
                return m_SelectedAlertDefnId;
            }
            set
            {
                if (value != m_SelectedAlertDefnId)
                {
                    m_SelectedAlertDefnId = value;
                    OnPropertyChanged("SelectedAlertDefnId", true, false);
                }
            }
        }

        /// <summary>
        /// Replacing the entity reloads all working fields through SetOriginalValues, which drops
        /// pending edits to both the definition and the SMTP profile.
        /// </summary>
        public MFTDbHubLib.AlertDefn SelectedAlertDefn
        {
            get { return m_AlertDfn; }
            set
            {
                if (value != m_AlertDfn)
                {
                    m_AlertDfn = value;
                    SetOriginalValues(false, true);
                    OnPropertyChanged("SelectedAlertDefn", true, false);
                    OnPropertyChanged("EnableAlertDefnDetailGrid", true, false);
                }
            }
        }

        /// <summary>
        /// Each read queries every alert definition row afresh into a new list.
        /// </summary>
        public List<MFTDbHubLib.AlertDefn> AlertDefinitions
        {
            get
            {
                List<MFTDbHubLib.AlertDefn> DbItems = null;

                DbItems = new List<MFTDbHubLib.AlertDefn>();
                using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;
                    DbItems.AddRange(EntitiesContext.AlertDefns);
                }
                return DbItems;
            }
        }

        /// <summary>
        /// Builds a new dictionary on each read, pairing five integer keys with their display
        /// labels.
        /// </summary>
        public Dictionary<int, string> AlertLevels
        {
            get
            {
                return new Dictionary<int, string>() 
                { 
                    {90, "1 - Application Failures Only"},
                    {70, "2 - Job Failures and Severe Errors"},
                    {50, "3 - Warnings, Job Failures, and Severe Errors"},
                    {30, "4 - All Exceptions, Warnings, and Errors"},
                    {10, "5 - All Schedule Completions"}
                };
            }
        }

        /// <summary>
        /// True in wizard mode or while a profile is loaded. It is computed, so bindings only
        /// update when a change is raised under this name.
        /// </summary>
        public bool EnableSMTPDetailGrid
        {
            get { return (AsWizard || m_SMTPProfile != null); }
        }

        public bool EnableAlertDefnDetailGrid
        {
            get { return (AsWizard || m_AlertDfn != null); }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// A plain auto-property with no change notification. TreeNodeText returns this value.
        /// </summary>
        public override string ObjectName
        {
            get;
            set;
        }

        public override string ObjectTypeName
        {
            get { return "Alert Options"; }
        }

        /// <summary>
        /// Validates first, and any error shows a message and returns before any database work.
        /// Then, in one context, it adds or attaches the entities, copies each changed property
        /// onto them, stamps audit fields on entities EF sees as changed, applies the filter
        /// updates, and commits with one SaveChanges. Only after the commit are state reset and hub
        /// notices sent.
        /// </summary>
        public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
        {
            int Lvl = 0;
            bool SentSmtpUpdate = false;
            bool Saved = false;
            bool SentAlertUpdate = false;

            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.ApplyUpdates");

                // Validate entries
                if (m_SMTPProfile != null)
                {
                    ValidateSMTPProfile();
                    if (HasErrors)
                    {
                        Globals.g_WPFThemes.DisplayAlert(string.Format("Following SMTP Profile errors must be fixed before saving changes: {0}",
                                                Environment.NewLine+Error), null, null, WindowStartupLocation.CenterOwner, null, 400);
                        RaisePropChngOnChangedPropertyErrors();
                        return;
                    }
                }
                if (m_AlertDfn != null)
                {
                    ValidateAlertDefn();
                    if (HasErrors)
                    {
                        Globals.g_WPFThemes.DisplayAlert(string.Format("Following Alert Profile errors must be fixed before saving changes: {0}",
                                                Environment.NewLine+Error), null, null, WindowStartupLocation.CenterOwner, null, 400);
                        RaisePropChngOnChangedPropertyErrors();
                        return;
                    }
                }

                // A single context carries all writes, so the profile, the definition and the
                // filter changes are committed together by the SaveChanges below.
                using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;

                    if (m_SMTPProfile != null)
                    {
                        // A row is only added when both wizard mode and the new flag are set.
                        // Otherwise the entity is attached as an existing row, which EF treats as
                        // Unchanged until its properties are set below.
                        if (AsWizard && m_SMTPProfileIsNew)
                        {
                            EntitiesContext.SmtpProfiles.Add(m_SMTPProfile);
                        }
                        else
                        {
                            EntitiesContext.SmtpProfiles.Attach(m_SMTPProfile);
                        }
                    }

                    if (m_AlertDfn != null)
                    {
                        if (AsWizard && m_AlertDfnIsNew)
                        {
                            EntitiesContext.AlertDefns.Add(m_AlertDfn);
                        }
                        else
                        {
                            EntitiesContext.AlertDefns.Attach(m_AlertDfn);
                        }
                    }

                    // Each key is the name of a property edited since the originals were cached.
                    // Keys that match no case fall through without effect.
                    foreach (string ChangedProperty in m_ChangedHash.Keys.Cast<string>())
                    {
                        // SMTP fields edited while no profile is loaded have no entity to go to.
                        if (m_SMTPProfile == null && ChangedProperty.StartsWith("SMTP"))
                            continue;
                        switch (ChangedProperty)
                        {
                            case "DefaultAlertDefnId":
                                // update global control setting for def alert id
                                Globals.g_cMFTDb.ControlValueSet("AlertDefnId", m_DefaultAlertDfnId);
                                //
                                // need to update all alert filter that are for default alert defs
                                foreach(AlertFilterObject Flt in m_DefaultAlertFilters)
                                {
                                    // Only filters in the Modified state are moved to the new
                                    // default definition; filters in other states keep their
                                    // current AlertDfnId.
                                    if (Flt.State == MFTEnums.AlertFilter_States.Modified)
                                    {
                                        Flt.AlertDfnId = m_DefaultAlertDfnId;
                                    }
                                }
                                break;
                            // An SMTP edit that reaches this point implies m_SMTPProfile is set.
                            case "SMTPProfileName":
                                m_SMTPProfile.ProfileName = m_SMTPProfileName;
                                break;
                            case "SMTPAddress":
                                m_SMTPProfile.SmtpAddress = m_SMTPAddress;
                                break;
                            case "SMTPPort":
                                m_SMTPProfile.SmtpPort = m_SMTPPort;
                                break;
                            // TLS maps to bit 0x1 of the profile's Flags, and the other bits are
                            // kept. For example, Flags 5 with TLS turned off becomes 5 & ~1 = 4,
                            // and Flags 4 with TLS on becomes 5.
                            case "SMTPUseTLS":
                                if (m_SMTPUseTLS == true)
                                {
                                    m_SMTPProfile.Flags |= 0x00000001;
                                }
                                else
                                {
                                    m_SMTPProfile.Flags &= (~0x00000001);
                                }
                                break;
                            case "SMTPSenderName":
                                m_SMTPProfile.SenderName = m_SMTPSenderName;
                                break;
                            case "SMTPSenderAddress":
                                m_SMTPProfile.SenderAddress = m_SMTPSenderAddress;
                                if (string.IsNullOrEmpty(m_SMTPReplyAddress))
                                {
                                    m_SMTPProfile.ReplyAddress = m_SMTPSenderAddress;
                                }
                                break;
                            case "SMTPReplyAddress":
                                m_SMTPProfile.ReplyAddress = m_SMTPReplyAddress;
                                break;
                            // The user name and password are stored in SmtpRegister1 and
                            // SmtpRegister2 as they stand in the working fields.
                            case "SMTPUserName":
                                m_SMTPProfile.SmtpRegister1 = m_SMTPUserName;
                                break;
                            case "SMTPPassword":
                                m_SMTPProfile.SmtpRegister2 = m_SMTPPassword;
                                break;
                            case "AlertDefnAlertName":
                                m_AlertDfn.AlertName = m_AlertDefnAlertName;
                                break;
                            case "AlertDefnAlertAddress":
                                m_AlertDfn.AlertAddress = m_AlertDefnAlertAddress;
                                break;
                            case "AlertDefnSmtpProfileId":
                                m_AlertDfn.SMTPProfileId = m_AlertDefnSmtpProfileId;
                                break;
                            case "WriteToLog":
                            case "SuppressEMail":
                                // Either flag property writes the whole combined value, so a
                                // change to one also writes the current state of the other bit.
                                m_AlertDfn.Flags = (int)m_AlertDefnFlags;
                                break;
                        }
                    }

                    //
                    // where needed indicate that changes were
                    // made to db in this update
                    if (m_SMTPProfile != null && EntitiesContext.Entry(m_SMTPProfile).State != System.Data.Entity.EntityState.Unchanged)
                    {
                        m_SMTPProfile.AlterDate = DateTime.UtcNow;
                        m_SMTPProfile.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                        m_SMTPProfile.AlterHubId = Globals.g_DBHubId;
                        SentSmtpUpdate = true;
                    }
                    if (m_AlertDfn != null && EntitiesContext.Entry(m_AlertDfn).State != System.Data.Entity.EntityState.Unchanged)
                    {
                        m_AlertDfn.AlterDate = DateTime.UtcNow;
                        m_AlertDfn.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                        m_AlertDfn.AlterHubId = Globals.g_DBHubId;
                        SentAlertUpdate = true;
                    }

                    //
                    // make sure to update any Default Alert Filters
                    // which are stored in m_DefaultAlertFilters
                    foreach (AlertFilterObject Flt in m_DefaultAlertFilters)
                    {
                        if (Flt.HasChanges)
                        {
                            Flt.ApplyUpdates(EntitiesContext);
                        }
                    }
                    Globals.g_cMFTDb.SaveChanges(EntitiesContext);
                }
                // Reached only if SaveChanges returned without throwing. The finally block relies
                // on this flag to decide whether to leave wizard mode.
                Saved = true;

                //
                // reset state
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                // Reloading from the now-saved entities re-caches the saved values as the new
                // originals, so HasChanges falls back to the filters' own state.
                SetOriginalValues(false, true);

                //
                // notify system that updates were made
                if (m_AlertDfn != null && SentAlertUpdate)
                {
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AlertDefn,
                        KeyGUID = m_AlertDfn.AlertDefnId
                    });
                }
                if (m_SMTPProfile != null && SentSmtpUpdate)
                {
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.SMTPProfile,
                        KeyGUID = m_SMTPProfile.SMTPProfileId
                    });
                }

            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                // The exception is reported and then rethrown, so the caller sees the failure. The
                // finally block still balances SPIEnter and leaves wizard state untouched because
                // Saved is false.
                throw;
            }
            finally
            {
                // On success it leaves wizard mode first, then parks the saved ids with the
                // current ids emptied. Because AsWizard is already false, the next reads of the
                // selection properties satisfy the getter's restore condition and return the
                // just-saved entities.
                if (!HasErrors && Saved)
                {
                    AsWizard = false;
                    if (m_SMTPProfile != null)
                    {
                        m_SavedSelectedSMTPProfileId = m_SMTPProfile.SMTPProfileId;
                        m_SelectedSMTPProfileId = Guid.Empty;
                        OnPropertyChanged("SMTPProfiles", true, false);
                        OnPropertyChanged("SelectedSMTPProfileId", true, false);
                    }
                    if (m_AlertDfn != null)
                    {
                        m_SaveSelectedAlertDefnId = m_AlertDfn.AlertDefnId;
                        m_SelectedAlertDefnId = Guid.Empty;
                        OnPropertyChanged("AlertDefinitions", true, false);
                        OnPropertyChanged("SelectedAlertDefnId", true, false);
                    }
                    OnPropertyChanged("AsWizard", true, false);
                    OnPropertyChanged("HasChanges", true, false);
                    m_SMTPProfileIsNew = false;
                    m_AlertDfnIsNew = false;
                }
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
        }

        /// <summary>
        /// Because the setters only change private fields, reloading from the entities through
        /// SetOriginalValues reverts all edits. In wizard mode the unsaved new entities are dropped
        /// first, and the previous SMTP selection is put back directly. Exceptions are reported but
        /// not rethrown.
        /// </summary>
        public override void CancelUpdates()
        {
            try
            {
                // reset state
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                if (AsWizard)
                {
                    // backout of wizard create
                    m_SMTPProfile = null;
                    m_AlertDfn = null;
                    // Only the SMTP selection is restored here. The parked alert definition id
                    // stays in m_SaveSelectedAlertDefnId for its getter to pick up once AsWizard
                    // is false.
                    m_SelectedSMTPProfileId = m_SavedSelectedSMTPProfileId;
                    m_SavedSelectedSMTPProfileId = Guid.Empty;
                }
                SetOriginalValues(false, true);

            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                // The finally block runs whether or not the reset succeeded, so both new flags and
                // wizard mode are always cleared.
                AsWizard = false;
                OnPropertyChanged("SelectedSMTPProfileId", true, false);
                OnPropertyChanged("HasChanges", true, false);
                m_SMTPProfileIsNew = false;
                m_AlertDfnIsNew = false;
            }
        }

        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            // Creation through this class goes through CreateSMTPProfile and CreateAlertDefn
            // instead.
            throw new NotSupportedException();
        }

        public override bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null)
        {
            bool ret = false;
            int Lvl = 0;

            ret = false;

            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.DeleteItem");
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
            return ret;
        }

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            return null;
        }

        /// <summary>
        /// Clears the cached originals, the changed set and the property errors. For each entity
        /// that is loaded, it copies each column into its working field and caches it as original.
        /// For each entity that is missing, it blanks the fields and raises changes. It finishes by
        /// rereading the default alert id and, when that id is set, rebuilding the filter list.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int Lvl = 0;

            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.SetOriginalValues");

                m_OriginalHash.Clear();
                m_ChangedHash.Clear();
                ClearPropertyErrors();

                if (m_SMTPProfile != null)
                {
                    m_SMTPProfileName = m_SMTPProfile.ProfileName;
                    CacheOriginalPropertyValue("SMTPProfileName", RaiseChangeEvents);
                    m_SMTPAddress = m_SMTPProfile.SmtpAddress;
                    CacheOriginalPropertyValue("SMTPAddress", RaiseChangeEvents);
                    m_SMTPPort = m_SMTPProfile.SmtpPort;
                    CacheOriginalPropertyValue("SMTPPort", RaiseChangeEvents);
                    // Bit 0x1 of the profile's Flags becomes SMTPUseTLS, mirroring the write in
                    // ApplyUpdates.
                    m_SMTPUseTLS = ((m_SMTPProfile.Flags & 0x00000001) > 0 ? true : false);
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

                }
                else
                {
                    m_SMTPProfileName = "";
                    OnPropertyChanged("SMTPProfileName", true, false);
                    m_SMTPAddress = "";
                    OnPropertyChanged("SMTPAddress", true, false);
                    m_SMTPPort = 0;
                    OnPropertyChanged("SMTPPort", true, false);
                    m_SMTPUseTLS = false;
                    OnPropertyChanged("SMTPUseTLS", true, false);
                    m_SMTPSenderName = "";
                    OnPropertyChanged("SMTPSenderName", true, false);
                    m_SMTPSenderAddress = "";
                    CacheOriginalPropertyValue("SMTPSenderAddress", RaiseChangeEvents);
                    m_SMTPReplyAddress = "";
                    CacheOriginalPropertyValue("SMTPReplyAddress", RaiseChangeEvents);
                    m_SMTPUserName = "";
                    OnPropertyChanged("SMTPUserName", true, false);
                    m_SMTPPassword = "";
                    OnPropertyChanged("SMTPPassword", true, false);
                }

                if (m_AlertDfn != null)
                {
                    m_AlertDefnAlertName = m_AlertDfn.AlertName;
                    CacheOriginalPropertyValue("AlertDefnAlertName", RaiseChangeEvents);
                    m_AlertDefnAlertAddress = m_AlertDfn.AlertAddress;
                    CacheOriginalPropertyValue("AlertDefnAlertAddress", RaiseChangeEvents);
                    m_AlertDefnSmtpProfileId = m_AlertDfn.SMTPProfileId;
                    CacheOriginalPropertyValue("AlertDefnSmtpProfileId", RaiseChangeEvents);
                    // The integer Flags is cast to the enum, and both flag properties are cached
                    // because they share this one field.
                    m_AlertDefnFlags = (MFTEnums.AlertDefn_Flags)m_AlertDfn.Flags;
                    CacheOriginalPropertyValue("WriteToLog", RaiseChangeEvents);
                    CacheOriginalPropertyValue("SuppressEMail", RaiseChangeEvents);
                }
                else
                {
                    m_AlertDefnFlags = MFTEnums.AlertDefn_Flags.None;
                    OnPropertyChanged("WriteToLog", true, false);
                    OnPropertyChanged("SuppressEMail", true, false);
                    m_AlertDefnAlertName = "";
                    OnPropertyChanged("AlertDefnAlertName", true, false);
                    m_AlertDefnAlertAddress = "";
                    OnPropertyChanged("AlertDefnAlertAddress", true, false);
                    m_AlertDefnSmtpProfileId = Guid.Empty;
                    OnPropertyChanged("AlertDefnSmtpProfileId", true, false);
                }

                // The id is reread on each call, so a value written by ApplyUpdates or
                // DeleteAlertDefn through ControlValueSet is picked up on the next reload.
                m_DefaultAlertDfnId = Globals.g_cMFTDb.ControlValueGet("AlertDefnId", m_DefaultAlertDfnId);
                CacheOriginalPropertyValue("DefaultAlertDefnId", RaiseChangeEvents);

                // Clearing before LoadAlertFilters is needed because that method returns early on
                // a non-empty list, and this discards any filter edits. With an empty id the
                // collection is left as it is.
                if (m_DefaultAlertDfnId != Guid.Empty)
                {
                    m_DefaultAlertFilters.Clear();
                    LoadAlertFilters();
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
        }

        protected override void SetUIProperties()
        {
            return;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the credentials dialog over the main window, pre-filled with the current user
        /// name. A null or empty password is treated as a cancel and changes nothing. Otherwise
        /// both values go through the public setters, so they are tracked as changes. The
        /// certificate outputs are discarded.
        /// </summary>
        public void SetSMTPServerCredentials()
        {
            try
            {
                CredentialsWindow _Credentials = new CredentialsWindow();
                _Credentials.Owner = Globals.g_MainWindow;
                string User = SMTPUserName;
                System.Security.Cryptography.X509Certificates.X509FindType X509FindTypeOut = System.Security.Cryptography.X509Certificates.X509FindType.FindByTimeNotYetValid;
                string Thumbprint = "";
                string Password = _Credentials.GetCredentials(ref User, null, ref X509FindTypeOut, ref Thumbprint,
                                                              MFTTreeNode.MFTNodeType.SMTPServer);
                if ((Password ?? "").Length == 0) { return; }
                SMTPUserName = User;
                SMTPPassword = Password;
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Order matters here. Wizard mode is set before the selection is cleared, so the
        /// SelectedSMTPProfileId getter will not restore the parked id in the meantime. The current
        /// selection is parked so that CancelUpdates can put it back. Exceptions are rethrown after
        /// being reported.
        /// </summary>
        public void CreateSMTPProfile()
        {
            int Lvl = 0;

            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.CreateSMTPProfile");

                AsWizard = true;
                m_SMTPProfileIsNew = true;
                OnPropertyChanged("AsWizard", true, false);
                m_SavedSelectedSMTPProfileId = m_SelectedSMTPProfileId;
                SelectedSMTPProfileId = Guid.Empty;
                // The new profile gets a fresh id, port 25 and Flags 0, so TLS starts off after
                // SetOriginalValues reads it.
                m_SMTPProfile = new MFTDbHubLib.SmtpProfile();

                m_SMTPProfile.ProfileName = "new";
                m_SMTPProfile.SMTPProfileId = Guid.NewGuid();
                m_SMTPProfile.Flags = 0;
                m_SMTPProfile.ReplyAddress = "";
                m_SMTPProfile.SenderAddress = "";
                m_SMTPProfile.SenderName = "";
                m_SMTPProfile.SmtpAddress = "";
                m_SMTPProfile.SmtpPort = 25;
                m_SMTPProfile.SmtpRegister1 = "";
                m_SMTPProfile.SmtpRegister2 = "";

                // This caches the placeholder name "new" as the original. The setter below then
                // clears it, which makes the name a changed property, so ValidateProfileName
                // reports it as required until the user types one.
                SetOriginalValues(false, true);

                SMTPProfileName = "";

            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                throw;
            }
            finally
            {
                // The finally block raises this even if creation failed, so the grid's enabled
                // state is always re-read.
                OnPropertyChanged("EnableSMTPDetailGrid", true, false);
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
        }

        /// <summary>
        /// After confirmation, it removes every alert definition that uses the profile, together
        /// with their filters, and the profile itself in one context, all committed by a single
        /// SaveChanges. ConfirmedSmtpId stays empty when the user declines, which suppresses the
        /// profile notice. Exceptions are reported and not rethrown.
        /// </summary>
        public void DeleteSMTPProfile()
        {
            Guid ConfirmedSmtpId = Guid.Empty;

            try
            {
                SPIBaseSource.cSPI.SPIEnter("AlertOptions.DeleteSMTPProfile");

                Guid DeletedSmtpId = m_SMTPProfile.SMTPProfileId;
                using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;
                    if (m_SMTPProfile != null &&
                        Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete SMTP Profile {0}?  All Alert Profiles that reference this profile will also be deleted.",
                            m_SMTPProfile.ProfileName), null, null, WindowStartupLocation.CenterOwner, null, 400))
                    {
                        ConfirmedSmtpId = m_SMTPProfile.SMTPProfileId;
                        // Dependent definitions are queued for removal before the profile, in the
                        // same context, so they are committed together.
                        DeleteAlertDefsBySmtpId(ConfirmedSmtpId, EntitiesContext);
                        EntitiesContext.SmtpProfiles.Attach(m_SMTPProfile);
                        EntitiesContext.SmtpProfiles.Remove(m_SMTPProfile);
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);

                        SelectedSMTPProfileId = Guid.Empty;
                        OnPropertyChanged("SMTPProfiles", true, false);
                    }
                }

                if (ConfirmedSmtpId != Guid.Empty)
                {
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.SMTPProfile,
                        KeyGUID = DeletedSmtpId
                    });
                }

            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Mirrors CreateSMTPProfile. The new definition has a fresh id and an empty SMTPProfileId,
        /// so ValidateAlertSMTPProfileId requires a profile to be chosen, and clearing the name
        /// marks it changed and required.
        /// </summary>
        public void CreateAlertDefn()
        {
            int Lvl = 0;

            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.CreateAlertDefn");

                AsWizard = true;
                m_AlertDfnIsNew = true;
                OnPropertyChanged("AsWizard", true, false);
                m_SaveSelectedAlertDefnId = m_SelectedAlertDefnId;
                SelectedAlertDefnId = Guid.Empty;
                m_AlertDfn = new MFTDbHubLib.AlertDefn();

                m_AlertDfn.AlertAddress = "";
                m_AlertDfn.AlertDefnId = Guid.NewGuid();
                m_AlertDfn.AlertName = "new";
                m_AlertDfn.Flags = 0;
                m_AlertDfn.SMTPProfileId = Guid.Empty;

                SetOriginalValues(false, true);

                AlertDefnAlertName = "";

            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                throw;
            }
            finally
            {
                OnPropertyChanged("EnableAlertDefnDetailGrid", true, false);
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
        }

        /// <summary>
        /// After confirmation, it removes the definition's filters and then the definition in one
        /// context with a single SaveChanges. Exceptions are reported and not rethrown.
        /// </summary>
        public void DeleteAlertDefn()
        {
            try
            {
                SPIBaseSource.cSPI.SPIEnter("AlertOptions.DeleteAlertDefn");

                Guid DeletedAlertDefinitionId = m_AlertDfn.AlertDefnId;
                using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;

                    if (m_AlertDfn != null &&
                        Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete Alert Profile {0}?",
                            m_AlertDfn.AlertName), null, null, WindowStartupLocation.CenterOwner, null, 400))
                    {
                        // If the deleted definition is the default, the control value is reset to
                        // an empty id right away through ControlValueSet, outside the entity
                        // context.
                        if (m_DefaultAlertDfnId == m_AlertDfn.AlertDefnId)
                        {
                            Globals.g_cMFTDb.ControlValueSet("AlertDefnId", Guid.Empty);
                        }
                        DeleteAlertFiltersByAlertDefId(m_AlertDfn.AlertDefnId, EntitiesContext);
                        EntitiesContext.AlertDefns.Attach(m_AlertDfn);
                        EntitiesContext.AlertDefns.Remove(m_AlertDfn);
                        Globals.g_cMFTDb.SaveChanges(EntitiesContext);

                        SelectedAlertDefnId = Guid.Empty;
                        OnPropertyChanged("AlertDefinitions", true, false);
                    }
                }

                Globals.SendDbUpdateToHub(new MFTDBUpdate()
                {
                    ChangeId = Guid.NewGuid(),
                    ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AlertDefn,
                    KeyGUID = DeletedAlertDefinitionId
                });

            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Rows are read with AsNoTracking, so each one must be attached before Remove can mark it
        /// deleted. Nothing is committed here; the caller's SaveChanges does that. A hub notice is
        /// sent per definition inside the loop, and exceptions are reported and swallowed, so the
        /// caller carries on.
        /// </summary>
        private void DeleteAlertDefsBySmtpId(Guid SmtpId, MFTDbHubLib.MftEntities EntitiesContext)
        {
            try
            {
                // find all alert defs that use this smtp profile
                var DefnList =
                    WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                        (from a in EntitiesContext.AlertDefns.AsNoTracking()
                         where a.SMTPProfileId == SmtpId
                         orderby a.AlertName
                         select a
                         ).ToList(), "DefnList");
                foreach (MFTDbHubLib.AlertDefn AlertDfn in DefnList)
                {
                    DeleteAlertFiltersByAlertDefId(AlertDfn.AlertDefnId, EntitiesContext);
                    EntitiesContext.AlertDefns.Attach(AlertDfn);
                    EntitiesContext.AlertDefns.Remove(AlertDfn);
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                    {
                        ChangeId = Guid.NewGuid(),
                        ChangeType = MFTDBUpdate.MFTDBUpdate_Types.AlertDefn,
                        KeyGUID = AlertDfn.AlertDefnId
                    });
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Queues every filter of the definition for removal in the caller's context and removes
        /// the matching desktop tree node. It then sends one RuleSet notice per distinct rule set
        /// id. For example, filters with rule sets A, A and B give two notices, not three.
        /// Exceptions are reported and swallowed.
        /// </summary>
        private void DeleteAlertFiltersByAlertDefId(Guid AlertDefId, MFTDbHubLib.MftEntities EntitiesContext)
        {
            try
            {
                List<Guid> RuleSetIds = new List<Guid>();
                var FilterList = WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                    (from a in EntitiesContext.AlertFilters.AsNoTracking()
                     where a.AlertDefnId == AlertDefId
                     orderby a.FilterType
                     select a
                     ).ToList(), "FilterList");
                foreach (MFTDbHubLib.AlertFilter Flt in FilterList)
                {
                    if (!RuleSetIds.Contains(Flt.RuleSetId))
                    {
                        RuleSetIds.Add(Flt.RuleSetId);
                    }
                    Globals.g_MFTDesktopRoots.RemoveRuleSetAlertNode(AlertDefId);
                    EntitiesContext.AlertFilters.Attach(Flt);
                    EntitiesContext.AlertFilters.Remove(Flt);
                }
                foreach (Guid RsId in RuleSetIds)
                {
                    Globals.SendDbUpdateToHub(new MFTDBUpdate()
                        {
                            ChangeId = Guid.NewGuid(),
                            ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet,
                            Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                            KeyGUID = RsId
                        });
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Runs every SMTP field check, so all errors are recorded at once and shown together by
        /// ApplyUpdates. Each check catches its own exceptions, so one failing check does not stop
        /// the rest.
        /// </summary>
        private void ValidateSMTPProfile()
        {
            int Lvl = 0;
            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.ValidateSMTPProfile");
                ValidateProfileName();
                ValidateSMTPAddress();
                ValidateSMTPSenderName();
                ValidateSMTPSenderAddress();
                ValidateSMTPReplyAddress();
                ValidateCredentials();
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
        }

        /// <summary>
        /// The uniqueness query runs only when the name is in the changed set, so an existing
        /// profile that keeps its name is not flagged against its own row. The query selects true
        /// per match, and FirstOrDefault returns false when there is no row.
        /// </summary>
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
                    if (m_ChangedHash.Contains("SMTPProfileName"))
                    {
                        using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                        {
                            MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;
                            if (WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                            (from a in EntitiesContext.SmtpProfiles.AsNoTracking()
                             where a.ProfileName == m_SMTPProfileName
                             select true
                             ).FirstOrDefault() == true, "AlreadyInUse") == true)
                            {
                                UpdatePropertyError("SMTPProfileName",
                                "Your new SMTP Profile name is already in use. You must choose a different name or cancel your changes. ");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Only emptiness is checked; the server text is not parsed as a domain or an IP address.
        /// </summary>
        private void ValidateSMTPAddress()
        {
            try
            {
                UpdatePropertyError("SMTPAddress", "");

                if (string.IsNullOrEmpty(m_SMTPAddress))
                {
                    UpdatePropertyError("SMTPAddress", "You must specify a SMTP server domain or IP address.");
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        private void ValidateSMTPSenderName()
        {
            try
            {
                UpdatePropertyError("SMTPSenderName", "");

                if (string.IsNullOrEmpty(m_SMTPSenderName))
                {
                    UpdatePropertyError("SMTPSenderName", "You must specify a sender name.");
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// The empty check comes first, so at most one of the two messages is set for this field.
        /// </summary>
        private void ValidateSMTPSenderAddress()
        {
            try
            {
                UpdatePropertyError("SMTPSenderAddress", "");

                if (string.IsNullOrEmpty(m_SMTPSenderAddress))
                {
                    UpdatePropertyError("SMTPSenderAddress", "You must set the sender's e-mail address. ");
                }
                else if (!SendEMail.IsValidEMailFormat(m_SMTPSenderAddress))
                {
                    UpdatePropertyError("SMTPSenderAddress", "The sender's e-mail address is not in a valid format. ");
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// The reply address is optional and format-checked only when given. ApplyUpdates fills a
        /// blank one from the sender address.
        /// </summary>
        private void ValidateSMTPReplyAddress()
        {
            try
            {
                UpdatePropertyError("SMTPReplyAddress", "");

                if (!string.IsNullOrEmpty(m_SMTPReplyAddress))
                {
                    if (!SendEMail.IsValidEMailFormat(m_SMTPReplyAddress))
                    {
                        UpdatePropertyError("SMTPReplyAddress", "The reply e-mail address is not in a valid format. ");
                    }
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// The user name and password must be both set or both empty. For example, a user name with
        /// no password puts the error on SMTPPassword, and a password with no user name puts it on
        /// SMTPUserName.
        /// </summary>
        private void ValidateCredentials()
        {
            try
            {
                UpdatePropertyError("SMTPUserName", "");
                if (!string.IsNullOrEmpty(m_SMTPPassword) && string.IsNullOrEmpty(m_SMTPUserName))
                {
                    UpdatePropertyError("SMTPUserName", "You must specify a user name. ");
                }

                UpdatePropertyError("SMTPPassword", "");
                if (!string.IsNullOrEmpty(m_SMTPUserName) && string.IsNullOrEmpty(m_SMTPPassword))
                {
                    UpdatePropertyError("SMTPPassword", "You must specify a password. ");
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Runs the name, address and SMTP profile checks in turn, then rethrows any exception
        /// after reporting it.
        /// </summary>
        private void ValidateAlertDefn()
        {
            int Lvl = 0;
            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.ValidateAlertDefn");
                ValidateAlertName();
                ValidateAlertAddress();
                ValidateAlertSMTPProfileId();
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
        }

        /// <summary>
        /// Follows the same pattern as ValidateProfileName. The database check runs only when the
        /// name has been edited, and the query returns false when no definition has that name.
        /// </summary>
        private void ValidateAlertName()
        {
            try
            {
                UpdatePropertyError("AlertDefnAlertName", "");

                if (string.IsNullOrEmpty(m_AlertDefnAlertName))
                {
                    UpdatePropertyError("AlertDefnAlertName", "You must specify a unique name for this Alert Profile");
                }
                else
                {
                    if (m_ChangedHash.Contains("AlertDefnAlertName"))
                    {
                        using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                        {
                            MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;
                            if (WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                            (from a in EntitiesContext.AlertDefns.AsNoTracking()
                             where a.AlertName == m_AlertDefnAlertName
                             select true
                             ).FirstOrDefault() == true, "AlreadyInUse") == true)
                            {
                                UpdatePropertyError("AlertDefnAlertName",
                                "Your new Alert Profile name is already in use. You must choose a different name or cancel your changes. ");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// Accepts a list of addresses separated by commas or semicolons. The first badly formatted
        /// entry sets an error and returns, leaving the field as typed. Empty entries are skipped
        /// during the check.
        /// </summary>
        private void ValidateAlertAddress()
        {
            try
            {
                UpdatePropertyError("AlertDefnAlertAddress", "");

                if (string.IsNullOrEmpty(m_AlertDefnAlertAddress))
                {
                    UpdatePropertyError("AlertDefnAlertAddress", "You must specify the recipient's address");
                }
                else
                {
                    // clean up address list
                    var Addresses = m_AlertDefnAlertAddress.Replace(",",";").Split(';').Select(fn => fn.Trim()).ToList();
                    foreach (string Address in Addresses)
                    {
                        if (!string.IsNullOrEmpty(Address))
                        {
                            if (!SendEMail.IsValidEMailFormat(Address))
                            {
                                UpdatePropertyError("AlertDefnAlertAddress",
                                    string.Format("The recipient's e-mail address {0} is not in a valid format. ", Address));
                                return;
                            }
                        }
                    }
                    m_AlertDefnAlertAddress = string.Join(";",Addresses);
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }

        /// <summary>
        /// An empty id means no SMTP profile has been chosen, which is the state CreateAlertDefn
        /// leaves.
        /// </summary>
        private void ValidateAlertSMTPProfileId()
        {
            try
            {
                UpdatePropertyError("AlertDefnSmtpProfileId", "");

                if (m_AlertDefnSmtpProfileId == Guid.Empty)
                {
                    UpdatePropertyError("AlertDefnSmtpProfileId", "You must select an SMTP Profile. ");
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
        }


        private void LoadAlertFilters()
        {
            int Lvl = 0;

            try
            {
                Lvl = SPIBaseSource.cSPI.SPIEnter("AlertOptions.LoadAlertFilters");

                //
                // since is called anew upon swapping selected
                // alert defns, need to only load filters if the collection
                // is empty
                if (m_DefaultAlertFilters.Count > 0)
                {
                    return;
                }

                using (MFTDbHubLib.MFTEntitiesWrapper Wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MFTDbHubLib.MftEntities EntitiesContext = Wrapper.MFTEntities;
                    // Loads only the default definition's filters with an empty rule set id,
                    // ordered by FilterType, so the scan below can compare types in ascending
                    // order.
                    var FilterList = WelreRix.EntityHelper.ExecuteLinqQuery(() =>
                        (from a in EntitiesContext.AlertFilters.AsNoTracking()
                         where a.AlertDefnId == m_DefaultAlertDfnId && a.RuleSetId == Guid.Empty
                         orderby a.FilterType
                         select a
                         ).ToList(), "FilterList");
                    foreach (MFTDbHubLib.AlertFilter Flt in FilterList)
                    {
                        m_DefaultAlertFilters.Add(new AlertFilterObject(Flt, this));
                    }
                }
                List<MFTEnums.AlertFilter_FilterTypes> So = new List<MFTEnums.AlertFilter_FilterTypes>();
                // For each type from JobDefn through UserAccount, the scan walks the sorted
                // filters. A filter of the same type means the type is already covered. Reaching a
                // higher type first, or running out of filters, means the type is missing, and it
                // is added to So.
                for (MFTEnums.AlertFilter_FilterTypes FilterType = MFTEnums.AlertFilter_FilterTypes.JobDefn;
                    (int)FilterType <= (int)MFTEnums.AlertFilter_FilterTypes.UserAccount; FilterType++)
                {
                    if (m_DefaultAlertFilters.Count == 0)
                    {
                        So.Add(FilterType);
                    }
                    else
                    {
                        bool Inserted = false;
                        foreach (AlertFilterObject Flt in m_DefaultAlertFilters)
                        {
                            if (Flt.AlertFilterType == FilterType)
                            {
                                Inserted = true;
                                break;
                            }
                            else if ((int)Flt.AlertFilterType > (int)FilterType)
                            {
                                Inserted = true;
                                So.Add(FilterType);
                                break;
                            }
                        }
                        if (Inserted == false)
                        {
                            // append to end of filter list
                            So.Add(FilterType);
                        }
                    }
                }
                foreach (MFTEnums.AlertFilter_FilterTypes FilterType in So)
                {
                    // Each placeholder goes in at its type number minus one, starting with the
                    // lowest missing type. For example, if types numbered 1 and 3 are loaded, type
                    // 2 is inserted at index 1, between them. Placeholders carry the default id
                    // and an empty rule set id.
                    m_DefaultAlertFilters.Insert((int)FilterType - 1, new AlertFilterObject(FilterType, m_DefaultAlertDfnId,
                                Guid.Empty, this));
                }
            }
            catch (Exception e)
            {
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);
            }
        }

        /// <summary>
        /// Sets the icon name used for this object.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageName = "AlertFilterIcon";
        }
        #endregion
    }
}
