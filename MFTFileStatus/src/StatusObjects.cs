using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using JalmeDor;
using SPIStdEnumLib;

namespace MFTFileStatus
{
    /// <summary>
    /// An object shown in the status trees: its type, name and status.
    /// </summary>
    public class StatusObject
    {
        public enum StatusObjectType { Hub, Server, RootPath, RuleSet, Subfolder, File }

        public StatusObject(StatusObjectType ObjectType, string ObjectName)
        {
            this.ObjectType = ObjectType;
            this.ObjectName = ObjectName;
        }

        public StatusObjectType ObjectType { get; }
        public string ObjectName { get; set; }
        public SPIEnums.JobObjectStatus ObjectStatus { get; set; }

        public override string ToString()
        {
            return ObjectName;
        }
    }

    /// <summary>A root path of the root summary, with the hub's statistics of it.</summary>
    public class RootStats : StatusObject
    {
        public RootStats(MFTRootStats MFTRootStats) : base(StatusObjectType.RootPath, MFTRootStats.RootPath)
        {
            this.MFTRootStats = MFTRootStats;
            ObjectStatus = MFTRootStats.RootPathStatus;
        }

        public MFTRootStats MFTRootStats { get; }
    }

    /// <summary>A rule set (job) of the Rule Sets tab, with the hub's status of it.</summary>
    public class RuleSetStatus : StatusObject
    {
        public RuleSetStatus(MFTRuleSetStatus MFTRuleSetStatus) : base(StatusObjectType.RuleSet, MFTRuleSetStatus.RuleSetName)
        {
            this.MFTRuleSetStatus = MFTRuleSetStatus;
            ObjectStatus = MFTRuleSetStatus.RuleSetStatus;
        }

        public MFTRuleSetStatus MFTRuleSetStatus { get; }
        public SPIEnums.SyncObjectTypes JobType { get; set; } = SPIEnums.SyncObjectTypes.Job;
    }

    /// <summary>A subfolder under a rule set in the Rule Sets tab.</summary>
    public class SubfolderStatus : StatusObject
    {
        public SubfolderStatus(MFTSubfolderStatus MFTSubfolderStatus, string ObjectName) : base(StatusObjectType.Subfolder, ObjectName)
        {
            this.MFTSubfolderStatus = MFTSubfolderStatus;
        }

        public MFTSubfolderStatus MFTSubfolderStatus { get; }
    }

    /// <summary>A file or folder of the Browse Files tab.</summary>
    public class FileStatusObject : StatusObject
    {
        public FileStatusObject(JalmeDor.MFTFileStatus MFTFileStatus, string ObjectName) : base(StatusObjectType.File, ObjectName)
        {
            this.MFTFileStatus = MFTFileStatus;
        }

        public JalmeDor.MFTFileStatus MFTFileStatus { get; }
    }

    /// <summary>
    /// Node of a status tree: its status object and child nodes. Expanding a node that has no
    /// children yet asks the selected hub for them.
    /// </summary>
    public class TreeNodeObject : INotifyPropertyChanged
    {
        public TreeNodeObject(StatusObject StatusObject, TreeNodeObject Parent = null)
        {
            this.StatusObject = StatusObject;
            this.Parent = Parent;
        }

        public StatusObject StatusObject { get; }
        public TreeNodeObject Parent { get; }
        public ObservableCollection<TreeNodeObject> Children { get; } = new ObservableCollection<TreeNodeObject>();
        public string DisplayName => StatusObject.ObjectName;

        private bool m_IsExpanded;
        public bool IsExpanded
        {
            get { return m_IsExpanded; }
            set
            {
                if (value == m_IsExpanded)
                    return;
                m_IsExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsExpanded"));
                if (value && Children.Count == 0 && Globals.g_StatusProvider != null)
                {
                    Globals.g_StatusProvider.LoadServersAndRuleSets(Globals.g_StatusProvider.SelectedHubServer, this);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The node itself or the nearest ancestor that is a rule set; null when none is.</summary>
        public static TreeNodeObject FindRuleSetNode(TreeNodeObject Node)
        {
            while (Node != null && Node.StatusObject.ObjectType != StatusObject.StatusObjectType.RuleSet)
            {
                Node = Node.Parent;
            }
            return Node;
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>Root path flag bits as the hub reports them in MFTRootStats.Flags.</summary>
    internal static class MFTRootPath
    {
        internal static class RootPathFlags
        {
            internal const MFTRootStats.MFTRootStats_Flags DisablePolicyApplied = MFTRootStats.MFTRootStats_Flags.IsDisabled;
            internal const MFTRootStats.MFTRootStats_Flags RemoveThisRootPath = (MFTRootStats.MFTRootStats_Flags)0x00000100;
        }
    }

    /// <summary>Rule set flag bits as the hub reports them in MFTRuleSetStatus.RuleSetFlags.</summary>
    internal static class MFTRuleSet
    {
        internal static class RuleSetFlags
        {
            internal const MFTEnums.RuleSet_Flags Disabled = (MFTEnums.RuleSet_Flags)0x00000001;
            internal const MFTEnums.RuleSet_Flags RemoveThisRuleSet = (MFTEnums.RuleSet_Flags)0x00000002;
        }
    }
}
