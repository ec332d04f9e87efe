/*
 * Folder record with a Guid key, parent folder key, type byte, name, description, flags and change
 * stamps, plus the set of its servers. The constructor starts Servers as an empty set, and the
 * interface Id maps to ServerFolderId.
 */
using System;
using System.Collections.Generic;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class ServerFolder : IIdentifier<System.Guid> {

    public ServerFolder() {
      Servers = new HashSet<Server>();
    }

    public System.Guid ServerFolderId { get; set; }
    public System.Guid ParentServerFolderId { get; set; }
    public byte FolderType { get; set; }
    public string FolderName { get; set; }
    public string FolderDescription { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<Server> Servers { get; set; }

    #region IIdentifier [for type safety]
    /// <summary>
    /// This member is reachable only through an IIdentifier&lt;Guid&gt; reference.
    /// </summary>
    System.Guid IIdentifier<System.Guid>.Id {
      get { return ServerFolderId; }
      set { ServerFolderId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class ServerFolder

} //namespace MFTDbHubLib
