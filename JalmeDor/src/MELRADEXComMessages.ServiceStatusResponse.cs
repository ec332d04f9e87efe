#region Using Directives
using System;
using System.Text;
using System.Net.Security;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using VelvaTec;
using LandaRia;
#endregion

#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// DataContract to describe status of the service.
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class ServiceStatusResponse
    {
        ///<summary>
        /// A bit field whose value Comes from FileIOApis::ResponseFlags.
        ///</summary>
        [Flags]
        public enum ResponseFlags
        {
            /// <summary>
            /// Flag values can be combined in one response, for example ClientMustUpgrade |
            /// LockingInstalled = 5.
            /// </summary>
            None = 0,
            ClientMustUpgrade = 1,
            ClientUpgradeRecommended = 2,
            LockingInstalled = 4,
            DelayFileCopies = 8
        }

        ///<summary>
        /// The service's version string
        ///</summary>
        [DataMember(Order = 1)]
        public string ServiceVersionString { get; set; }

        ///<summary>
        /// The service's version, used to determine incremental service capability
        ///</summary>
        [DataMember(Order = 2)]
        public int ServiceVersion { get; set; }

        ///<summary>
        /// An indication of when the service was last refreshed
        ///</summary>
        [DataMember(Order = 3)]
        public int ServiceRelease { get; set; }

        /// <summary>
        /// Each DateTime setter forces Kind to Unspecified, so every value is stored and serialized
        /// without a UTC or local marker, whatever kind the caller passed in.
        /// </summary>
        private DateTime _CurrentUTCTime;
        ///<summary>
        /// The current UTC time as known to the service. While this is based on the computer's known internal clock, when tests are
        /// conducted, it is simulated.
        ///</summary>
        [DataMember(Order = 4)]
        public DateTime CurrentUTCTime
        {
            get
            {
                return (_CurrentUTCTime);
            }
            set
            {
                // Because the kind is Unspecified, ToLocalTime treats the value as UTC when it
                // converts it.
                _CurrentUTCTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }

        private DateTime _DBDateZero;
        ///<summary>
        /// The (arbitrary) Zero-date for date/time representations when stored in the database
        ///</summary>
        [DataMember(Order = 5)]
        public DateTime DBDateZero
        {
            get
            {
                return (_DBDateZero);
            }
            set
            {
                _DBDateZero = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }

        }

        ///<summary>
        /// The computer's time zone offset from utc.
        ///</summary>
        [DataMember(Order = 6)]
        public int TimeZoneUtcOffset { get; set; }

        private DateTime _ServiceStartTime;
        ///<summary>
        /// The time at which the service was last initialized.
        ///</summary>
        [DataMember(Order = 7)]
        public DateTime ServiceStartTime
        {
            get
            {
                return (_ServiceStartTime);
            }
            set
            {
                _ServiceStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }

        ///<summary>
        /// A collection that provides information about each job
        ///</summary>
        [DataMember(Order = 8)]
        public List<JrnlJobStatistics> Jobs { get; set; }

        ///<summary>
        /// A collection that provides information about each volume
        ///</summary>
        [DataMember(Order = 9)]
        public List<JrnlVolumeStatistics> Volumes { get; set; }

        /// <summary>
        /// MELRADEXEx has no DataMember attribute, so it is never serialized. A receiver sees only
        /// MELRADEXExData.
        /// </summary>
        public SPIException MELRADEXEx;
        ///<summary>
        /// If the there was a fatal condition in the service, then this string will contain that information.
        ///</summary>
        [DataMember(Order = 10)]
        public string StatusMessage { get; set; }

        ///<summary>
        /// The audt database product name
        ///</summary>
        [DataMember(Order = 11)]
        public string HubName { get; set; }

        ///<summary>
        /// The database GUID assigned by the DBA_InstanceInfo() API
        ///</summary>
        [DataMember(Order = 12)]
        public Guid HubDBGuid { get; set; }

        ///<summary>
        /// A bit field whose value Comes from FileIOApis::ResponseFlags.
        ///</summary>
        [DataMember(Order = 11)]
        public ResponseFlags Flags { get; set; }

        ///<summary>
        /// The version of the operating system, as read up in MELRADEXStdBase.SPIDBAccess ctor.
        ///</summary>
        [DataMember(Order = 12)]
        public string OSVersionString { get; set; }

        ///<summary>
        /// The current version of the client software.
        ///</summary>
        [DataMember(Order = 13)]
        public int RDCVersion { get; set; }

        ///<summary>
        /// The minimum version of the client tool that can connect to the service.
        ///</summary>
        [DataMember(Order = 14)]
        public int MinimumRDCVersion { get; set; }

        ///<summary>
        /// Set in ComServiceWrapper when a Ping service call is made, which contains a dictionary (often with just 1 entry)
        /// of stopwatch tick length estimates of the time to traverse such pairs of endpoints and back.  A reply from each similarly
        /// capable service (must at least be able to understand .Ping ServiceType submissions) to which this service sends
        /// such a Ping request, exept that the reply is stamped with now as the request start, allowing the client to 
        /// presume symmetrical latencies except for processing time.
        /// </summary>
        [DataMember(Order = 13)]
        public Dictionary<string, float> ConnectionsLatency { get; set; }

        ///<summary>
        /// Contains exception data in the event that something went wrong while building the status response. Endpoint should use this
        /// and not the MELRADEXEx entity for net 4.6 WCF responses, since those are not shared types with the service.
        ///</summary>
        [DataMember(Order = 14)]
        public MELRADEXExceptionData MELRADEXExData { get; set; }

        ///<summary>
        /// Override for ToString()
        ///</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);

            // ServiceStartTime is shown converted to local time. It gets no separate UTC column.
            sb.Append(string.Format("{0} ServiceVersionString={1}, ServiceVersion={2}, ServiceRelease={3}, ServiceStartTime.ToLocalTime={4:yyyy-MM-dd HH:mm:ss}",
                "ServiceStatusResponse", ServiceVersionString, ServiceVersion, ServiceRelease, ServiceStartTime.ToLocalTime()));
            sb.Append(Environment.NewLine);
            // CurrentUTCTime is printed both as stored and converted to local time. DBDateZero is
            // printed as stored.
            sb.AppendFormat("    CurrentUTCTime={0:yyyy-MM-dd HH:mm:ss}, .ToLocalTime={1:yyyy-MM-dd HH:mm:ss}, DBDateZero={2:yyyy-MM-dd HH:mm:ss}, TimeZoneUtcOffset={3}, Flags={4}",
                    CurrentUTCTime, CurrentUTCTime.ToLocalTime(), DBDateZero, TimeZoneUtcOffset, Flags.ToString());
            // The hub line appears only when HubName has text, so HubDBGuid is hidden whenever
            // HubName is empty.
            if (!string.IsNullOrEmpty(HubName))
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("    HubName={0}", HubName);
                sb.AppendFormat(", HubDBGuid={0}", HubDBGuid);

            }

            // The OS, version and latency lines are printed only when OSVersionString has text.
            // Latencies are left out when it is empty, even if ConnectionsLatency is set.
            if (!string.IsNullOrEmpty(this.OSVersionString))
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("    OSVersionString={0}", OSVersionString);
                sb.AppendFormat(", RDCVersion={0}", RDCVersion);
                sb.AppendFormat(", MinimumRDCVersion={0}", MinimumRDCVersion);
                if (ConnectionsLatency != null)
                {
                    foreach (KeyValuePair<string, float> item in ConnectionsLatency)
                    {
                        sb.Append(Environment.NewLine);
                        sb.AppendFormat("    Latency to {0} = {1:n3}ms", item.Key, item.Value);
                    }

                }
            }

            // A null StatusMessage is treated the same as an empty one, so no line is printed for
            // either.
            if ((StatusMessage ?? string.Empty).Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("    StatusMessage=");
                sb.Append(StatusMessage);
            }

            if (Jobs != null)
            {
                sb.Append(Environment.NewLine);
                foreach (JrnlJobStatistics job in Jobs)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(job.ToString());
                }
            }

            if (Volumes != null)
            {
                sb.Append(Environment.NewLine);
                foreach (JrnlVolumeStatistics volume in Volumes)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(volume.ToString());
                }
            }


            if (MELRADEXExData != null)
            {
                sb.Append(Environment.NewLine);
                // The argument 4 sets the indent so the exception text lines up with the other
                // indented lines.
                sb.Append(MELRADEXExData.ToString(4));   // pass the count of 4 spaces
            }

            return (sb.ToString());
        }

        /// <summary>
        /// This is an approximate byte size for diagnostics. With everything null or empty it is 40
        /// + 32 + 48 + 16 + 8 = 144.
        /// </summary>
        public int ClassSize
        {
            get
            {
                int Size = 0;

                // Class header
                Size = 40;

                // Members
                Size += 16 + (2 * 8);

                // Misc
                Size += 48;

                // Pointers
                Size += 4 * 4;

                // Strings appox
                System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                // Concatenation turns null strings into empty ones, so missing fields add nothing
                // to the estimate.
                Size += 8 + utf8.GetByteCount(ServiceVersionString + StatusMessage + HubName + OSVersionString);

                // Volumes
                if (Volumes != null)
                {
                    foreach (JrnlVolumeStatistics Volume in Volumes)
                    {
                        Size += Volume.ClassSize;
                    }
                }

                // Jobs
                if (Jobs != null)
                {
                    foreach (JrnlJobStatistics Job in Jobs)
                    {
                        Size += Job.ClassSize;
                    }
                }

                if (ConnectionsLatency != null)
                {
                    foreach (KeyValuePair<string, float> item in ConnectionsLatency)
                    {
                        // Each latency entry counts two bytes per key character plus 16 bytes of
                        // overhead. The float value is part of that overhead.
                        Size += (item.Key.Length * 2) + 16;
                    }

                }
                return (Size);
            }
        }

        /// <summary>
        /// All three dates start at the DBDateZero value rather than DateTime.MinValue. Each one
        /// passes through its setter, which sets Kind to Unspecified.
        /// </summary>
        public ServiceStatusResponse()
        {
            this.CurrentUTCTime = SPIBase.DBDateZero;
            this.DBDateZero = SPIBase.DBDateZero;
            this.ServiceStartTime = SPIBase.DBDateZero;
        }

    }
}
#pragma warning restore
