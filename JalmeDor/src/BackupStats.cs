using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// Statistics of a backup, and the detail of one backup, as the file task code names them.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class BackupStats
    {
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class BackupDetailInfo
    {
    }
}
