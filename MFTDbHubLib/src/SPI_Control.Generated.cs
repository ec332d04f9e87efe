/*
 * Holds one control item: a name and description, optional decimal, date, double, long and string
 * values, and the hub, time and user of its last change.
 */
using System;

namespace MFTDbHubLib {
  public partial class SPI_Control {

    public string ItemName { get; set; }
    public Nullable<decimal> CurrencyValue { get; set; }
    public Nullable<System.DateTime> DateValue { get; set; }
    public Nullable<double> FloatValue { get; set; }
    public Nullable<long> BigIntValue { get; set; }
    public string ItemDescription { get; set; }
    public string StringValue { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

  } //class SPI_Control

} //namespace MFTDbHubLib
