using LandaRia;
using VelvaTec;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// Wire contract shared by all message types here; the namespace and the member Order values
    /// must match the peer or members fail to deserialize.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class StatusServiceStatus
    {
        // Need to create UTC DateTimes as unspecified, People reading in Kind=UTC expect UTC ticks.
        DateTime _CurrentUTCTime;
        [DataMember(Order = 4)]
        public DateTime CurrentUTCTime
        {
            get
            {
                return _CurrentUTCTime;
            }
            set
            {
                // Kind is forced to Unspecified so a UTC value keeps its ticks on the wire instead
                // of being converted by the serializer's local-time handling.
                _CurrentUTCTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        } // CurrentUTCTime

        DateTime _DBDateZero;

        [DataMember(Order = 5)]
        public DateTime DBDateZero
        {
            get
            {
                return _DBDateZero;
            }
            set
            {
                // Same Kind rule as CurrentUTCTime, so the stored ticks travel unchanged.
                _DBDateZero = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        } // DBDateZero

        DateTime _ServiceStartTime;

        [DataMember(Order = 7)]
        public DateTime ServiceStartTime
        {
            get
            {
                return _ServiceStartTime;
            }
            set
            {
                // Same Kind rule as CurrentUTCTime, so the stored ticks travel unchanged.
                _ServiceStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        } // ServiceStartTime

        [DataMember(Order = 1)]
        public string ServiceVersionString { get; set; }
        [DataMember(Order = 2)]
        public int ServiceVersion { get; set; }
        [DataMember(Order = 3)]
        public int ServiceRelease { get; set; }
        
        [DataMember(Order = 6)]
        public int TimeZoneUtcOffset { get; set; }
        [DataMember(Order = 8)]
        public string StatusMessage { get; set; }
        [DataMember(Order = 9)]
        public Status_Flags Flags { get; set; }
        [DataMember(Order = 10)]
        public int JobRequestDelay { get; set; }

        [Flags]
        public enum Status_Flags
        {
            None                     = 0x00,
            ClientMustUpgrade        = 0x01,
            ClientUpgradeRecommended = 0x02,
            NeedLicenseExchange      = 0x04
        }

        [Flags]
        public enum MergeConfig_Options
        {
            None = 0x0,
            PartialConfig = 0x1,
            StartConfig = 0x2
        }
        
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);
            // ToLocalTime on an Unspecified value treats it as UTC, so the log shows the start
            // time shifted into the local zone.
            sb.AppendFormat("StatusServiceStatus ServiceVersionString={0}, ServiceVersion={1}, ServiceRelease={2}, ServiceStartTime.ToLocalTime={3:yyyy-MM-dd HH:mm:ss}", ServiceVersionString, ServiceVersion, ServiceRelease, ServiceStartTime.ToLocalTime());
            sb.Append(Environment.NewLine);
            // CurrentUTCTime is printed raw and then converted; with an offset of +2 hours, 10:00
            // appears alongside 12:00.
            sb.AppendFormat("    CurrentUTCTime={0:yyyy-MM-dd HH:mm:ss}, .ToLocalTime={1:yyyy-MM-dd HH:mm:ss}, DBDateZero={2:yyyy-MM-dd HH:mm:ss}, TimeZoneUtcOffset={3}", CurrentUTCTime, CurrentUTCTime.ToLocalTime(), DBDateZero, TimeZoneUtcOffset);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    JobRequestDelay={0:n0}, Flags={1}", JobRequestDelay, Flags.ToString());
            // The message line is appended only when StatusMessage is non-empty; null and empty
            // both skip it.
            if ((StatusMessage ?? string.Empty).Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("    StatusMessage=");
                sb.Append(StatusMessage);
            }
            return sb.ToString();
        } // ToString

        /// <summary>
        /// All three dates start at the shared base date rather than DateTime.MinValue, and go
        /// through the setters so Kind is Unspecified.
        /// </summary>
        public StatusServiceStatus()
        {
            CurrentUTCTime = SPIBase.DBDateZero;
            DBDateZero = SPIBase.DBDateZero;
            ServiceStartTime = SPIBase.DBDateZero;
        }
    } // class StatusServiceStatus
} // namespace JalmeDor
