/*
 * Reports one job's journal and lock counters as a data contract, with a ToString for logs and a
 * ClassSize size estimate. The constructor starts JobStart at SPIBase.DBDateZero through the
 * setter that clears the Kind.
 */
using LandaRia;
using System;
using System.Runtime;
using System.Runtime.Serialization;
using System.Text;
using static SPIStdEnumLib.SPIEnums;

namespace JalmeDor
{
   [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
   public class JrnlJobStatistics
   {

      private DateTime _JobStart;

      [DataMember(Order = 1)]
      public Guid JobId { get; set; }

      [DataMember(Order = 2)]
      public string JobDisplayId { get; set; }

      [DataMember(Order = 3)]
      public int NumRecsReturned { get; set; }//< Number of records returned in this response.

      [DataMember(Order = 4)]
      public DateTime JobStart
      {
         get { return _JobStart; }

         // Stores JobStart with DateTimeKind.Unspecified. DateTime.ToLocalTime treats such a value
         // as UTC, which is how ToString converts it to local time.
         set { _JobStart = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
      }

      [DataMember(Order = 5)]
      public string LockDriverVersion { get; set; }

      [DataMember(Order = 6)]
      public long LockRecordsProcessed { get; set; }

      [DataMember(Order = 7)]
      public long LocksCreated { get; set; }

      [DataMember(Order = 8)]
      public long LockBlockedOpens { get; set; }

      public override string ToString()
      {
         return string.Format("JrnlJobStatistics JobId={0}, JobDisplayId={1}, NumRecsReturned={2:n0}, JobStart.ToLocalTime={3:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine +
                                                "    LockDriverVersion={4}, LockRecordsProcessed={5:n0}, LocksCreated={6:n0}, LockBlockedOpens={7:n0}"
                              , this.JobId.ToString(), this.JobDisplayId, this.NumRecsReturned, this.JobStart.ToLocalTime()
                              , this.LockDriverVersion, this.LockRecordsProcessed, this.LocksCreated, this.LockBlockedOpens);
      }


      public JrnlJobStatistics() { this.JobStart = SPIBase.DBDateZero; }
      /// <summary>
      /// Adds a fixed 76 bytes (4 + 16 + 40 + 16) and 8 to the UTF-8 byte count of JobDisplayId and
      /// LockDriverVersion joined, with nulls counted as empty. Example: "J7" and "2.1" give 5
      /// bytes, so the result is 89.
      /// </summary>
      public int ClassSize
      {
         get
         {

            int scalarFields = (4 + 16 + 40 + 16);

            int stringSize = 0;
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            stringSize = 8 + encoding.GetByteCount(this.JobDisplayId + this.LockDriverVersion);

            return scalarFields + stringSize;
         }//eof get
      }//eof ClasSize()
   }//eof class
}//eof namespace
