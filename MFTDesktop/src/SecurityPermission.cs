/*
 * Represents one permission row of a security item as an Allow and Deny pair that a WPF view can
 * bind to through PropertyChanged. The constructor stores the owning SecurityItem and then loads
 * Allow and Deny from a PermissionGrantedFlags value through UpdateValues, which tests the granted
 * and denied flags that match this row's PermissionType. When a user changes Allow or Deny, the
 * setter raises PropertyChanged and passes the new value to the parent's UpdatePermissions. While
 * UpdateValues runs, a shared skip flag stops that call, so values loaded from flags are not
 * written back to the parent.
 */
using System;
using static SPIStdEnumLib.SPIEnums;

namespace MFTDesktop
{
    public class SecurityPermission : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Each value selects which granted and denied flags UpdateValues reads and which label
        /// DisplayName returns, and it is passed to the parent's UpdatePermissions to say which
        /// permission changed.
        /// </summary>
        public enum PermissionType
        {
            FullControl,
            Modify,
            Read,
            ReadAndExecute,
            StopJob,
            ViewStatus,
            ProcessAlerts,
            AllowRestores
        };

        /// <summary>
        /// The Allow and Deny setters report changes to this item, and DisplayName and IsInherited
        /// read from it, so it must be non-null before those members are used.
        /// </summary>
        SecurityItem m_ParentSecurityItem;
        MFTTreeNode.MFTNodeType m_ParentFolderType;

        public SecurityPermission(SecurityItem ParentSecurityItem, MFTTreeNode.MFTNodeType ParentFolderType, PermissionType PermissionType, PermissionGrantedFlags PermissionFlags)
        {
            m_ParentSecurityItem = ParentSecurityItem;
            m_ParentFolderType = ParentFolderType;
            // Set before UpdateValues because its switch reads this value; since both backing
            // fields start false, flags that neither grant nor deny raise no change events here.
            SecurityPermissionType = PermissionType;
            UpdateValues(PermissionFlags);
        }

        public PermissionType SecurityPermissionType { get; set; }

        public string DisplayName
        {
            get
            {
                string Ret = null;

                // Starting from an empty string means a PermissionType with no case below yields
                // "" rather than null.
                Ret = "";
                switch (SecurityPermissionType)
                {
                    case PermissionType.FullControl:
                        Ret = "Full Control";
                        break;
                    case PermissionType.Modify:
                        Ret = "Modify Properties";
                        break;
                    case PermissionType.Read:
                        Ret = "Read Properties";
                        break;
                    case PermissionType.ReadAndExecute:
                        // The label depends on the parent item's folder type: a RuleSet parent
                        // gives "Enable Job", a RootPath parent gives "Enable Root Path", and any
                        // other type gets the combined label.
                        if (m_ParentSecurityItem.ParentFolderType == MFTTreeNode.MFTNodeType.RuleSet)
                        {
                            Ret = "Enable Job";
                        }
                        else if (m_ParentSecurityItem.ParentFolderType == MFTTreeNode.MFTNodeType.RootPath)
                        {
                            Ret = "Enable Root Path";
                        }
                        else
                        {
                            Ret = "Enable Root Paths and Jobs";
                        }
                        break;
                    case PermissionType.StopJob:
                        // Uses the same three-way choice as ReadAndExecute and returns the Disable
                        // form of each label.
                        if (m_ParentSecurityItem.ParentFolderType == MFTTreeNode.MFTNodeType.RuleSet)
                        {
                            Ret = "Disable Job";
                        }
                        else if (m_ParentSecurityItem.ParentFolderType == MFTTreeNode.MFTNodeType.RootPath)
                        {
                            Ret = "Disable Root Path";
                        }
                        else
                        {
                            Ret = "Disable Root Paths and Jobs";
                        }
                        break;
                    case PermissionType.ProcessAlerts:
                        Ret = "Resolve and Retry Alerts";
                        break;
                    case PermissionType.ViewStatus:
                        Ret = "View Status";
                        break;
                    case PermissionType.AllowRestores:
                        Ret = "Restore Files from Archive Root Paths";
                        break;
                }

                return Ret;
            }
        }

        public bool IsInherited
        {
            get
            {
                // Inheritance is held by the parent item, so every permission row of one item
                // reports the same value.
                return (m_ParentSecurityItem.IsInherited);
            }
        }
        bool m_Allow;
        public bool Allow
        {
            get
            {
                return m_Allow;
            }
            set
            {
                // Only a real change raises PropertyChanged and reaches the parent, so assigning
                // the current value again does nothing.
                if (m_Allow != value)
                {
                    m_Allow = value;
                    OnPropertyChanged("Allow");

                    // The skip flag is set only while UpdateValues runs, which keeps values loaded
                    // from flags from being sent back to the parent.
                    if (!m_SkipParentUpdate)
                    {
                        // The true argument marks the allow column; the Deny setter passes false
                        // for the same call.
                        m_ParentSecurityItem.UpdatePermissions(SecurityPermissionType, true, value);
                    }
                }
            }
        }
        bool m_Deny;
        public bool Deny
        {
            get
            {
                return m_Deny;
            }
            set
            {
                if (value != m_Deny)
                {
                    m_Deny = value;
                    OnPropertyChanged("Deny");

                    if (!m_SkipParentUpdate)
                    {
                        m_ParentSecurityItem.UpdatePermissions(SecurityPermissionType, false, value);
                    }
                }
            }
        }

        /// <summary>
        /// This flag is true only during UpdateValues, and the Allow and Deny setters check it to
        /// decide whether to call the parent.
        /// </summary>
        bool m_SkipParentUpdate = false;
        /// <summary>
        /// Granted is tested before Denied, so a row whose flags contain both shows Allow; Denied
        /// alone gives Deny, and neither clears both. For example, a Modify row given only
        /// ModifyDenied sets Deny true and Allow false and raises PropertyChanged for each value
        /// that changes, without calling the parent.
        /// </summary>
        public void UpdateValues(PermissionGrantedFlags PermissionFlags)
        {
            try
            {
                // Set before any assignment so that none of the setter calls below reach the
                // parent's UpdatePermissions.
                m_SkipParentUpdate = true;
                switch (SecurityPermissionType)
                {
                    case PermissionType.FullControl:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.FullControlGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.FullControlDenied))
                        {
                            // In denied branches Deny is set before Allow, so a listener on both
                            // sees Deny turn on before Allow turns off.
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }

                        break;
                    case PermissionType.Modify:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.ModifyGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.ModifyDenied))
                        {
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }

                        break;
                    case PermissionType.Read:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.ReadGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.ReadDenied))
                        {
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }
                        break;
                    case PermissionType.ReadAndExecute:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.ReadAndExecuteGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.ReadAndExecuteDenied))
                        {
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }

                        break;
                    case PermissionType.StopJob:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.StopJobGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.StopJobDenied))
                        {
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }

                        break;
                    case PermissionType.ProcessAlerts:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.ProcessAlertsGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.ProcessAlertsDenied))
                        {
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }

                        break;
                    case PermissionType.ViewStatus:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.ViewStatusGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.ViewStatusDenied))
                        {
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }

                        break;
                    case PermissionType.AllowRestores:
                        if (PermissionFlags.HasFlag(PermissionGrantedFlags.AllowRestoresGranted))
                        {
                            Allow = true;
                            Deny = false;
                        }
                        else if (PermissionFlags.HasFlag(PermissionGrantedFlags.AllowRestoresDenied))
                        {
                            Deny = true;
                            Allow = false;
                        }
                        else
                        {
                            Allow = false;
                            Deny = false;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception is reported through the theme helper and not rethrown, so the
                // caller sees no failure.
                Globals.g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                // Cleared in finally so that a failed update does not leave later user edits cut
                // off from the parent.
                m_SkipParentUpdate = false;
            }
        }

        #region INotifyPropertyChanged Interface

        /// <summary>
        /// Event to notify that a property of the current record has changed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Function to trigger a property change event.
        /// </summary>
        private void OnPropertyChanged(string propname)
        {
            // With no subscribers the event is null and nothing is raised.
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propname));
            }
        }

        #endregion
    }
}
