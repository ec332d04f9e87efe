using System;
using System.Text;
using SPIStdEnumLib;

namespace MFTDbHubLib;

/// <summary>
/// Links a root group to a volume through VolumeId.
/// </summary>
public class RootGroup : IIdentifier<int>
    {   // Start Class
//========================
#region RootGroupId
public int RootGroupId { get; set; }
#endregion RootGroupId

#region VolumeId
public int VolumeId { get; set; }
#endregion VolumeId

#region Flags
public int Flags { get; set; }

/// <summary>Flags bits this library sets: Deleted marks a group whose last root path was deleted.</summary>
public enum FlagValues { Deleted = 0x1 }
#endregion Flags

#region AlterHubId
public short AlterHubId { get; set; }
#endregion AlterHubId

#region AlterDate
public DateTime AlterDate { get; set; }
#endregion AlterDate

#region AlterUser
public string? AlterUser { get; set; }
#endregion AlterUser

#region DbId
public int DbId { get; set; }
#endregion DbId

#region Volume
public virtual Volume? Volume { get; set; }
#endregion Volume

#region IIdentifier<int>.Id
/// <summary>
/// Implemented explicitly, so Id is reachable only through IIdentifier&lt;int&gt; and reads and
/// writes RootGroupId.
/// </summary>
int IIdentifier<int>.Id
    { // Start Property
    get { return RootGroupId; }
    set { RootGroupId = value; }
    } // End Property IIdentifier<int>.Id
#endregion IIdentifier<int>.Id

/// <summary>Converts the instance to its string form.</summary>
/// <returns>String representation of this class.</returns>
/// <remarks>Note: This override doesn't call SpiStart and SpiStop because it is sometimes
/// called before reaching a point in MFT when SPI trace is active.</remarks>
public override string ToString()
    {
    StringBuilder mSb = new(2048);

    mSb.AppendFormat("RootGroup RootGroupId={0:n0}", RootGroupId);
    mSb.AppendFormat(", VolumeId={0:n0}", VolumeId);
    mSb.AppendFormat(", DbId={0:n0}", DbId);
    mSb.Append(System.Environment.NewLine); mSb.Append("    ");
    // The Flags integer is cast to RootGroup_Flags so the flag names are printed instead of the
    // raw number.
    mSb.AppendFormat("Flags={0}", (MFTEnums.RootGroup_Flags)Flags);
    mSb.AppendFormat(", AlterHubId={0}", AlterHubId);
    mSb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
    mSb.AppendFormat(", AlterUser={0}", AlterUser);

    return mSb.ToString();
    }   // End RootGroup.ToString
//---------------
}   // End Class RootGroup
