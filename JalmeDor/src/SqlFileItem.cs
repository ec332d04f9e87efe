using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// One file of a SQL Server database, listed with a MELRADEXSqlDatabase and carried by an
    /// ActionPath as a restore relocation file.
    /// </summary>
    [DataContract(Namespace = "http://fileio.example/FileIOService")]
    public class SqlFileItem
    {
        /// <summary>
        /// No reference members, so a member-wise copy is a full copy.
        /// </summary>
        public SqlFileItem Clone()
        {
            return (SqlFileItem)this.MemberwiseClone();
        }
    }
}
