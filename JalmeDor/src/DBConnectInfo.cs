using System;
using System.Runtime.Serialization;
using System.Linq;
using System.Text;

namespace JalmeDor
{
/// <summary>
/// The DBConncetInfo structure encapsulates the information that's useful to
/// The remote DBstring manager - one for each DB that's "known".  's just
/// the contents of a ConnectionString data element in the .config file.
/// 
/// <para>Normally, it makes sense to use XML to transmit "refresh information"
/// from the client to the comm service when refreshing the DB connect.  This is
/// simpler to capture and consume that way, and it covers open-ended connections
/// better.</para>
/// </summary>
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
public partial class DBConnectInfo
{
    /// <summary>
    /// Cache for ClassSize; 0 means not yet computed, and the value is not reset when properties
    /// change later.
    /// </summary>
    private int _ClassSize = 0;

    [DataMember(Order = 1)]
    public Guid DBGuid { get; set; }
    [DataMember(Order = 2)]
    public string JetPath { get; set; }
    [DataMember(Order = 3)]
    public string SQLServerName { get; set; }
    [DataMember(Order = 4)]
    public string SQLDBName { get; set; }
    [DataMember(Order = 5)]
    public string[] PermissionsGroups { get; set; }
    [DataMember(Order = 6)]
    public MsgEnums.PermissionGrantedFlags[] PermissionsGranted { get; set; }
    [DataMember(Order = 7)]
    public string Register1 { get; set; }
    [DataMember(Order = 8)]
    public string Register2 { get; set; }
    [DataMember(Order = 9)]
    public string SQLFailServer { get; set; }


    /// <summary>
    /// Return string suitable for debugging content
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        StringBuilder s = new StringBuilder(1024);
        s.Append("DBConnectInfo ");
        s.AppendFormat("DBGuid={0}, JetPath={1}", DBGuid.ToString(), JetPath);
        s.AppendFormat(", ClassSize={0:n0}", ClassSize);
        s.Append(Environment.NewLine);
        s.AppendFormat("    SQLServerName={0}, SQLDBName={1}, SQLFailServer={2}", SQLServerName, SQLDBName, SQLFailServer);
        // Register1 is not printed; only the fact that it is non-empty is noted.
        if ((Register1 ?? "").Length > 0)
            s.Append(", SQL account used");
        if (PermissionsGroups != null)
        {
            // Granted values are shown only when both arrays have the same length; otherwise just
            // the group names are listed.
            if ((PermissionsGranted == null) || (PermissionsGranted.Length != PermissionsGroups.Length))
            {
                for (int i = 0; i <= PermissionsGroups.GetUpperBound(0); i++)
                {
                    s.Append(Environment.NewLine);
                    s.AppendFormat("    Permissions Group={0}", PermissionsGroups[i]);
                }
            }
            else
            {
                for (int i = 0; i <= PermissionsGroups.GetUpperBound(0); i++)
                {
                    s.Append(Environment.NewLine);
                    s.AppendFormat("    Permissions Group={0}, Granted={1}", PermissionsGroups[i], PermissionsGranted[i]);
                }
            }
        }

        return s.ToString();
    }

    /// <summary>
    /// Return a carbon copy
    /// </summary>
    /// <returns></returns>
    public DBConnectInfo Clone()
    {
        DBConnectInfo Result = null;

        Result = (DBConnectInfo)this.MemberwiseClone();
        if (PermissionsGroups != null)
        {
            // PermissionsGranted is resized to the group count, so it stays parallel to
            // PermissionsGroups; extra granted entries are dropped in the copy loop.
            Result.PermissionsGroups = new string[PermissionsGroups.GetUpperBound(0) + 1];
            Result.PermissionsGranted = new MsgEnums.PermissionGrantedFlags[PermissionsGroups.GetUpperBound(0) + 1];
            Array.Copy(PermissionsGroups, Result.PermissionsGroups, PermissionsGroups.Length);
            // When PermissionsGranted is null, the clone gets an array of default flag values
            // sized to the groups.
            if (PermissionsGranted != null)
            {
                for (int i = 0; i < PermissionsGranted.Length && i < Result.PermissionsGranted.Length; i++)
                {
                    Result.PermissionsGranted[i] = PermissionsGranted[i];
                }
            }
        }
        return Result;
    }
    /// <summary>
    /// Get an estimate of the number of bytes associated with this object content.
    /// </summary>
    public int ClassSize
    {
        get
        {
            // Computed once and then reused, so a later change to any string or array is not
            // reflected.
            if (_ClassSize == 0)
            {
                _ClassSize = 0;
                // 64 bytes of fixed overhead plus 16 for the Guid.
                _ClassSize += 64;
                _ClassSize += 8 * 2;
                UTF8Encoding TempT1 = new UTF8Encoding();
                // Concatenation treats null strings as empty; 12 is added as fixed overhead for
                // the text.
                _ClassSize += 12 + TempT1.GetByteCount(JetPath + SQLServerName + SQLDBName + Register1 + Register2+SQLFailServer);
                if (PermissionsGroups != null)
                {
                    _ClassSize += 8 * PermissionsGroups.Length;
                    for (int i = 0; i <= PermissionsGroups.GetUpperBound(0); i++)
                    {
                        // Each group adds 8 bytes plus 2 plus its UTF-8 length, so "Ops" adds 13.
                        _ClassSize += (2 + TempT1.GetByteCount(PermissionsGroups[i] ?? ""));
                    }
                }
                if (PermissionsGranted != null)
                {
                    // Four bytes per granted flag, the size of an int-based enum.
                    _ClassSize += 4 * PermissionsGranted.Length;
                }
            }
            return _ClassSize;
        }
    }

}

}
