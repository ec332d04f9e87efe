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
  // Message  sent from MFT File IO Hub(s) to Connector(s) 
  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
  public class MFTHubResponse
    {
    /// <summary>
    /// Not marked Flags, and only None is defined, so any other value prints as a bare number.
    /// </summary>
    public enum MFTHubResponse_Flags
      {
      None           = 0,   // 0x00000000
      }


    // ----------------------------------------
    // Message members
    [DataMember( Order = 1 )]
    public Guid RequestId { get; set; }                       // used to associate reply with request

    /// <summary>
    /// A short, so ids must fit in -32768..32767.
    /// </summary>
    [DataMember( Order = 2 )]
    public short ReplyHubId { get; set; }                     // some requests may be non-specific to a particular ruleset or rootpath or computer/volume but still needs to be associated with a hub for diagnostics

    [DataMember( Order = 3 )]
    public MFTHubRequest.RequestTypes RequestType { get; set; }

    [DataMember( Order = 4 )]
    public MFTHubResponse_Flags Flags { get; set; }

    [DataMember( Order = 5 )]
    public string HubVersionString { get; set; }             // so connector can act accordingly with newer versions

    /// <summary>
    /// A long here, while the RangeStart it feeds back to is an int, so values above int.MaxValue
    /// cannot be sent back unchanged.
    /// </summary>
    [DataMember( Order = 6 )]
    public long RangeNext { get; set; }                      // when using continued queries, the NumTotalInternalRecords value from a previous reply

    /// <summary>
    /// A plain field with no DataMember, so it never goes over the wire; only MELRADEXExData and
    /// Message reach the other side.
    /// </summary>
    public SPIException MELRADEXEx;

    /// <summary>
    /// Order 7 is not used, so a new member can take it without shifting any other element.
    /// </summary>
    [DataMember( Order = 8 )]                                // Only present if why is some input failing
    public string Message { get; set; }

    [DataMember( Order = 9 )]
    public bool IsWarning { get; set; }                      // the message contains criticality info

    [DataMember( Order = 10 )]
    public Guid RequesterConnectorId { get; set; }           // Allows us to match up Hub with a Connector on the same machine for diagnostics


    [DataMember( Order = 21 )]
    public Guid ReplyGuid1 { get; set; }                     // MasterHubGuid, GroupId most recent action

    [DataMember( Order = 22 )]
    public Guid ReplyGuid2 { get; set; }                     // RuleSetId

    [DataMember( Order = 23 )]
    public List<Guid> GuidList { get; set; }                 // Various lists of guids for various requests

    [DataMember( Order = 24 )]
    public List<long> LongList { get; set; }                 // Various lists of ids for various requests

    [DataMember( Order = 25 )]
    public string MasterHubName { get; set; }                // Name of master's database directory

    [DataMember( Order = 26 )]
    public MELRADEXExceptionData MELRADEXExData { get; set; }             // Only present if Message is missing and we couldn't put the exception message into 'Message'

    // ----------------------------------------
    public override string ToString()
      {
      var rs = new StringBuilder( 2048 );
      rs.Append( "MFTHubResponse " );
      rs.AppendFormat( "RequestType={0}", RequestType );
      rs.AppendFormat( ", ReplyHubId={0}", ReplyHubId );
      rs.AppendFormat( ", RequestId={0}", RequestId );
      rs.AppendFormat( ", RequesterConnectorId={0}", RequesterConnectorId );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    HubVersionString={0}", HubVersionString );
      rs.AppendFormat( ", Flags={0}", Flags );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    ReplyGuid1={0}", ReplyGuid1 );
      rs.AppendFormat( ", ReplyGuid2={0}", ReplyGuid2 );
      rs.AppendFormat( ", MasterHubName={0}", MasterHubName );
      rs.AppendFormat( ", RangeNext={0:n0}", RangeNext );
      rs.Append( Environment.NewLine );

      rs.AppendFormat( "    IsWarning={0}", IsWarning );
      rs.AppendFormat( ", Message={0}", Message );

      // The Count check makes sure at least one "; " was written before the trim below.
      if( GuidList != null && GuidList.Count > 0 )
        {
        rs.Append( Environment.NewLine );
        rs.Append( "    GuidList=" );

        foreach( var guid in GuidList )
          {
          rs.AppendFormat( "{0}; ", guid );
          }
        // Removes the trailing "; " after the last Guid.
        rs.Length = rs.Length - 2;
        }

      if( LongList != null && LongList.Count > 0 )
        {
        rs.Append( Environment.NewLine );
        rs.Append( "    LongList=" );
        foreach( var val in LongList )
          {
          rs.AppendFormat( "{0:n0}; ", val );
          }
        // Removes the trailing "; " after the last value.
        rs.Length = rs.Length - 2;
        }

      // Printed only when present, after everything else.
      if( MELRADEXExData != null )
        {
        rs.Append( Environment.NewLine );
        rs.Append( "    MELRADEXExData: " );
        rs.Append( MELRADEXExData.ToString() );
        }

      return rs.ToString();
      }
    }
  }
