/*
 * Holds the counters and times of one job execution as a data contract, carrying ExecId, GroupId
 * and RuleSetId alongside item, folder, compare, byte, error and exception counts and a plain int
 * Flags. The properties are settable with no logic except the two time setters, which relabel
 * assigned values as Unspecified. ToString formats every serialized member for a log with group
 * separators and a fixed date pattern. ClassSize returns a fixed byte total built from sizeof
 * constants, and Clone returns a copy that shares no state with the original.
 */
using SPIStdEnumLib;
using LandaRia;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;


namespace JalmeDor
  {
  /// <summary>
  /// DataContractSerializer matches a contract by its name and namespace, so both ends must use
  /// this exact namespace for the statistics to be read back.
  /// </summary>
  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
  public class MFTJobStatistics
    {

    #region StorageProperties

    // Always logging - Mirror, Recent, MostCurrent File State comparisons + last actions for those files
    // Updated for a particular job when Master reports that a file comparison was done
    // When copy operation is done, last action for file updated


    [DataMember( Order = 1 )]
    public long ExecId { get; set; }

    [DataMember( Order = 2 )]
    public Guid GroupId { get; set; }

    [DataMember( Order = 3 )]
    public Guid RuleSetId { get; set; }


    [DataMember( Order = 4 )]
    public int NumExceptions { get; set; }

    [DataMember( Order = 5 )]
    public int NumErrors { get; set; }


    [DataMember( Order = 6 )]
    public long FoldersScanned { get; set; }

    [DataMember( Order = 7 )]
    public long FileStateCompares { get; set; }

    [DataMember( Order = 8 )]
    public long ItemsScanned { get; set; }

    [DataMember( Order = 9 )]
    public long BytesTransmitted { get; set; }

    [DataMember( Order = 10 )]
    public long DeltaLocalBytes { get; set; }                        // Total number of bytes that would be transmitted if this is a mirror operation

    [DataMember( Order = 11 )]
    public long LogicalBytesCopied { get; set; }                     // Total number of bytes that is logically different than this is a copying operation

    [DataMember( Order = 12 )]
    public long DataBytesCopied { get; set; }                        // Total number of data bytes copied during a copying or mirroring operation


    /// <summary>
    /// A plain int rather than an enum, so ToString prints it as a decimal number.
    /// </summary>
    [DataMember( Order = 13 )]
    public int Flags { get; set; }


    [DataMember( Order = 14 )]
    public long ItemsAltered { get; set; }


    [DataMember( Order = 15 )]
    public long ItemsReplaced { get; set; }


    [DataMember( Order = 16 )]
    public long ItemsAdded { get; set; }

    /// <summary>
    /// No initializer, so an end time that is never assigned is DateTime.MinValue.
    /// </summary>
    private DateTime _JobEnd;
    /// <summary>
    /// SpecifyKind keeps the ticks and only drops any UTC or Local label, so the time written is
    /// the time assigned.
    /// </summary>
    [DataMember( Order = 17 )]
    public DateTime JobEnd { get { return _JobEnd; }  set { _JobEnd = DateTime.SpecifyKind( value, DateTimeKind.Unspecified ); } }

    private DateTime _JobStart;
    /// <summary>
    /// Same rule as JobEnd: no initializer, so the default is DateTime.MinValue, and assigned
    /// values keep their ticks but lose their kind.
    /// </summary>
    [DataMember( Order = 18 )]
    public DateTime JobStart { get { return _JobStart; }  set { _JobStart = DateTime.SpecifyKind( value, DateTimeKind.Unspecified ); } }



    // 2.14
    [DataMember( Order = 19 )]
    public long ItemsDeleted { get; set; }

    /// <summary>
    /// Serialized like the other members, and ToString prints it on the first line beside the ids.
    /// </summary>
    [DataMember( Order = 20 )]
    public bool ExecIdDeleted { get; set; }






    #endregion StorageProperties

    public override string ToString()
      {
      var rs = new StringBuilder( 2048 );

      // n0 adds culture group separators and no decimals; for example, ExecId 1500000 prints as
      // 1,500,000 under an English culture.
      rs.AppendFormat( "MFTJobStatistics ExecId={0:n0}", ExecId );
      rs.AppendFormat( ", GroupId={0}", GroupId );
      rs.AppendFormat( ", RuleSetId={0}", RuleSetId );
      rs.AppendFormat( ", ExecIdDeleted={0}", ExecIdDeleted );
      rs.Append( Environment.NewLine );

      rs.Append( "    " );
      // Both times use an explicit year-first pattern with seconds and a 24-hour clock, so start
      // and end line up on one log line.
      rs.AppendFormat( "JobStart={0:yyyy-MM-dd HH:mm:ss}", JobStart );
      rs.AppendFormat( ", JobEnd={0:yyyy-MM-dd HH:mm:ss}", JobEnd );
      rs.Append( Environment.NewLine );

      rs.Append( "    " );
      rs.AppendFormat( "ItemsAdded={0:n0}", ItemsAdded );
      rs.AppendFormat( ", ItemsReplaced={0:n0}", ItemsReplaced );
      rs.AppendFormat( ", ItemsDeleted={0:n0}", ItemsDeleted );
      rs.AppendFormat( ", ItemsAltered={0:n0}", ItemsAltered );
      rs.Append( Environment.NewLine );

      rs.Append( "    " );
      rs.AppendFormat( "ItemsScanned={0:n0}", ItemsScanned );
      rs.AppendFormat( ", FoldersScanned={0:n0}", FoldersScanned );
      rs.AppendFormat( ", FileStateCompares={0:n0}", FileStateCompares );
      rs.AppendFormat( ", NumErrors={0:n0}", NumErrors );
      rs.AppendFormat( ", NumExceptions={0:n0}", NumExceptions );
      rs.Append( Environment.NewLine );

      rs.Append( "    " );
      rs.AppendFormat( "BytesTransmitted={0:n0}", BytesTransmitted );
      rs.AppendFormat( ", LogicalBytesCopied={0:n0}", LogicalBytesCopied );
      rs.AppendFormat( ", DataBytesCopied={0:n0}", DataBytesCopied );
      rs.AppendFormat( ", DeltaLocalBytes={0:n0}", DeltaLocalBytes );

      // Flags is an int, so it prints as its decimal value with no names.
      rs.AppendFormat( ", Flags={0}", Flags );
      return rs.ToString();
      }



    /// <summary>
    /// Sums fixed sizeof constants, so the result never depends on an instance: 8 for ExecId, 16
    /// for each Guid counted as two longs, 4 for each int, 8 for each other long and for each
    /// DateTime, plus one int of padding, 160 in all. Adding or removing members leaves this sum
    /// unchanged unless the expression is edited too.
    /// </summary>
    public int ClassSize { get { return
              sizeof( long )                                                              // ExecId                long         8     8
            + 2 * sizeof( long )                                                          // GroupId               byte[16]    16    24
            + 2 * sizeof( long )                                                          // RuleSetId             byte[16]    16    40
            + sizeof( int )                                                               // NumExceptions         int          4    44
            + sizeof( int )                                                               // NumErrors             int          4    48
            + sizeof( long )                                                              // FoldersScanned        long         8    56
            + sizeof( long )                                                              // FileStateCompares     long         8    64
            + sizeof( long )                                                              // ItemsScanned          long         8    72
            + sizeof( long )                                                              // BytesTransmitted      long         8    80
            + sizeof( long )                                                              // DeltaLocalBytes       long         8    88
            + sizeof( long )                                                              // LogicalBytesCopied    long         8    96
            + sizeof( long )                                                              // DataBytesCopied       long         8   104
            + sizeof( long )                                                              // JobEnd                long         8   112
            + sizeof( long )                                                              // JobStart              long         8   120

            + sizeof( int  )                                                              // Flags                 int          4   124
            + sizeof( long )                                                              // ItemsAltered          long         8   132
            + sizeof( long )                                                              // ItemsReplaced         long         8   140
            + sizeof( long )                                                              // ItemsAdded            long         8   148
            + sizeof( long )                                                              // ItemsDeleted          long         8   156

            + sizeof( int  );                } }                                          // Structure Padding.         4   160


    #region Cloning Methods

    // ----------------------------------------------------------------------
    /// <summary>
    /// Creates a new class that has distinct copy of just their own fields.
    /// </summary>
    public MFTJobStatistics Clone()
      {
      // MemberwiseClone copies every field bit for bit. Every field here is a value type (long,
      // int, Guid, DateTime, bool), so the copy shares nothing with the original, and changing one
      // never affects the other.
      return (MFTJobStatistics)this.MemberwiseClone();
      }

    #endregion Cloning Methods


    }
  }
