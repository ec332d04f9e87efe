/*
 * Carries one hub operation as a data contract. RequestType says which operation is meant, and the
 * other members are filled in only as that operation needs: target ids, a date filter, a guid
 * list, source and destination paths, booleans, file state updates, load statistics or a volume
 * model. Requester members identify the caller. ClientVersionInt is not serialized and derives a
 * number from ClientVersionString on each read. ToString produces a multi-line log text that shows
 * optional lists, text and paths only when present, and reports RequesterGroups only as present or
 * absent.
 */
using LandaRia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;


namespace JalmeDor
  {
  // ===================================================================================================
  // ===================================================================================================
  // Message  sent from Connector(s) to MFT File IO Hub(s)
  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
  public class MFTHubRequest
    {
    /// <summary>
    /// Values are explicit and not contiguous: 3 to 14, 47 and 56 have no member.
    /// DataContractSerializer writes enum members by name, so renaming any member changes what goes
    /// on the wire even though its number stays the same.
    /// </summary>
    public enum RequestTypes
      {
      Connect                            = 1,
      SubscribeToUIUpdates               = 2,
      EnableRuleSet                      = 15,
      DisableRuleSet                     = 16,
      EnbleAllRuleSets                   = 17,
      DisableAllRuleSets                 = 18,
      RefreshHubList                     = 19,
      ReScanFolder                       = 20,
      HubFolderScanRequests              = 21,
      SatisfyAlerts                      = 22,
      RetryAlerts                        = 23,
      DisableRootPath                    = 24,
      EnableRootPath                     = 25,
      NewServerId                        = 26,
      NewVolumeId                        = 27,
      ReScanRuleSet                      = 28,
      DisableServer                      = 29,
      EnableServer                       = 30,
      CopyMirror                         = 31,
      CopyRecentMaster                   = 32,
      CopyDifferingMaster                = 33,
      RestoreMirror                      = 34,
      RestoreDiffering                   = 35,
      RestoreRecent                      = 36,
      EnableRuleSetNoActions             = 37,
      EnableServerNoActions              = 38,
      EnableRootPathNoActions            = 39,
      UpdateVolume                       = 40,
      ScheduleStart                      = 41,
      ScheduleHold                       = 42,
      ScheduleSkipStep                   = 43,
      ResetRuleSetStatistics             = 44,
      Disconnect                         = 45,
      HubStateScanRequests               = 46,
                    
      HubData                            = 48,
      HubRefreshRuleSets                 = 49,
      ScanStates                         = 50,
      AddVolume = 51,
      DetailedStatus = 52,
      DisableActions = 53,
      DisableRootPathBlockActions = 54,
      DisableServerActions = 55,
      GetStatus = 57,
      HistoryChanged = 58,
      /// <summary>
      /// None is listed late but has value 0, the enum default, so a new MFTHubRequest whose
      /// RequestType is never set carries None.
      /// </summary>
      None = 0,
      SetJobDisable = 59,
      SetJobEnable = 60,
      SetJobGroupDisable = 61,
      SetJobGroupEnable = 62,
      SetTriggerDisable = 63,
      SetTriggerEnable = 64,
      SetVolumeSettings = 65,
      }




    // ----------------------------------------
    // Message members
    [DataMember( Order = 1 )]
    public Guid RequestId { get; set; }                                                    // TO

    [DataMember( Order = 2 )]
    public RequestTypes RequestType { get; set; }                                          // determines what fields are to be set, what message options to affect, etc



    // ----------------------------------------
    [DataMember( Order = 3 )]
    public Guid RootPathId { get; set; }                                                   // If connector doesn't specify RuleSetId, applies to all rulesets in rootpath, else the one rule set

    [DataMember( Order = 4 )]
    public Guid RuleSetId { get; set; }                                                    // applies to all rulesets in rootpath, unless specified

    [DataMember( Order = 5 )]
    public int ServerId { get; set; }                                                      // Identifies system that volume is on, unique per VolumeId

    [DataMember( Order = 6 )]
    public int VolumeId { get; set; }                           // if not 0, just want data for specified volume

    [DataMember( Order = 7 )]
    public long FileId { get; set; }                                                       // identifies protected resource being processed

    [DataMember( Order = 8 )]
    public long InstanceId { get; set; }                                                   // identifies last file state update that requested was generated on



    // ----------------------------------------
    private DateTime _DateFilter;
    /// <summary>
    /// The backing field has no initializer, so DateFilter starts as DateTime.MinValue. The setter
    /// relabels any assigned value as Unspecified without shifting its ticks, like the date members
    /// of MFTFileStatusRequest.
    /// </summary>
    [DataMember( Order = 20 )]
    public DateTime DateFilter  { get { return _DateFilter;  }  set { _DateFilter = DateTime.SpecifyKind( value, DateTimeKind.Unspecified );  } }

    /// <summary>
    /// May be null; ToString prints it only when it has entries, on the same line as DateFilter.
    /// </summary>
    [DataMember( Order = 22 )]
    public List<Guid> GuidList { get; set; }                                               // for adding/removing guids from processing

    [DataMember( Order = 23 )]
    public string CommandText { get; set; }                                                // Extended command types use it

    [DataMember( Order = 24 )]
    public string SourcePath { get; set; }                                                 // For restore actions, where files are to be copied from

    [DataMember( Order = 25 )]
    public string DestinationPath { get; set; }                                            // For restore actions, where files are to be restored to



    // ----------------------------------------
    [DataMember( Order = 30 )]
    public bool RestorePermissions { get; set; }

    /// <summary>
    /// A plain bool here, unlike the ProcessSubfolders bit in MFTFileStatusRequest_Flags.
    /// </summary>
    [DataMember( Order = 31 )]
    public bool ProcessSubfolders { get; set; }

    [DataMember( Order = 32 )]
    public bool PreserveLocks { get; set; }

    [DataMember( Order = 33 )]
    public Guid GroupId { get; set; }                                                      // used to group actions for state updates

    /// <summary>
    /// ToString does not print this list, so the log text gives no count of the updates a request
    /// carried.
    /// </summary>
    [DataMember( Order = 34 )]
    public List<FileStateChange> FileStateUpdates { get; set; }                           // state updates

    /// <summary>
    /// Null unless set; when present, ToString appends its own ToString output on a new line.
    /// </summary>
    [DataMember( Order = 35 )]
    public SystemLoadStats SystemLoadStats { get; set; }                                   // a client application, like an MFTConnector, will periodically send these



    // ----------------------------------------
    // diagnostics
    [DataMember( Order = 40 )]
    public SPIBase.SPIProgramIds RequesterProgramType { get; set; }

    [DataMember( Order = 41 )]
    public string RequesterUserId { get; set; }     // must be domain\user format. Used to determine access level

    [DataMember( Order = 42 )]
    public string RequesterMachine { get; set; }    // Allows us to match up Hub with a Connector on the same machine for diagnostics

    [DataMember( Order = 43 )]
    public string RequesterGroups { get; set; }

    [DataMember( Order = 44 )]
    public Guid RequesterConnectorId { get; set; }  // LowCost, 1 per instance rather than 1 per mio requests

    /// <summary>
    /// Version text as sent by the client; ClientVersionInt is derived from it.
    /// </summary>
    [DataMember( Order = 45 )]
    public string ClientVersionString { get; set; }

    /// <summary>
    /// Has no DataMember attribute, so it is never serialized; each side computes it from
    /// ClientVersionString through SPIBase.ConvertVersionStringToBytes and then
    /// SPIBase.ConvertBytesToInt.
    /// </summary>
    public int ClientVersionInt
      {
      get
        {
        // Nothing is cached: every read converts the current string again, so assigning
        // ClientVersionString changes the next result.
        return SPIBase.ConvertBytesToInt( SPIBase.ConvertVersionStringToBytes( ClientVersionString ) );
        }
      }

    [DataMember( Order = 46 )]
    public string RequesterCultureId { get; set; }

    [DataMember( Order = 47 )]
    public Guid DBGuid { get; set; }





    // ----------------------------------------
    [DataMember( Order = 53 )]
    public MFTVolumeModel VolumeModel { get; set; }

    [DataMember( Order = 54 )]
    public int RootGroupId { get; set; }                                                   // The GroupId of the rootpath for mirroring

    // ----------------------------------------
    public override string ToString()
      {
      // 2048 is only the starting capacity; the StringBuilder grows if the text runs longer.
      var rs = new StringBuilder( 2048 );
      rs.Append( "MFTHubRequest " );
      rs.AppendFormat( "RequestType={0}", RequestType );
      rs.AppendFormat( ", RequestId={0}", RequestId );
      rs.AppendFormat( ", ProcessSubfolders={0}", ProcessSubfolders );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    ClientVersionString={0}", ClientVersionString );
      rs.AppendFormat( ", RequesterProgramType={0}", RequesterProgramType );
      rs.AppendFormat( ", RequesterUserId={0}", RequesterUserId );
      rs.AppendFormat( ", RequesterMachine={0}", RequesterMachine );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    RequesterConnectorId={0}", RequesterConnectorId );
      rs.AppendFormat( ", DBGuid={0}", DBGuid );

      // Only whether RequesterGroups holds text is logged, never its content; null and empty both
      // count as none.
      if( (RequesterGroups ?? string.Empty).Length == 0 )
        rs.Append( ", RequesterGroups=(none)" );
      else
        rs.Append( ", RequesterGroups=(present)" );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    RootPathId={0}", RootPathId );
      rs.AppendFormat( ", RuleSetId={0}", RuleSetId );
      rs.AppendFormat( ", ServerId={0:n0}", ServerId );
      rs.AppendFormat( ", VolumeId={0:n0}", VolumeId );
      rs.AppendFormat( ", GroupId={0}", GroupId );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    FileId={0:n0}", FileId );
      rs.AppendFormat( ", RootGroupId={0:n0}", RootGroupId );
      rs.AppendFormat( ", InstanceId={0:n0}", InstanceId );
      rs.AppendFormat( ", RestorePermissions={0}", RestorePermissions );
      rs.AppendFormat( ", PreserveLocks={0}", PreserveLocks );
      rs.Append( Environment.NewLine );

      // DateFilter uses the default DateTime format of the current culture, unlike the fixed
      // pattern used for dates elsewhere, and an unset value shows DateTime.MinValue.
      rs.AppendFormat( "    DateFilter={0}", DateFilter );
      if( GuidList != null && GuidList.Count > 0 )
        {
        rs.Append( ", GuidList=" );
        foreach( var guid in GuidList )
          {
          rs.AppendFormat( "{0}; ", guid );
          }
        // Every guid was followed by "; ", so cutting two characters drops the last separator;
        // this runs only when the list has at least one entry.
        rs.Length = rs.Length - 2;
        }

      // CommandText gets its own line only when it is non-null and non-empty.
      if( (CommandText ?? string.Empty).Length > 0 )
        {
        rs.Append( Environment.NewLine );
        rs.AppendFormat( "    CommandText={0}", CommandText );
        }

      // Paths are printed whenever they are non-null, so an empty path still gives a line with
      // nothing after the equals sign, while CommandText also needs at least one character.
      if( SourcePath != null )
        {
        rs.Append( Environment.NewLine );
        rs.AppendFormat( "    SourcePath={0}", SourcePath );
        }

      if( DestinationPath != null )
        {
        rs.Append( Environment.NewLine );
        rs.AppendFormat( "    DestinationPath={0}", DestinationPath );
        }

      // The statistics object formats itself, and its text starts on a fresh line after the last
      // optional part.
      if( this.SystemLoadStats != null )
        {
        rs.Append( Environment.NewLine );
        rs.Append( this.SystemLoadStats.ToString() );
        }

      return rs.ToString();
      }


    }
  }
