/*
 * Carries a directory search as a serializable data contract: RequestType picks FindFirst,
 * FindNext, FindClose or FindData, and the other members give the path, credentials, storage
 * details, limits, flags, rules and the array of found entries. Clone deep-copies the nested path,
 * FTP settings, entries and rules. ClassSizeWithoutDataMembers estimates the object's byte size
 * apart from the entries. ToString renders the object for logs with the user name and password
 * masked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

using SPIStdEnumLib;
using WinAPIs = SPIStdEnumLib.WinAPIs;
using MFTEnums = SPIStdEnumLib.MFTEnums;
using VelvaTec;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SPIFileIOShared")]  
    public class SPIFindData
    {
        [DataMember(Order = 1)] public SPIFindData_Requests RequestType { get; set; }
        [DataMember(Order = 2)] public int ErrorCode{ get; set; }
        [DataMember(Order = 3)] public int NetType { get; set; }
        [DataMember(Order = 4)] public VelvaTec.MELRADEXPathInfo SearchPath { get; set; }
        [DataMember(Order = 5)] public bool IsArchivePath { get; set; }
        [DataMember(Order = 6)] public bool IsFTPPath { get; set; }
        [DataMember(Order = 7)] public WinAPIs.SECURITY_INFORMATION SecurityToReturn { get; set; }
        /// <summary>
        /// IsRequired makes deserialization throw when this element is absent from the message.
        /// </summary>
        [DataMember(Order = 8, IsRequired=true)] public MELRADEXFindDataMember[] FindDataMembers { get; set; }
        [DataMember(Order = 9)] public int FilesToReturn { get; set; }
        [DataMember(Order = 10)] public SPIFindData_Flags Flags { get; set; }
        [DataMember(Order = 11)] public SPIEnums.TokenPrivileges RequiredPrivileges { get; set; }
        [DataMember(Order = 12)] public string ServerName { get; set; }
        [DataMember(Order = 13)] public string PathUserName { get; set; }
        [DataMember(Order = 14)] public string PathPassword { get; set; }
        [DataMember(Order = 15)] public MELRADEXFtpProperties FtpProperties { get; set; }
        [DataMember(Order = 16)] public Int32 Version { get; set; }
        [DataMember(Order = 17)] public System.Guid FileIOGuid { get; set; }
        [DataMember(Order = 18)] public int StorageType { get; set; }
        [DataMember(Order = 19)] public string AmazonRegionName { get; set; }
        [DataMember(Order = 20)] public Int64 ParentFolderId { get; set; }
        /// <summary>Used by Windows and JDrive. For Windows it is the Windows connection name used to build a full UNC path. E.G. \\remotefolder</summary>
        [DataMember(Order = 21)] public string VolumePath { get; set; }
        /// <summary>
        /// Declared before Rules but ordered after it: serialization follows Order (Rules 22, JobId
        /// 23, JobDisplayId 24), not source order. The initializer equals the Guid default anyway.
        /// </summary>
        [DataMember(Order = 23)] public System.Guid JobId { get; set; } = Guid.Empty;
        [DataMember(Order = 22)] public List<MonitorRule> Rules { get; set; }
        [DataMember(Order = 24)] public string JobDisplayId { get; set; }
        

        /// <summary>
        /// Starts from a shallow copy, then replaces each nested reference that has its own Clone,
        /// so the copy shares no path, FTP settings, entry or rule object with the original;
        /// strings stay shared.
        /// </summary>
        public SPIFindData Clone()
        {
            SPIFindData RetVal = (SPIFindData)MemberwiseClone();

            if ((FindDataMembers != null))
            {
                // GetUpperBound(0) + 1 equals Length for this one-dimensional zero-based array;
                // null entries stay null in the copy.
                RetVal.FindDataMembers = new MELRADEXFindDataMember[(FindDataMembers.GetUpperBound(0) + 1)];

                for (int i = 0; i < FindDataMembers.Length; i += 1)
                {
                    if (FindDataMembers[i] != null)
                        RetVal.FindDataMembers[i] = FindDataMembers[i].Clone();
                }
            }

            if ((SearchPath != null)) RetVal.SearchPath = SearchPath.Clone();
            if (FtpProperties != null)
                RetVal.FtpProperties = FtpProperties.Clone();

            // Get our rules copied properly
            if (Rules != null)
            {
                // Each rule is cloned into a new list, so adding or removing rules on either
                // object leaves the other unchanged.
                RetVal.Rules = new List<MonitorRule>();
                foreach (var r in Rules)
                {
                    RetVal.Rules.Add(r.Clone());
                }
            }

            return RetVal;
        }

        [Flags]
        public enum SPIFindData_Flags : int
        {
            None = 0,
            ConvertToUTC = 0x1,
            FixZone = 0x2,
            NoSymbolicLinkCheck = 0x4,
            ParentIdInPath = 0x8,
        }

        public enum SPIFindData_Requests : int
        {
            None = 0,
            FindFirst = 1,
            FindNext = 2,
            FindClose = 3,
            FindData = 4,
        }

        /// <summary>
        /// The array starts empty rather than null. DataContractSerializer does not run
        /// constructors, so this default holds only for objects created in code.
        /// </summary>
        public SPIFindData()
        {
            FindDataMembers = new MELRADEXFindDataMember[0];
        }

        /// <summary>
        /// Rough byte size excluding FindDataMembers: a fixed base of 1296, plus 6 and the UTF-8
        /// byte count of ServerName, PathUserName, PathPassword, VolumePath and JobDisplayId joined
        /// together, plus the ClassSize of SearchPath, FtpProperties and each rule. E.g. ServerName
        /// "srv" with the other four strings null and no nested objects gives 1296 + 6 + 3 = 1305.
        /// </summary>
        public int ClassSizeWithoutDataMembers
        {
            get
            {
                int RetVal = 1296;

                // Small estimate of extra string data
                System.Text.UTF8Encoding encoder1 = new System.Text.UTF8Encoding();
                // String concatenation treats null as empty, so null members add nothing here and
                // don't throw.
                RetVal += 6 + encoder1.GetByteCount(ServerName + PathUserName + PathPassword + VolumePath+ JobDisplayId);

                if (SearchPath != null)
                {
                    RetVal += SearchPath.ClassSize;
                }

                if (FtpProperties != null)
                {
                    RetVal += FtpProperties.ClassSize;
                }

                if (Rules != null)
                {
                    foreach (var r in Rules)
                        RetVal += r.ClassSize;
                }

                return RetVal;
            }
        }


        /// <summary>
        /// Writes the scalar fields on four lines, then the rule count and each rule, then a blank
        /// line and one line per found entry, and last the FTP settings if present.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder StrBuild = new System.Text.StringBuilder();

            // A null SearchPath prints as an empty path.
            StrBuild.AppendFormat("SPIFindData SearchPath={0}", SearchPath?.FullPath ?? "");
            StrBuild.Append(Environment.NewLine);
            StrBuild.AppendFormat("    RequestType={0}", RequestType.ToString());
            StrBuild.AppendFormat(", Flags={0}", Flags.ToString());
            StrBuild.AppendFormat(", ErrorCode={0}", ErrorCode);
            StrBuild.AppendFormat(", NetType={0}", NetType.ToString());
            StrBuild.AppendFormat(", FilesToReturn={0:n0}", FilesToReturn);
            StrBuild.AppendFormat(", IsArchivePath={0}", IsArchivePath);
            StrBuild.Append(Environment.NewLine);

            StrBuild.AppendFormat("    SecurityToReturn={0}", SecurityToReturn.ToString());
            StrBuild.AppendFormat(", JobId={0}", this.JobId);
            StrBuild.AppendFormat(", JobDisplayId={0}", this.JobDisplayId);
            StrBuild.Append(Environment.NewLine);

            StrBuild.AppendFormat("    ServerName={0}", ServerName);
            StrBuild.AppendFormat(", ParentFolderId={0:n0}", ParentFolderId);
            StrBuild.AppendFormat(", RequiredPrivileges={0}", RequiredPrivileges.ToString());
            StrBuild.Append(", PathUserId=");
            // Only the first two characters of a user name longer than two are shown; a name of
            // two or fewer characters shows nothing.
            if ((PathUserName ?? "").Length > 2)
            {
                StrBuild.AppendFormat("{0}...", PathUserName.Substring(0, 2));
            }
            StrBuild.Append(", PathPassword=");
            // The password is never written; "..." only signals that a password longer than two
            // characters is set.
            if ((PathPassword ?? "").Length > 2)
            {
                StrBuild.Append("...");
            }
            StrBuild.AppendFormat(Environment.NewLine);
            StrBuild.AppendFormat("    FileIOGuid={0}", FileIOGuid.ToString());
            // The cast to Int16 keeps only the low 16 bits in an unchecked context before the
            // value is shown as a storage type name.
            StrBuild.AppendFormat(", StorageType={0}", (MFTEnums.StorageTypes)((Int16)StorageType));
            StrBuild.AppendFormat(", AmazonRegionName={0}", AmazonRegionName);
            StrBuild.AppendFormat(", VolumePath={0}", VolumePath);

            if (FindDataMembers != null)
            {
                StrBuild.AppendFormat(", FindDataMembers.Length={0:n0}", FindDataMembers.Length);
            }
            else
            {
                // A null array prints the same as an empty one.
                StrBuild.Append(", FindDataMembers.Length=0");
            }

            if (Rules != null)
            {
                StrBuild.AppendFormat(Environment.NewLine);
                StrBuild.AppendFormat("    Rules.Count={0:n0}", Rules.Count);
                foreach (var r in Rules)
                {
                    StrBuild.AppendFormat(Environment.NewLine);
                    StrBuild.Append(r.ToString());
                }
            }
            
            
            // The extra newline leaves a blank line before the entries; a null entry prints a
            // placeholder instead of throwing.
            if ((FindDataMembers != null) && FindDataMembers.Length > 0)
            {
                StrBuild.Append(Environment.NewLine);
                foreach (MELRADEXFindDataMember v in FindDataMembers)
                {
                    StrBuild.Append(Environment.NewLine);
                    if (v == null)
                    {
                        StrBuild.Append("FindDataMember is Nothing");
                    }
                    else
                    {
                        StrBuild.Append(v.ToString());
                    }
                }
            }

            if (FtpProperties != null)
            {
                StrBuild.AppendFormat(Environment.NewLine);
                StrBuild.Append(FtpProperties.ToString());
            }
            
            return StrBuild.ToString();
        }
    }
}
