/*
 * Holds one named control item with several typed value slots (string, decimal, date, double and
 * long), plus a description and a change stamp. ToString prints every slot, whichever one is in
 * use, as a three-line block for logs.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
    public class SPI_Control
    {
        public SPI_Control()
        {
        }

        public string ItemName
        {
            get;
            set;
        }

        public decimal CurrencyValue
        {
            get;
            set;
        }

        public DateTime DateValue
        {
            get;
            set;
        }

        public double FloatValue
        {
            get;
            set;
        }

        public long BigIntValue
        {
            get;
            set;
        }

        public string ItemDescription
        {
            get;
            set;
        }

        public string StringValue
        {
            get;
            set;
        }

        public DateTime AlterDate
        {
            get;
            set;
        }

        public string AlterUser
        {
            get;
            set;
        }

        #region "ToString"

        public override string ToString()
        {
            StringBuilder oSB = new StringBuilder(2 * 1024);

            oSB.AppendFormat("SPI_Control ItemName={0}", this.ItemName);
            oSB.AppendFormat(", BigIntValue={0:n0}", this.BigIntValue);
            oSB.AppendFormat(", DateValue={0:yyyy-MM-dd HH:mm:ss}", this.DateValue);
            oSB.Append(Environment.NewLine);

            oSB.AppendFormat("    StringValue={0}", this.StringValue);
            oSB.AppendFormat(", ItemDescription={0}", this.ItemDescription);
            oSB.Append(Environment.NewLine);

            // n0 drops the decimal's fraction from the text, so a CurrencyValue of 12.40 shows as
            // "12".
            oSB.AppendFormat("    CurrencyValue={0:n0}", this.CurrencyValue);
            oSB.AppendFormat(", FloatValue={0}", this.FloatValue);
            // AlterDate goes through ToLocalTime, which treats an Unspecified Kind as UTC.
            // DateValue above is printed as stored.
            oSB.AppendFormat(", AlterDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate.ToLocalTime());
            oSB.AppendFormat(", AlterUser={0}", this.AlterUser);

            return oSB.ToString();
        }
        #endregion

    }
}
