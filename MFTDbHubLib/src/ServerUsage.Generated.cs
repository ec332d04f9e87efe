/*
 * Usage counters keyed by date and machine name: items scanned, added, replaced, deleted and
 * altered, folder scans, retries, byte totals, journal reads, compares, state scans and flags. The
 * key pair is exposed as a tuple through the interface Id.
 */
using System;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class ServerUsage : IIdentifier<(System.DateTime, string)> {

    public System.DateTime UsageDate { get; set; }
    public string MachineName { get; set; }
    public long ItemsScanned { get; set; }
    public long ItemsAdded { get; set; }
    public long ItemsReplaced { get; set; }
    public long ItemsDeleted { get; set; }
    public long ItemsAltered { get; set; }
    public long NumFolderScans { get; set; }
    public long NumRetries { get; set; }
    public long SourceBytes { get; set; }
    public long DestinitionBytes { get; set; }
    public long BytesTransmitted { get; set; }
    public long JournalItemsRead { get; set; }
    public long Compares { get; set; }
    public long StateScans { get; set; }
    public int Flags { get; set; }

    #region IIdentifier [for type safety]
    (DateTime, string) IIdentifier<(DateTime, string)>.Id {
      get { return (this.UsageDate, this.MachineName); }
      // Setting Id splits the tuple, with Item1 going to UsageDate and Item2 to MachineName.
      // Reading Id builds a fresh tuple each time.
      set { UsageDate = value.Item1; MachineName = value.Item2; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class ServerUsage

} //namespace MFTDbHubLib
