/*
 * Staging area record with a Guid key, name, volume and folder id, staging path, flags and change
 * stamps, plus the share groups placed in it. The constructor starts ShareGroups empty, and the
 * interface Id maps to StagingAreaId.
 */
using System;
using System.Collections.Generic;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class StagingArea : IIdentifier<System.Guid> {

    public StagingArea() {
      ShareGroups = new HashSet<ShareGroup>();
    }

    public System.Guid StagingAreaId { get; set; }
    public string StagingAreaName { get; set; }
    public int VolumeId { get; set; }
    public long FolderId { get; set; }
    public string StagingPath { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<ShareGroup> ShareGroups { get; set; }

    #region IIdentifier [for type safety]
    /// <summary>
    /// This member is explicit, so Id is visible only through an IIdentifier&lt;Guid&gt; reference.
    /// </summary>
    Guid IIdentifier<Guid>.Id {
      get { return StagingAreaId; }
      set { StagingAreaId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class StagingArea

} //namespace MFTDbHubLib
