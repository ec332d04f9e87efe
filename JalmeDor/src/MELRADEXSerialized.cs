/*
 * Wraps a serialized payload for transfer as a data contract, tagged with enums naming its object
 * type and method, plus flags and a declared class size. ToString gives a one-line summary for
 * logging that reports only the payload's length, never its bytes.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXSerialized
    {
        public enum ObjectTypes
        {
            StatusPackages = 0x01,
        }

        public enum Methods
        {
            CallbackStatusPackages = 0x01,
        }

        [Flags]
        public enum MELRADEXSerialized_Flags
        {
            None = 0x000,
        }

        /// <summary>
        /// Order fixes each member's position in the serialized output, so the members are written
        /// as ObjectType, Method, Flags, ClassSize, then SerializedData.
        /// </summary>
        [DataMember(Order = 1)]
        public ObjectTypes ObjectType { get; set; }
        [DataMember(Order = 2)]
        public Methods Method { get; set; }
        [DataMember(Order = 3)]
        public MELRADEXSerialized_Flags Flags { get; set; }
        [DataMember(Order = 4)]
        public int ClassSize { get; set; }
        [DataMember(Order = 5)]
        public byte[] SerializedData { get; set; }

        public override string ToString()
        {
            var sbrResponse = new StringBuilder(2048);

            sbrResponse.AppendFormat("MELRADEXSerialized ObjectType={0}", ObjectType);
            sbrResponse.AppendFormat(", Method={0}", Method);
            sbrResponse.AppendFormat(", Flags={0}", Flags);
            sbrResponse.AppendFormat(", ClassSize={0:n0}", ClassSize);
            // A null payload is printed as "(Nothing)" so that reading Length cannot throw.
            if (SerializedData == null)
            {
                sbrResponse.Append(", SerializedData=(Nothing)");
            }
            else
            {
                sbrResponse.AppendFormat(", SerializedData.Length={0:n0}", SerializedData.Length);
            }

            return sbrResponse.ToString();
        }

    }
}
