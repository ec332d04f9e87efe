/*
 * Record of a deletion with its own Guid key, two Guid and two long key slots, a delete type,
 * delete time, description and flags. It carries no change stamps, and the interface Id maps to
 * TombstoneId.
 */
using System;
using System.ComponentModel;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class Tombstone : IIdentifier<System.Guid> {

    public System.Guid TombstoneId { get; set; }
    public System.Guid GuidKey { get; set; }
    public System.Guid GuidKey2 { get; set; }
    public long BigIntKey { get; set; }
    public long BigIntKey2 { get; set; }
    public short DeleteType { get; set; }
    public System.DateTime DeleteDate { get; set; }
    public string Description { get; set; }
    public int Flags { get; set; }

    #region IIdentifier [for type safety]
    Guid IIdentifier<Guid>.Id {
      get { return TombstoneId; }
      set { TombstoneId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class Tombstone

} //namespace MFTDbHubLib
