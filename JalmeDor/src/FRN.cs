/*
 * Serializable pair of 64-bit integers, FRN1 first and FRN2 second, compared and printed as one
 * 128-bit hexadecimal value.
 */
using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public struct FRN : IComparable<FRN>
	{
		[DataMember(Order = 1)]
		public Int64 FRN1 { get; set; }

		[DataMember(Order = 2)]
		public Int64 FRN2 { get; set; }

		public int CompareTo(FRN other)
		{
			int res = 0;
			res = FRN1.CompareTo(other.FRN1);
			if (res == 0) res = FRN2.CompareTo(other.FRN2);
			return res;
		}

		public override string ToString()
		{
			if (FRN2 == 0) return string.Format("FRN=0x{0:x16}", FRN1);
			// FRN1=1 and FRN2=2 print as FRN=0x10000000000000002, while FRN2=0 prints only FRN1,
			// padded to 16 digits.
			return string.Format("FRN=0x{0:x}{1:x16}", FRN1, FRN2);
		}
	}
}
