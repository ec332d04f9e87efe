/*
 * Carries a database connection string in a data contract; its text dump reports only the string's
 * length.
 */
using System;
using System.Text;

namespace JalmeDor
{
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MergeConfigRequest
    {
        [System.Runtime.Serialization.DataMember(Order = 2)]
        public string ConnectionDB { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024 * 4);

            sb.AppendFormat("{0} ", "MergeConfigRequest");
            sb.Append(Environment.NewLine);
            // Only the length is written, with null counted as 0, so the connection text itself
            // never appears in the output.
            sb.AppendFormat("    ConnectionDB.Length={0:n0}", (ConnectionDB ?? string.Empty).Length);


            return sb.ToString();
        }
    }
}
