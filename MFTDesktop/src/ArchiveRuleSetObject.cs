/*
 * Keeps the editable list of archive rules shown under one tree node. The rules are loaded from
 * the database in name order, and each is wrapped in an ArchiveRuleObject that tracks its own
 * edits. The set reports changes when its base state or any rule has them. ApplyUpdates asks for
 * confirmation unless in wizard mode, writes each changed rule through one shared context and
 * saves once. CancelUpdates reverts every rule, then rebuilds the list from the database, while
 * creating and deleting only change the list when the rule's own wizard or delete call reports
 * success.
 */
using MFTDbHubLib;
using LandaRia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace MFTDesktop
{
    public class ArchiveRuleSetObject : MFTObject
    {

        private const string ModuleName = "ArchiveRuleSetObject";
        /// <summary>
        /// The collection is created once and never replaced; LoadArchiveRules clears and refills
        /// this same instance, so anything bound to ArchiveRules keeps watching the same object.
        /// </summary>
        private ObservableCollection<ArchiveRuleObject> m_ArchiveRules = new ObservableCollection<ArchiveRuleObject>();
        private ArchiveRuleObject m_SelectedArchiveRule;

        public override string TreeNodeText
        {
            get { return ObjectName; }
        }

        public ArchiveRuleSetObject()
        {
            SetObjectImageName();
            LoadArchiveRules();
        }

        public ObservableCollection<ArchiveRuleObject> ArchiveRules
        {
            get { return m_ArchiveRules; }
        }

        public ArchiveRuleObject SelectedArchiveRule
        {
            get { return m_SelectedArchiveRule; }
            // Assigning the current value again does nothing; only a real change raises the
            // property notification and RaiseHasChanges.
            set
            {
                if (value != m_SelectedArchiveRule)
                {
                    m_SelectedArchiveRule = value;
                    OnPropertyChanged("SelectedArchiveRule");
                    RaiseHasChanges();
                }
            }
        }

        public override bool HasChanges
        {

            // A true base.HasChanges skips the loop, and the loop stops at the first rule with
            // changes, so with three rules where the second has changes, the third is never
            // checked.
            get
            {
                bool retVal = false;

                retVal = base.HasChanges;

                if (!retVal)
                {
                    foreach (ArchiveRuleObject arg in m_ArchiveRules)
                    {
                        retVal = arg.HasChanges;
                        if (retVal)
                            break;
                    }
                }

                return retVal;
            }
        }


        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            int functionReturnValue = 0;
            try
            {
                functionReturnValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates", SPIBase.EnterExitTraceLevels.Full);

                // The prompt is skipped when AsWizard is true. If the user declines, the method
                // returns before any context is opened, and the finally block still resets
                // AsWizard and raises HasChanges.
                if (!AsWizard && !Globals.g_WPFThemes.DisplayConfirm("Modifying an Archive Rule may trigger a scan to update archive thinning for any root path using this set. ", null, null, WindowStartupLocation.CenterOwner))
                {
                    return;
                }

                // All changed rules write into one context, and SaveChanges runs once after the
                // loop. An exception from any rule skips the save and is reported, then rethrown
                // to the caller.
                using (MFTEntitiesWrapper ctxWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var ctx = ctxWrapper.MFTEntities;

                    foreach (ArchiveRuleObject iActiveArchiveRule in m_ArchiveRules)
                    {
                        if (iActiveArchiveRule.HasChanges)
                        {
                            iActiveArchiveRule.ApplyUpdates(ctx);
                        }
                    }

                    Globals.g_cMFTDb.SaveChanges(ctx);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
            finally
            {

                // Runs on every exit path, including a declined prompt and a failure, so wizard
                // mode never carries over to the next call.
                AsWizard = false;
                OnPropertyChanged("HasChanges");
                SPIBaseSource.cSPI.SPIExit(functionReturnValue);
            }
        }

        public override void CancelUpdates()
        {
            int functionReturnValue = 0;

            try
            {
                functionReturnValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CancelUpdates", SPIBase.EnterExitTraceLevels.Full);

                foreach (ArchiveRuleObject iActiveArchiveRule in m_ArchiveRules)
                {
                    // Each rule is reverted before the reload, which then replaces every wrapper
                    // with new ones built from the database rows.
                    iActiveArchiveRule.CancelUpdates();
                }

                LoadArchiveRules();  // reload from DB to get read only fields restored correctly

                // Going through the property setter raises the selection change, because the old
                // selection is no longer in the rebuilt list.
                SelectedArchiveRule = null;

            }
            catch (Exception ex)
            {
                // Unlike ApplyUpdates, the exception is reported but not rethrown, and HasChanges
                // is still raised in the finally block.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                RaiseHasChanges();
                SPIBaseSource.cSPI.SPIExit(functionReturnValue);
            }
        }
        /// <summary>
        /// Creating, running a wizard for, or deleting the set itself throws NotSupportedException.
        /// Rules are added and removed through CreateNewArchiveRule and DeleteSelectedArchiveRule
        /// instead.
        /// </summary>
        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            throw new NotSupportedException();
        }
        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            throw new NotSupportedException();
        }

        public override string ObjectName { get; set; }

        public override string ObjectTypeName
        {
            get { return "Archive Rule"; }
        }

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Left empty, so the set stores no original values of its own; its HasChanges depends on
        /// base.HasChanges and on the rules.
        /// </summary>
        protected override void SetOriginalValues(bool IsNewItem = false,bool RaiseChangeEvents = false)
        {

        }
        protected override void SetUIProperties()
        {
        }

        private void LoadArchiveRules()
        {
            try
            {
                // Clearing first stops repeated loads from duplicating rules. It also means a
                // failed load leaves the list empty or partly filled before the exception is
                // rethrown, and from the constructor that failure ends construction.
                m_ArchiveRules.Clear();
                using (MFTEntitiesWrapper ctxWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    // Ordering applies only at load time; rules added later by
                    // CreateNewArchiveRule are appended at the end of the list.
                    foreach (var iArchiveRule in ctxWrapper.MFTEntities.ArchiveRules.OrderBy(fn => fn.ArchiveRuleName))
                    {
                        // Skip the default rule - only used as a default for add
                        if (iArchiveRule.ArchiveRuleId == Guid.Empty)
                            continue;

                        ArchiveRuleObject arg = new ArchiveRuleObject(iArchiveRule, this);
                        m_ArchiveRules.Add(arg);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                throw;
            }
        }

        public void CreateNewArchiveRule()
        {
            int functionReturnValue = 0;
            try
            {
                functionReturnValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateNewArchiveRule", SPIBase.EnterExitTraceLevels.Full);

                // A null entity marks a new rule; it is only added to the list and selected after
                // its wizard call returns true.
                ArchiveRuleObject arg = new ArchiveRuleObject(null, this);

                if (!arg.CreateWithWizard())
                    return;

                // The list and the selection change only after the wizard returns true; a
                // cancelled wizard leaves both untouched.
                m_ArchiveRules.Add(arg);

                SelectedArchiveRule = arg;

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(functionReturnValue);
            }
        }

        public void DeleteSelectedArchiveRule()
        {

            int functionReturnValue = 0;

            try
            {
                functionReturnValue = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteSelectedArchiveRule", SPIBase.EnterExitTraceLevels.Full);

                // With nothing selected there is nothing to delete, so the method just returns.
                if (SelectedArchiveRule == null)
                    return;

                // The rule leaves the list only when DeleteItem returns true, so a refused or
                // failed delete keeps it in place.
                if (SelectedArchiveRule.DeleteItem())
                {
                    m_ArchiveRules.Remove(SelectedArchiveRule);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(functionReturnValue);
            }
        }

        /// <summary>
        /// Called from the constructor before the rules are loaded.
        /// </summary>
        internal override void SetObjectImageName()
        {
            ObjectImageName = "ArchiveRulesIcon";
        }
    }
}
