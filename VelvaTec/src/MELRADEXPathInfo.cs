/*
 * Parses a path string (drive-letter, UNC, extended-length `\\?\`, ftp/ftps/sftp URL or other
 * forms) into index positions and parts, and derives related forms through Windows networking
 * calls. Assigning FullPath clears the parsed and cached fields and parses again; Directory,
 * FileName, FileExt and the other part accessors then slice m_FullPath at the stored indexes.
 * ServerName, LocalPath, InternalPath and the constructor's UNC lookup compute their results on
 * first use and cache them in fields, so later calls return the cache until FullPath is assigned
 * again. InternalPath(true) runs SetDFSRoot once, and that may assign FullPath itself with the
 * resolved storage path, which runs the parse again. The fields are data members, so a serialized
 * instance carries both the parse and the caches.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using static LandaRia.SPIBase;

namespace VelvaTec
{
    /// <summary>
    /// Private fields carry the DataMember attributes, and Order fixes their sequence in the
    /// serialized form, so parsed state moves with the object without being parsed again.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SPIFileIOShared")]
    public class MELRADEXPathInfo
    {
        // Fields
        [DataMember(Order = 1)] private const string ModuleName = "MFTPathInfo";

        [DataMember(Order = 2)] private string m_FullPath = "";

        /// <summary>
        /// Length of the root prefix of m_FullPath. The FullPath setter shrinks it when it strips
        /// an extended prefix or when the root ends in a separator.
        /// </summary>
        [DataMember(Order = 3)] private int m_RootPathLen;

        /// <summary>
        /// The following indexes point into m_FullPath. IdxDirectory is where the directory part
        /// begins, which is also the length of DriveOrShare. IdxFileName is the first character
        /// after the last separator, and IdxFileExt is the last '.' in the name, or the path length
        /// when there is none.
        /// </summary>
        [DataMember(Order = 4)] private int m_IdxShare;

        [DataMember(Order = 5)] private int m_IdxDirectory;

        [DataMember(Order = 6)] private int m_IdxFileName;

        [DataMember(Order = 7)] private int m_IdxFileExt;

        /// <summary>
        /// The FullPath setter does not reset this. A "/" chosen by the constructor or by the FTP
        /// branch stays for later assignments.
        /// </summary>
        [DataMember(Order = 8)] private string m_PathSeparator = @"\";

        [DataMember(Order = 9)] private bool m_IsUNC;

        [DataMember(Order = 10)] private bool m_IsFTP;

        [DataMember(Order = 11)] private bool m_IsNDS;

        [DataMember(Order = 12)] private bool m_IsBanyan;

        [DataMember(Order = 13)] private int m_NetType;

        /// <summary>
        /// Filled at most once, because both SetProviderName overloads only write it while it is
        /// empty. FullPath does not clear it, so it survives reassignment.
        /// </summary>
        [DataMember(Order = 14)] private string m_ptrProvider = "";

        [DataMember(Order = 15)] private string m_DriveOrShare = "";

        [DataMember(Order = 16)] private string m_ServerName = "";

        /// <summary>
        /// Cache for InternalPath. An empty value means it has not been built yet.
        /// </summary>
        [DataMember(Order = 17)] private string m_InternalPath = "";

        /// <summary>
        /// Set once SetDFSRoot has run, so InternalPath(true) calls the DFS lookup at most once per
        /// parse.
        /// </summary>
        [DataMember(Order = 18)] private bool m_TestedDFS;

        [DataMember(Order = 19)] private string m_LocalPath = "";

        [DataMember(Order = 20)] private string m_UNCPath = "";

        /// <summary>
        /// Set by the LocalPath share lookup when it fails. SetUNCPath records a message but puts
        /// this back to 0.
        /// </summary>
        [DataMember(Order = 21)] private int m_LastError;

        [DataMember(Order = 22)] private string m_LastErrorMessage = "";

        [DataMember(Order = 23)] private bool m_IsDFS;

        [DataMember(Order = 24)] private bool m_IsAzureBlob;

        #region Constructors

        /// <summary>
        /// Sets the separator and the root length before assigning FullPath, because the setter's
        /// prefix and trailing-separator fixes read both. The constructor strips one trailing
        /// separator; the setter strips another after variable expansion.
        /// </summary>
        public MELRADEXPathInfo(string FilePath = "", bool ExpandVariables = false, bool SetServerName = false, int RootPathLength = 0, bool SetUNCPath = false, int NetType = 0, string SrvrName = "")
        {
            //if the path contains "/" but no "\", then set path separator to "/".
            if (FilePath.Contains("/") && !FilePath.Contains(@"\")) m_PathSeparator = "/";

            //Remove trailing path separator
            if (FilePath.EndsWith(m_PathSeparator)) FilePath = FilePath.Substring(0, FilePath.Length - 1);

            m_RootPathLen = RootPathLength;

            if (ExpandVariables)
                FullPath = Environment.ExpandEnvironmentVariables(FilePath);
            else
                FullPath = FilePath;

            // The setter does not touch m_NetType, so the order of this line does not matter.
            m_NetType = NetType;

            // Note that if the IsDFS is set, the DFS Root will overwrite the server name passed.
            if (!m_IsDFS)
            {
                // Assigned after FullPath because the setter clears m_ServerName. A non-empty
                // SrvrName then makes ServerName(false) return it without any network lookup.
                m_ServerName = SrvrName;
                // Runs before ServerName so that the server lookup reads the mapped-drive UNC form
                // through UNCPath.
                if (SetUNCPath) this.SetUNCPath();
                if (SetServerName) ServerName(false);

            }
        }
        #endregion

        #region Properties

        public bool IsUNC
        { get { return m_IsUNC; } }

        public bool IsDFS
        { get { return m_IsDFS; } }

        public bool IsNDS
        { get { return m_IsNDS; } }
        public bool IsBanyan
        { get { return m_IsBanyan; } }
        public bool IsFTP
        { get { return m_IsFTP; } }

        public int NetType
        {
            get { return m_NetType; }
            set { m_NetType = value; }
        }

        /// <summary>
        /// The setter stores the value as given. It skips the prefix and trailing-separator
        /// adjustments that the FullPath setter makes, and those only run on the next FullPath
        /// assignment.
        /// </summary>
        public int RootPathLength
        {
            get
            {
                return m_RootPathLen;
            }

            set { m_RootPathLen = value; }
        }

        public int LastError
        { get { return m_LastError; } }

        public string LastErrorMessage
        { get { return m_LastErrorMessage; } }

        public bool IsAzureBlob
        { get { return m_IsAzureBlob; } }
        public string FullPath
        {
            get
            {
                return m_FullPath;
            }
            // Each assignment starts by wiping the derived and cached fields so nothing from the
            // previous path survives. The separator, root length, NetType and provider are kept.
            set
            {
                //Reset our extracted fields
                m_DriveOrShare = "";
                m_IdxDirectory = 0;
                m_IdxFileExt = 0;
                m_IdxFileName = 0;
                m_IdxShare = 0;
                m_InternalPath = "";
                m_IsBanyan = false;
                m_IsDFS = false;
                m_IsNDS = false;
                m_IsUNC = false;
                m_IsFTP = false;
                m_LastError = 0;
                m_LastErrorMessage = "";
                m_LocalPath = "";
                m_ServerName = "";
                m_TestedDFS = false;
                m_UNCPath = "";
                m_IsAzureBlob = false;

                //Set our private fields with the new full path.

                //Remove trailing path separator
                if (value.EndsWith(m_PathSeparator))
                    m_FullPath = value.Substring(0, value.Length - 1);
                else
                    m_FullPath = value;

                // If path starts with '\\?\'
                // Extended-length path prefix of \\?\ applies to long filenames (longer than MAX_PATH, which is a 260 character limit).
                // Note that we don't fixup m_IdxFileName, m_IdxFileExt, or m_IdxDirectory,
                // so they will be offset by 4.


                if (m_FullPath.StartsWith(@"\\?\UNC\"))
                {
                    //This is the "extended" notation for UNC paths, so remove the first 7 characters:
                    m_FullPath = "\\" + m_FullPath.Substring(7);
                    // and if RootPathLen is there, then fixup that.
                    if (m_RootPathLen >= 6) m_RootPathLen -= 6;
                }
                else if (m_FullPath.StartsWith(@"\\?\") && m_FullPath[5] == ':')
                {
                    // Example: `\\?\C:\dir\f.txt` becomes `C:\dir\f.txt`. The root length drops by
                    // the 4 removed characters.
                    m_FullPath = m_FullPath.Substring(4);
                    if (m_RootPathLen >= 4) m_RootPathLen -= 4;
                }

                // A path of zero or one character becomes DriveOrShare as it stands. Every index
                // stays 0, so FileName returns "" and Directory returns the separator.
                if (m_FullPath.Length < 2)
                {
                    m_DriveOrShare = m_FullPath;
                    return;
                }

                //
                // Parse the incoming request
                //

                if (m_FullPath.StartsWith(@"\\?\"))
                {
                    // An extended path other than a drive or UNC path takes its DriveOrShare up to
                    // the third separator after the prefix. Example: `\\?\A\B\C\D` finds
                    // separators at 5, 7 and 9, giving `\\?\A\B\C`. With fewer separators, the
                    // whole path is used.
                    m_IdxDirectory = m_FullPath.IndexOf(m_PathSeparator, 4);
                    if (m_IdxDirectory == -1)
                        m_IdxDirectory = m_FullPath.Length;
                    else
                    {
                        m_IdxDirectory = m_FullPath.IndexOf(m_PathSeparator, m_IdxDirectory + 1);
                        if (m_IdxDirectory == -1)
                            m_IdxDirectory = m_FullPath.Length;
                        else
                        {
                            m_IdxDirectory = m_FullPath.IndexOf(m_PathSeparator, m_IdxDirectory + 1);
                            if (m_IdxDirectory == -1) m_IdxDirectory = m_FullPath.Length;
                        }
                    }

                    m_DriveOrShare = m_FullPath.Substring(0, m_IdxDirectory);
                }
                else if (m_FullPath.StartsWith(@"\\"))
                {
                    // Example: `\\srv\share\dir\f.txt` gives IdxShare 5, IdxDirectory 11 and
                    // DriveOrShare `\\srv\share`. When there is no separator after the share, the
                    // whole path is DriveOrShare.
                    m_IsUNC = true;
                    //is it a UNC path
                    m_IdxShare = m_FullPath.IndexOf(m_PathSeparator, 2);
                    if (m_IdxShare == -1)
                        m_IdxShare = m_FullPath.Length;
                    else
                    {
                        m_IdxDirectory = m_FullPath.IndexOf(m_PathSeparator, m_IdxShare + 1);
                        if (m_IdxDirectory == -1)
                        {
                            m_IdxDirectory = m_FullPath.Length;
                            m_DriveOrShare = m_FullPath;
                        }
                        else
                        {
                            // The '/' to '\' replacement that follows swaps one character for one
                            // character, so the indexes found before it stay valid.
                            m_DriveOrShare = m_FullPath.Substring(0, m_IdxDirectory);
                        }

                    }

                    //Normalize the UNC path to have all the backslashes (it could be mixed %Var%\AA/BB\CC"
                    m_FullPath = m_FullPath.Replace("/", @"\");
                }
                else if (m_FullPath.Substring(1,1) == ":")
                {
                    // Example: `C:\dir\f.txt` gives DriveOrShare "C:" and a directory that starts
                    // at index 2.
                    m_DriveOrShare = m_FullPath.Substring(0, 2);
                    m_IdxDirectory = 2;
                    //Normalize the UNC path to have all the backslashes (it could be mixed %Var%\AA/BB\CC"
                    m_FullPath = m_FullPath.Replace("/", @"\");
                }
                else
                {
                    // 	Other net protocols
                    // Note that we don't validate them since we treat the provider type as OPAQUE.  We don't care if they return an error anyways...

                    m_IsFTP = (
                        m_FullPath.ToLower().StartsWith("ftp://") || m_FullPath.ToLower().StartsWith("ftps://") || m_FullPath.ToLower().StartsWith("sftp://"));
                    if (m_IsFTP)
                    {
                        m_PathSeparator = @"/";
                        m_FullPath = m_FullPath.Replace("\\", "/");
                        if (m_FullPath.ToLower().StartsWith("ftp://"))

                        {
                            m_IdxDirectory = m_FullPath.IndexOf(m_PathSeparator, 6);
                            if (m_IdxDirectory == -1)
                                m_IdxDirectory = m_FullPath.Length;
                            m_ServerName = Mid(m_DriveOrShare, 7);
                            m_DriveOrShare = m_FullPath.Substring(0, m_IdxDirectory);
                        }
                        else
                        {
                            m_IdxDirectory = m_FullPath.IndexOf(m_PathSeparator, 7);
                            if (m_IdxDirectory == -1)
                                m_IdxDirectory = m_FullPath.Length;
                            m_ServerName = Mid(m_DriveOrShare, 8);
                            m_DriveOrShare = m_FullPath.Substring(0, m_IdxDirectory);
                        }
                    }
                    else
                    {
                        //It should be an Azure blob (net, core or storage).
                        // Formats are :
                        //   .Net, .Core: "https://" + STORAGEACCOUNTNAME + ".azureblob.core.windows.net/" + CONTAINERNAME + "/"  
                        //   Storage: "https://" + CONTAINERNAME + "." + STORAGEACCOUNTNAME + ".blob.core.windows.net/"  + STORAGEACCOUNTNAME  
                        int idx = m_FullPath.IndexOf(@"\");
                        // Without a backslash, or with the first backslash before index 5, the
                        // whole path becomes DriveOrShare. If the first backslash directly follows
                        // a colon, the path is flagged as a blob with an empty DriveOrShare. Any
                        // other case leaves both at their reset values.
                        if (idx < 5)
                        {
                            m_IdxDirectory = m_FullPath.Length;
                            m_DriveOrShare = m_FullPath.Substring(0, m_IdxDirectory);
                        }
                        else
                        {
                            if (m_FullPath[idx - 1] == ':')
                            {
                                m_IsAzureBlob = true;
                                m_IdxDirectory = 0;
                                m_DriveOrShare = m_FullPath.Substring(0, m_IdxDirectory);
                            }
                        }

                    }

                }

                //IdxFileName is the start of the file name
                m_IdxFileName = m_FullPath.LastIndexOf(m_PathSeparator);
                // When there is no separator, or the last one lies inside the drive or share part,
                // the path has no file name. The name and extension indexes then both sit at the
                // end, so FileName and FileExt are empty.
                if (m_IdxFileName == -1 || m_IdxFileName < m_IdxDirectory)
                {
                    m_IdxFileName = m_FullPath.Length;
                    m_IdxFileExt = m_FullPath.Length;
                }
                else
                {
                    // Continuing the UNC example: the last '\' is at 15, so the name starts at 16
                    // and '.' is at 17. The result is FileName "f", FileExt ".txt" and Directory
                    // `\dir\`.
                    m_IdxFileName++;
                    m_IdxFileExt = m_FullPath.LastIndexOf(".");
                    if (m_IdxFileExt == -1 || m_IdxFileExt < m_IdxFileName)
                        m_IdxFileExt = m_FullPath.Length;
                }

                // We remove backslash at the end of the root length path
                if (m_RootPathLen > 0)
                    if (m_FullPath[m_RootPathLen - 1].ToString() == m_PathSeparator.ToString())
                        m_RootPathLen -= 1;
            }
        }
        /// <summary>
        /// A UNC path is returned as it is. Otherwise the mapped-drive form from SetUNCPath is used
        /// if one was recorded, falling back to FullPath.
        /// </summary>
        public string UNCPath
        {
            get { return IsUNC ? m_FullPath : string.IsNullOrEmpty(m_UNCPath) ? m_FullPath : m_UNCPath; }
        }

        /// <summary>
        /// Builds the `\\?\` extended form once and caches it. Example: `C:\a` becomes `\\?\C:\a`,
        /// and `\\srv\sh\a` becomes `\\?\UNC\srv\sh\a` because Substring(1) drops one leading
        /// backslash. When SetDFSRoot reassigns FullPath, the setter clears the cache, so the form
        /// is built from the resolved path.
        /// </summary>
        public string InternalPath(bool ConvertDFS = false)
        {
            if (ConvertDFS && !m_TestedDFS) SetDFSRoot();
            if ((m_InternalPath ?? String.Empty).Length == 0)
            {
                if (m_IsFTP)
                    m_InternalPath = m_FullPath;
                else
                {
                    if (m_FullPath.StartsWith(@"\\?\"))
                        m_InternalPath = m_FullPath;
                    else
                    {
                        if (m_IsUNC || m_IsDFS)
                            m_InternalPath = @"\\?\UNC" + UNCPath.Substring(1);
                        else
                            m_InternalPath = @"\\?\" + m_FullPath;
                    }
                }
            }

            return m_InternalPath;
        }

        /// <summary>
        /// A root length of 0 gives "" even when Suffixed is set. Otherwise the prefix of that
        /// length is returned, with an optional separator added.
        /// </summary>
        public string RootPath(bool Suffixed = false)
        {
            string temp = m_RootPathLen == 0 ? string.Empty : Suffixed ? m_FullPath.Substring(0, m_RootPathLen) + m_PathSeparator : m_FullPath.Substring(0, m_RootPathLen);
            return temp;
        }

        public string DriveOrShare(bool Suffixed = false)
        {
            string temp = Suffixed ? m_DriveOrShare + m_PathSeparator : m_DriveOrShare;
            return temp;
        }
        /// <summary>
        /// Includes the leading and trailing separators, as in `\dir\`. When the directory part is
        /// at most one character long, only the separator is returned.
        /// </summary>
        public string Directory { get { return m_IdxFileName - m_IdxDirectory <= 1 ? m_PathSeparator : m_FullPath.Substring(m_IdxDirectory, m_IdxFileName - m_IdxDirectory); } }

        public string FileNameAndExt { get { return m_FullPath.Substring(m_IdxFileName); } }

        public string FileName { get { return m_FullPath.Substring(m_IdxFileName, m_IdxFileExt - m_IdxFileName); } }

        public string FileExt { get { return m_IdxFileExt >= m_FullPath.Length ? string.Empty : m_FullPath.Substring(m_IdxFileExt); } }

        /// <summary>
        /// A cached name is returned as soon as it is found. Otherwise the name is worked out by
        /// the steps below, in order: the resource lookup, NDS naming, the FTP host, Banyan naming,
        /// then the UNC server or URL host, with the local computer name as the last resort.
        /// </summary>
        public string ServerName(bool Prefixed = false)
        {
            string ret = null;
            string path = null;
            string pszSystem = null;
            WinAPIs.NETRESOURCE nrRoot;
            nrRoot = new WinAPIs.NETRESOURCE();
            IntPtr pStr = IntPtr.Zero;
            IntPtr lpProvider = IntPtr.Zero;

            try
            {
                if (!string.IsNullOrEmpty(m_ServerName))
                {
                    ret = m_ServerName;
                    goto ActionDone;
                }

                path = UNCPath;
                nrRoot.dwScope = 0;
                nrRoot.dwType = 1; // RESOURCETYPE_DISK
                nrRoot.dwDisplayType = 0;
                nrRoot.dwUsage = 0;
                nrRoot.lpLocalName = null;
                nrRoot.lpRemoteName = path;
                nrRoot.lpComment = null;
                nrRoot.lpProvider = m_ptrProvider;

                // WNetGetResourceInformation fills this 4096-byte buffer with a NETRESOURCE
                // followed by its strings. pStr points inside the same buffer, so it is read
                // before the finally block frees the buffer.
                int localBufferSize = 4096;

                lpProvider = Marshal.AllocHGlobal(localBufferSize);

                //This will return normalized name in pStr (without %var%)
                if (WinAPIs.WNetGetResourceInformation(ref nrRoot, lpProvider, ref localBufferSize, ref pStr) == 0)
                {
                    if (pStr != IntPtr.Zero)
                    {
                        string temp = Marshal.PtrToStringUni(pStr);
                        // pStr holds the part of the path that lies past the network resource.
                        // Subtracting its length marks where the directory begins, which re-cuts
                        // DriveOrShare at the resource boundary.
                        m_IdxDirectory = m_FullPath.Length - temp.Length;
                    }
                    else
                        m_IdxDirectory = m_FullPath.Length;
                    //Set the Provider Name (can be static string or supplied provider -> static = Microsoft Windows Network or Banyan, DFS = OPAQUE)
                    SetProviderName(lpProvider);

                    m_IsNDS = string.Compare(m_ptrProvider, "NetWare", true) == 0;
                    m_IsBanyan = string.Compare(m_ptrProvider, "Banyan", true) == 0;
                    m_DriveOrShare = m_FullPath.Substring(0, m_IdxDirectory);
                }
                // Scans each '_' for a '.' that comes before the next backslash. The name is the
                // text between the last '.' before the '_' (or a later `\\`) and the '_'. Example:
                // `\a.SRV_VOL.x\dir` gives "SRV".
                if (m_IsNDS)
                {
                    pszSystem = path.Substring(path.IndexOf(m_PathSeparator, 2));

                    int idx = 0;
                    int pos1 = -1;
                    int pos2 = 0;
                    int pos3 = 0;
                    while (true)
                    {
                        pos1 = pszSystem.IndexOf("_", pos1 + 1);
                        if (pos1 == -1) break;
                        pos2 = pszSystem.IndexOf(".", pos1);
                        pos3 = pszSystem.IndexOf(@"\\", pos1);
                        idx = pszSystem.IndexOf(@"\", pos1);
                        if (idx == -1) idx = pszSystem.Length;
                        if (pos2 > 0)
                        {
                            if (pos2 < idx)
                            {
                                idx = pszSystem.LastIndexOf(".", pos1);
                                if (idx < pos3) idx = pos3;
                                m_ServerName = pszSystem.Substring(idx + 1, pos1 - (idx + 1));
                                break;
                            }
                        }
                    }
                }

                if (m_IsFTP)
                {
                    if (m_FullPath.ToLower().StartsWith("ftp://"))
                        m_ServerName = Mid(m_DriveOrShare, 7);
                    else
                        m_ServerName = Mid(m_DriveOrShare, 8);
                }

                // Example: pszSystem `\svc@grp\x` starts with its separator, so the '@' at 4 lies
                // in the first segment (between 0 and 8), and the name becomes "svc".
                if (string.IsNullOrEmpty(m_ServerName) && m_IsBanyan)
                {
                    pszSystem = path.Substring(path.IndexOf(m_PathSeparator, 2));
                    int idx = 0;
                    idx = pszSystem.IndexOf(@"@");
                    if (idx != -1)
                    {
                        int idx2 = 0;
                        idx2 = pszSystem.IndexOf(@"\");
                        if (idx2 == -1) idx2 = pszSystem.Length;
                        if (idx < idx2)
                            m_ServerName = pszSystem.Substring(0, idx);
                        else
                        {
                            int idx3 = pszSystem.IndexOf(@"\", idx2 + 1);
                            if (idx3 == -1) idx3 = pszSystem.Length;
                            if (idx < idx3)
                                m_ServerName = pszSystem.Substring(idx2 + 1, idx - idx2 - 1);
                        }
                    }
                }

                // The fallback uses the text between `\\` and the next backslash for UNC, or
                // between "://" and the next '/' for URLs. Any other path gets the local
                // computer's name.
                if (m_ServerName.Length == 0)
                {
                    if (path.StartsWith(@"\\"))
                    {
                        int idx = path.IndexOf(@"\", 2);
                        if (idx == -1)
                            m_ServerName = path.Substring(2);
                        else
                            m_ServerName = path.Substring(2, idx - 2);
                    }
                    else
                    {
                        int idx = path.IndexOf(@"://");
                        if (idx == -1)
                            m_ServerName = MachineName.LocalMachine.ComputerName;
                        else
                        {
                            int idx2 = path.IndexOf(@"/", idx + 3);
                            if (idx2 == -1)
                                m_ServerName = path.Substring(idx + 3);
                            else
                                m_ServerName = path.Substring(idx + 3, idx2 - idx - 3) ;
                        }
                    }
                }
                if (Prefixed)
                    ret = @"\\" + m_ServerName;
                else
                    ret = m_ServerName;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the early jump for a cached name, which leaves
                // lpProvider at IntPtr.Zero.
                if (lpProvider != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lpProvider);
                }
            }
        ActionDone:
            return ret;

        }

        /// <summary>
        /// The cache is overwritten directly, and the next FullPath assignment clears it again.
        /// </summary>
        public void SetServerName(string Srvname)
        {
            m_ServerName = Srvname;
        }

        /// <summary>
        /// Asks WNetGetProviderName for the provider of NetType only when no provider is known yet.
        /// On failure m_NetType is reset to 0 and the provider stays empty.
        /// </summary>
        private void SetProviderName(int NetType)
        {
            if (NetType != 0 && string.IsNullOrEmpty(m_ptrProvider))
            {
                StringBuilder sProvider = new StringBuilder(256);
                int buflen = 256;
                if (WinAPIs.WNetGetProviderName(NetType, ref sProvider, ref buflen) != 0)
                {
                    m_NetType = 0;
                }
                else
                {
                    m_NetType = NetType;
                    m_ptrProvider = sProvider.ToString();
                }
            }
        }

        /// <summary>
        /// Reads the NETRESOURCE at the start of the buffer that WNetGetResourceInformation filled.
        /// A provider that is already known is kept.
        /// </summary>
        private void SetProviderName(IntPtr ptrNetResource)
        {
            WinAPIs.NETRESOURCE nrRoot = (WinAPIs.NETRESOURCE)Marshal.PtrToStructure(ptrNetResource, typeof(WinAPIs.NETRESOURCE));

            if (string.IsNullOrEmpty(m_ptrProvider) && !string.IsNullOrEmpty(nrRoot.lpProvider))
            {
                m_ptrProvider = nrRoot.lpProvider;
            }
        }

        /// <summary>
        /// Counts backslash-split parts after '/' is turned into '\' and a UNC prefix is removed.
        /// Example: `\\srv\sh\a.txt` gives 3, and `C:\a\b` gives 3 ("C:", "a", "b").
        /// </summary>
        public int Segments()
        {
            string sTemp = m_FullPath.Replace("/", @"\");
            if (m_IsUNC) sTemp = sTemp.Substring(2);
            return sTemp.Split(@"\".ToCharArray()).Count();
        }

        /// <summary>
        /// The index is 1-based over the same split as Segments. Example: Segment(1) of
        /// `\\srv\sh\a.txt` is "srv". An index past the count returns "".
        /// </summary>
        public string Segment(int Index)
        {
            string ret = null;
            string sTemp = m_FullPath.Replace("/", @"\");
            if (m_IsUNC) sTemp = sTemp.Substring(2);
            string[] sections = sTemp.Split(@"\".ToCharArray());
            if (sections.Count() == 0 || Index > sections.Count())
            {
                ret = string.Empty;
            }
            else
            {
                ret = sections[Index - 1];
            }
            return ret;
        }

        /// <summary>
        /// The result is cached. A path that is not UNC maps to FullPath, and a share on another
        /// server keeps its UNC form. Only a share on this machine is turned into a local disk path
        /// through NetShareGetInfo.
        /// </summary>
        public string LocalPath()
        {
            string ret = null;
            string pszLocPath = string.Empty;
            IntPtr pool = IntPtr.Zero;

            try
            {
                if (!string.IsNullOrEmpty(m_LocalPath))
                    goto ActionDone;

                pszLocPath = UNCPath;
                if (!pszLocPath.StartsWith(@"\\"))
                {
                    m_LocalPath = m_FullPath;
                    goto ActionDone;
                }
                if (string.IsNullOrEmpty(m_ServerName))
                    m_ServerName = ServerName();

                if (string.Compare(m_ServerName, MachineName.LocalMachine.ComputerName, true) != 0)
                {
                    m_LocalPath = pszLocPath;
                    goto ActionDone;
                }

                // This pre-set is kept when the share lookup fails, so a failure returns the UNC
                // path with LastError and LastErrorMessage filled in.
                m_LocalPath = pszLocPath;

                MELRADEXPathInfo spiInfo = new MELRADEXPathInfo(pszLocPath);

                // The share name is DriveOrShare without `\\`, the server and `\`, hence the +3.
                // Example: `\\HOST\data` with server "HOST" gives "data".
                m_LastError = WinAPIs.NetShareGetInfo(spiInfo.ServerName(true), spiInfo.DriveOrShare().Substring(spiInfo.ServerName().Length + 3), 2, ref pool);
                if (m_LastError != 0)
                {
                    m_LastErrorMessage = string.Format("NetShareGetInfo error=0x{0:x}", m_LastError);
                    if (m_LastError == (int)WinAPIs.APIErrors.ERROR_ACCESS_DENIED)
                        m_LastErrorMessage += Environment.NewLine + " ERROR_ACCESS_DENIED.  User must be a member of Administrators, Server Operators, Power Users local group or Print or Server Operator group.";
                    goto ActionDone;
                }

                WinAPIs.SHARE_INFO_2 shareInfo;
                shareInfo = new WinAPIs.SHARE_INFO_2();
                shareInfo = (WinAPIs.SHARE_INFO_2)Marshal.PtrToStructure(pool, typeof(WinAPIs.SHARE_INFO_2));

                // Example: share path `D:\shares\data\` is trimmed to `D:\shares\data`, then
                // `\dir\` and `f.txt` are appended, giving `D:\shares\data\dir\f.txt`.
                m_LocalPath = shareInfo.shi2_path.TrimEnd('\\');
                m_LocalPath += spiInfo.Directory + spiInfo.FileNameAndExt;

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (pool != IntPtr.Zero) WinAPIs.NetApiBufferFree(pool);

                // Every exit, including the early jumps, passes through here, so the return value
                // is always the current m_LocalPath.
                ret = m_LocalPath;
            }
        ActionDone:
            return ret;
        }

        /// <summary>
        /// Splits FullPath after its third backslash at or after index 2 into a DFS root and the
        /// rest. Example: `\\dom\root\link\rest` gives `\\dom\root\link` and `\rest`. With fewer
        /// backslashes the path is only marked as tested.
        /// </summary>
        void SetDFSRoot()
        {
            string pszDFSRest = null;
            m_TestedDFS = true;
            int idx = FullPath.IndexOf(@"\", 2);
            if (idx != -1)
            {
                idx = FullPath.IndexOf(@"\", idx + 1);
                if (idx != -1)
                {
                    idx = FullPath.IndexOf(@"\", idx + 1);
                }
            }
            if (idx != -1)
            {
                IntPtr poolinfo = IntPtr.Zero;

                string pszDFSRoot = FullPath.Substring(0, idx);
                pszDFSRest = FullPath.Substring(idx);
                if (WinAPIs.NetDfsGetInfo(pszDFSRoot, string.Empty, string.Empty, 3, ref poolinfo) == 0)
                {
                    WinAPIs.DFS_INFO_3 info3 = (WinAPIs.DFS_INFO_3)Marshal.PtrToStructure(poolinfo, typeof(WinAPIs.DFS_INFO_3));
                    // Rewriting happens only when the target has exactly one storage. The result
                    // is `\\server\share` followed by the rest of the path.
                    if (info3.NumberOfStorages == 1)
                    {
                        WinAPIs.DFS_STORAGE_INFO storage = (WinAPIs.DFS_STORAGE_INFO)Marshal.PtrToStructure(info3.Storages, typeof(WinAPIs.DFS_STORAGE_INFO));
                        string dfsShare = @"\\" + storage.ServerName + @"\" + storage.ShareName;
                        string dfsPath = pszDFSRest.Length > 0 ? dfsShare + pszDFSRest : dfsShare;
                        // The root length is zeroed while FullPath is reassigned so the setter's
                        // prefix and trailing-separator fixes cannot change or index with it, and
                        // then it is restored.
                        int rootLen = m_RootPathLen;
                        m_RootPathLen = 0;
                        FullPath = dfsPath;
                        m_RootPathLen = rootLen;
                        // These assignments follow the FullPath assignment because the setter has
                        // just reset the DFS flags, server name, UNC path and share.
                        m_TestedDFS = true;
                        m_IsDFS = true;
                        m_ServerName = storage.ServerName;
                        m_UNCPath = dfsPath;
                        m_DriveOrShare = dfsShare;
                    }
                    // Free the buffers
                    WinAPIs.NetApiBufferFree(poolinfo);
                }
            }
        }

        /// <summary>
        /// For a mapped drive such as `Z:\dir\f` with Z: connected to `\\srv\sh`, m_UNCPath becomes
        /// `\\srv\sh\dir\f`. Paths without a drive letter keep FullPath as their UNC form.
        /// </summary>
        private void SetUNCPath()
        {
            string localPath = null;
            int len = 260;
            StringBuilder netpath;
            string suffix;

            // Bail if already UNC
            if (IsUNC) return;

            //Make sure we have a drive letter
            if (Mid(m_FullPath, 2, 1) != ":")
            {
                m_UNCPath = m_FullPath;
                return;
            }
            localPath = Left(m_FullPath, 2).ToUpper();
            suffix = Mid(m_FullPath, 3);

            netpath = new StringBuilder(260);
            m_LastError = WinAPIs.WNetGetConnection(localPath, netpath, ref len);
            // A failed lookup falls back to FullPath. The message is kept, but LastError goes back
            // to 0, so callers see no error code.
            if (m_LastError != 0)
            {
                m_LastErrorMessage = string.Format("WNetGetConnection Error={0} 0x{0:x} trying to convert to UNC path.", m_LastError, SPIBaseW.DecodeAPIError(m_LastError));
                m_UNCPath = m_FullPath;
                m_LastError = 0;
                return;
            }

            m_UNCPath = netpath.ToString() + suffix;



            return;
        }

        /// <summary>
        /// Gives a fixed 512 + 16 bytes plus the UTF-8 size of the string fields. Example: FullPath
        /// `C:\a` with every other string empty gives 532. The value grows as the caches fill.
        /// </summary>
        public int ClassSize
        {

            get
            {
                int ret = 512;
                UTF8Encoding utf8 = new UTF8Encoding();
                ret += 16 + utf8.GetByteCount(m_FullPath + m_ptrProvider + m_DriveOrShare + m_ServerName + m_InternalPath + m_LocalPath + m_UNCPath + m_LastErrorMessage);
                return ret;
            }
        }

        /// <summary>
        /// The shallow copy is enough to separate the two objects, because the fields are strings
        /// and value types.
        /// </summary>
        public MELRADEXPathInfo Clone()
        {
            return (MELRADEXPathInfo)this.MemberwiseClone();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Lists every field, including ClassSize shown with thousands separators. IsAzureBlob uses
        /// placeholder 22, which is the last argument.
        /// </summary>
        public override string ToString()
        {
            return string.Format("SPIPathInfo: " +
                "FullPath={0}" + Environment.NewLine +
                "    RootPathLength={1}, IdxShare={2}, IdxDirectory={3}, IdxFileName={4}, IdxFileExt={5}, " + Environment.NewLine +
                "    PathSeparator={6}, IsUNC={7}, IsFTP={8}, IsNDS={9}, IsBanyan={10}, NetType={11}, Provider={12}, " + Environment.NewLine +
                "    DriveOrShare={13}, ServerName={14}, InternalPath={15}, IsDFS={16}, IsAzureBlob={22} " + Environment.NewLine +
                "    LocalPath={17}, UNCPath={18}, LastError={19}, LastErrorMessage={20}, ClassSize={21:n0}",
                    m_FullPath,
                    m_RootPathLen, m_IdxShare, m_IdxDirectory, m_IdxFileName, m_IdxFileExt,
                    m_PathSeparator, m_IsUNC, m_IsFTP, m_IsNDS, m_IsBanyan, m_NetType, m_ptrProvider,
                    m_DriveOrShare, m_ServerName, m_InternalPath, m_IsDFS,
                    m_LocalPath, m_UNCPath, m_LastError, m_LastErrorMessage, ClassSize, m_IsAzureBlob);
        }
        #endregion
    }
}
