/*
 * Carries license counts for one product as a data contract: available server and workstation
 * counts, a request id, flags and a list of per-machine activations. ToString renders the
 * activations after a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.Serialization;
using System.Text;
using static LandaRia.SPIBase;

namespace JalmeDor
{
   [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
   public class LicenseUpdate
   {
      #region License Info
      /// <summary>
      /// Because only None is defined, a zero value prints as None and any nonzero value prints as
      /// its number.
      /// </summary>
      [Flags]
      public enum LicenseUpdate_Flags
      {
         None = 0
      }

      [DataMember(Order = 1)]
      public ProductIds ProductIntId { get; set; }

      [DataMember(Order = 2)]
      public LicenseUpdate_Flags Flags { get; set; }

      [DataMember(Order = 3)]
      public int ServersAvailable { get; set; }

      [DataMember(Order = 4)]
      public int WorkstationsAvailable { get; set; }

      [DataMember(Order = 5)]
      public List<MachineLicense> Activations { get; set; }

      [DataMember(Order = 6)]
      public Guid RequestId { get; set; }
      #endregion

      public override string ToString()
      {
         var sb = new StringBuilder(2048);

         sb.Append("LicenseUpdate ");
         sb.AppendFormat("ProductIntId={0}", this.ProductIntId.ToString());
         sb.AppendFormat(", Flags={0}", this.Flags.ToString());
         sb.AppendFormat(", ServersAvailable={0:n0}", this.ServersAvailable);
         sb.AppendFormat(", WorkstationsAvailable={0:n0}", this.WorkstationsAvailable);
         sb.AppendFormat(", RequestId={0}", this.RequestId);

         // Each activation is set off by a blank line, and a null list adds nothing after the
         // summary.
         if (this.Activations != null)
         {
            foreach (var license in this.Activations)
            {
               sb.Append(Environment.NewLine);
               sb.Append(Environment.NewLine);
               sb.Append(license.ToString());
            }
         }
         return sb.ToString();
      }

      public LicenseUpdate() { }

   }//eof class
}//eof namespace
