/*
 * Renders a control item as three lines of text. Each nullable value prints as empty when it is
 * null, and AlterDate is shown in local time.
 */
using System;
using System.Text;

namespace MFTDbHubLib {

  public partial class SPI_Control {

    public override string ToString() {
      StringBuilder outVal = new StringBuilder(2048);
      outVal.AppendFormat("SPI_Control ItemName={0}", this.ItemName);
      outVal.AppendFormat(", BigIntValue={0:n0}", this.BigIntValue);
      outVal.AppendFormat(", DateValue={0:yyyy-MM-dd HH:mm:ss}", this.DateValue);
      outVal.Append(Environment.NewLine);
      outVal.AppendFormat("    StringValue={0}", this.StringValue);
      outVal.AppendFormat(", ItemDescription={0}", this.ItemDescription);
      outVal.Append(Environment.NewLine);
      // The n0 format rounds the decimal to a whole number with group separators, so 1234.56
      // prints as 1,235 under en-US culture.
      outVal.AppendFormat("    CurrencyValue={0:n0}", this.CurrencyValue);
      outVal.AppendFormat(", FloatValue={0}", this.FloatValue);
      // ToLocalTime treats a date of Unspecified kind as UTC and leaves a Local-kind date
      // unchanged.
      outVal.AppendFormat(", AlterDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate.ToLocalTime());
      outVal.AppendFormat(", AlterUser={0}", this.AlterUser);
      return outVal.ToString();
    } //ToString

  } //class SPI_Control

} //MFTDbHubLib
