/*
 * Holds a serializable notice of a change to a job or related object: identifiers, the new status,
 * change flags, schedule times, an optional endpoint client list and an optional job group status.
 * Both DateTime properties drop the kind on assignment. `ToString` produces multi-line log text
 * that includes `ClassSize`. `Clone` gives the copy its own client list. `ClassSize` is computed
 * once and cached, so field changes made after the first read do not update it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

using LandaRia;
using SPIStdEnumLib;


namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class ObjectChange
    {
        #region Enums

        /// <summary>
        /// Bits combine, so one change can carry several of these at once.
        /// </summary>
        [Flags]
        public enum ObjChangeFlags
        {
            None                    = 0x0,
            Scheduled               = 0x1,
            Deleted                 = 0x2,
            NewObj                  = 0x4,
            Preview                 = 0x8,
            ReSeq 					= 0x10,
            Restore                 = 0x20,
            RefreshTree             = 0x40,
            SignalFromExternal      = 0x80,     // Job was signaled to run from a program outside a MELRADEXService.
            HasArchivePaths         = 0x100,
            SecurityChange          = 0x200,
            PriorityChange          = 0x400,
            FTPChange               = 0x800,
            ArchiveChange           = 0x1000,
            AlertsChange            = 0x2000,
            ServersChange           = 0x4000,
            EndpointJob             = 0x8000,
            OnlyRunStatusChanged    = 0x10000,  // This change is due to a change in a JobGroups status, only.
            ForLogReceiver          = 0x20000,
            JobGroup                = 0x40000   // This is for a JobGroup
        }


        #endregion Enums

        #region Data

        /// <summary>
        /// These backing fields let the date setters normalize `DateTimeKind` before storing.
        /// </summary>
        private DateTime _NextExecution;
        private DateTime _LastStarted;
        /// <summary>
        /// Zero means the size has not been computed yet; `ClassSize` fills it on first read.
        /// </summary>
        private Int32 _ClassSize = 0;

        #endregion

        #region Properties

        [DataMember(Order = 1)]
        public SPIEnums.PropertyPageTypes PropertyType { get; set; }

        [DataMember(Order = 2)]
        public Int32 FolderId { get; set; }

        [DataMember(Order = 3)]
        public Int32 ScheduleId { get; set; }

        [DataMember(Order = 4)]
        public Int32 RelationId { get; set; }

        [DataMember(Order = 5)]
        public Int32 RuleNumber { get; set; }

        /// <summary>
		/// Identifier for the job
		/// </summary>
		[DataMember(Order = 6)]
        public Guid JobId { get; set; }

        /// <summary>
        /// Identifier for the DB
        /// </summary>
        [DataMember(Order = 7)]
        public Guid DBGuid { get; set; }

        [DataMember(Order = 8)]
        public SPIEnums.JobObjectStatus NewStatus {get; set;}

        [DataMember(Order = 9)]
        public ObjChangeFlags Flags { get; set; }

        /// <summary>
        /// `SpecifyKind` changes only the kind, not the clock value, so a UTC or local time is
        /// stored as the same date and time with kind `Unspecified`.
        /// </summary>
        [DataMember(Order = 10)]
        public DateTime NextExecution
        {
            get { return _NextExecution; }
            set { _NextExecution = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        [DataMember(Order = 11)]
        public String JobName { get; set; }

        [DataMember(Order = 12)]
        public Int32 JetToken { get; set; }

        [DataMember(Order = 13)]
        public List<String> EndpointClients { get; set; }

        [DataMember(Order = 14)]
        public Int32 ServerId  { get; set; }

        [DataMember(Order = 15)]
        public SPIBase.SPIProgramIds PublisherType { get; set; }
        [DataMember(Order = 16)]
        public Guid RuleSetId { get; set; }
        [DataMember(Order = 17)]
        public Guid JobKey { get; set; }

        [DataMember(Order = 18)]
        public String ChangeText { get; set; }
        [DataMember(Order = 20)]
        public JobGroupStatus JobGroup { get; set; }
        [DataMember(Order = 21)]
        public Int64 ExecId { get; set; }
        [DataMember(Order = 22)]
        public DateTime LastStarted
        {
            get { return _LastStarted; }
            set { _LastStarted = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reading `ClassSize` here computes and caches the size if it has not been done yet, so
        /// calling `ToString` before the fields are filled freezes a size based on those early
        /// values.
        /// </summary>
        public override string ToString()
        {
            StringBuilder SB = new StringBuilder(2048);
            SB.Append("ObjectChange ");

            SB.AppendFormat("PropertyType={0}, FolderId={1}, ScheduleId={2}, RelationId={3}, RuleNumber={4}",
                PropertyType.ToString(), FolderId, ScheduleId, RelationId, RuleNumber);
            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("JobId={0}, DBGuid={1}, JetToken={2}, ServerId={3:n0}", JobId.ToString(), DBGuid.ToString(), JetToken, ServerId);
            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("ExecId={0:n0}", ExecId);
            // `LastStarted` always has kind `Unspecified`, which `ToLocalTime` treats as UTC, so
            // the printed time is shifted by the local offset.
            SB.AppendFormat(", LastStarted.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", LastStarted.ToLocalTime());
            SB.Append(Environment.NewLine);

            SB.Append("    ");
            SB.AppendFormat("RuleSetId={0}, JobName={1}, PublisherType={2}", RuleSetId, JobName, PublisherType);
            SB.AppendFormat(", JobKey={0}", JobKey);

            SB.Append(Environment.NewLine);
            SB.Append("    ");
            SB.AppendFormat("NewStatus={0}, Flags={1}, NextExecution={2:yyyy-MM-dd HH:mm:ss}", NewStatus.ToString(), Flags.ToString(), NextExecution);

            SB.AppendFormat(", ChangeText={0}", ChangeText);
            SB.AppendFormat(", ClassSize={0:n0}", ClassSize);

            if (EndpointClients != null)
            {
                SB.Append(Environment.NewLine);
                SB.Append("    ");
                SB.Append("EndpointClients=");
                SB.Append(String.Join(", ", EndpointClients.ToArray()));
            }
                if (JobGroup != null)
            {
                SB.Append(Environment.NewLine);
                SB.Append(Environment.NewLine);
                SB.Append(JobGroup.ToString());
            }

            return SB.ToString();
        }

        /// <summary>
        /// The copy gets its own `EndpointClients` list, but the `JobGroup` reference and the
        /// cached `_ClassSize` are shared or copied as they are.
        /// </summary>
        public ObjectChange Clone()
        {
            ObjectChange oReturn = null;

            oReturn = (ObjectChange)MemberwiseClone();

            if (EndpointClients != null) oReturn.EndpointClients = new List<String>(EndpointClients);

            return  oReturn;
        }

        /// <summary>
        /// Example: `JobName` "Backup" (6 bytes), null `ChangeText`, and no group or clients give
        /// 36 + 24 + 24 + 64 + 4 + 6 = 158. Concatenating a null string adds nothing.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                if (_ClassSize == 0)
                {
                    _ClassSize = 36;    // Fixed fields

                    _ClassSize += 24;   // Dates stored as strings
                    _ClassSize += 24;
                    

                    _ClassSize += 64;   // GUIDs, each guid ~32 bytes
                    var UT8 = new UTF8Encoding();
                    _ClassSize += 4 + UT8.GetByteCount(JobName + ChangeText);

                    if (JobGroup != null)
                    {
                        _ClassSize += JobGroup.ClassSize;
                    }

                    if (EndpointClients != null)
                    {
                        // Each client adds 8 here plus 2 and its UTF-8 length below, so a client
                        // "abc" adds 13 in total. A null entry counts as empty.
                        _ClassSize += 8 * (EndpointClients.Count);
                        foreach(var str in EndpointClients)
                        {
                            _ClassSize += 2 + UT8.GetByteCount(str ?? "");
                        }
                    }
                }

                return _ClassSize;
            }
        }

        #endregion

        #region CTOR

        /// <summary>
        /// Assigning through the setter gives `NextExecution` the `DBDateZero` value with kind
        /// `Unspecified`, while `LastStarted` keeps default(DateTime).
        /// </summary>
        public ObjectChange()
        {
            NextExecution = SPIBase.DBDateZero;
        }

        #endregion

    }   // class

}   // namespace
