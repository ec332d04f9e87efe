/*
 * Describes one step of a browse exchange as a data contract. RequestType picks start, continue or
 * close of a file, SQL server, SQL database or staging-path enumeration, and the object also holds
 * the enumerated items in EnumeratedObjects plus any exception data. SourceMachine and SourceId
 * have no DataMember, so they stay on the side that sets them. ToString formats a multi-line log
 * entry that shows only the first two characters of each registration value.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// EnumeratedObjects is typed object[], so the data contract serializer accepts an element only
    /// if its concrete type appears in this KnownType list.
    /// </summary>
    [DataContract(Namespace = "http://BravaDor.com/FileIOService")]
    [KnownType(typeof(ShellObject))]
    [KnownType(typeof(SPISQLServer))]
    [KnownType(typeof(MELRADEXSqlBackupFile))]
    [KnownType(typeof(MELRADEXSqlDatabase))]
    [KnownType(typeof(CloudObject))]
    public class BrowseRequest
    {
        [DataMember(Order = 1)]
        public Guid BrowseClassId { get; set; } = Guid.Empty;
        [DataMember(Order = 2)]
        public RequestTypes RequestType { get; set; }
        [DataMember(Order = 3)]
        public BrowseFlags Flags { get; set; }
        [DataMember(Order = 4)]
        public string Path { get; set; }
        [DataMember(Order = 5)]
        public int NumberToReturn { get; set; }
        [DataMember(Order = 6)]
        public object[] EnumeratedObjects { get; set; }
        [DataMember(Order = 7)]
        public string AgentReg1 { get; set; }
        [DataMember(Order = 8)]
        public string AgentReg2 { get; set; }
        [DataMember(Order = 9)]
        public MELRADEXExceptionData ExceptionData { get; set; }
        [DataMember(Order = 10)]
        public Guid RequestId { get; set; }
        [DataMember(Order = 11)]
        public byte[] PidlFromDesktop { get; set; }
        [DataMember(Order = 12)]
        public string SQLServer { get; set; }
        [DataMember(Order = 13)]
        public string SQLDb { get; set; }
        [DataMember(Order = 14)]
        public string SQLReg1 { get; set; }
        [DataMember(Order = 15)]
        public string SQLReg2 { get; set; }
        [DataMember(Order = 16)]
        public string JobDisplayId { get; set; }
        [DataMember(Order = 17)]
        public bool ViaServiceBus { get; set; }
        [DataMember(Order = 18)]
        public Int32 StorageType { get; set; }
        [DataMember(Order = 19)]
        public string StorageAccessName { get; set; }
        [DataMember(Order = 20)]
        public string StorageRegion { get; set; }

        /// <summary>
        /// Not serialized, though ToString still prints it along with SourceId.
        /// </summary>
        public string SourceMachine { get; set; }
        public Guid SourceId { get; set; }

        /// <summary>
        /// Each kind of enumeration has its own Start, Continue and Close member; None is 0, the
        /// default.
        /// </summary>
        public enum RequestTypes
        {
            None,
            StartEnumeration,
            ContinueEnumeration,
            CloseEnumeration,
            StartSQLEnumeration,
            ContinueSQLEnumeration,
            CloseSQLEnumeration,
            StartSQLDbEnumeration,
            ContinueSQLDbEnumeration,
            CloseSQLDbEnumeration,
            StartSQLStagingPathEnumeration,
            ContinueSQLStagingPathEnumeration,
            CloseSQLStagingPathEnumeration,
            BrowseDone,
            BrowseFiles,
            TreeDoneError,
            TreeEnumerationDone,
        }

        [Flags]
        public enum BrowseFlags
        {
            None = 0,
            EndOfEnumeration = 0x1,
            UseSQLAuthorization = 0x2,
            SQLBrowseLocalServersOnly = 0x4,
            ReturnFiles = 8,
            ProcessingFindData = 0x10,
            ReturnedMoreThanRequested = 0x20,
        }

        public override string ToString()
        {
            var SbStr = new StringBuilder(512);
            SbStr.AppendFormat("BrowseRequest: RequestType={0}", RequestType);
            SbStr.AppendFormat(", RequestId={0}", RequestId);
            SbStr.AppendFormat(", ViaServiceBus={0}", ViaServiceBus);
            SbStr.Append(Environment.NewLine);
            SbStr.AppendFormat("    BrowseClassId={0}", BrowseClassId);
            SbStr.AppendFormat(", SourceMachine={0}", SourceMachine);
            SbStr.AppendFormat(", SourceId={0}", SourceId);
            SbStr.Append(Environment.NewLine);
            SbStr.AppendFormat("    Flags={0}", Flags);
            SbStr.AppendFormat(", SQLServer={0}", SQLServer);
            SbStr.AppendFormat(", SQLDb={0}", SQLDb);
            SbStr.AppendFormat(", NumberToReturn={0:n0}", NumberToReturn);
            SbStr.AppendFormat(", JobDisplayId={0}", JobDisplayId);
            SbStr.Append(Environment.NewLine);
            SbStr.AppendFormat("    StorageType={0}", (SPIStdEnumLib.MFTEnums.StorageTypes)StorageType);
            SbStr.AppendFormat(", StorageAccessName={0}", StorageAccessName);
            SbStr.AppendFormat(", StorageRegion={0}", StorageRegion);
            // String concatenation treats null as empty, so RegUsed is non-empty exactly when at
            // least one of the four values is non-empty, and only then is the registration line
            // written.
            var RegUsed = AgentReg1 + AgentReg2 + SQLReg1 + SQLReg2;
            if (RegUsed.Length > 0)
            {
                SbStr.Append(Environment.NewLine);
                // S starts as four spaces of indent, so a length above 4 means an entry is already
                // present and a comma is needed; with only AgentReg2 and SQLReg1 set, the line
                // reads AgentReg2=xy..., SQLReg1=zw... after the indent.
                string S = "    ";
                if (!string.IsNullOrEmpty(AgentReg1))
                    S += String.Format("AgentReg1={0}...", AgentReg1.Substring(0, 2));
                if (!string.IsNullOrEmpty(AgentReg2))
                {
                    if ((S ?? "").Length > 4)
                        S += ", ";
                    S += String.Format("AgentReg2={0}...", AgentReg2.Substring(0, 2));
                }
                if (!string.IsNullOrEmpty(SQLReg1))
                {
                    if ((S ?? "").Length > 4)
                        S += ", ";
                    S += String.Format("SQLReg1={0}...", SQLReg1.Substring(0, 2));
                }
                if (!string.IsNullOrEmpty(SQLReg2))
                {
                    if ((S ?? "").Length > 4)
                        S += ", ";
                    S += String.Format("SQLReg2={0}...", SQLReg2.Substring(0, 2));
                }
                SbStr.Append(S);
            }
            SbStr.Append(Environment.NewLine);
            SbStr.AppendFormat("    Path={0}", Path);
            SbStr.Append(Environment.NewLine);
            // Only the byte count of the PIDL is logged, never its contents.
            if (PidlFromDesktop != null)
                SbStr.AppendFormat("    PidlFromDesktop={0:n0} bytes", PidlFromDesktop.Length);
            else
                SbStr.Append("    PidlFromDesktop is NOTHING");
            if (EnumeratedObjects != null)
            {
                SbStr.Append(Environment.NewLine);
                // NumberReturned is the array length, followed by one line per object from its own
                // ToString.
                SbStr.AppendFormat("    NumberReturned={0:n0}", EnumeratedObjects.Count());
                foreach (var EObj in EnumeratedObjects)
                {
                    SbStr.Append(Environment.NewLine);
                    SbStr.Append(EObj.ToString());
                }
            }
            if (ExceptionData != null)
            {
                SbStr.Append(Environment.NewLine);
                SbStr.Append(ExceptionData.ToString());
            }
            return SbStr.ToString();
        }

    }
}
