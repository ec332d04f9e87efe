#region Using Directives
using System;
using System.Net.Security;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using VelvaTec;
#endregion

// Disable XML comment warnings like Warning CS1591: Missing XML comment for publicly visible type  
#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// DataContract to describe a request to the monitoring service about how to trace for a job
    /// Refer to MELRADEXAuditDataService.SubmitTraceRequest method for specific details on usage.
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class RequestTrace
    {
        ///<summary>
        /// Request types that are available for the RequestTrace message.
        ///</summary>
        public enum RequestTypes
        {
#pragma warning disable CS1591
            /// <summary>
            /// The numeric values are part of the serialized contract and must stay stable across
            /// builds.
            /// </summary>
            None = 0,
            TraceStart = 1,
            TraceStartWrap = 2,
            TraceStop = 3,
            TraceSplit = 4,
            TraceDumpWrap = 5,
#pragma warning restore CS1591
            ///<summary>
            /// Causes the trace buffer to be dumped to the trace file and then the trace will be re-opened to continue further log entries
            ///</summary>
            TraceDumpWrapAndContinue = 6,
            DisableTracing = 7,
            ExternalService = 8,
            FromAgent = 9,
            FromHubService = 10,
            FromProgram = 11,
            Journal = 12,
            LocksOnly = 13,
            MelradexServiceTraceClear = 14,
            MelradexServiceTraceOnce = 15,
            MelradexServiceTraceStop = 16,
            MelradexServiceTraceUpdate = 17,
            RequestGroupDetails = 18,
            RequestGroupList = 19,
            RequestStatsData = 20,
            ServiceAndService = 21,
            TraceStopDump = 22,
        }

        ///<summary>
        /// The unique ID of the job
        ///</summary>
        [DataMember(Order = 1)]
        public Guid JobId { get; set; }

        /// <summary>
        /// Order gaps, such as the jump from 11 to 15, are allowed by DataContract. New members
        /// should take unused Order values so existing ones keep their positions.
        /// </summary>
        [DataMember(Order = 2)]
        public Guid JobKey { get; set; }

        ///<summary>
        /// The unique ID of this instance of the service.
        ///</summary>
        [DataMember(Order = 3)]
        public Guid ComServiceId { get; set; }

        [DataMember(Order = 4)]
        public string JobDisplayId { get; set; }
        [DataMember(Order = 5)]
        public RequestTypes RequestType { get; set; }

        ///<summary>
        /// The level of detail to provide when logging data.
        ///</summary>
        [DataMember(Order = 6)]
        public SPIStdEnumLib.SPIEnums.LogDetailLevels LogDetailLevel { get; set; }
        [DataMember(Order = 7)]
        public string TraceFolder { get; set; }

        ///<summary>
        /// The name of the user that is requesting the tracing
        ///</summary>
        [DataMember(Order = 8)]
        public string RequestorUserId { get; set; }
        /// <summary>
        /// Alias of RequestorUserId. Only the Requestor spelling is serialized.
        /// </summary>
        public string RequesterUserId
        {
            get { return (this.RequestorUserId); }
            set { this.RequestorUserId = value; }
        }

        ///<summary>
        /// The name of the machine that is requesting the tracing
        ///</summary>
        [DataMember(Order = 9)]
        public string RequestorMachine { get; set; }
        /// <summary>
        /// Alias of RequestorMachine with no storage of its own.
        /// </summary>
        public string RequesterMachine
        {
            get { return (this.RequestorMachine); }
            set { this.RequestorMachine = value; }
        }
        [DataMember(Order = 10)]
        public Guid RequestId { get; set; }
        [DataMember(Order = 11)]
        public string TraceTitle { get; set; }

        [DataMember(Order = 15)]
        public int TraceRetention { get; set; }

        ///<summary>
        /// Returns a string representation of the object
        ///</summary>
        public override string ToString()
        {
            // The dump is a fixed three-line block. The title and the detail level are on separate
            // lines from the identifiers.
            return (string.Format("{0} JobId={1}, RequestType={2}, JobDisplayId={3}, TraceFolder={4}" + Environment.NewLine +
                "    RequesterUserId={5}, RequesterMachine={6}, ComServiceId={7}, JobKey={8}, RequestId={9}",
                new object[] { "RequestTrace", this.JobId.ToString(), this.RequestType.ToString(), this.JobDisplayId, this.TraceFolder,
                    this.RequesterUserId, this.RequesterMachine, this.ComServiceId.ToString(), this.JobKey.ToString(), this.RequestId }) +
                    Environment.NewLine + string.Format("    Title={0}", this.TraceTitle) +
                    Environment.NewLine + string.Format("    LogDetailLevel={0}, TraceRetention={1:n0}", this.LogDetailLevel.ToString(), this.TraceRetention));
        }

        /// <summary>
        /// Shallow copy given a fresh RequestId so the copy counts as a separate request. The
        /// strings are shared, which is harmless because strings are immutable.
        /// </summary>
        public RequestTrace Clone()
        {
            RequestTrace clone;

            clone = (RequestTrace)this.MemberwiseClone();
            clone.RequestId = Guid.NewGuid();
            return (clone);
        }
    }
}
#pragma warning restore
