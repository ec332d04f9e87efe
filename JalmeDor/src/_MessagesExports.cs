/*
 * Defines the data-contract types that a file I/O service and its clients exchange, plus a
 * client-side tree node for shell items. ShellObject carries serialized shell item data and, on
 * the client, is linked through ParentObject into a tree; its path properties are computed by
 * walking that parent chain, and its selection, expansion and check setters raise PropertyChanged
 * for binding. Credentials nest three levels deep: MELRADEXCredentials, then MELRADEXCredential,
 * then PathCredential. MELRADEXExceptionData flattens an SPIException into plain fields, and
 * CreateMELRADEXException builds a new one from them. MELRADEXFileRequest describes one file
 * operation, with a 64-bit flag set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using WinAPIs = SPIStdEnumLib.WinAPIs;
using VelvaTec;

namespace JalmeDor
{
    /// <summary>
    /// A shell item as sent by the service, plus client-only links. Only the seven DataMember
    /// properties are serialized, in Order 1 to 7. ParentObject, NotFromShell, ServerIdx, Sort,
    /// MFTServerId and the UI state have no DataMember, so a deserialized instance starts with
    /// their defaults and the client must fill them in.
    /// </summary>
    [DataContract(Namespace = "http://BravaDor.com/FileIOService")]
    public class ShellObject : INotifyPropertyChanged
    {
        //Must not pass types that could be null as Nullable<> - must wrap properly in struct if necessary

        public delegate void EnumerateShellInBackgroundDelegate(int ServerIdx, string PathToEnumerate, ObservableCollection<ShellObject> ObjectCollection);

        /// <summary>
        /// Stays null until Children is assigned. The element type is object, so the collection can
        /// hold items other than ShellObject.
        /// </summary>
        private ObservableCollection<object> m_Children = null;

        //Serialized
        [DataMember(Order = 1)]
        public SHDID DescriptionId { get; set; }
        [DataMember(Order = 2)]
        public Guid Clsid { get; set; }
        [DataMember(Order = 3)]
        public string DisplayName { get; set; }
        [DataMember(Order = 4)]
        public string ParseName { get; set; }
        [DataMember(Order = 5)]
        public int Attributes { get; set; }
        [DataMember(Order = 6)]
        public byte[] ItemImage { get; set; }

        /// <summary>
        /// Holds only this item's own ID bytes. PidlFromDesktop joins these with every ancestor's
        /// bytes to build the full ID.
        /// </summary>
        private byte[] m_PidlBytes;
        [DataMember(Order = 7)]
        public byte[] PidlBytes
        {
            get { return m_PidlBytes; }
            set { m_PidlBytes = value; }
        }

        //Not Serialized - constructed on client
        public ShellObject ParentObject { get; set; }

        //The name is derived from NTFS file data (unicode, no path separators), not from the shell.
        public bool NotFromShell { get; set; }

        public int ServerIdx { get; set; }

        public bool Sort { get; set; }

        private bool m_IsSelected;

        /// <summary>
        /// The event is raised only on an actual change, so assigning the current value again
        /// notifies nobody.
        /// </summary>
        public bool IsSelected
        {
            get { return m_IsSelected; }
            set
            {
                if (value != m_IsSelected)
                {
                    m_IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        private bool m_IsExpanded;

        public bool IsExpanded
        {
            get { return m_IsExpanded; }
            // Any change to this node, a collapse included, sets ParentObject.IsExpanded to true
            // before this node raises its own event. The recursion stops at the first ancestor
            // that is already expanded, because that setter then does nothing.
            set
            {
                if (value != m_IsExpanded)
                {
                    m_IsExpanded = value;
                    if (ParentObject != null)
                    {
                        //Expand all parents
                        ParentObject.IsExpanded = true;
                    }
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// Backing field for a three-valued state. The lifted != in the setter treats a move from
        /// null to false as a change and raises the event.
        /// </summary>
        private bool? m_IsChecked;

        /// <summary>
        /// Gets/sets the state of the associated UI toggle (ex. CheckBox). 
        /// </summary>
        public bool? IsChecked
        {
            get { return m_IsChecked; }
            set
            {
                if (value != m_IsChecked)
                {
                    m_IsChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged on every assignment, even when
        /// the same collection is assigned again.
        /// </summary>
        public ObservableCollection<object> Children
        {
            get { return m_Children; }
            set
            {
                m_Children = value;
                OnPropertyChanged("Children");
            }
        }

        /// <summary>
        /// Recomputed on every read by recursing up the parent chain. Example: a root ParseName
        /// "\\server\share" is returned as is, and a child "docs" gives "\\server\share\docs". A
        /// node with no parent whose name is not root-like yields "\\". ParseName must be non-null.
        /// </summary>
        public string FullPath
        {
            get
            {
                string Result = null;

                Result = "";

                // A name starting with \\, or passing the colon checks made with SPIBase.Mid and
                // SPIBase.Left, counts as the start of a path, so the parent's path is ignored
                // from here upward.
                if (ParseName.StartsWith(@"\\") || (SPIBase.Mid(ParseName, 2, 1) == ":" & SPIBase.Left(ParseName, 1) != ":" & SPIBase.Mid(ParseName, 3, 1) != ":"))
                {
                    //Is root path - not combine with ParentObject path
                    Result = ParseName;
                }
                else
                {
                    if (ParentObject != null)
                    {
                        Result = ParentObject.FullPath + @"\" + ParseName;
                    }
                    else
                    {
                        Result = @"\\";
                    }
                }

                return Result;
            }
        }

        /// <summary>
        /// Finds the topmost ancestor, then cuts that root's ParseName length off the front of this
        /// node's own ParseName. Example: root "C:\" (length 3) and this "C:\Data\a.txt" give
        /// "Data\a.txt". On the root itself the result is "". This node's ParseName must be at
        /// least as long as the root's, or Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public string ParsePathFromRoot
        {
            get
            {
                ShellObject thisRoot = null;
                ShellObject curObj = null;

                thisRoot = this;

                for (curObj = ParentObject; curObj != null; curObj = curObj.ParentObject)
                {
                    thisRoot = curObj;
                }

                return ParseName.Substring(thisRoot.ParseName.Length);
            }
        }

        /// <summary>
        /// Joins DisplayName from the root down with "\". Example: root "Computer", child "C:",
        /// grandchild "Data" gives "Computer\C:\Data". With OmitRoot the root contributes "" but
        /// the separator after it stays, so the result is "\C:\Data".
        /// </summary>
        public string FullDisplayPath(bool OmitRoot = false)
        {
            string Result = null;

            Result = "";

            if (ParentObject != null)
            {
                Result = ParentObject.FullDisplayPath(OmitRoot) + @"\" + DisplayName;
            }
            else if (!OmitRoot)
            {
                Result = DisplayName;
            }

            return Result;
        }

        /// <summary>
        /// Builds the same chain as FullDisplayPath but with "|" as the separator. Example:
        /// "Computer|C:|Data", or "|C:|Data" with OmitRoot.
        /// </summary>
        public string SearchPath(bool OmitRoot = false)
        {
            string Result = null;

            Result = "";

            if (ParentObject != null)
            {
                Result = ParentObject.SearchPath(OmitRoot) + "|" + DisplayName;
            }
            else if (!OmitRoot)
            {
                Result = DisplayName;
            }

            return Result;
        }

        /// <summary>
        /// Unlike FullPath, this never stops at a root-like name: every ancestor's ParseName is
        /// joined with "\". A root "C:\" with a child "Data" therefore gives "C:\" followed by
        /// "\Data", which puts two backslashes in a row.
        /// </summary>
        public string FullParsingPath
        {
            get
            {
                string Result = null;

                Result = "";

                if (ParentObject != null)
                {
                    Result = ParentObject.FullParsingPath + @"\" + ParseName;
                }
                else
                {
                    Result = ParseName;
                }

                return Result;
            }
        }

        /// <summary>
        /// Caches the full ID, built once on the first read of PidlFromDesktop. Later changes to
        /// PidlBytes or to the parent are not reflected unless the setter replaces or clears the
        /// cache.
        /// </summary>
        private byte[] m_PidlPathFromDesktop;

        public byte[] PidlFromDesktop
        {
            get
            {
                // Builds the cache by putting the parent's full bytes first and this item's bytes
                // after them. Example: a parent ID of 10 bytes and own PidlBytes of 6 give a
                // 16-byte array, parent bytes at 0 to 9 and own bytes at 10 to 15. Reading the
                // parent's value also fills the parent's own cache, so later reads further up the
                // tree reuse the cached arrays.
                if (m_PidlPathFromDesktop == null)
                {
                    if (ParentObject != null)
                    {
                        int PathLength = 0;

                        if (ParentObject.PidlFromDesktop != null)
                        {
                            PathLength = ParentObject.PidlFromDesktop.Length;
                        }

                        // On this branch PidlBytes must be non-null. A parent whose full ID is
                        // null contributes no bytes.
                        m_PidlPathFromDesktop = new byte[(PathLength + PidlBytes.Length)];

                        if (PathLength != 0)
                        {
                            ParentObject.PidlFromDesktop.CopyTo(m_PidlPathFromDesktop, 0);
                        }

                        PidlBytes.CopyTo(m_PidlPathFromDesktop, PathLength);
                    }
                    else if (PidlBytes != null)
                    {
                        m_PidlPathFromDesktop = new byte[PidlBytes.Length];
                        PidlBytes.CopyTo(m_PidlPathFromDesktop, 0);
                    }
                }

                return m_PidlPathFromDesktop;
            }
            set
            {
                m_PidlPathFromDesktop = value;
            }
        }

        /// <summary>
        /// True only for SHDID_FS_FILE. Directories, drives and network items all return false.
        /// </summary>
        public bool IsFile
        {
            get
            {
                return (DescriptionId == ShellObject.SHDID.SHDID_FS_FILE);
            }
        }

        public long MFTServerId { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Attributes is written in hex and MFTServerId with group separators. The client-only
        /// fields are included so a log line shows where the item came from.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Result = new StringBuilder(512);

            Result.AppendFormat("ShellObject: DescriptionId={0}", DescriptionId);
            Result.AppendFormat(", CLSID={0}", Clsid);
            Result.Append(Environment.NewLine);
            Result.AppendFormat("    DisplayName={0}", DisplayName);
            Result.AppendFormat(", ParseName={0}", ParseName);
            Result.AppendFormat(", Attributes={0:x}", Attributes);
            Result.AppendFormat(", NotFromShell={0}", NotFromShell);
            Result.Append(Environment.NewLine);
            Result.AppendFormat("    ServerIdx={0}", ServerIdx);
            Result.AppendFormat(", MFTServerId={0:n0}", MFTServerId);
            Result.AppendFormat(", Sort={0}", Sort);

            return Result.ToString();
        }

        /// <summary>
        /// Copying the handler to a local means an unsubscription between the null check and the
        /// call cannot leave a null delegate to invoke. Exceptions thrown by subscribers are
        /// swallowed, so a failing binding handler never escapes from a property setter. A null or
        /// empty name raises nothing.
        /// </summary>
        private void OnPropertyChanged(string propname)
        {
            //Use this to trigger events for INotifyPropertyChanged object entities

            try
            {
                if (string.IsNullOrEmpty(propname))
                {
                    return;
                }

                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(propname));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Serialized through DescriptionId. Of these values, only SHDID_FS_FILE is tested here, by
        /// IsFile.
        /// </summary>
        public enum SHDID
        {
            None = 0,
            SHDID_ROOT_REGITEM = 1,
            SHDID_FS_FILE = 2,
            SHDID_FS_DIRECTORY = 3,
            SHDID_FS_OTHER = 4,
            SHDID_COMPUTER_DRIVE35 = 5,
            SHDID_COMPUTER_DRIVE525 = 6,
            SHDID_COMPUTER_REMOVABLE = 7,
            SHDID_COMPUTER_FIXED = 8,
            SHDID_COMPUTER_NETDRIVE = 9,
            SHDID_COMPUTER_CDROM = 10,
            SHDID_COMPUTER_RAMDISK = 11,
            SHDID_COMPUTER_OTHER = 12,
            SHDID_NET_DOMAIN = 13,
            SHDID_NET_SERVER = 14,
            SHDID_NET_SHARE = 15,
            SHDID_NET_RESTOFNET = 16,
            SHDID_NET_OTHER = 17, 
            SHDID_COMPUTER_IMAGING = 18,
            SHDID_COMPUTER_AUDIO = 19,
            SHDID_COMPUTER_SHAREDDOCS = 20,
            SHDID_MOBILE_DEVICE = 21,
            COLLECTION = 22,
        }
    }

    /// <summary>
    /// One sort key, with the last value seen for it carried as a string.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class SortFieldEntry
    {
        [DataMember(Order = 1)]
        public SortFieldTypes SortFieldType { get; set; }
        [DataMember(Order = 2)]
        public bool IsDescending { get; set; }
        [DataMember(Order = 3)]
        public string LastValue { get; set; }

        /// <summary>
        /// Only LastValue is printed as a value. " Descending" appears only when IsDescending is
        /// set.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Result = new StringBuilder(4096);

            Result.AppendFormat("{0}", SortFieldType);
            if (IsDescending)
            {
                Result.Append(" Descending");
            }
            Result.AppendFormat(", LastValue={0}", LastValue);

            return Result.ToString();
        }

        /// <summary>
        /// A size figure built from fixed constants rather than measured from any serializer: 16
        /// bytes, plus 4 and the UTF-8 byte count when LastValue is non-empty. Example: "abc" gives
        /// 16 + 4 + 3 = 23. "é" takes 2 UTF-8 bytes and gives 22. Null or "" gives 16.
        /// </summary>
        public int ClassSize
        {
            get
            {
                int Result = 0;

                Result = 4;
                Result += 4;
                Result += 8;

                if (!string.IsNullOrEmpty(LastValue))
                {
                    UTF8Encoding Utf8 = new UTF8Encoding();
                    Result += 4 + Utf8.GetByteCount(LastValue);
                }

                return Result;
            }
        }

        public enum SortFieldTypes
        {
            None = 0,
            EventTime = 1,
            EventDesc = 3,
            FileName = 5,
            Bytes = 7,
            Duration = 9,
            Folder = 11,
            EventSeverity = 13
        }
    }

    /// <summary>
    /// No member carries Order 4. IOAttributes has no DataMember, so it is not serialized itself,
    /// only Attributes is.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXAttributes
    {
        [DataMember(Order = 1)]
        public short Version { get; set; }
        [DataMember(Order = 2)]
        public int ErrorCode { get; set; }
        [DataMember(Order = 3)]
        public WinAPIs.FileAttributes Attributes { get; set; }

        /// <summary>
        /// A plain cast in both directions, so the numeric bits pass through unchanged and no flag
        /// is mapped by name.
        /// </summary>
        public System.IO.FileAttributes IOAttributes
        {
            get { return (System.IO.FileAttributes)Attributes; }
            set { Attributes = (WinAPIs.FileAttributes)value; }
        }

        [DataMember(Order = 5)]
        public Attribute_Flags Flags { get; set; }
        [DataMember(Order = 6)]
        public MELRADEXPathInfo FilePath { get; set; }

        /// <summary>
        /// Only bit value 2 is defined; None is 0.
        /// </summary>
        [Flags]
        public enum Attribute_Flags
        {
            None = 0,
            AttrFlag_UseNTFSCmprSetting = 2
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXCredentials
    {
        [DataMember(Order = 1)]
        public Guid JobId { get; set; }
        [DataMember(Order = 2)]
        public string JobDisplayId { get; set; }
        [DataMember(Order = 3)]
        public CredentialsFlags Flags { get; set; }
        [DataMember(Order = 4)]
        public string ClientMachine { get; set; }
        [DataMember(Order = 5)]
        public List<MELRADEXCredential> Credentials { get; set; }
        [DataMember(Order = 6)]
        public string ConnectionDB { get; set; }
        [DataMember(Order = 7)]
        public double Latency { get; set; }

        /// <summary>
        /// Latency is printed with the n0 format, so it is rounded to a whole number. A null or
        /// empty ConnectionDB prints "Nothing". Each credential is preceded by a blank line, and
        /// one newline follows the list when it is non-null.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Result = new StringBuilder(4096);

            Result.AppendFormat("MELRADEXCredentials ClientMachine={0}", ClientMachine);
            Result.AppendFormat(", JobDisplayId={0}", JobDisplayId);
            Result.AppendFormat(", JobId={0}", JobId);
            Result.AppendFormat(", Latency={0:n0}", Latency);
            Result.AppendFormat(", Flags={0}", Flags.ToString());
            Result.Append(Environment.NewLine);

            if (!string.IsNullOrEmpty(ConnectionDB))
            {
                Result.Append("    ConnectionDB=");
                Result.Append(ConnectionDB);
            }
            else
            {
                Result.Append("    ConnectionDB=Nothing");
            }

            if (Credentials != null)
            {
                foreach (MELRADEXCredential Cred in Credentials)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Environment.NewLine);
                    Result.Append(Cred.ToString());
                }
                Result.Append(Environment.NewLine);
            }

            return Result.ToString();
        }

        public enum CredentialsFlags
        {
            None = 0,
            UseWindowsCredential = 1,
            AddFileIOAccount = 2
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXCredential
    {
        [DataMember(Order = 1)]
        public string MachineNameUpper { get; set; }
        [DataMember(Order = 2)]
        public SPIEnums.TokenPrivileges RequiredPrivileges { get; set; }
        [DataMember(Order = 3)]
        public CredentialFlags Flags { get; set; }
        [DataMember(Order = 4)]
        public string AgentReg1 { get; set; }
        [DataMember(Order = 5)]
        public string AgentReg2 { get; set; }
        [DataMember(Order = 6)]
        public List<PathCredential> PathCredentials { get; set; }

        /// <summary>
        /// AgentReg1 shows only its first two characters followed by "...". Example: "abcd" prints
        /// "ab...". AgentReg2 is printed under the label "PathP=" and is never shown, only "..."
        /// when it is longer than 2. A value of 2 characters or fewer, or null, prints nothing
        /// after its label.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Result = new StringBuilder(2048);

            Result.AppendFormat("MELRADEXCredential MachineNameUpper={0}", MachineNameUpper);
            Result.Append(", AgentReg1=");
            if ((AgentReg1 ?? string.Empty).Length > 2)
            {
                Result.AppendFormat("{0}...", AgentReg1.Substring(0, 2));
            }
            Result.Append(", PathP=");
            if ((AgentReg2 ?? string.Empty).Length > 2)
            {
                Result.Append("...");
            }
            Result.AppendFormat(", Flags={0}", Flags.ToString());
            Result.AppendFormat(", RequiredPrivileges={0}", RequiredPrivileges.ToString());

            if (PathCredentials != null)
            {
                foreach (PathCredential PathCred in PathCredentials)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(PathCred.ToString());
                }
            }

            return Result.ToString();
        }

        public enum CredentialFlags
        {
            None = 0
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class PathCredential
    {
        [DataMember(Order = 1)]
        public string RootPath { get; set; }
        [DataMember(Order = 2)]
        public PathFlags Flags { get; set; }
        [DataMember(Order = 3)]
        public string PathUserId { get; set; }
        [DataMember(Order = 4)]
        public string PathPassword { get; set; }

        /// <summary>
        /// The user ID is cut to its first two characters plus "...". The password is never
        /// written, only "..." when it is longer than 2 characters, so a log line shows whether it
        /// was set without showing its content.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Result = new StringBuilder(1024);

            Result.AppendFormat("PathCredential RootPath={0}", RootPath);
            Result.Append(", PathUserId=");
            if ((PathUserId ?? string.Empty).Length > 2)
            {
                Result.AppendFormat("{0}...", PathUserId.Substring(0, 2));
            }
            Result.Append(", PathP=");
            if ((PathPassword ?? string.Empty).Length > 2)
            {
                Result.Append("...");
            }
            Result.AppendFormat(", Flags={0}", Flags.ToString());

            return Result.ToString();
        }

        public enum PathFlags
        {
            None = 0
        }
    }

    /// <summary>
    /// A serializable copy of an exception. No exception object crosses the contract, only these
    /// numbers and strings.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXExceptionData
    {
        [DataMember(Order = 1)]
        public int ErrNumber { get; set; }
        [DataMember(Order = 2)]
        public string Message { get; set; }
        [DataMember(Order = 3)]
        public string StackTrace { get; set; }
        [DataMember(Order = 4)]
        public SPIBase.EventSeverity EventSeverity { get; set; }
        [DataMember(Order = 5)]
        public SPIBase.EventCategory EventCategory { get; set; }
        [DataMember(Order = 6)]
        public string InnerExceptionText { get; set; }
        [DataMember(Order = 7)]
        public short AppValue1 { get; set; }
        [DataMember(Order = 8)]
        public short AppValue2 { get; set; }

        public MELRADEXExceptionData()
        {
        }

        /// <summary>
        /// Copies the fields one to one. The inner exception is kept only as text produced by
        /// SPI_ExceptionMessage, and InnerExceptionText stays null when there is no inner
        /// exception.
        /// </summary>
        public MELRADEXExceptionData(SPIException MELRADEXEx)
        {
            ErrNumber = MELRADEXEx.ErrNumber;
            Message = MELRADEXEx.Message;
            StackTrace = MELRADEXEx.StackTrace;
            EventSeverity = MELRADEXEx.EventSeverity;
            EventCategory = MELRADEXEx.EventCategory;
            AppValue1 = MELRADEXEx.AppValue1;
            AppValue2 = MELRADEXEx.AppValue2;

            if (MELRADEXEx.InnerException != null)
            {
                InnerExceptionText = SPIException.SPI_ExceptionMessage(MELRADEXEx.InnerException);
            }
        }

        /// <summary>
        /// Passes a null SPIBase to the two-argument constructor.
        /// </summary>
        public MELRADEXExceptionData(Exception ex) : this(null, ex)
        {
        }

        /// <summary>
        /// The exception is first wrapped in a MELRADEXException so its fields are read the same
        /// way as in the constructor above. cMELRADEX may be null, as the single-argument overload
        /// passes.
        /// </summary>
        public MELRADEXExceptionData(SPIBase cSPI, Exception ex)
        {
            // Every exception converted here is wrapped with the same fixed severity and category
            // casts. The fields below are then read from the wrapper, not from ex directly.
            SPIException MELRADEXEx = new SPIException(cSPI, ex, 0, "", (SPIBase.EventSeverity)50, (SPIBase.EventCategory)133, "");

            ErrNumber = MELRADEXEx.ErrNumber;
            Message = MELRADEXEx.Message;
            StackTrace = MELRADEXEx.StackTrace;
            EventSeverity = MELRADEXEx.EventSeverity;
            EventCategory = MELRADEXEx.EventCategory;
            AppValue1 = MELRADEXEx.AppValue1;
            AppValue2 = MELRADEXEx.AppValue2;

            if (MELRADEXEx.InnerException != null)
            {
                InnerExceptionText = SPIException.SPI_ExceptionMessage(MELRADEXEx.InnerException);
            }
        }

        /// <summary>
        /// This constructor sets no AppValue and no InnerExceptionText. The stack trace comes from
        /// SPIBase.StackTrace at the point of construction, not from any exception.
        /// </summary>
        public MELRADEXExceptionData(int ErrNumber, string Message, SPIBase.EventSeverity EventSeverity, SPIBase.EventCategory EventCategory)
        {
            this.ErrNumber = ErrNumber;
            this.Message = Message;
            this.EventSeverity = EventSeverity;
            this.EventCategory = EventCategory;
            StackTrace = SPIBase.StackTrace(false, 1);
        }

        public override string ToString()
        {
            return ToString(0);
        }

        /// <summary>
        /// Builds a header line with severity, category and error text, then a Message line, an
        /// optional StackTrace line and optional inner text, with every line starting with Pad.
        /// ErrNumber 0 adds no error text, a positive number is printed as is, and a negative
        /// number is printed negated as a DLL error. Example: -5 gives ", DLLErrNumber=5 0x5"
        /// followed by the text from DecodeAPIError(5).
        /// </summary>
        public string ToString(int Indent)
        {
            string Result = null;
            string Pad = "";

            if (Indent > 0)
            {
                Pad = new string(' ', Indent);
            }

            string ErrText = "";

            if (ErrNumber > 0)
            {
                ErrText = ", ErrNumber=" + ErrNumber.ToString();
            }
            else if (ErrNumber < 0)
            {
                // Format item 0 is used twice, once in decimal and once as {0:x} in hex.
                ErrText = string.Format(", DLLErrNumber={0} 0x{0:x} {1}", -ErrNumber, SPIBaseW.DecodeAPIError(-ErrNumber));
            }

            if (AppValue1 != 0)
            {
                ErrText += string.Format(", AppValue1={0:n0}", AppValue1);
            }

            if (AppValue2 != 0)
            {
                ErrText += string.Format(", AppValue2={0:n0}", AppValue2);
            }

            Result = string.Format(Pad + "MELRADEXExceptionData EventSeverity={0}, EventCategory={1}", EventSeverity.ToString(), EventCategory.ToString()) + ErrText + Environment.NewLine + Pad + "Message=" + Message;

            // Compares the numeric value of the severity, so the stack trace appears only for
            // values above 20.
            if ((int)EventSeverity > 20)
            {
                Result = Result + Environment.NewLine + Pad + string.Format("StackTrace={0}", StackTrace);
            }

            if ((InnerExceptionText ?? string.Empty).Length > 0)
            {
                // Replace indents every following line of the inner text. The first line gets Pad
                // from the concatenation just before it.
                Result = Result + Environment.NewLine + Pad + InnerExceptionText.Replace(Environment.NewLine, Environment.NewLine + Pad);
            }

            return Result;
        }

        /// <summary>
        /// Walks the WCF fault detail chain from the outermost level, one line per level. The type
        /// name is prefixed unless the type ends in MELRADEXException or the message already starts
        /// with it, e.g. "System.IO.IOException: Disk full". A null detail gives "".
        /// </summary>
        public static string MELRADEX_ExceptionDetailsMessage(ExceptionDetail ExceptionDet)
        {
            StringBuilder Result = new StringBuilder(512);

            for (ExceptionDetail curDetail = ExceptionDet; curDetail != null; curDetail = curDetail.InnerException)
            {
                // Puts a newline between levels only, so the result has no leading or trailing
                // newline.
                if (Result.Length > 0)
                {
                    Result.Append(Environment.NewLine);
                }

                if (!curDetail.Type.EndsWith("MELRADEXException") && !curDetail.Message.StartsWith(curDetail.Type))
                {
                    Result.Append(curDetail.Type);
                    Result.Append(": ");
                }

                Result.Append(curDetail.Message);
            }

            return Result.ToString();
        }

        /// <summary>
        /// Works as the reverse of the constructors: the message is extended with
        /// InnerExceptionText on a new line, because no inner exception object is available.
        /// AppValue1 and AppValue2 are set after construction through the object initializer.
        /// </summary>
        public SPIException CreateMELRADEXException(SPIBase cSPI)
        {
            string Msg = Message;

            if ((InnerExceptionText ?? string.Empty).Length > 0)
            {
                Msg = Msg + Environment.NewLine + InnerExceptionText;
            }

            return new SPIException(cSPI, EventSeverity, EventCategory, Msg, ErrNumber, StackTrace, false, null)
            {
                AppValue1 = AppValue1,
                AppValue2 = AppValue2
            };
        }

        /// <summary>
        /// A shallow copy. The string members are immutable, so changing a property on the clone
        /// does not affect the original.
        /// </summary>
        public MELRADEXExceptionData Clone()
        {
            return (MELRADEXExceptionData)MemberwiseClone();
        }
    }

    /// <summary>
    /// Describes one file operation: sizes, open parameters, stream information, flags and paths.
    /// FileHTemplate has no DataMember, so the handle never leaves the process that set it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXFileRequest
    {
        [DataMember(Order = 1)]
        public int ErrorCode { get; set; }
        [DataMember(Order = 2)]
        public long TotalFileSize { get; set; }
        [DataMember(Order = 3)]
        public long RecoveredFileSize { get; set; }
        [DataMember(Order = 4)]
        public long LastWriteTime { get; set; }
        [DataMember(Order = 5)]
        public SPIEnums.AccessFlags FileAccess { get; set; }
        [DataMember(Order = 6)]
        public SPIEnums.ShareFlags FileShareMode { get; set; }
        [DataMember(Order = 7)]
        public SPIEnums.CreationFlags FileDisposition { get; set; }
        [DataMember(Order = 8)]
        public int FileFlagsAttr { get; set; }

        //Not Serialized
        public IntPtr FileHTemplate { get; set; }

        [DataMember(Order = 9)]
        public int NumStreams { get; set; }
        [DataMember(Order = 10)]
        public bool HasNonDataStreams { get; set; }
        [DataMember(Order = 11)]
        public MELRADEX_File_Request_Flags Flags { get; set; }
        [DataMember(Order = 12)]
        public string TempName { get; set; }
        [DataMember(Order = 13)]
        public MELRADEXPathInfo FileName { get; set; }
        [DataMember(Order = 14)]
        public MELRADEXPathInfo DeltaPath { get; set; }
        [DataMember(Order = 15)]
        public SPIFileRequest2 FileRequest2 { get; set; }
        [DataMember(Order = 16)]
        public int Version { get; set; }

        /// <summary>
        /// FileName must be set before this is called, because FileName.FullPath is read without a
        /// check. DeltaPath and FileRequest2 are printed only when present.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Result = new StringBuilder(4096);

            Result.AppendFormat("MELRADEXFileRequest StructVersion={0}", Version);
            Result.AppendFormat(", ErrorCode={0}", ErrorCode);
            Result.Append(Environment.NewLine);
            Result.AppendFormat("    TotalFileSize={0:n0}", TotalFileSize);
            Result.AppendFormat(", RecoveredFileSize={0:n0}", RecoveredFileSize);
            Result.AppendFormat(", FileAccess={0}", FileAccess.ToString());
            Result.Append(Environment.NewLine);
            Result.AppendFormat("    FileShareMode={0}", FileShareMode.ToString());
            Result.AppendFormat(", FileDisposition={0}", FileDisposition.ToString());
            Result.AppendFormat(", FileFlagsAttr={0}", FileFlagsAttr);
            // The handle is written as its 64-bit value in hex, e.g. 0x0 when no template is set.
            Result.AppendFormat(", FileHTemplate=0x{0:x}", FileHTemplate.ToInt64());
            Result.Append(Environment.NewLine);
            Result.AppendFormat("    NumStreams={0:n0}", NumStreams);
            Result.AppendFormat(", HasNonDataStreams={0}", HasNonDataStreams);
            // Flags is a [Flags] enum, so it prints as its member names. Example: a value of 1025
            // prints as "ioUseBackupRead, ioSparseFile".
            Result.AppendFormat(", Flags={0}", Flags);
            Result.Append(Environment.NewLine);
            Result.AppendFormat("    TempName={0}", TempName);
            Result.Append(Environment.NewLine);
            Result.AppendFormat("    FileName.FullPath={0}", FileName.FullPath);

            // The cast compares the reference directly, so any == operator on MELRADEXPathInfo is
            // bypassed.
            if ((object)DeltaPath != null)
            {
                Result.Append(Environment.NewLine);
                Result.AppendFormat("    DeltaPath.FullPath={0}", DeltaPath.FullPath);
            }

            if (FileRequest2 != null)
            {
                Result.Append(Environment.NewLine);
                Result.Append(FileRequest2.ToString());
            }

            return Result.ToString();
        }

        /// <summary>
        /// Each member is a single bit, so members combine with | and are tested with &amp; or
        /// HasFlag. Example: ioUseBackupRead | ioSparseFile is 1 + 1024 = 1025. The long base type
        /// lets the members from bit 31 upward exist at all.
        /// </summary>
        [Flags]
        public enum MELRADEX_File_Request_Flags : long
        {
            None = 0,
            ioUseBackupRead = 1,
            ioUseBackupWrite = 2,
            ioStreamsSupport = 4,
            ioEAStreams = 8,
            ioRunningCRC = 16,
            ioBackupCopySaved = 32,
            ioFolderCreated = 64,
            ioEFSFormat = 128,
            ioDelta = 256,
            ioCreateTemp = 512,
            ioSparseFile = 1024,
            ioBackupSecurity = 2048,
            ioRestoreSecurity = 4096,
            ioArchSecurity = 8192,
            ioCopySecurity = 16384,
            ioDeltaAltName = 32768,
            ioCompare = 65536,
            ioUseVSSDriver = 131072,
            ioPreserveFile = 262144,
            ioFileChanged = 524288,
            ioDeleteFail = 1048576,
            ioVerifyAddFail = 2097152,
            ioUseTmpSubfolder = 4194304,
            ioExistingFound = 8388608,
            ioBackupReadNotSupported = 16777216,
            ioDeltaForce = 33554432,
            ioUsedOpenFile = 67108864,
            ioUsedOldSnapshot = 134217728,
            MELRADEX_File_ReadWrite_Open = 268435456,
            MELRADEX_File_Overwrite = 536870912,
            PATH_SET_TARGET_FORCED = 1073741824,
            /// <summary>
            /// The values below do not fit in an int. protobuf-net 2 writes enums as int32, so
            /// they are only tested, never set on an ActionPath that is sent.
            /// </summary>
            MELRADEX_File_Block_Read = 1L << 31,
            MELRADEX_File_Create_Only = 1L << 32,
            MELRADEX_File_Dedupe_Restore = 1L << 33,
            MELRADEX_File_Delta_CreateIfNoSource = 1L << 34,
            UseCallerACLs = 1L << 35,
            OpenStreamForWriting = 1L << 36,
        }
    }
}
