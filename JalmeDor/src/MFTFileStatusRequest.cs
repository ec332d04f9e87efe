/*
 * Carries one query or command as a data contract. CommandType selects the operation, and the
 * Flags bit set narrows or widens what comes back. The other members supply ids, a date window, a
 * record range, sort fields and requester details, and each command reads only the ones it needs.
 * Members are serialized in ascending DataMember Order, with gaps left between groups. The date
 * setters drop the time-zone kind of any value assigned, and ToString turns the request into a
 * multi-line log text that leaves out empty optional parts and never prints the content of
 * RequesterGroups.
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
  public class MFTFileStatusRequest
    {
    /// <summary>
    /// The explicit values fix each command's number, but DataContractSerializer writes enum
    /// members by name, so renaming a member changes the wire form just as renumbering would. A
    /// receiver that meets a name it does not know fails to deserialize the message.
    /// </summary>
    public enum CommandTypes
      {
      /// <summary>
      /// Value 0 is the enum default, so a request whose CommandType is never assigned is a
      /// QueryFileStates request.
      /// </summary>
      QueryFileStates    = 0,
      QueryCompleted     = 1,
      QueryInstances     = 2,
      QueryAlerts        = 3,
      QueryVolumes       = 4,
      QueryRootPaths     = 5,
      QueryMachines      = 6,
      QueryRuleSets      = 7,
      Subscribe          = 8,
      Unsubscribe        = 9,
      QuerySubfolders    = 10,
      QueryJobStatistics = 11,
      QueryHubStatistics = 12,
      QueryPending       = 13
      }

    /// <summary>
    /// Each member is a single distinct bit, so members combine with bitwise OR and are tested with
    /// a mask. For example, ReturnFiles | IncludeDeleted is 0x20 + 0x40 = 0x60 (96), and because of
    /// the Flags attribute, ToString on that value gives "ReturnFiles, IncludeDeleted".
    /// </summary>
    [Flags]
    public enum MFTFileStatusRequest_Flags
      {
      /// <summary>
      /// None sets no bit, so a mask test such as (Flags &amp; X) != 0 is false for every X when
      /// Flags is None.
      /// </summary>
      None                     = 0x00000000,   // 0
      ReturnUnresolvedAlerts   = 0x00000001,   // 1
      ReturnResolvedAlerts     = 0x00000002,   // 2
      ExcludeAlertTypeList     = 0x00000004,   // 4
      CommandTextFilters       = 0x00000008,   // 8
      IncludeQueuedActions     = 0x00000010,   // 16
                    
      ReturnFiles              = 0x00000020,   // 32
      IncludeDeleted           = 0x00000040,   // 64
      ContinueRequest          = 0x00000080,   // 128

      /// <summary>
      /// These are independent bits that can be set in any mix; asking for adds and deletes
      /// together is 0x100 | 0x400 = 0x500 (1280).
      /// </summary>
      IncludeAdds              = 0x00000100,   // 256
      IncludeReplaced          = 0x00000200,   // 512
      IncludeDeletes           = 0x00000400,   // 1024
      IncludeAlters            = 0x00000800,   // 2048
      IncludeStatusChanges     = 0x00001000,   // 4096
      ProcessSubfolders        = 0x00002000,   // 8192
      DBUpdates                = 0x00004000,   // 16384
      IncludeOther             = 0x00008000,   // 32768
      
      OnlySystemAlerts         = 0x00010000,   // 65536
      FromEndpoint             = 0x00020000,   // 131072
      DisplayOnlyDetails       = 0x00040000,   // 262144
      QueryPendingActions      = 0x00080000,   // 524288
      QueryPendingFolderScans  = 0x00100000,   // 1048576
      QueryPendingStateScans   = 0x00200000,   // 2097152
      SkipDisabledJobs         = 0x00400000,   // 4194304
      SkipOpenFileRetries      = 0x00800000,   // 8388608
      }


    // ----------------------------------------
    // Message members

    // ----------------------------------------
    [DataMember( Order = 1  )]
    public Guid RequestId { get; set; }                                                // MessageID - used to associate reply with request

    [DataMember( Order = 2  )]
    public Guid RootPathId { get; set; }                                               // FROM - used to determine which rootpath has been requested

    [DataMember( Order = 3  )]
    public Guid RuleSetId { get; set; }                                                // which rule set is being reported on (using any valid folder within it)

    [DataMember( Order = 4  )]
    public int VolumeId { get; set; }

    [DataMember( Order = 5  )]
    public long ParentFolderId { get; set; }

    [DataMember( Order = 6  )]
    public long InstanceId { get; set; }

    [DataMember( Order = 7  )]
    public string SubfolderPath { get; set; }

    /// <summary>
    /// Holds any combination of MFTFileStatusRequest_Flags bits and starts as None (0) when never
    /// assigned.
    /// </summary>
    [DataMember( Order = 8 )]
    public MFTFileStatusRequest_Flags Flags { get; set; }                              // used to request only certain types of responses

    [DataMember( Order = 9  )]
    public SPIBase.SPIProgramIds RequesterProgramType { get; set; }                    // diagnostic intent only

    [DataMember( Order = 10 )]
    public Guid RequesterJobId { get; set; }

    [DataMember( Order = 11 )]
    public string RequesterUserId { get; set; }                                        // diagnostic intent only

    [DataMember( Order = 12 )]
    public string RequesterMachine { get; set; }                                       // diagnostic intent only

    [DataMember( Order = 13 )]
    public string RequesterGroups { get; set; }                                        // diagnostic intent only

    [DataMember( Order = 14 )]
    public Guid RequesterConnectorId { get; set; }

    [DataMember( Order = 15 )]
    public string RequesterCultureId { get; set; }                                     // diagnostic intent only

    /// <summary>
    /// Order jumps from 15 to 30 here; only the relative order of the Order values decides where
    /// each element is placed in the serialized message.
    /// </summary>
    [DataMember( Order = 30 )]
    public CommandTypes CommandType { get; set; }

    [DataMember( Order = 31)]
    public string CommandText { get; set; }

    /// <summary>
    /// The initializer sets the field directly and bypasses the setter, so this default keeps
    /// whatever DateTimeKind SPIBase.DBDateZero has. DataContractSerializer does not run field
    /// initializers when it builds an object, so a deserialized request takes LowDate from the
    /// message.
    /// </summary>
    private DateTime _LowDate  = SPIBase.DBDateZero;
    /// <summary>
    /// SpecifyKind only relabels the value as Unspecified and leaves the ticks alone: a UTC 12:00
    /// stays 12:00 and is not converted to local time, so the serialized value carries no offset.
    /// </summary>
    [DataMember( Order = 32)]
    public DateTime LowDate  { get { return _LowDate;  }  set { _LowDate  = DateTime.SpecifyKind( value, DateTimeKind.Unspecified ); } }

    /// <summary>
    /// With the LowDate default, a request that never sets either date carries the range from
    /// SPIBase.DBDateZero to SPIBase.DBDateSafeMax; the setter strips the kind the same way
    /// LowDate's does.
    /// </summary>
    private DateTime _HighDate = SPIBase.DBDateSafeMax;
    [DataMember( Order = 33 )]
    public DateTime HighDate { get { return _HighDate; }  set { _HighDate = DateTime.SpecifyKind( value, DateTimeKind.Unspecified ); } }

    [DataMember( Order = 34)]
    public int RangeStart { get; set; }                                                // when using continued queries, the NumTotalInternalRecords value from a previous reply

    [DataMember( Order = 35)]
    public int RangeNumRecords { get; set; }


    // ----------------------------------------
    // for Updating alert states
    [DataMember( Order = 40 )]
    public int ServerId { get; set; }

    [DataMember( Order = 41 )]
    public long FileId { get; set; }                                                   // if tied to specific file or folder

    [DataMember( Order = 42 )]
    public SPIBase.EventSeverity EventSeverity { get; set; }

    [DataMember( Order = 43 )]
    public string AlteredBy { get; set; }

    /// <summary>
    /// May be null or empty; ToString prints the list only when it has at least one entry.
    /// </summary>
    [DataMember( Order = 44 )]
    public List<SortFieldEntry> SortFieldList { get; set; }

    // ----------------------------------------
    // for Queued Actions
    [DataMember( Order = 45 )]
    public Guid GroupId { get; set; }                                                  // for connector to easily group actions based on copy source



    // ----------------------------------------
    // 2.05 ADDITIONS
    // ----------------------------------------
    [DataMember( Order = 46 )]
    public long ExecId { get; set; }

    [DataMember( Order = 47 )]
    public int TotalItemsReported { get; set; }

    [DataMember( Order = 48 )]
    public int RootGroupId { get; set; }

    /// <summary>
    /// Null is allowed here, and ToString skips a null list.
    /// </summary>
    [DataMember( Order = 50 )]
    public List<FileIdLocation> FileIdLocationList { get; set; }


    // ----------------------------------------
    public override string ToString()
      {
      // 2048 is only the starting capacity; the StringBuilder grows if the text runs longer.
      var rs = new StringBuilder( 2048 );
      rs.Append( "MFTFileStatusRequest " );
      rs.AppendFormat( "CommandType={0}", CommandType );
      rs.AppendFormat( ", RequestId={0}", RequestId );
      rs.Append( Environment.NewLine );


      // The n0 format adds group separators and no decimals using the current culture; for
      // example, 1234567 prints as 1,234,567 under an English culture.
      rs.AppendFormat( "    ServerId={0:n0}", ServerId );
      rs.AppendFormat( ", RootPathId={0}", RootPathId );
      rs.Append( Environment.NewLine );


      rs.AppendFormat( "    VolumeId={0:n0}", VolumeId );
      rs.AppendFormat( ", ParentFolderId={0:n0}", ParentFolderId );
      rs.AppendFormat( ", FileId={0:n0}", FileId );
      rs.AppendFormat( ", InstanceId={0:n0}", InstanceId );
      rs.AppendFormat( ", RootGroupId={0:n0}", RootGroupId );

      // Each location goes on its own indented line through the entry's own ToString; an empty
      // list adds nothing before the closing line break.
      if( FileIdLocationList != null )
        {
        foreach( var fid in FileIdLocationList )
          {
          rs.Append( Environment.NewLine );
          rs.Append( "    " + fid.ToString() );
          }
        }

      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    GroupId={0}", GroupId );
      rs.AppendFormat( ", ExecId={0:n0}", ExecId );
      rs.Append( Environment.NewLine );

      rs.Append( "    " );
      rs.AppendFormat( "SubfolderPath={0}", SubfolderPath );
      rs.Append( Environment.NewLine );

      // With the Flags attribute, this prints as a comma-separated list of set names, so 0x60
      // shows as ReturnFiles, IncludeDeleted. A value containing a bit with no name prints as a
      // plain number instead.
      rs.AppendFormat( "    Flags={0}", Flags );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    RequesterProgramType={0}", RequesterProgramType );
      rs.AppendFormat( ", RequesterConnectorId={0}", RequesterConnectorId );
      rs.AppendFormat( ", RuleSetId={0}", RuleSetId );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    RequesterUserId={0}", RequesterUserId );
      rs.AppendFormat( ", RequesterMachine={0}", RequesterMachine );
      rs.AppendFormat( ", RequesterJobId={0}", RequesterJobId );
      rs.Append( Environment.NewLine );

      // Dates use an explicit year-first pattern with seconds and a 24-hour clock, and the kind is
      // not shown.
      rs.AppendFormat( "    LowDate={0:yyyy-MM-dd HH:mm:ss}", LowDate );
      rs.AppendFormat( ", HighDate={0:yyyy-MM-dd HH:mm:ss}", HighDate );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    RangeStart={0:n0}", RangeStart );
      rs.AppendFormat( ", RangeNumRecords={0:n0}", RangeNumRecords );

      rs.AppendFormat( ", EventSeverity={0}", EventSeverity );
      rs.AppendFormat( ", AlteredBy={0}", AlteredBy );

      // Only whether RequesterGroups holds text is logged, never its content; null and empty both
      // count as none.
      if( (RequesterGroups ?? string.Empty).Length == 0 )
        rs.Append( ", RequesterGroups=(none)" );
      else
        rs.Append( ", RequesterGroups=(present)" );

      if( SortFieldList != null && SortFieldList.Count > 0 )
        {
        rs.Append( Environment.NewLine );
        rs.Append( "   SortFieldList: " );
        foreach( var item in SortFieldList )
          {
          rs.Append( item.ToString() );
          rs.Append( "; " );
          }
        // Every entry was followed by "; ", so cutting two characters removes the last separator:
        // entries A and B give "A; B". This runs only inside the Count > 0 check, so a separator
        // is always there to remove.
        rs.Length = rs.Length - 2;
        }

      // CommandText gets its own line only when it is non-null and non-empty.
      if( (CommandText ?? string.Empty).Length > 0 )
        {
        rs.Append( Environment.NewLine );
        rs.AppendFormat( "    CommandText={0}", CommandText );
        }

      return rs.ToString();
      }

    }
  }
