using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// A backup file of a SQL Server database, listed with a MELRADEXSqlDatabase or returned by a
    /// SQL browse.
    /// </summary>
    [DataContract(Namespace = "http://fileio.example/FileIOService")]
    public class MELRADEXSqlBackupFile
    {
    }
}
