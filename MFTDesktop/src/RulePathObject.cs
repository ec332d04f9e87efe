/*
 * Represents one root path that a rule may or may not be linked to, as a selectable item. The
 * constructor treats a passed RulePath row as "selected" and snapshots that state as the baseline.
 * Changing IsSelected notifies the parent rule object. ApplyUpdates then adds or removes the
 * RulePath row in an entity context and stamps its alter fields, saving only when it opened that
 * context itself. CancelUpdates restores the snapshot, and wizard creation, running and deletion
 * throw NotSupportedException.
 */
using System.Linq;

namespace MFTDesktop
{
    public class RulePathObject : MFTObject
    {
        private System.Guid m_RuleItemId = System.Guid.Empty;
        private System.Guid m_RootPathId = System.Guid.Empty;
        private string m_Path = "";

        public override string TreeNodeText => ObjectName;

        private const string ModuleName = "RulePathObject";

        private MFTDbHubLib.RulePath m_RulePathItem;

        private RuleObject m_ParentRuleObj;

        public RulePathObject(MFTDbHubLib.RulePath RulePathItem, System.Guid RootPathId, string RootPathName, RuleObject ParentRuleObj)
        {
            try
            {
                m_RulePathItem = RulePathItem;
                // The rule id comes from the parent's rule entity, so a null ParentRuleObj throws
                // here; the exception is reported and rethrown.
                m_RuleItemId = ParentRuleObj.RuleEntity.RuleId;
                m_RootPathId = RootPathId;
                m_Path = RootPathName;
                m_ParentRuleObj = ParentRuleObj;
                SetObjectImageName();
                // A null row means the rule is not currently linked to this root path, so the item
                // starts unselected.
                m_IsSelected = m_RulePathItem != null;
                // SetOriginalValues clears the changed and original tables, so a freshly built
                // item has no pending changes and raises no change events.
                SetOriginalValues(false, false);
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        public MFTDbHubLib.RulePath RulePath => m_RulePathItem;

        public System.Guid RootPathId => m_RootPathId;

        public string Path => m_Path;

        private bool m_IsSelected;
        public bool IsSelected
        {
            get => m_IsSelected;
            set
            {
                // Only a real transition notifies the parent, so assigning the current value again
                // does not flag the rule as changed.
                if (value != m_IsSelected)
                {
                    m_IsSelected = value;
                    OnPropertyChanged(nameof(IsSelected), false);
                    m_ParentRuleObj.RaiseHasChanges();
                }
            }
        }

        public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
        {
            int StackKey = 0;
            MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = null;

            try
            {
                StackKey = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + nameof(ApplyUpdates));

                // A caller-supplied context is shared and left for the caller to save. Otherwise a
                // wrapper is created here and disposed in the finally block.
                var Context = PassedContext;
                if (Context == null)
                {
                    cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
                    Context = cEntitiesWrapper.MFTEntities;
                }


                // Attaching an existing row lets this context track its removal or its alter-field
                // edits.
                if (m_RulePathItem != null)
                    Context.RulePaths.Attach(m_RulePathItem);

                // IsSelected is the only key handled here; any other changed key falls through the
                // switch and is ignored.
                foreach (string ChangedField in m_ChangedHash.Keys.Cast<string>())
                {
                    switch (ChangedField)
                    {
                        case nameof(IsSelected):
                            if (m_IsSelected)
                            {
                                // The null check stops a second row being added when the item was
                                // already linked.
                                if (m_RulePathItem == null)
                                {
                                    m_RulePathItem = new MFTDbHubLib.RulePath();
                                    m_RulePathItem.RootPathId = m_RootPathId;
                                    m_RulePathItem.RuleId = m_RuleItemId;
                                    m_RulePathItem.Flags = 0;
                                    Context.RulePaths.Add(m_RulePathItem);
                                }
                            }
                            else
                            {
                                // Removing the row and then clearing the reference makes the
                                // object read as unlinked, matching the constructor's
                                // null-means-unselected rule.
                                if (m_RulePathItem != null)
                                {
                                    Context.RulePaths.Remove(m_RulePathItem);
                                    m_RulePathItem = null;
                                }
                            }
                            break;
                    }
                }

                // The alter fields are stamped on any selected row at each apply, including rows
                // whose selection did not change.
                if (m_IsSelected)
                {
                    m_RulePathItem.AlterDate = System.DateTime.UtcNow;
                    m_RulePathItem.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
                    m_RulePathItem.AlterHubId = Globals.g_DBHubId;
                }

                // Saving happens only for a context opened here; with a passed context the caller
                // saves.
                if (PassedContext == null)
                    Globals.g_cMFTDb.SaveChanges(Context);

                // After a successful apply, the current selection becomes the new baseline for
                // later changes and cancels.
                m_ChangedHash.Clear();
                ClearPropertyErrors();
                SetOriginalValues();
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                // This cleanup runs even when the apply fails, so the wrapper is disposed and the
                // change and error notifications still fire.
                cEntitiesWrapper?.Dispose();
                cEntitiesWrapper = null;
                OnPropertyChanged(nameof(HasChanges), true);
                OnPropertyChanged(nameof(HasErrors), true);
                SPIBaseSource.cSPI.SPIExit(StackKey);
            }
        }

        public override void CancelUpdates()
        {
            try
            {
                // The field is set directly, bypassing the setter, so the parent's RaiseHasChanges
                // is not called. The finally block raises the property notifications instead.
                m_IsSelected = System.Convert.ToBoolean(m_OriginalHash[nameof(IsSelected)]);
                if (!m_IsSelected)
                {
                    // Returning to an unselected baseline drops any row reference, keeping
                    // null-means-unselected consistent.
                    m_RulePathItem = null;
                }
                SetOriginalValues();
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                OnPropertyChanged(nameof(IsSelected), true);
                OnPropertyChanged(nameof(HasChanges), true);
            }
        }

        public override bool CreateWithWizard(MFTObject.WizardOptionFlags WizardOptions = MFTObject.WizardOptionFlags.None)
        {
            throw new System.NotSupportedException();
        }

        public override bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null)
        {
            throw new System.NotSupportedException();
        }

        public override string ObjectName {  get; set;  }

        public override string ObjectTypeName => "Rule Path";

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            throw new System.NotSupportedException();
        }

        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            int StackKey = 0;

            try
            {
                StackKey = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + nameof(SetOriginalValues));

                m_ChangedHash.Clear();
                m_OriginalHash.Clear();
                ClearPropertyErrors();

                // IsSelected is the only property this object snapshots, so it is the only value a
                // cancel can restore.
                CacheOriginalPropertyValue(nameof(IsSelected), RaiseChangeEvents);
            }
            catch (System.Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(StackKey);
            }
        }

        protected override void SetUIProperties()
        {
        }

        internal override void SetObjectImageName()
        {
            // Every rule path item shows the same fixed icon name.
            this.ObjectImageName = "AgentIcon";
        }
    }
}
