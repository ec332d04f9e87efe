/*
 * Server record with its identity, hub and folder keys, agent and service settings, copy and rate
 * limits, storage settings and change stamps. It also carries sets of related adapter, config,
 * connection, root-path and volume records. The constructor gives each set its own empty HashSet.
 * The interface Id reads and writes ServerId, so generic code can key the record by int.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using WelreRix;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib {
  public partial class Server : IIdentifier<int> {

    /// <summary>
    /// Every collection starts as an empty set, so callers can add related records right after new
    /// without a null check. ServerFolder is a single reference and stays null.
    /// </summary>
    public Server() {
      AgentAdapters = new HashSet<AgentAdapter>();
      AgentConfigs = new HashSet<AgentConfig>();
      AgentConnections = new HashSet<AgentConnection>();
      // AgentConnections, AgentConnections1 and AgentConnections2 hold the same record type but
      // are three distinct sets, so adding to one leaves the others unchanged.
      AgentConnections1 = new HashSet<AgentConnection>();
      AgentConnections2 = new HashSet<AgentConnection>();
      EndpointRootPaths = new HashSet<EndpointRootPath>();
      Volumes = new HashSet<Volume>();
      // Volumes1 is likewise a separate set from Volumes.
      Volumes1 = new HashSet<Volume>();
    }

    public int ServerId { get; set; }
    public short HubId { get; set; }
    public string ServerName { get; set; }
    public System.Guid ServerFolderId { get; set; }
    public bool IsEnabled { get; set; }
    public int SV_Type { get; set; }
    public int VersionMajor { get; set; }
    public int VersionMinor { get; set; }
    public string Provider { get; set; }
    public short PriorityAdjust { get; set; }
    public short NetType { get; set; }
    public int NetSubType { get; set; }
    public int SV_Flags { get; set; }
    public string Security { get; set; }
    public int Security2 { get; set; }
    public System.DateTime DateChecked { get; set; }
    public string AgentReg1 { get; set; }
    public string AgentReg2 { get; set; }
    public string DBReg1 { get; set; }
    public string DBReg2 { get; set; }
    public string DomainName { get; set; }
    public int CertFindType { get; set; }
    public string CertMatchValue { get; set; }
    public string ClientId { get; set; }
    public int ServiceConfigFlags { get; set; }
    public int LicensedUse { get; set; }
    public int ProductUse { get; set; }
    public short MaxFileCopies { get; set; }
    public float MaxDiskBusy { get; set; }
    public float SystemLimitBytesPerMS { get; set; }
    public float SystemLimitPercentOfNet { get; set; }
    public string AgentTracePath { get; set; }
    public int AgentOptions { get; set; }
    public string ServiceVersion { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    public short StorageType { get; set; }
    public string StorageAccessName { get; set; }
    public string SendIPAddress { get; set; }
    public System.Guid FtpProfileId { get; set; }
    public short HistoryRetention { get; set; }
    public int MaxBlockSizeK { get; set; }
    public short TimeoutSeconds { get; set; }
    public float DestLimitBytesPerMS { get; set; }

    public virtual ICollection<AgentAdapter> AgentAdapters { get; set; }
    public virtual ICollection<AgentConfig> AgentConfigs { get; set; }
    public virtual ICollection<AgentConnection> AgentConnections { get; set; }
    public virtual ICollection<AgentConnection> AgentConnections1 { get; set; }
    public virtual ICollection<AgentConnection> AgentConnections2 { get; set; }
    public virtual ICollection<EndpointRootPath> EndpointRootPaths { get; set; }
    /// <summary>
    /// ServerFolder is the related folder record and ServerFolderId holds its key. Nothing in this
    /// class keeps the two in step.
    /// </summary>
    public virtual ServerFolder ServerFolder { get; set; }
    public virtual ICollection<Volume> Volumes { get; set; }
    public virtual ICollection<Volume> Volumes1 { get; set; }

    #region IIdentifier [for type safety]
    /// <summary>
    /// This is an explicit implementation, so Id is reachable only through an
    /// IIdentifier&lt;int&gt; reference, where reads and writes go straight to ServerId.
    /// </summary>
    int IIdentifier<int>.Id {
      get { return ServerId; }
      set { ServerId = value; }
    } //Id
    #endregion IIdentifier [for type safety]
  } //class Server

} //namespace MFTDbHubLib
