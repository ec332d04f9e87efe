/*
 * Describes one SQL database as a data contract: its name, a numeric status, the last full,
 * differential and log backup times, its files and its backup files. CanSelectForBkup and
 * CanSelectForRestore always return true and carry no DataMember, so they are never serialized.
 * ToString builds a multi-line summary that appends each backup file's own ToString.
 */
using System;
using System.Linq;
using System.Text;

using System.Runtime.Serialization;

namespace JalmeDor
{
    [DataContract(Namespace = "http://fileio.example/FileIOService")]
    public class MELRADEXSqlDatabase
    {
        [DataMember(Order = 1)]
        public string DBName { get; set; }
        [DataMember(Order = 2)]
        public int Status { get; set; }
        [DataMember(Order = 3)]
        public DateTime LastBkupDate { get; set; }
        [DataMember(Order = 4)]
        public DateTime LastDiffBackupDate { get; set; }
        [DataMember(Order = 5)]
        public DateTime LastLogBackupDate { get; set; }
        [DataMember(Order = 6)]
        public SqlFileItem[] FileList { get; set; }
        /// <summary>
        /// This shares Order 6 with FileList; when Order values are equal, the data contract
        /// serializer sorts those members alphabetically, so BackupFileList is written before
        /// FileList.
        /// </summary>
        [DataMember(Order = 6)]
        public MELRADEXSqlBackupFile[] BackupFileList { get; set; }
        /// <summary>
        /// All databases can be selected for backups.
        /// </summary>
        public bool CanSelectForBkup { get { return true; } }
        /// <summary>
        /// All databases can be selected for restores.
        /// </summary>
        public bool CanSelectForRestore { get { return true; } }

        /// <summary>
        /// Status is shown as its raw integer, so DBName "Sales" with Status 1 gives "Sales - 1".
        /// </summary>
        public string DisplayTextWithStatus 
        {
            get
            {
                return string.Format("{0} - {1}", DBName, Status);
            }
        }

        public override string ToString()
        {
            var response = new StringBuilder(512);

            response.AppendFormat("MELRADEXSqlDatabase: DBName={0}", DBName);
            response.AppendFormat(", Status={0}", Status);
            response.AppendFormat(", CanSelectForBackup={0}", CanSelectForBkup);
            response.AppendFormat(", CanSelectForRestore={0}", CanSelectForRestore);
            response.Append(Environment.NewLine);
            // A date that was never set is DateTime.MinValue and prints as "0001-01-01 00:00:00".
            response.AppendFormat("    LastBkupDate={0:yyyy-MM-dd HH:mm:ss}", LastBkupDate);
            response.AppendFormat(", LastDiffBackupDate={0:yyyy-MM-dd HH:mm:ss}", LastDiffBackupDate);
            response.AppendFormat(", LastLogBackupDate={0:yyyy-MM-dd HH:mm:ss}", LastLogBackupDate);

            // A null or empty list adds nothing. Otherwise a blank line comes first and each
            // backup file follows on its own line. FileList is never printed.
            if (BackupFileList != null && BackupFileList.Count() > 0)
            {
                response.Append(Environment.NewLine);
                foreach (var item in BackupFileList)
                {
                    response.Append(Environment.NewLine);
                    response.Append(item.ToString());
                }
            }
            return response.ToString();
        }

    }
}
