/*
 * Holds one named setting whose value sits in whichever typed nullable slot applies, plus who last
 * changed it, when, and from which hub; ToString renders it across three log lines.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;

namespace MFTDbHistoryLib
{
	public class HistoryControl
	{
		public string ItemName { get; set; }

		public Decimal? CurrencyValue { get; set; }

		public DateTime? DateValue { get; set; }

		public double? FloatValue { get; set; }

		public long? BigIntValue { get; set; }

		public string ItemDescription { get; set; }

		public string StringValue { get; set; }

		public short AlterHubId { get; set; }

		public DateTime AlterDate { get; set; }

		public string AlterUser { get; set; }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("SPI_Control ItemName={0}", ItemName);
			// A null BigIntValue or DateValue formats as an empty string, not zero.
			sb.AppendFormat(", BigIntValue={0:n0}", BigIntValue);
			sb.AppendFormat(", DateValue={0:yyyy-MM-dd HH:mm:ss}", DateValue);
			sb.Append(Environment.NewLine);
			sb.AppendFormat("    StringValue={0}", StringValue);
			sb.AppendFormat(", ItemDescription={0}", ItemDescription);
			sb.Append(Environment.NewLine);
			// n0 rounds decimals to a whole number, so 12.75 prints as 13.
			sb.AppendFormat("    CurrencyValue={0:n0}", CurrencyValue);
			sb.AppendFormat(", FloatValue={0}", FloatValue);
			// AlterDate is converted to local time but DateValue is not; an Unspecified kind is
			// treated as UTC.
			sb.AppendFormat(", AlterDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", AlterDate.ToLocalTime());
			sb.AppendFormat(", AlterUser={0}", AlterUser);
			return sb.ToString();
		}

	}
}
