using System;

namespace MFTFileStatus
{
    /// <summary>
    /// The saved queries of the Actions Log and Alerts tabs: one row per query with its filters.
    /// </summary>
    public partial class QueryDB
    {
        /// <summary>Filters of an actions log query.</summary>
        public class ActionsQueriesRow
        {
            public string QueryName { get; set; } = "";
            public DateTime DateLow { get; set; } = LandaRia.SPIBase.DBDateZero;
            public DateTime DateHigh { get; set; } = LandaRia.SPIBase.DBDateSafeMax;
            public int NumDays { get; set; } = 1;
            public int NumHours { get; set; }
            public Guid RuleSetId { get; set; }
            public int ServerId { get; set; }
            public int VolumeId { get; set; }
            public long FolderId { get; set; }
            public long FileId { get; set; }
            public int Flags { get; set; }
            /// <summary>A run of a job (its ExecId) or a job group whose actions are listed, as the desktop names them.</summary>
            public long ExecId { get; set; }
            public Guid GroupId { get; set; }
        }

        /// <summary>Filters of an alerts query.</summary>
        public class AlertQueriesRow
        {
            public string QueryName { get; set; } = "";
            public string AlertIds { get; set; } = "";
            public string AlertTypes { get; set; } = "";
            public DateTime DateLow { get; set; } = LandaRia.SPIBase.DBDateZero;
            public DateTime DateHigh { get; set; } = LandaRia.SPIBase.DBDateSafeMax;
            public int NumDays { get; set; } = 5;
            public int NumHours { get; set; }
            public Guid RuleSetId { get; set; }
            public int ServerId { get; set; }
            public int VolumeId { get; set; }
            public long FolderId { get; set; }
            public long FileId { get; set; }
            public int Flags { get; set; }
        }
    }
}
