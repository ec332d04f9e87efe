/*
 * Describes the running status service to its clients as a WCF data contract. It carries version
 * numbers, clock values, a UTC offset, a message, advisory flags and a request delay. The three
 * DateTime properties store their values with Kind set to Unspecified, and ToString formats
 * everything for logging.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.ServiceModel;
using SPIStdEnumLib;
using LandaRia;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class StatusServiceStatus
    {
        /// <summary>
        /// Bit flags that can be combined, with each member a distinct power of two.
        /// </summary>
        [Flags]
        public enum Status_Flags
        {
            None            = 0
            , ClientMustUpgrade         = 1
            , ClientUpgradeRecommended  = 2
            , NeedLicenseExchange       = 4
            , Flag1                     = 8
            , GetMachineInfo            = 16
            , VersionMismatch           = 32
            , VolumeStats               = 64
        }

        [Flags]
        public enum MergeConfig_Options
        {
            None            = 0
          , PartialConfig   = 1
          , StartConfig     = 2
        }

        /// <summary>
        /// These backing fields let the setters normalize the DateTime Kind before storing a value.
        /// </summary>
        private DateTime    _CurrentUTCTime;
        private DateTime    _DBDateZero;
        private DateTime    _ServiceStartTime;

        /// <summary>
        /// Assigns through the setters so the defaults are Unspecified too. DataContractSerializer
        /// does not run constructors when deserializing, so received objects take their values from
        /// the data instead.
        /// </summary>
        public StatusServiceStatus()
        {
            CurrentUTCTime = SPIBase.DBDateZero;
            DBDateZero = SPIBase.DBDateZero;
            ServiceStartTime = SPIBase.DBDateZero;
        }

        [DataMember(Order = 1)]
        public string   ServiceVersionString { get; set; }
        
        [DataMember(Order = 2)]
        public int      ServiceVersion { get; set; }
        
        [DataMember(Order = 3)]
        public int      ServiceRelease { get; set; }
        
        [DataMember(Order = 4)]
        public DateTime CurrentUTCTime
        {
            get { return _CurrentUTCTime; }
            // SpecifyKind keeps the ticks and only relabels the Kind, so no time shift happens. An
            // Unspecified value is serialized without an offset, so the receiver reads the same
            // clock digits that were sent.
            set { _CurrentUTCTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }
        
        [DataMember(Order = 5)]
        public DateTime DBDateZero
        {
            get { return _DBDateZero; }
            set { _DBDateZero= DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }
        
        [DataMember(Order = 6)]
        public int    TimeZoneUtcOffset { get; set; }
        
        [DataMember(Order = 7)]
        public DateTime ServiceStartTime
        {
            get { return _ServiceStartTime; }
            set { _ServiceStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }
        
        [DataMember(Order = 8)]
        public string   StatusMessage { get; set; }

        /// <summary>
        /// Used to notify clients of things like Service needs upgrade so admins will know.
        /// </summary>
        [DataMember(Order = 9)]
        public Status_Flags Flags { get; set; }

        /// <summary>
        /// What MFT should set JobRequest delays to, see MFT call to GetReqestTimeouts prefs
        /// </summary>
        [DataMember(Order = 10)]
        public int      JobRequestDelay { get; set; }


        public override string ToString()
        {
            //  Summary line is similar format to JobRunningStatus.ToString()
            StringBuilder Results = new StringBuilder(1024);
            // ToLocalTime treats an Unspecified value as UTC, so the start time is shifted by this
            // machine's own offset, not by TimeZoneUtcOffset.
            Results.AppendFormat("StatusServiceStatus ServiceVersionString={0}, ServiceVersion={1}, ServiceRelease={2}, ServiceStartTime.ToLocalTime={3:yyyy-MM-dd HH:mm:ss}"
                                , ServiceVersionString, ServiceVersion, ServiceRelease, ServiceStartTime.ToLocalTime());
            Results.Append(Environment.NewLine);
            // CurrentUTCTime is printed raw and then converted to local time the same way, while
            // DBDateZero is printed raw only.
            Results.AppendFormat("    CurrentUTCTime={0:yyyy-MM-dd HH:mm:ss}, .ToLocalTime={1:yyyy-MM-dd HH:mm:ss}, DBDateZero={2:yyyy-MM-dd HH:mm:ss}, TimeZoneUtcOffset={3}"
                                   , CurrentUTCTime, CurrentUTCTime.ToLocalTime(), DBDateZero, TimeZoneUtcOffset);
            Results.Append(Environment.NewLine);
            Results.AppendFormat("    JobRequestDelay={0:n0}, Flags={1}", JobRequestDelay, Flags.ToString());
            // The message line is added only when StatusMessage is neither null nor empty.
            if ((StatusMessage ?? string.Empty).Length > 0)
            {
                Results.Append(Environment.NewLine);
                Results.Append("    StatusMessage=");
                Results.Append(StatusMessage);
            }


            return Results.ToString();
        }
    }
}
