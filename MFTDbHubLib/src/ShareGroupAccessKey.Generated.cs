/*
 * Link record pairing a share group with an access key, with its own expiration, flags and change
 * stamps. Its identity is the pair of the two Guids, exposed as a tuple through Id.
 */
using System;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class ShareGroupAccessKey : IIdentifier<(System.Guid, System.Guid)> {

    public System.Guid ShareGroupId { get; set; }
    /// <summary>
    /// AccessKey is the Guid key, while the related AccessKey record itself is held in AccessKey1.
    /// </summary>
    public System.Guid AccessKey { get; set; }
    public System.DateTime Expiration { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual AccessKey AccessKey1 { get; set; }
    public virtual ShareGroup ShareGroup { get; set; }

    #region IIdentifier [for type safety]
    (Guid, Guid) IIdentifier<(Guid, Guid)>.Id {
      get { return (ShareGroupId, this.AccessKey); }
      set { ShareGroupId = value.Item1; AccessKey = value.Item2; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class ShareGroupAccessKey

} //namespace MFTDbHubLib
