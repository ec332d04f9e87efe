/*
 * Holds one volume's lookup and search counters, its drive letter and a locking switch as a data
 * contract. It also has a two-line ToString for logs and a ClassSize estimate that
 * JrnlServiceStatus adds into its own total.
 */
using System;
using System.Runtime;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
   /// <summary>
   /// Statistics associated with a volume in the Journal Thread
   /// </summary>
   [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
   public class JrnlVolumeStatistics
   {
      [DataMember(Order = 1)]
      public long FRNLookups { get; set; }

      [DataMember(Order = 2)]
      public long FRNSearchRecords { get; set; }

      [DataMember(Order = 3)]
      public string DriveLetter { get; set; }

      [DataMember(Order = 4)]
      public bool UsingLocking { get; set; }

      [DataMember(Order = 5)]
      public int NumCashedFRNs { get; set; }

      [DataMember(Order = 6)]
      public int FRNSearchFailures { get; set; }


      public override string ToString()
      {
         // The second line is indented four spaces, matching the layout of the other statistics
         // types, and UsingLocking prints as True or False.
         return string.Format("JrnlVolumeStatistics DriveLetter={0}, UsingLocking={1}, NumCashedFRNs={2:n0}," +
                              Environment.NewLine + "    FRNLookups={3:n0}, FRNSearchRecords={4:n0}, FRNSearchFailures={5:n0}"
                              , this.DriveLetter, this.UsingLocking, this.NumCashedFRNs
                              , this.FRNLookups, this.FRNSearchRecords, this.FRNSearchFailures);
      }//eof toString()

      /// <summary>
      /// Adds a fixed 36 bytes (12 + 8 + 16) and 8 to the UTF-8 byte count of DriveLetter, with
      /// null counted as empty. Example: "C:" gives 36 + 8 + 2 = 46.
      /// </summary>
      public int ClassSize
      {
         get
         {
            int scalarFields = (12 + 8 + 16);

            int stringSize = 0;
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            stringSize = 8 + encoding.GetByteCount(this.DriveLetter ?? "");

            return scalarFields + stringSize;
         }//eof get
      }//eof ClasSize()

      public JrnlVolumeStatistics() { }
   }//eof class

}//eof namespace
