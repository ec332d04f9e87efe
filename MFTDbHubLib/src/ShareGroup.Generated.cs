/*
 * Share group record with a Guid key, its staging area, a name, a volume and folder id with the
 * shared path, an expiration time, flags and change stamps, plus its access-key links. The
 * constructor starts the link set empty, and the interface Id maps to ShareGroupId.
 */
using System;
using System.Collections.Generic;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class ShareGroup : IIdentifier<System.Guid> {

    public ShareGroup() {
      ShareGroupAccessKeys = new HashSet<ShareGroupAccessKey>();
    }

    public System.Guid ShareGroupId { get; set; }
    public System.Guid StagingAreaId { get; set; }
    public string GroupName { get; set; }
    public int VolumeId { get; set; }
    public long FolderId { get; set; }
    public string SharedPath { get; set; }
    public System.DateTime Expiration { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<ShareGroupAccessKey> ShareGroupAccessKeys { get; set; }
    public virtual StagingArea StagingArea { get; set; }

    #region IIdentifier [for type safety]
    /// <summary>
    /// This member is reachable only via an IIdentifier&lt;Guid&gt; reference.
    /// </summary>
    Guid IIdentifier<Guid>.Id {
      get { return ShareGroupId; }
      set { ShareGroupId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class ShareGroup

} //namespace MFTDbHubLib
