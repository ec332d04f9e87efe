/*
 * Defines data holders for server details, file-handle results and backup stream headers, plus
 * IOHelper, which runs directory listing and file writing on tasks started through a shared
 * SPIBase instance. SPIBaseSource holds that shared instance and creates a default one the first
 * time anything reads it. IOHelper.SetSPIBase must therefore run before any such read if a
 * caller-supplied instance is to be kept: once an instance exists, a different one is refused and
 * logged. SPIBaseSource also finds a text resource in the calling assembly and looks up messages
 * by key or number, filling in inserts. When the UI culture is not English and the log is active,
 * it also logs the English text.
 */
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using static SPIStdEnumLib.WinAPIs;
using static SPIStdEnumLib.SPIEnums;
namespace VelvaTec
{

  /// <summary>
  /// Serializable description of a server. The DataMember Order values, not declaration order, fix
  /// the serialized sequence, so ErrorCode is written before ServerName.
  /// </summary>
  [DataContract]
  public class ServerInfo
  {
    [DataMember(Order = 2)]
    public string ServerName { get; set; } = "";

    [DataMember(Order = 1)]
    public int ErrorCode { get; set; }

    [DataMember(Order = 3)]
    public int PlatformID { get; set; }

    [DataMember(Order = 4)]
    public int VersionMajor { get; set; }

    [DataMember(Order = 5)]
    public int VersionMinor { get; set; }

    [DataMember(Order = 6)]
    public WinAPIs.SV_101_TYPES SV_Type { get; set; }

    [DataMember(Order = 7)]
    public string Comment { get; set; } = "";

    [DataMember(Order = 8)]
    public string SID { get; set; } = "";

    [DataMember(Order = 9)]
    public string DomainName { get; set; } = "";

    [DataMember(Order = 10)]
    public string Provider { get; set; } = "";

    [DataMember(Order = 11)]
    public int NetType { get; set; }

    [DataMember(Order = 12)]
    public int ProviderVersion { get; set; }

    [DataMember(Order = 13)]
    public WinAPIs.SID_NAME_USE SIDNameUse { get; set; }

    [DataMember(Order = 14)]
    public ServerInfo.SPIServerInfoFlags Flags { get; set; }

    [DataMember(Order = 15)]
    public SPIEnums.TokenPrivileges RequiredPrivileges { get; set; }

    /// <summary>
    /// Shallow copy. Every member is a string or a value type, so changing a clone's properties
    /// never changes the source object.
    /// </summary>
    public ServerInfo Clone()
    {
      return (ServerInfo) this.MemberwiseClone();
    }

    /// <summary>
    /// Builds a three-line diagnostic text. The last two lines are indented by four spaces under
    /// the first.
    /// </summary>
    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.AppendFormat("ServerInfo: ErrorCode={0}, ServerName={1}, DomainName={2}, Comment={3}, Flags={4}, RequiredPrivilieges={5},", (object) this.ErrorCode, (object) this.ServerName, (object) this.DomainName, (object) this.Comment, (object) this.Flags.ToString(), (object) this.RequiredPrivileges.ToString());
      stringBuilder.Append(Environment.NewLine);
      stringBuilder.AppendFormat("    SV_Type={0}, Version={1}.{2}, NetType={3}", (object) this.SV_Type.ToString(), (object) this.VersionMajor, (object) this.VersionMinor, (object) this.NetType.ToString());
      stringBuilder.Append(Environment.NewLine);
      stringBuilder.AppendFormat("    SID={0}, PlatformID={1}, Provider={2}, ProviderVersion={3}", (object) this.SID, (object) this.PlatformID, (object) this.Provider, (object) this.ProviderVersion);
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Server is a second name for the same value as the IsServer member, which is 1. None is 0.
    /// </summary>
    public enum SPIServerInfoFlags
    {
      SPI_Server_Info_Flag_None,
      MELRADEX_Server_Info_Flag_IsServer,
      Server = MELRADEX_Server_Info_Flag_IsServer,
    }
  }

  /// <summary>
  /// Carries a file path together with the application name and the two exceptions reported for
  /// that file.
  /// </summary>
  public class FileHandleInfo
  {
    public string FilePath { get; set; }

    public SPIException MELRADEXEx { get; set; }

    public string AppName { get; set; }

    public SPIException ForceCloseException { get; set; }
  }

  /// <summary>
  /// Managed view of a WIN32_STREAM_ID header as read from a backup stream. Only the four fields
  /// copied in the constructor come from the native header; the name, offset, description and flags
  /// are filled in by the code that reads the stream.
  /// </summary>
  public class FileStreamHeader
  {
    public FileStreamHeader(WinAPIs.WIN32_STREAM_ID HdrStruc)
    {
      this.StreamId = HdrStruc.dwStreamId;
      this.StreamAttributes = HdrStruc.dwStreamAttributes;
      this.Size = HdrStruc.Size;
      this.StreamNameLength = HdrStruc.dwStreamNameSize;
    }

    public WinAPIs.StreamIds StreamId { get; set; }

    public WinAPIs.StreamAttributes StreamAttributes { get; set; }

    public long Size { get; set; }

    public string StreamName { get; set; }

    public int StreamNameLength { get; set; }

    public long StreamOffset { get; set; }

    public bool IsDataStream { get; set; }

    public bool ProcessStream { get; set; }

    public string StreamDescription { get; set; }

    /// <summary>
    /// Rebuilds the native header from the four copied fields only. StreamName and StreamOffset are
    /// not part of the result, so the name must be written separately after the header.
    /// </summary>
    public WinAPIs.WIN32_STREAM_ID GetWin32StreamId()
    {
      return new WinAPIs.WIN32_STREAM_ID()
      {
        dwStreamAttributes = this.StreamAttributes,
        dwStreamId = this.StreamId,
        dwStreamNameSize = this.StreamNameLength,
        Size = this.Size
      };
    }

    /// <summary>
    /// The {0:n0} format adds group separators with no decimals, for example Size 1234567 prints as
    /// 1,234,567 under en-US.
    /// </summary>
    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.AppendFormat("FileStreamHeader Type={0}", (object) this.StreamDescription);
      stringBuilder.AppendFormat(", StreamId={0}", (object) this.StreamId.ToString());
      stringBuilder.AppendFormat(", Length={0:n0}", (object) this.Size);
      stringBuilder.AppendFormat(", Attributes={0}", (object) this.StreamAttributes);
      stringBuilder.Append(Environment.NewLine);
      stringBuilder.AppendFormat("    StreamName={0}", (object) this.StreamName);
      stringBuilder.AppendFormat(", StreamNameLength={0:n0}", (object) this.StreamNameLength);
      stringBuilder.AppendFormat(", Offset={0:n0}", (object) this.StreamOffset);
      stringBuilder.AppendFormat(", ProcessStream={0}", (object) this.ProcessStream);
      return stringBuilder.ToString();
    }
  }

  //
  // IOHelper
  //
  public class IOHelper
  {
    /// <summary>
    /// Second base object, set together with the shared SPIBase by SetSPIBase.
    /// </summary>
    internal static SPIBaseW g_cBaseW;

    /// <summary>
    /// Routes clsSPI through the SPIBaseSource.cSPI setter. If an instance already exists and
    /// differs from clsSPI, the setter logs the attempt and keeps the old one. clsBaseW is always
    /// stored.
    /// </summary>
    public static void SetSPIBase(SPIBase clsSPI, SPIBaseW clsBaseW)
    {
      SPIBaseSource.cSPI = clsSPI;
      IOHelper.g_cBaseW = clsBaseW;
    }

    /// <summary>
    /// Runs the enumeration call on a long-running task created by the shared SPIBase.
    /// Directory.EnumerateDirectories returns a lazy sequence, so much of the directory walk still
    /// happens when the caller iterates the result.
    /// </summary>
    public static async Task<IEnumerable<string>> EnumerateDirectoriesAsync(string path, string searchPattern, SearchOption searchOption)
    {
      return await SPIBaseSource.cSPI.StartNewTaskWithResult<IEnumerable<string>>((Func<IEnumerable<string>>) (() => Directory.EnumerateDirectories(path, searchPattern, searchOption)), TaskCreationOptions.LongRunning);
    }

    public static async Task<IEnumerable<string>> EnumerateFilesAsync(string path, string searchPattern)
    {
      return await SPIBaseSource.cSPI.StartNewTaskWithResult<IEnumerable<string>>((Func<IEnumerable<string>>) (() => Directory.EnumerateFiles(path, searchPattern)), TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Completes only after File.WriteAllLines has finished on the started task. It returns true
    /// whenever that task completes.
    /// </summary>
    public static async Task<bool> WriteAllLinesAsync(string path, IEnumerable<string> contents)
    {
      await SPIBaseSource.cSPI.StartNewTask((Action) (() => File.WriteAllLines(path, contents)), TaskCreationOptions.None);
      return true;
    }
  }
}

//
// Helpers
//
internal static class SPIBaseSource
{
  /// <summary>
  /// Cached resource manager for the text resource, guarded by m_LockTextResourceMgr.
  /// </summary>
  private static ResourceManager m_TextResourceMgr;
  /// <summary>
  /// Set once the first lookup has run, even if no resource was found. Later calls then return the
  /// cached value, null included, without searching again.
  /// </summary>
  private static bool m_MsgInit;
  private static readonly object m_LockTextResourceMgr = new object();
  private static SPIBase _cSPI = (SPIBase)null;
  private static bool m_SPI_MsgEnabled = true;
  private static readonly System.Globalization.CultureInfo m_EnglishCultureInfo = new System.Globalization.CultureInfo("en-US");
  private static string _AppPath;

  /// <summary>
  /// Reading this property creates a default SPIBase with undefined product and program ids when
  /// none is set. Code that must not trigger that creation checks _cSPI directly.
  /// </summary>
  internal static SPIBase cSPI
  {
    get
    {
      if (SPIBaseSource._cSPI == (SPIBase)null)
        SPIBaseSource._cSPI = new SPIBase("SPI", SPIBase.ProductIds.Undefined, SPIBaseSource.SPI_ProductVersion(), SPIBaseSource.SPI_AssemblyFileVersion(), false, SPIBase.SPIProgramIds.Undefined);
      return SPIBaseSource._cSPI;
    }
    // Null always clears the instance, and any value is accepted while none is set. A different
    // instance is refused: the existing one logs the attempt with a stack trace and stays in
    // place. Setting the same instance again does nothing.
    set
    {
      if (value == (SPIBase)null || SPIBaseSource._cSPI == (SPIBase)null)
      {
        SPIBaseSource._cSPI = value;
      }
      else
      {
        if (value == SPIBaseSource._cSPI)
          return;
        SPIBaseSource._cSPI.cSPILog.InsertMsg(string.Format("Attempt to change instance of SPIBase from Instance={0} to {1} ignored. ", (object) SPIBaseSource._cSPI.InstanceId.ToString(), (object) value.InstanceId.ToString()) + Environment.NewLine + SPIBase.StackTrace(true, 1), true, true);
      }
    }
  }

  /// <summary>
  /// Reads the field rather than cSPI, so the check itself never creates the default instance.
  /// </summary>
  internal static bool IsSPICommonInitialized
  {
    get
    {
      return SPIBaseSource._cSPI != (SPIBase)null;
    }
  }

  /// <summary>
  /// Searches the calling assembly's manifest resources for a name ending in ".spitext.resources",
  /// ignoring case. ForceInit discards the cached manager and searches again.
  /// </summary>
  internal static ResourceManager TextResourceMgr(bool ForceInit = false)
  {
    lock (SPIBaseSource.m_LockTextResourceMgr)
    {
      if (SPIBaseSource.m_MsgInit)
      {
        if (ForceInit)
          SPIBaseSource.m_TextResourceMgr = (ResourceManager) null;
        else
          return SPIBaseSource.m_TextResourceMgr;
      }
      // Marked before the search so the SPI_Msg call below, which calls back in here, gets the
      // cached result instead of searching again.
      SPIBaseSource.m_MsgInit = true;
      if (SPIBaseSource.m_TextResourceMgr == (ResourceManager) null)
      {
        foreach (string manifestResourceName in Assembly.GetCallingAssembly().GetManifestResourceNames())
        {
          if (manifestResourceName.ToLower().EndsWith(".spitext.resources"))
          {
            // ".resources" is 10 characters, so "App.SPIText.resources" becomes the base name
            // "App.SPIText" that ResourceManager expects.
            SPIBaseSource.m_TextResourceMgr = new ResourceManager(manifestResourceName.Substring(0, manifestResourceName.Length - 10), Assembly.GetCallingAssembly());
            break;
          }
        }
      }
    }
    // With no resource found, messages are switched off. Otherwise one fixed key is looked up once
    // through SPI_Msg. This runs outside the lock.
    if (SPIBaseSource.m_TextResourceMgr == (ResourceManager) null)
      SPIBaseSource.SPI_MsgEnabled = false;
    else
      SPIBaseSource.SPI_Msg("xlxll");
    return SPIBaseSource.m_TextResourceMgr;
  }

  /// <summary>
  /// The getter forces the resource lookup, so it reports false whenever no text resource exists,
  /// whatever value was set.
  /// </summary>
  internal static bool SPI_MsgEnabled
  {
    get
    {
      if (SPIBaseSource.TextResourceMgr(false) == (ResourceManager) null)
        SPIBaseSource.m_SPI_MsgEnabled = false;
      return SPIBaseSource.m_SPI_MsgEnabled;
    }
    set
    {
      SPIBaseSource.m_SPI_MsgEnabled = value;
    }
  }

  /// <summary>
  /// Looks the key up in the current UI culture. A missing manager or key yields "Undefined Msg: "
  /// plus the key, and a lookup error gives that same text instead of throwing. For a non-English
  /// UI culture with an active log, the English text is logged when it differs.
  /// </summary>
  internal static string SPI_Msg(string Key)
  {
    string str = (string) null;
    try
    {
      ResourceManager spiTextResourceMgr = SPIBaseSource.TextResourceMgr(false);
      if (spiTextResourceMgr != (ResourceManager) null)
        str = SPIBaseSource.TextResourceMgr(false).GetString(Key);
      if (str == null)
        str = "Undefined Msg: " + Key;
      else if (!System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("en-") && SPIBaseSource._cSPI != (SPIBase)null && SPIBaseSource.cSPI.cSPILog.LogIsActive)
      {
        string @string = spiTextResourceMgr.GetString(Key, SPIBaseSource.m_EnglishCultureInfo);
        if (@string != str)
          SPIBaseSource._cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + @string.ToString(), true, true);
      }
    }
    catch (MissingManifestResourceException ex)
    {
      // A missing resource also turns messages off for later calls. Errors are only attached when
      // an SPIBase already exists, so message lookup never creates one.
      if (SPIBaseSource.IsSPICommonInitialized)
        SPIBaseSource.SPI_AssertErrAttach((Exception) ex, "", "");
      SPIBaseSource.SPI_MsgEnabled = false;
      str = "Undefined Msg: " + Key;
    }
    catch (Exception ex)
    {
      if (SPIBaseSource.IsSPICommonInitialized)
        SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
      str = "Undefined Msg: " + Key;
    }
    return str;
  }

  /// <summary>
  /// Same as the key overload, but the lookup uses the given culture, while the English comparison
  /// still depends on the current UI culture.
  /// </summary>
  internal static string SPI_Msg(string Key, System.Globalization.CultureInfo CultureInfo)
  {
    string str = (string) null;
    try
    {
      ResourceManager spiTextResourceMgr = SPIBaseSource.TextResourceMgr(false);
      if (spiTextResourceMgr != (ResourceManager)null)
        str = SPIBaseSource.TextResourceMgr(false).GetString(Key, CultureInfo);
      if (str == null)
        str = "Undefined Msg: " + Key;
      else if (!System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("en-") && SPIBaseSource._cSPI != (SPIBase)null && SPIBaseSource._cSPI.cSPILog.LogIsActive)
      {
        string @string = spiTextResourceMgr.GetString(Key, SPIBaseSource.m_EnglishCultureInfo);
        if (@string != str)
          SPIBaseSource._cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + @string.ToString(), true, true);
      }
    }
    catch (MissingManifestResourceException ex)
    {
      if (SPIBaseSource.IsSPICommonInitialized)
        SPIBaseSource.SPI_AssertErrAttach((Exception) ex, "", "");
      SPIBaseSource.SPI_MsgEnabled = false;
      str = "Undefined Msg: " + Key;
    }
    catch (Exception ex)
    {
      if (SPIBaseSource.IsSPICommonInitialized)
        SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
      str = "Undefined Msg: " + Key;
    }
    return str;
  }

  /// <summary>
  /// Looks up the message whose key is the number's text. If the text contains '{', the inserts are
  /// applied with string.Format. Otherwise they are appended, separated by spaces, so 12 with
  /// inserts "a","b" gives the message text then " a b".
  /// </summary>
  internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
  {
    string str1 = "";
    string str2 = null;
    try
    {
      ResourceManager spiTextResourceMgr = SPIBaseSource.TextResourceMgr(false);
      if (spiTextResourceMgr != (ResourceManager) null)
        str2 = SPIBaseSource.TextResourceMgr(false).GetString(MsgNumber.ToString());
      if (str2 == null)
        str2 = "Undefined Msg: " + MsgNumber.ToString();
      else if (!System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("en-") && SPIBaseSource._cSPI != (SPIBase)null && SPIBaseSource._cSPI.cSPILog.LogIsActive )
        str1 = spiTextResourceMgr.GetString(MsgNumber.ToString(), SPIBaseSource.m_EnglishCultureInfo);
      // The same inserts are applied to the English text in str1, which the finally block writes
      // to the log.
      if (Inserts.Length > 0)
      {
        if (str2.IndexOf('{') >= 0)
        {
          str2 = string.Format(str2, (object[]) Inserts);
          if (!string.IsNullOrWhiteSpace(str1))
            str1 = string.Format(str1, (object[]) Inserts);
        }
        else
        {
          str2 = str2 + " " + string.Join(" ", Inserts);
          if (!string.IsNullOrWhiteSpace(str1))
            str1 = str1 + " " + string.Join(" ", Inserts);
        }
      }
    }
    catch (FormatException)
    {
      // Fallback when the placeholders do not match the inserts. Each insert replaces its own {n},
      // and inserts with no matching placeholder are appended. "Copy {0} to {2}" with "a","b"
      // becomes "Copy a to {2} b".
      int num = 0;
      string str3 = "";
      string str5 = "";
      foreach (string withStr in Inserts)
      {
        string str4 = str2.Replace("{" + num.ToString() + "}", withStr);
        if (str4 == str2)
        {
          str3 = str3 + " " + withStr;
        }
        else
        {
          str2 = str4;
        }
        if (!string.IsNullOrWhiteSpace(str1))
        {
          str4 = str1.Replace("{" + num.ToString() + "}", withStr);
          if (str4 == str1)
          {
            str5 = str5 + " " + withStr;
          }
          else
          {
            str1 = str4;
          }
        }
        ++num;
      }
      str2 += str3;
      if (!string.IsNullOrWhiteSpace(str1))
        str1 += str5;
    }
    catch (MissingManifestResourceException ex)
    {
      if (SPIBaseSource.IsSPICommonInitialized)
        SPIBaseSource.SPI_AssertErrAttach((Exception) ex, "", "");
      SPIBaseSource.SPI_MsgEnabled = false;
      str2 = "Undefined Msg: " + MsgNumber.ToString();
    }
    catch (Exception ex)
    {
      if (SPIBaseSource.IsSPICommonInitialized)
        SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
      str2 = "Undefined Msg: " + MsgNumber.ToString();
    }
    finally
    {
      // Runs on every path, so the English text is logged whenever it was found, even after a
      // lookup error.
      if (!string.IsNullOrWhiteSpace(str1) && SPIBaseSource._cSPI != (SPIBase)null && SPIBaseSource._cSPI.cSPILog.LogIsActive)
        SPIBaseSource._cSPI.cSPILog.InsertMsg(str1, true, true);
    }
    return str2;
  }

  /// <summary>
  /// Packs the first eight bytes of this assembly's public key token into a ulong, first byte
  /// highest, and compares the result with Token. A mismatch throws ApplicationException unless
  /// RaiseError is false, in which case it returns false.
  /// </summary>
  internal static bool SPI_MsgToken(ulong Token, bool RaiseError = true)
  {
    byte[] publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
    ulong num = 0;
    for (int index = 0; index <= 7; ++index)
      num = num << 8 | (ulong) publicKeyToken[index];
    if (num != Token)
    {
      if (RaiseError)
        throw new ApplicationException("Assembly has invalid signature. ");
      return false;
    }
    return true;
  }

  /// <summary>
  /// Reads the product version of the calling assembly's file and drops everything from the last
  /// '+', so "1.2.3+abc" becomes "1.2.3". A '+' at index 0 is kept. On failure it returns
  /// "(Unknown)" and attaches the error only if an SPIBase exists.
  /// </summary>
  internal static string SPI_ProductVersion()
  {
    string str;
    try
    {
      str = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
      int num = str.LastIndexOf("+");
      if (num > 0)
        str = str.Substring(0, num);
    }
    catch (Exception ex)
    {
      if (SPIBaseSource._cSPI != (SPIBase)null)
        SPIBaseSource._cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.SPINone, SPIBase.EventCategory.SPISoftwareError, ex, "");
      str = "(Unknown)";
    }
    return str;
  }

  /// <summary>
  /// Unlike SPI_ProductVersion, this reads the executing assembly's file version and returns an
  /// empty string on failure.
  /// </summary>
  internal static string SPI_AssemblyFileVersion()
  {
    try
    {
      return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
    }
    catch (Exception ex)
    {
      if (SPIBaseSource._cSPI != (SPIBase)null)
        SPIBaseSource._cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.SPINone, SPIBase.EventCategory.SPISoftwareError, ex, "");
      return "";
    }
  }

  /// <summary>
  /// Attaches the exception to the shared SPIBase through the cSPI property, which creates the
  /// default instance if none exists. It returns the resulting thread exception, and flushes
  /// buffered log lines on all threads when its severity is CriticalError or higher.
  /// </summary>
  internal static SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
  {
    SPIBaseSource.cSPI.SPI_ErrAttach(0, Desc, false, -1, false, SPIBase.EventSeverity.SPINone, SPIBase.EventCategory.SPISoftwareError, Exception, Suffix);
    SPIException threadException = SPIBaseSource.cSPI.SPI_ThreadException;
    if (threadException.EventSeverity >= SPIBase.EventSeverity.CriticalError)
      SPIBaseSource.cSPI.cSPILog.FlushBufferedLinesAllThreads();
    return threadException;
  }

  /// <summary>
  /// Cached application path. An empty or whitespace value is fetched again. In debug mode, the
  /// listed product ids replace it with a fixed installation folder; other ids keep the fetched
  /// path.
  /// </summary>
  public static string AppPath
  {
    get
    {
      if (string.IsNullOrWhiteSpace(SPIBaseSource._AppPath))
      {
        SPIBaseSource._AppPath = SPIBaseSource.cSPI.SPI_GetAppPath();
        if (SPIBaseSource.cSPI.DebugMode)
        {
          switch (SPIBaseSource.cSPI.SPI_ProductId)
          {
            case SPIBase.ProductIds.HASP:
            case SPIBase.ProductIds.SWPSC:
            case SPIBase.ProductIds.SureSyncMFT:
            case SPIBase.ProductIds.SureSyncMFTX64:
              SPIBaseSource._AppPath = "C:\\Program Files (x86)\\Fabrikam Software\\SureSync MFT\\";
              break;
            case SPIBase.ProductIds.SSWin:
            case SPIBase.ProductIds.HASPX64:
            case SPIBase.ProductIds.SWPSCX64:
            case SPIBase.ProductIds.SWPSCX64S:
            case SPIBase.ProductIds.HASP_Sentinel:
              SPIBaseSource._AppPath = "C:\\Program Files (x86)\\Fabrikam Software\\SureSync 9\\";
              break;
          }
        }
      }
      return SPIBaseSource._AppPath;
    }
  }
}
