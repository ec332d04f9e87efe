/*
 * Declares the Win32 surface the library calls into: constants, enumerations of error codes and
 * bit flags, structures laid out to match native memory, and P/Invoke signatures in kernel32,
 * advapi32, netapi32 and mpr. Values pass between them: LookupPrivilegeValue fills a LUID that
 * goes into TOKEN_PRIVILEGES for AdjustTokenPrivileges, and net functions hand back a buffer
 * pointer read with Marshal.PtrToStructure as SERVER_INFO_101, SHARE_INFO_2, FILE_INFO_3,
 * DFS_INFO_3 or USER_MODALS_INFO_2, then released with NetApiBufferFree. Imports marked
 * SetLastError report failure through Marshal.GetLastWin32Error, compared against APIErrors, while
 * the netapi32 and mpr imports return their status code as the result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ComFILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Win32 declarations (P/Invoke functions, structures and constants).
  /// </summary>
  public static partial class WinAPIs
  {
    #region Constants
    /// <summary>
    /// CALG_MD5 is the Algid for CryptCreateHash and PROV_RSA_FULL the dwProvType for
    /// CryptAcquireContext; the context must be acquired first, because CryptCreateHash and
    /// CryptDeriveKey take its handle.
    /// </summary>
    public const int CALG_MD5 = 0x8003;
    public const int PROV_RSA_FULL = 1;
    /// <summary>
    /// SE_PRIVILEGE_ENABLED goes into TOKEN_PRIVILEGES.Attributes; the two TOKEN_ values are ORed
    /// as DesiredAccess, 0x8 | 0x20 = 0x28, since OpenProcessToken and OpenThreadToken take int
    /// rather than TokenAccessFlags.
    /// </summary>
    public const int SE_PRIVILEGE_ENABLED = 0x2;
    public const int TOKEN_QUERY = 0x8;
    public const int TOKEN_ADJUST_PRIVILEGES = 0x20;
    /// <summary>
    /// Flags for the dwFlags of WNetAddConnection3; both together give 0x88.
    /// </summary>
    public const int CONNECT_INTERACTIVE = 0x8;
    public const int CONNECT_REDIRECT = 0x80;
    #endregion

    #region Enumerations
    /// <summary>Win32 error codes the callers test for; the short names share the codes.</summary>
    public enum APIErrors
    {
      /// <summary>
      /// Names share codes, so Enum.ToString of 0, 2, 5 or 13 may return either name; compare
      /// values, not text. A code not listed here still casts in and prints as a plain number.
      /// </summary>
      ERROR_SUCCESS = 0,
      S_OK = 0,
      ERROR_FILE_NOT_FOUND = 2,
      FileNotFound = 2,
      ERROR_PATH_NOT_FOUND = 3,
      ERROR_ACCESS_DENIED = 5,
      AccessDenied = 5,
      ERROR_INVALID_HANDLE = 6,
      ERROR_INVALID_DATA = 13,
      InvalidData = 13,
      SharingViolation = 32,
      ERROR_NOT_SUPPORTED = 50,
      /// <summary>
      /// WNetAddConnection3 returns 1219 when a connection to the same server already exists under
      /// other credentials.
      /// </summary>
      ERROR_SESSION_CREDENTIAL_CONFLICT = 1219,
      ERROR_CANCELLED = 1223,
      ERROR_NO_SUCH_LOGON_SESSION = 1312,
      /// <summary>
      /// 997 reports an overlapped operation still running; ReadFile, WriteFile and DeviceIoControl
      /// below take lpOverlapped as IntPtr, and IntPtr.Zero on a handle opened without overlapped
      /// I/O makes them finish before returning.
      /// </summary>
      ERROR_IO_PENDING = 997,
      /// <summary>
      /// Negative, so it cannot collide with any Win32 error code.
      /// </summary>
      Unknown = -1
    }

    /// <summary>Win32 error codes of token calls.</summary>
    public enum ERRORS
    {
      /// <summary>
      /// OpenThreadToken fails with 1008 when the thread is not impersonating, the usual cue to
      /// open the process token instead.
      /// </summary>
      ERROR_NO_TOKEN = 1008
    }

    /// <summary>Win32 network error codes.</summary>
    public enum SystemError
    {
      /// <summary>
      /// WNetGetConnection returns 1201 for a remembered mapping that is not currently connected.
      /// </summary>
      ERROR_CONNECTION_UNAVAIL = 1201
    }

    /// <summary>Win32 file attribute bits (all of them, as they travel in data contracts).</summary>
    [Flags]
    public enum FileAttributes : uint
    {
      /// <summary>
      /// Bits equal the native dwFileAttributes values, so a raw value casts straight in: 0x21
      /// reads as ReadOnly | Archive. The uint base lets 0xFFFFFFFF from GetFileAttributes fit,
      /// though that value means failure, not a set of bits.
      /// </summary>
      ReadOnly = 0x1,
      Hidden = 0x2,
      System = 0x4,
      Directory = 0x10,
      Archive = 0x20,
      Device = 0x40,
      Normal = 0x80,
      Temporary = 0x100,
      SparseFile = 0x200,
      ReparsePoint = 0x400,
      Compressed = 0x800,
      Offline = 0x1000,
      NotContentIndexed = 0x2000,
      Encrypted = 0x4000,
      IntegrityStream = 0x8000,
      Virtual = 0x10000,
      NoScrubData = 0x20000
    }

    /// <summary>Win32 file attribute bits as open flags.</summary>
    [Flags]
    public enum dwOF : uint
    {
      /// <summary>
      /// Same bit as FileAttributes.NotContentIndexed; it needs an int cast for the
      /// dwFlagsAndAttributes of CreateFile.
      /// </summary>
      cFlag_FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x2000
    }

    /// <summary>MoveFileEx options.</summary>
    [Flags]
    public enum MoveFileOptions : uint
    {
      /// <summary>
      /// Two names share 0x1, so testing either gives the same answer.
      /// </summary>
      None = 0,
      MOVEFILE_REPLACE_EXISTING = 0x1,
      MoveFile_ReplaceFile = 0x1
    }

    /// <summary>Parts of a security descriptor.</summary>
    [Flags]
    public enum SECURITY_INFORMATION : uint
    {
      /// <summary>
      /// Bits are ORed to pick which parts of a security descriptor a call touches; reading or
      /// writing the SACL also needs the security privilege enabled on the token.
      /// </summary>
      OWNER_SECURITY_INFORMATION = 0x1,
      DACL_SECURITY_INFORMATION = 0x4,
      SACL_SECURITY_INFORMATION = 0x8
    }

    /// <summary>Kinds of account a SID names.</summary>
    public enum SID_NAME_USE
    {
      /// <summary>
      /// LookupAccountName and LookupAccountSid write this through peUse.
      /// </summary>
      SidTypeInvalid = 0,
      SidTypeUser = 1
    }

    /// <summary>Server type bits of SERVER_INFO_101.</summary>
    [Flags]
    public enum SV_101_TYPES : uint
    {
      /// <summary>
      /// Four names stand for 0, and HasFlag of a zero member is always true, so test real bits, as
      /// in (type &amp; SV_TYPE_NT) != 0.
      /// </summary>
      None = 0,
      SV_TYPE_NONE = 0,
      SV_UNKNOWN = 0,
      SV_TYPE_UNKNOWN = 0,
      SV_TYPE_SERVER = 0x2,
      SV_TYPE_NT = 0x1000,
      SV_TYPE_SERVER_NT = 0x8000
    }

    /// <summary>Further server type bits of SERVER_INFO_101.</summary>
    [Flags]
    public enum ServerInfoFlags : uint
    {
      /// <summary>
      /// This bit arrives in sv101_type but sits in a separate enum, so test it through a cast:
      /// ((uint)info.sv101_type &amp; 0x10000000) != 0.
      /// </summary>
      SV_TYPE_SERVER_HIGHCOST = 0x10000000
    }

    /// <summary>Network provider types (WNNC_NET_*).</summary>
    public enum NetworkTypes
    {
    }

    /// <summary>File system feature bits returned by GetVolumeInformation.</summary>
    [Flags]
    public enum FileSystemFeature : uint
    {
    }

    /// <summary>Stream ids of WIN32_STREAM_ID (BackupRead streams).</summary>
    public enum StreamIds : uint
    {
      /// <summary>
      /// BackupRead output is a run of headers, each followed by dwStreamNameSize bytes of name and
      /// Size bytes of data; BACKUP_DATA marks the file's main content.
      /// </summary>
      BACKUP_STREAM_INVALID = 0,
      BACKUP_DATA = 1
    }

    /// <summary>Stream attribute bits of WIN32_STREAM_ID.</summary>
    [Flags]
    public enum StreamAttributes : uint
    {
    }

    /// <summary>Token access rights.</summary>
    [Flags]
    public enum TokenAccessFlags
    {
      /// <summary>
      /// Same values as the TOKEN_ constants above.
      /// </summary>
      TOKEN_QUERY = 0x8,
      TOKEN_ADJUST_PRIVILEGES = 0x20
    }

    /// <summary>Well known SID types of CreateWellKnownSid.</summary>
    public enum WELL_KNOWN_SID_TYPE
    {
      /// <summary>
      /// Passed to CreateWellKnownSid; WinAccountDomainAdminsSid needs a domain SID in DomainSid,
      /// such as ptrDomainId from NetUserModalsGet level 2, while the world and builtin SIDs take
      /// IntPtr.Zero.
      /// </summary>
      WinWorldSid = 1,
      WinAuthenticatedUserSid = 17,
      WinBuiltinAdministratorsSid = 26,
      WinAccountDomainAdminsSid = 41
    }

    /// <summary>Device I/O control codes.</summary>
    public enum EIOControlCode : uint
    {
      /// <summary>
      /// For DeviceIoControl, this code takes a 2-byte compression format as input, so
      /// nInBufferSize is 2.
      /// </summary>
      FsctlSetCompression = 0x9C040
    }
    #endregion

    #region Structures
    /// <summary>Locally unique id.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
      /// <summary>
      /// A 64-bit id split in two: value = ((long)HighPart &lt;&lt; 32) | LowPart.
      /// </summary>
      public uint LowPart;
      public int HighPart;
    }

    /// <summary>A token privilege list of one entry.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TOKEN_PRIVILEGES
    {
      /// <summary>
      /// Sequential with Pack 4 gives 4 + 8 + 4 = 16 bytes, room for exactly one entry, so
      /// PrivilegeCount must be 1; with PreviousState IntPtr.Zero, BufferLength may be 0.
      /// </summary>
      public int PrivilegeCount;
      public LUID TheLuid;
      public int Attributes;
    }

    /// <summary>A network resource (WNet functions).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NETRESOURCE
    {
      /// <summary>
      /// Strings marshal as UTF-16 pointers and null is allowed; lpLocalName null connects without
      /// a local device name.
      /// </summary>
      public int dwScope;
      public int dwType;
      public int dwDisplayType;
      public int dwUsage;
      public string lpLocalName;
      public string lpRemoteName;
      public string lpComment;
      public string lpProvider;
    }

    /// <summary>Server information level 101.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVER_INFO_101
    {
      /// <summary>
      /// Read from the NetServerGetInfo buffer at level 101; PtrToStructure copies the strings into
      /// managed strings, so NetApiBufferFree may follow the read.
      /// </summary>
      public int sv101_platform_id;
      public string sv101_name;
      public int sv101_version_major;
      public int sv101_version_minor;
      public SV_101_TYPES sv101_type;
      public string sv101_comment;
    }

    /// <summary>Open file information level 3.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FILE_INFO_3
    {
      /// <summary>
      /// fi3_id is what NetFileClose takes; NetFileEnum lays entriesread of these back to back,
      /// entry i at bufptr + i * Marshal.SizeOf(typeof(FILE_INFO_3)).
      /// </summary>
      public int fi3_id;
      public int fi3_permissions;
      public int fi3_num_locks;
      public string fi3_pathname;
      public string fi3_username;
    }

    /// <summary>Share information level 2.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHARE_INFO_2
    {
      public string shi2_netname;
      public uint shi2_type;
      public string shi2_remark;
      public int shi2_permissions;
      public int shi2_max_uses;
      public int shi2_current_uses;
      public string shi2_path;
      public string shi2_passwd;
    }

    /// <summary>DFS link information level 3.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DFS_INFO_3
    {
      /// <summary>
      /// Storages points to NumberOfStorages DFS_STORAGE_INFO entries inside the same NetDfsGetInfo
      /// buffer, so they must be read before that buffer is freed.
      /// </summary>
      public string EntryPath;
      public string Comment;
      public int State;
      public int NumberOfStorages;
      public IntPtr Storages;
    }

    /// <summary>One DFS link target.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DFS_STORAGE_INFO
    {
      public int State;
      public string ServerName;
      public string ShareName;
    }

    /// <summary>Domain user modals information level 2.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct USER_MODALS_INFO_2
    {
      /// <summary>
      /// ptrDomainId points into the NetUserModalsGet buffer and stays valid only until
      /// NetApiBufferFree.
      /// </summary>
      public string usrmod2_domain_name;
      public IntPtr ptrDomainId;
    }

    /// <summary>File information by handle.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BY_HANDLE_FILE_INFORMATION
    {
      /// <summary>
      /// Size is ((ulong)nFileSizeHigh &lt;&lt; 32) | nFileSizeLow, e.g. high 1 and low 16 give
      /// 4294967312 bytes; the index halves combine the same way, and with dwVolumeSerialNumber
      /// they identify one file across its hard links.
      /// </summary>
      public uint dwFileAttributes;
      public ComFILETIME ftCreationTime;
      public ComFILETIME ftLastAccessTime;
      public ComFILETIME ftLastWriteTime;
      public uint dwVolumeSerialNumber;
      public uint nFileSizeHigh;
      public uint nFileSizeLow;
      public uint nNumberOfLinks;
      public uint nFileIndexHigh;
      public uint nFileIndexLow;
    }

    /// <summary>File attribute data of GetFileAttributesEx.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WIN32_FILE_ATTRIBUTE_DATA
    {
      /// <summary>
      /// Same field order as the start of WIN32_FIND_DATA.
      /// </summary>
      public FileAttributes dwFileAttributes;
      public ComFILETIME ftCreationTime;
      public ComFILETIME ftLastAccessTime;
      public ComFILETIME ftLastWriteTime;
      public uint nFileSizeHigh;
      public uint nFileSizeLow;
    }

    /// <summary>Find data of FindFirstFile/FindNextFile.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATA
    {
      public FileAttributes dwFileAttributes;
      public ComFILETIME ftCreationTime;
      public ComFILETIME ftLastAccessTime;
      public ComFILETIME ftLastWriteTime;
      public uint nFileSizeHigh;
      public uint nFileSizeLow;
      public uint dwReserved0;
      public uint dwReserved1;
      /// <summary>
      /// 260 and 14 count UTF-16 characters under CharSet.Unicode, matching the native fixed
      /// arrays; each string ends at its first null.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
      public string cFileName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
      public string cAlternateFileName;
    }

    /// <summary>Header of one stream in BackupRead data.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct WIN32_STREAM_ID
    {
      /// <summary>
      /// Pack 4 keeps Marshal.SizeOf at 4 + 4 + 8 + 4 = 20, where the stream name starts; default
      /// packing pads the struct to 24, which would overshoot the name if used as the header
      /// length.
      /// </summary>
      public StreamIds dwStreamId;
      public StreamAttributes dwStreamAttributes;
      public long Size;
      public int dwStreamNameSize;
    }

    /// <summary>Account of a well known SID.</summary>
    public class WellKnownSidInfo
    {
      public string UserName { get; set; }
      public string RefDomainName { get; set; }
      public string SIDString { get; set; }
      public SID_NAME_USE PeUse { get; set; }
    }
    #endregion

    #region Functions
    /// <summary>Returns file attributes as text for the log.</summary>
    public static string MELRADEX_FormatFileAttr(System.IO.FileAttributes Attributes)
    {
      // For a [Flags] enum, ToString names each set bit, e.g. ReadOnly | Archive gives "ReadOnly,
      // Archive"; bits without a name make it print the number.
      return Attributes.ToString();
    }

    /// <summary>
    /// Sets the thread's last-error value, e.g. to 0 before a call whose failure shows only there.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern void SetLastError(int dwErrCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Returns a pseudo-handle for OpenThreadToken that needs no CloseHandle, unlike the token
    /// handles returned.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentThread();

    /// <summary>
    /// Frees the string of ConvertSidToStringSid and the SID of ConvertStringSidToSid.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// The SafeFileHandle closes itself on dispose; test IsInvalid, and read
    /// Marshal.GetLastWin32Error right after a failure, before other calls overwrite it.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string lpFileName, SPIEnums.AccessFlags dwDesiredAccess, SPIEnums.ShareFlags dwShareMode, IntPtr lpSecurityAttributes, SPIEnums.CreationFlags dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DeleteFile(string lpFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool MoveFile(string lpExistingFileName, string lpNewFileName);

    /// <summary>
    /// 0xFFFFFFFF means failure, the cause being in the last error, such as ERROR_FILE_NOT_FOUND or
    /// ERROR_PATH_NOT_FOUND.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetFileAttributes(string lpFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetFileAttributes(string lpFileName, System.IO.FileAttributes dwFileAttributes);

    /// <summary>
    /// Returns the length copied without the null or, if cchBuffer is too small, the size needed
    /// including it; 0 means failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);

    /// <summary>
    /// Each ComFILETIME holds two 32-bit halves combining as high &lt;&lt; 32 | low, the form
    /// DateTime.FromFileTimeUtc reads.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetFileTime(SafeFileHandle hFile, out ComFILETIME lpCreationTime, out ComFILETIME lpLastAccessTime, out ComFILETIME lpLastWriteTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFileTime(SafeFileHandle hFile, ref ComFILETIME lpCreationTime, ref ComFILETIME lpLastAccessTime, ref ComFILETIME lpLastWriteTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, ref BY_HANDLE_FILE_INFORMATION lpFileInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool FlushFileBuffers(SafeFileHandle hFile);

    /// <summary>
    /// lpBuffer must point to unmanaged memory of at least the requested byte count; the count
    /// moved returns through the ref int, and true with 0 bytes means end of file.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool WriteFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);

    /// <summary>
    /// SeekOrigin Begin, Current and End are 0, 1 and 2, the native move methods, so the enum
    /// passes through unchanged.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, ref long lpNewFilePointer, System.IO.SeekOrigin dwMoveMethod);

    /// <summary>
    /// Cuts or extends the file at the current pointer, so SetFilePointerEx must place it first.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetEndOfFile(SafeFileHandle hFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(SafeFileHandle hDevice, EIOControlCode dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped);

    /// <summary>
    /// Sizes are character capacities of the two StringBuilders.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, ref int lpVolumeSerialNumber, ref int lpMaximumComponentLength, ref FileSystemFeature lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

    /// <summary>Callback of ReadEncryptedFileRaw.</summary>
    public delegate int ExportCallback(IntPtr pbData, IntPtr pvCallbackContext, int ulLength);
    /// <summary>Callback of WriteEncryptedFileRaw.</summary>
    public delegate int ImportCallback(IntPtr pbData, IntPtr pvCallbackContext, ref int ulLength);

    /// <summary>
    /// Returns an error code, 0 for success, not a bool; the context goes to Read or
    /// WriteEncryptedFileRaw and then CloseEncryptedFileRaw.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int OpenEncryptedFileRaw(string lpFileName, int ulFlags, ref IntPtr pvContext);

    /// <summary>
    /// The callback runs per chunk during the call and returns 0 to continue; the delegate must
    /// stay referenced until the call returns.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int ReadEncryptedFileRaw(ExportCallback pfExportCallback, IntPtr pvCallbackContext, IntPtr pvContext);

    /// <summary>
    /// The callback fills pbData and sets ulLength to the bytes supplied; 0 ends the import.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int WriteEncryptedFileRaw(ImportCallback pfImportCallback, IntPtr pvCallbackContext, IntPtr pvContext);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern void CloseEncryptedFileRaw(IntPtr pvContext);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenThreadToken(IntPtr ThreadHandle, int DesiredAccess, bool OpenAsSelf, ref IntPtr TokenHandle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref LUID lpLuid);

    /// <summary>
    /// Returns true even when the privilege was not assigned, leaving 1300 in the last error, so
    /// the error must be checked after success too.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

    /// <summary>
    /// Sized by calling twice: the first call fails and writes the needed cbSid and character
    /// count, then the caller allocates and repeats.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LookupAccountName(string lpSystemName, string lpAccountName, IntPtr Sid, ref int cbSid, StringBuilder ReferencedDomainName, ref int cchReferencedDomainName, ref SID_NAME_USE peUse);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LookupAccountSid(string lpSystemName, IntPtr Sid, StringBuilder lpName, ref int cchName, StringBuilder ReferencedDomainName, ref int cchReferencedDomainName, ref SID_NAME_USE peUse);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ConvertSidToStringSid(IntPtr Sid, ref IntPtr StringSid);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ConvertStringSidToSid(string StringSid, ref IntPtr Sid);

    /// <summary>
    /// cbSid is in and out: too small a buffer fails and sets it to the size needed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CreateWellKnownSid(WELL_KNOWN_SID_TYPE WellKnownSidType, IntPtr DomainSid, IntPtr pSid, ref int cbSid);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptCreateHash(IntPtr hProv, int Algid, IntPtr hKey, int dwFlags, ref IntPtr phHash);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptDeriveKey(IntPtr hProv, int Algid, IntPtr hBaseData, int dwFlags, ref IntPtr phKey);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool Final, int dwFlags, StringBuilder pbData, ref int pdwDataLen);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CryptDestroyKey(IntPtr hKey);

    /// <summary>
    /// Each buffer a Net function returns must be freed here once, after its structures are read.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetApiBufferFree(IntPtr Buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetServerGetInfo(string servername, int level, ref IntPtr bufptr);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetShareGetInfo(string servername, string netname, int level, ref IntPtr bufptr);

    /// <summary>
    /// prefmaxlen -1 asks for all entries; entriesread counts structures in bufptr and totalentries
    /// those available.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetFileEnum(string servername, string basepath, string username, int level, ref IntPtr bufptr, int prefmaxlen, ref int entriesread, ref int totalentries, IntPtr resume_handle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetFileClose(string servername, int fileid);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetDfsGetInfo(string DfsEntryPath, string ServerName, string ShareName, int Level, ref IntPtr Buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetGetDCName(string servername, string domainname, ref IntPtr bufptr);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetUserModalsGet(string servername, int level, ref IntPtr bufptr);

    /// <summary>
    /// lpPassword and lpUserName null use the caller's default credentials.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetAddConnection3(IntPtr hwndOwner, ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetGetConnection(string lpLocalName, StringBuilder lpRemoteName, ref int lpnLength);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetGetProviderName(int dwNetType, ref StringBuilder lpProviderName, ref int lpBufferSize);

    /// <summary>
    /// lpBuffer receives a NETRESOURCE followed by its strings, and lplpSystem points into it at
    /// the part of the path below the resource; lpcbBuffer counts bytes both ways.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetGetResourceInformation(ref NETRESOURCE lpNetResource, IntPtr lpBuffer, ref int lpcbBuffer, ref IntPtr lplpSystem);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern int WNetGetResourceParent(ref NETRESOURCE lpNetResource, IntPtr lpBuffer, ref int lpcbBuffer);
    #endregion
  }
}
