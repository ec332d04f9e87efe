/*
 * Carries the hub service's version, clock, job request delay and status flags back to a client
 * over the shared data contract namespace. Each time property goes through a setter that marks the
 * value Unspecified, and the constructor seeds all three with SPIBase.DBDateZero. ToString writes
 * three lines of version, time and flag data, and it adds the status message only when there is
 * one.
 */
using System;
using System.Text;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Net.WebSockets;
using System.ServiceModel.Channels;

namespace JalmeDor
{
    /// <summary>
    /// This contains the service properties for that MIB-Service.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTServiceStatus
    {
        [DataMember(Order = 1)]
        public string ServiceVersionString { get; set; }

        /// <summary>
        /// Backing fields for the three time properties; they are assigned only through their
        /// setters, so the stored Kind stays Unspecified.
        /// </summary>
        private DateTime _CurrentUTCTime;
        private DateTime _DBDateZero;
        private DateTime _ServiceStartTime;

        [DataMember(Order = 2)]
        public int ServiceVersion { get; set; }

        [DataMember(Order = 3)]
        public int ServiceRelease { get; set; }

        [DataMember(Order = 4)]
        public DateTime CurrentUTCTime
        {
            get { return _CurrentUTCTime; }
            // SpecifyKind keeps the ticks and relabels only the Kind, so despite the property name
            // the stored value never carries a Kind of Utc.
            set { _CurrentUTCTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        [DataMember(Order = 5)]
        public DateTime DBDateZero
        {
            get { return _DBDateZero; }
            set { _DBDateZero = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        [DataMember(Order = 6)]
        public int TimeZoneUtcOffset { get; set; }

        [DataMember(Order = 7)]
        public DateTime ServiceStartTime
        {
            get { return _ServiceStartTime; }
            set { _ServiceStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        [DataMember(Order = 8)]
        public string StatusMessage { get; set; }

        [DataMember(Order = 9)]
        public Status_Flags Flags { get; set; }

        [DataMember(Order=10)]
        public int JobRequestDelay { get; set; }

        [DataMember(Order = 11)]
        public string HubName { get; set; }

        [DataMember(Order = 12)]
        public Guid HubDBGuid { get; set; }

        /// <summary>
        /// Distinct bits that may be combined; the ToString below prints a combination as a
        /// comma-separated list of names.
        /// </summary>
        [Flags]
        public enum Status_Flags : int
        {
            None = 0,
            ClientMustUpgrade = 0x00000001,
            ClientUpgradeRecommended = 0x00000002,
            NeedLicenseExchange = 0x00000004,
            SPICommOutdated = 0x8,
            SvrStatusInUse = 0x10,
        }

        /// <summary>
        /// These are also single bits, so PartialConfig and StartConfig can be set together as the
        /// value 3.
        /// </summary>
        [Flags]
        public enum MergeConfig_Options : int
        {
            None = 0,
            PartialConfig = 0x00000001,
            StartConfig = 0x00000002,
        }

        /// <summary>
        /// All three times start at MELRADEXBase.DBDateZero rather than DateTime.MinValue, so an
        /// unset time can be compared against that base value.
        /// </summary>
        public MFTServiceStatus()
        {
            // DataContractSerializer does not run constructors when it creates an object, so these
            // defaults apply only to instances created with new.
            this.CurrentUTCTime = LandaRia.SPIBase.DBDateZero;
            this.DBDateZero = LandaRia.SPIBase.DBDateZero;
            this.ServiceStartTime = LandaRia.SPIBase.DBDateZero;
        }

        /// <summary>
        /// Override toString so that each status bit can be enumerated.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);

            sb.AppendFormat("MFTServiceStatus HubName={0}", this.HubName);
            // ToLocalTime treats the Unspecified start time as UTC when converting it for display.
            sb.AppendFormat(", ServiceVersionString={0}, ServiceVersion={1}, ServiceRelease={2}, ServiceStartTime.ToLocalTime={3}",
                this.ServiceVersionString, this.ServiceVersion, this.ServiceRelease, this.ServiceStartTime.ToLocalTime());

            sb.Append(Environment.NewLine);
            // CurrentUTCTime is printed both as stored and as converted from UTC; DBDateZero and
            // the offset are printed unchanged.
            sb.AppendFormat("CurrentUTCTime={0}, .ToLocalTime={1}, DBDateZero={2}, TimeZoneUtcOffset={3}",
            this.CurrentUTCTime, this.CurrentUTCTime.ToLocalTime(), this.DBDateZero, this.TimeZoneUtcOffset);

            sb.Append(Environment.NewLine);
            sb.AppendFormat("JobRequestDelay={0:n0}, Flags={1}", this.JobRequestDelay, this.Flags.ToString());

            // The null-coalesce makes a null message behave like an empty one, so neither adds the
            // extra line.
            if ((this.StatusMessage ?? string.Empty).Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append(@"StatusMessage=");
                sb.Append(this.StatusMessage);
            }

            return sb.ToString();
        }
    }
}
