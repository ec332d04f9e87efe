using System;
using System.Runtime.Serialization;
using System.Text;

using LandaRia;
using SPIStdEnumLib;
using VelvaTec;
using static SPIStdEnumLib.SPIEnums;

namespace JalmeDor
{
    /// <summary>
    /// Sends an stop or start trace request to the destination applications
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class TraceRequest
    {
        /// <summary>
        /// The groups select an action (bits 0x0001–0x000F), service targets (0x0010–0x0080),
        /// per-job parts (0x0100–0x0200) and all-job triggers (0x0400–0x0800). Several groups are
        /// combined in one request.
        /// </summary>
        [Flags]
        public enum TraceFlags
        {
            None                = 0,

            //-------------------------
            // generic on off
            
            // starts a trace
            StartTrace          = 0x0001,
            // stops/puts a trace => turns off

            StopTrace           = 0x0002,

            // try to write a ring buffer file
            WrapTrace           = 0x0004,

            DumpWrapTrace       = 0x0008,

            //------------------------------
            // which service or jobs

            // tell all jobs to start/stop tracing the journal DB work
            TraceJournalService = 0x0010,

            // tell all jobs to start/stop tracing for updating the Status Database
            TraceStatusService  = 0x0020,

            // tell all jobs to start/stop tracing for moving files actions
            TraceFileIOService  = 0x0040,

            TraceHubService     = 0x0080,

            //------------------------------
            // what part of a job

            // trace the job journal task 
            TraceJournalJob = 0x0100,

            // trace the CMediaHandlerSystem for the current job for move file tasking
            TraceFileIOJob = 0x0200,

            //------------------------------
            //These will trigger services 
            TraceJournalAllJobs = 0x0400,

            TraceFileIOAllJobs = 0x0800,

        }

        /// <summary>
        /// Orders 1, 2, 4, 5, 6, 7, 11 and 15 leave gaps. New members can use the unused numbers
        /// between them, but existing numbers must not be reassigned.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid AffectJobId { get; set; }

        // the job to trace by JobKey or null string for all jobs in the system
        [DataMember(Order = 2)]
        public Guid JobKey { get; set; }

        [DataMember(Order = 4)]
        public string JobDisplayId { get; set; } // JobDisplayId 

        [DataMember(Order = 5)]
        public TraceFlags Flags { get; set; }

        [DataMember(Order = 6)]
        public LogDetailLevels LogDetailLevel { get; set; }

        [DataMember(Order = 7)]
        public string TraceFolder { get; set; }

        //---------------------------------------------

        // send short or long description string
        [DataMember(Order = 11)]
        public string TraceTitle { get; set; }

        [DataMember(Order = 15)]
        public int TraceRetention { get; set; } // how many files to retain

        /// <summary>
        /// JobKey is not included in this summary, but AffectJobId is.
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder(4096);

            s.AppendFormat("{0} ", nameof(TraceRequest));

            //--
            s.AppendFormat("TraceTitle={0}", this.TraceTitle);
            s.AppendFormat(", TraceFolder={0}", this.TraceFolder);
            s.Append(Environment.NewLine);

            s.AppendFormat("    Flags={0}", this.Flags);
            s.AppendFormat(", AffectJobId={0}", this.AffectJobId);
            s.AppendFormat(", JobDisplayId={0}", this.JobDisplayId);
            s.Append(Environment.NewLine);

            s.AppendFormat("    LogDetailLevel={0}", this.LogDetailLevel);
            // Retention count uses n0 grouping, so 1000 prints as "1,000" in en-US.
            s.AppendFormat(", TraceRetention={0:n0}", this.TraceRetention);

            return s.ToString();
        }
    }
}
