/*
 * Describes the state of the journal service as a data contract: its version, clock and time-zone
 * data, a status message, flags, and lists of per-job and per-volume statistics. Every DateTime
 * member passes through a setter that clears its Kind, and the constructor starts all three at
 * SPIBase.DBDateZero. ToString and ClassSize both walk the Jobs and Volumes lists and call each
 * element's own ToString or ClassSize, so their output grows with the size of the lists.
 */
using LandaRia;
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.Serialization;
using System.Text;
using static SPIStdEnumLib.SPIEnums;

namespace JalmeDor
{
   [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
   public class JrnlServiceStatus
   {
      /// <summary>
      /// The values are distinct powers of two, so they can be combined with bitwise OR.
      /// Flags.ToString then lists the set names joined by commas, for example "FullStatus,
      /// ReturnListOfHandles" for 20.
      /// </summary>
      [Flags]
      public enum JrnlStatus_Flags
      {
         None = 0,
         ClientMustUpgrade = 1,
         ClientUpgradeRecommended = 2,
         FullStatus = 4,
         RequestTransactionMonitorInfo = 8,
         ReturnListOfHandles = 16,
         ProtocolVersionNotSupported = 32,
      }

      #region Properties and Datamembers

      [DataMember(Order = 1)]
      public string ServiceVersionString { get; set; }

      [DataMember(Order = 2)]
      public int ServiceVersion { get; set; }

      [DataMember(Order = 3)]
      public int ServiceRelease { get; set; }

      private DateTime _CurrentUTCTime;
      [DataMember(Order = 4)]
      public DateTime CurrentUTCTime
      {
         get { return _CurrentUTCTime; }

         // CurrentUTCTime keeps its clock time but loses any Kind, so the ToLocalTime call in
         // ToString treats it as UTC when converting.
         set { _CurrentUTCTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }

      private DateTime _DBDateZero;
      [DataMember(Order = 5)]
      public DateTime DBDateZero
      {
         get { return _DBDateZero; }

         set { _DBDateZero = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }

      [DataMember(Order = 6)]
      public int TimeZoneUtcOffset { get; set; }


      private DateTime _ServiceStartTime;
      [DataMember(Order = 7)]
      public DateTime ServiceStartTime
      {
         get { return _ServiceStartTime; }

         set { _ServiceStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }

      [DataMember(Order = 8)]
      public List<JrnlJobStatistics> Jobs { get; set; }

      [DataMember(Order = 9)]
      public List<JrnlVolumeStatistics> Volumes { get; set; }

      [DataMember(Order = 10)]
      public string StatusMessage { get; set; }

      [DataMember(Order = 11)]
      public JrnlStatus_Flags Flags { get; set; }

      #endregion Properties and Datamembers



      #region Public Methods

      /// <summary>
      /// The first line has the version and the service start time converted to local time; the
      /// second has the clock, offset and flags. Each job and volume follows on its own line after
      /// a blank line, and an empty non-null list still adds the blank line.
      /// </summary>
      public override string ToString()
      {
         var sb = new StringBuilder(1024);

         sb.Append(string.Format("JrnlServiceStatus ServiceVersionString={0}, ServiceVersion={1}, ServiceRelease={2}, ServiceStartTime.ToLocalTime={3:yyyy-MM-dd HH:mm:ss}",
                             this.ServiceVersionString, this.ServiceVersion, this.ServiceRelease, this.ServiceStartTime.ToLocalTime()
                             )
                 );

         sb.Append(Environment.NewLine);
         sb.AppendFormat("    CurrentUTCTime={0:yyyy-MM-dd HH:mm:ss}, .ToLocalTime={1:yyyy-MM-dd HH:mm:ss}, DBDateZero={2:yyyy-MM-dd HH:mm:ss}, TimeZoneUtcOffset={3}, Flags={4}",
                         this.CurrentUTCTime, this.CurrentUTCTime.ToLocalTime(), this.DBDateZero, this.TimeZoneUtcOffset, this.Flags.ToString());

         if ((this.StatusMessage ?? string.Empty).Length > 0)
         {
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.Append("StatusMessage=");
            sb.Append(this.StatusMessage);
         }

         if (this.Jobs != null)
         {
            sb.Append(Environment.NewLine);
            foreach (JrnlJobStatistics job in Jobs)
            {
               sb.Append(Environment.NewLine);
               sb.Append(job.ToString());
            }
         }

         if (this.Volumes != null)
         {
            sb.Append(Environment.NewLine);
            foreach (JrnlVolumeStatistics vol in Volumes)
            {
               sb.Append(Environment.NewLine);
               sb.Append(vol.ToString());
            }
         }
         return sb.ToString();
      }

      public JrnlServiceStatus() { this.CurrentUTCTime = SPIBase.DBDateZero; this.DBDateZero = SPIBase.DBDateZero; this.ServiceStartTime = SPIBase.DBDateZero; }

      /// <summary>
      /// Sums a fixed 112 bytes (32 + 32 + 48), 8 plus the UTF-8 length of ServiceVersionString and
      /// StatusMessage, and the ClassSize of every volume and job; a null list adds 0. Example: no
      /// strings, one volume with DriveLetter "C" (36 + 8 + 1 = 45) and no jobs give 112 + 8 + 45 =
      /// 165.
      /// </summary>
      public int ClassSize
      {
         get
         {
            int scalarFields = 0;

            scalarFields = (32);
            scalarFields += (32);
            scalarFields += (48);

            int stringSize = 0;
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            stringSize = 8 + encoding.GetByteCount(this.ServiceVersionString + this.StatusMessage);

            int volSize = 0;
            if (this.Volumes != null)
            {
               foreach (JrnlVolumeStatistics vol in this.Volumes)
               {
                  volSize += vol.ClassSize;
               }
            }

            int jobSize = 0;
            if (this.Jobs != null)
            {
               foreach (JrnlJobStatistics job in this.Jobs)
               {
                  jobSize += job.ClassSize;
               }
            }
            return scalarFields + stringSize + volSize + jobSize;
         }//eof get
      }//eof ClasSize()
      #endregion Public Methods
   }//eof class

}//eof namespace
