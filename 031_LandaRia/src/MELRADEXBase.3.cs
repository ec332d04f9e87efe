using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;


namespace LandaRia
{
    public partial class SPIBase
    {
        private string _ProductRegBaseKey;
        private string _ProductRegBaseKeyWithVer;
        public string SPIRegBaseKey { get { return @"Software\BravaDor"; } }

        /// <summary>
        /// Computed lazily from ProductName on first read; a blank value set later forces it to be
        /// recomputed.
        /// </summary>
        public string ProductRegBaseKey
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this._ProductRegBaseKey)) { this._ProductRegBaseKey = SPIRegBaseKey + @"\" + ProductName; }
                return this._ProductRegBaseKey;
            }

            set
            {
                this._ProductRegBaseKey = value;
            }
        }

        /// <summary>
        /// Adds the major version to the key, e.g. version "9.2.1" gives
        /// "Software\BravaDor\&lt;ProductName&gt;9"; a major version of 0 or one that does not
        /// parse leaves it off.
        /// </summary>
        public string ProductRegBaseKeyWithVer
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this._ProductRegBaseKeyWithVer))
                {
                    int ProductMajorVer;
                    // A null version string would throw here; parse failure leaves ProductMajorVer
                    // at 0.
                    int.TryParse(m_ProductVersion.Split('.')[0], out ProductMajorVer);
                    if ( ProductMajorVer == 0)
                        this._ProductRegBaseKeyWithVer = SPIRegBaseKey + @"\" + ProductName;
                    else
                        this._ProductRegBaseKeyWithVer = SPIRegBaseKey + @"\" + ProductName + ProductMajorVer.ToString();
                }
                return this._ProductRegBaseKeyWithVer;
            }

            set
            {
                this._ProductRegBaseKeyWithVer = value;
            }
        }



        /// <summary>
        /// Are we running on Windows?
        /// </summary>
        public static bool IsWindows { get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows); } }

        /// <summary>
        /// Are we running on a server?
        /// </summary>
        public static bool IsServer
        {
            get
            {
                if (IsWindows)
                {
                    // A lookup failure is reported and treated as a workstation rather than thrown
                    // to the caller.
                    try { return OSVersionHelper.IsWindowsServer; }
                    catch (System.Exception Exc)
                    { SPIBaseSource.SPI_AssertErrAttach(Exc);  return false; }
                }
                else
                    return true;     // Assume Unix server mode
            }
        }

        /// <summary>
        /// Are we running on a Apple MacOS?
        /// </summary>
        public static bool IsMacOS { get { return RuntimeInformation.IsOSPlatform(OSPlatform.OSX); } }

        /// <summary>
        /// Are we running on Linux?
        /// </summary>
        public static bool IsLinux { get { return RuntimeInformation.IsOSPlatform(OSPlatform.Linux); } }

        /// <summary>
        /// Setting this to true also cancels MELRADEXAppCancelSource, so every task holding
        /// MELRADEXAppCancelToken sees cancellation; setting the same value again does nothing.
        /// </summary>
        public bool SPI_TerminateProgram
        {
            get { return _SPI_TerminateProgram; }
            set
            {
                if (value != _SPI_TerminateProgram)
                {
                    _SPI_TerminateProgram = value;
                    // The log line includes the caller's stack so it shows which code requested
                    // termination.
                    cSPILog.InsertMsg($"MELRADEX_TerminateProgram={_SPI_TerminateProgram} from {StackTrace(true, 1)}", true);

                    if (_SPI_TerminateProgram)
                        SPIAppCancelSource.Cancel();
                }
            }
        }

        public int SPI_ErrorCountCritical { get; set; }
        public int SPI_ErrorCountWarnings { get; set; }


        /// <summary>
        /// Are we running in debug mode?
        /// </summary>
        public bool DebugMode { get; set; }


        private ProductCategories _ProductCategory;
        /// <summary>
        /// Cached until MELRADEX_ProductId is set again, which resets it to None.
        /// </summary>
        public ProductCategories ProductCategory { get
            {
                // With no product id the category stays None instead of throwing from
                // ProductCategoryFromId.
                if (_ProductCategory == ProductCategories.None && _ProductId != ProductIds.None)
                    _ProductCategory = ProductCategoryFromId(SPI_ProductId);
                return _ProductCategory;
            }
        }

        /// <summary>
        /// Flag indicating if this is a MFT product.
        /// </summary>
        public bool IsMFT { get { return (ProductCategory == ProductCategories.MFTClient || ProductCategory == ProductCategories.MFTServer || ProductCategory == ProductCategories.MFTHub); } }


        /// <summary>
        /// Throws ApplicationException for any id outside the listed groups, including older
        /// generations such as SureSync6.
        /// </summary>
        public ProductCategories ProductCategoryFromId ( ProductIds Id )
        {
            switch (Id)
            {
                case ProductIds.SureSync7:
                case ProductIds.SureSync8:
                case ProductIds.SureSync9:
                    return ProductCategories.SureSync;

                case ProductIds.MigratePro7:
                case ProductIds.MigratePro8:
                    return ProductCategories.MigratePro;

                case ProductIds.SyncLockStatus7:
                case ProductIds.SyncLockStatus8:
                case ProductIds.SyncLockStatus9:
                    return ProductCategories.SyncLockStatus;

                case ProductIds.SPIComService7:
                case ProductIds.SPIComService8:
                case ProductIds.SPIComService9:
                    return ProductCategories.SPIComService;

                case ProductIds.SQLProtect7:
                case ProductIds.SQLProtect8:
                case ProductIds.SQLProtect9:
                    return ProductCategories.SQLProtect;

                case ProductIds.SyncEndpoint7:
                case ProductIds.SyncEndpoint8:
                case ProductIds.SyncEndpoint9:
                    return ProductCategories.SyncEndpoint;

                case ProductIds.MFTServer:
                case ProductIds.MFTBasic:
                    return ProductCategories.MFTServer;

                case ProductIds.MFTClient:
                    return ProductCategories.MFTClient;

                case ProductIds.MFTHub:
                    return ProductCategories.MFTHub;

                case ProductIds.SPISyncWeb:
                    return ProductCategories.SPISyncWeb;

                default:
                    // The message reports the instance's own product id, not the Id argument, so
                    // the two can differ when another id is passed in.
                    throw new System.ApplicationException($"Unrecognized ProductId={_ProductId.ToString()}");
            }
        }


        public string ProductTracePrefix { get { return ProductTracePrefixFromId(SPI_ProductId); } }


        /// <summary>
        /// Returns an empty string for ids without a prefix rather than throwing.
        /// </summary>
        public string ProductTracePrefixFromId(ProductIds Id)
        {
            switch (Id)
            {
                case ProductIds.SureSync8:
                case ProductIds.SyncLockStatus8:
                case ProductIds.SPIComService8:
                case ProductIds.SQLProtect8:
                case ProductIds.SyncEndpoint8:
                    return "SS8";

                case ProductIds.SureSync9:
                case ProductIds.SyncLockStatus9:
                case ProductIds.SPIComService9:
                case ProductIds.SQLProtect9:
                case ProductIds.SyncEndpoint9:
                    return "SS9";

                case ProductIds.MFTServer:
                case ProductIds.MFTClient:
                case ProductIds.MFTHub:
                case ProductIds.MFTBasic:
                    return "MFT";

                case ProductIds.SPISyncWeb:
                    return "SWeb";

                default:
                    return "";
            }
        }



        /// <summary>
        /// This value is interrogated to allow routines in this module to determine
        /// which program is calling it.
        /// </summary>
        private readonly SPIProgramIds _SPIProgramId;
        public SPIProgramIds SPIProgramId { get { return _SPIProgramId; } }

        /// <summary>
        /// Additional options that can be set to control program execution.
        /// </summary>
        public SPIAppOption SPIAppOptions { get; set; }


        /// <summary>
        /// Generic integer option # 1 that can be set to control program execution.
        /// </summary>
        public int SPIAppOptionInt1 { get; set; }

        /// <summary>
        /// Generic integer option # 2 that can be set to control program execution.
        /// </summary>
        public int SPIAppOptionInt2 { get; set; }


        /// <summary>
        /// String that contains the Session ID that this program belongs to.
        /// </summary>
        public string ThreadSessionId
        {
            // Stored per task key, so each execution context keeps its own session id.
            get { return CurrentTaskStatus.SessionId; }
            set
            { CurrentTaskStatus.SessionId = (value ?? ""); }
        }


        /// <summary>
        /// Set once Dispose starts releasing logs; after that, cMELRADEXLog and LogTaskId stop
        /// using per-task state.
        /// </summary>
        internal bool Disposing;

        /// <summary>
        /// Shared counter for execution ids, incremented with Interlocked so concurrent tasks never
        /// receive the same id.
        /// </summary>
        private static int s_LastExecutionId;

        public const int SPIEncrypt_OverXC = 1;

        private const int FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;
        private const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x200;
        private const int ERROR_EXTENDED_ERROR = 1208;
        private const int NO_ERROR = 0;


        /// <summary>
        /// Returns "E&lt;n&gt;" for an id carried in AsyncLocal, or "M&lt;n&gt;" for the managed
        /// thread id; ReleaseInactiveThreads relies on the "M" prefix.
        /// </summary>
        public string CurrentTaskKey()
        {
            if (s_UseAsyncLocal)
            {
                // An AsyncLocal value of 0 means this flow has no id yet, so the first id handed
                // out is 1.
                int p = s_AsyncId.Value;
                if (p == 0)
                {
                    p = Interlocked.Increment(ref s_LastExecutionId);
                    // The id flows to child tasks unless ExecutionContext flow is suppressed, as
                    // StartNewTask and RunAsTask do, so those children get their own id.
                    s_AsyncId.Value = p;
                }
                return "E" + p.ToString();
            }

            // Using ManagedThreadId since this is faster, however, it is not reliable
            // because the TPL may use the same thread for multiple tasks concurrently.
            // An 'Execution' id that is independent of thread or task is needed to handle
            // these cases.
            else
                return "M" + System.Environment.CurrentManagedThreadId.ToString();
        }


        public string ThreadIdDisplay()
        {
            string ThreadIdMsg;
            // On Windows both the OS thread id and the managed id are shown, e.g.
            // "ThreadId=4312(7), TaskId=3".
            if (IsWindows)
                ThreadIdMsg = $"ThreadId={GetCurrentThreadId()}({System.Environment.CurrentManagedThreadId})";
            else
                ThreadIdMsg = $"ThreadId={System.Environment.CurrentManagedThreadId}";

            if (Task.CurrentId != null)
                ThreadIdMsg += $", TaskId={Task.CurrentId.Value}";

            return ThreadIdMsg;
        }


        public double MachineCPUPercent { get; set; }


        /// <summary>
        /// Convert the UTC 'Zulu' date/time value to local date/time.
        /// </summary>
        public DateTime SPI_UTCtoLocalTime(ref DateTime UTCTime)
        {
            if (UTCTime == DateZero || UTCTime == DBDateZero)
                return UTCTime;
            else
                return DateTime.SpecifyKind(UTCTime, DateTimeKind.Utc).ToLocalTime();
        }


        /// <summary>
        /// Convert the local date/time value to UTC date/time.
        /// </summary>
        public DateTime SPI_LocalTimeToUTC(ref DateTime LocalTime)
        {
            if (LocalTime == DateZero || LocalTime == DBDateZero)
                return LocalTime;
            else
                return DateTime.SpecifyKind(LocalTime, DateTimeKind.Local).ToUniversalTime();
        }




        /// <summary>
        /// Duration is in seconds. Example: 3725 gives "1:02:05". With ShowDays, 90061 gives
        /// "1:01:01:01". Hours are not padded unless days are shown.
        /// </summary>
        public string SPI_FormatDuration(double Duration, bool ShowDays = false, bool ShowSeconds = true, bool ShowMilliSeconds = false)
        {
            var RetStr = new StringBuilder(128);
            double Temp;

            // Uses non-short-circuit &, which is harmless here; exactly 86400 seconds is still
            // shown as 24 hours.
            if (Duration > 86400.0 & ShowDays)
            {
                Temp = (int)(Duration / 86400.0);
                RetStr.Append(Temp.ToString("n0"));
                RetStr.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                Duration -= Temp * 86400.0;
                Temp = (int)(Duration / 3600.0);
                RetStr.Append(Temp.ToString("00"));
                Duration -= Temp * 3600.0;
            }
            else
            {
                Temp = (int)(Duration / 3600.0);
                RetStr.Append(Temp.ToString("#,##0"));
                Duration -= Temp * 3600.0;
            }

            RetStr.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
            Temp = (int)(Duration / 60.0);
            RetStr.Append(Temp.ToString("00"));
            Duration -= Temp * 60.0;

            if (ShowMilliSeconds)
            {
                RetStr.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                // Seconds keep their fraction, so 5.5 shows as "05.500".
                RetStr.Append(Duration.ToString("00.000"));
            }
            else if (ShowSeconds)
            {
                RetStr.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                // The "00" format rounds rather than truncates, so 59.6 seconds shows as "60".
                RetStr.Append(Duration.ToString("00"));
            }
            return RetStr.ToString();
        }


        /// <summary>
        /// Returns the folder part of a path, keeping the UNC share or drive root. Example:
        /// "C:\a\b.txt" gives "C:\a" and "\\srv\share\x" gives "\\srv\share". Throws on null.
        /// </summary>
        public string SPI_GetDirFromPath(string Path, bool BackSlashAtEnd = false)
        {
            string TempStr;
            int RootLen, i;


            TempStr = Path.Trim(' ');

            if (string.IsNullOrWhiteSpace(TempStr))
            {
                if (BackSlashAtEnd) return @"\";
                return "";
            }

            // For UNC paths the root runs to the separator after the share name, or past the end
            // when there is none, so "\\srv\share" on its own is never split.
            if (TempStr.StartsWith(@"\\"))
            {
                RootLen = TempStr.IndexOf(@"\", 2) + 1;
                if (RootLen > 0)
                {
                    RootLen = TempStr.IndexOf(@"\", RootLen) + 1;
                    if (RootLen == 0)
                        RootLen = TempStr.Length + 1;
                }
            }
            else if (TempStr.Length > 1 && TempStr.Substring(1, 1) == ":")
                RootLen = 3;
            else
                RootLen = 1;

            i = TempStr.LastIndexOf(@"\") + 1;
            // Forward slashes are used only when the path has no backslash at all.
            if (i == 0)
                i = TempStr.LastIndexOf("/") + 1;
            // A separator inside the root is not treated as a folder split, so the whole string is
            // kept.
            if (i < RootLen)
                i = 0;

            string RetStr;
            if (i > 0)
            {
                // A bare drive root such as "c:\" keeps its trailing backslash so it still names
                // the root.
                if (BackSlashAtEnd || (TempStr.Length == 3 && TempStr.Substring(1, 1) == ":" ))  // Keep backslash for drive letters like c:\
                    RetStr = TempStr.Substring(0, i);
                else
                    RetStr = TempStr.Substring(0, i - 1);
            }
            else if (BackSlashAtEnd)
                RetStr = TempStr + @"\";
            else
                RetStr = TempStr;

            return RetStr;
        }


        /// <summary>
        /// Strips the last extension, e.g. "a.b.txt" gives "a.b"; a name with no dot is returned as
        /// is.
        /// </summary>
        public string SPI_GetFileNameFromFile(string File)
        {
            var CharPos = File.LastIndexOf(".") + 1;
            if (CharPos == 0)
                return File;

            return File.Substring(0, CharPos - 1);
        } // GetFileNameFromFile



        /// <summary>
        /// Returns the text after the last dot, e.g. "x.txt" gives "txt". Names shorter than 3
        /// characters, with no dot, or ending in a dot give "".
        /// </summary>
        public string SPI_GetExtFromFile(string FileName)
        {
            var RetVal = "";
            var FileLen = FileName.Length;

            if (FileLen < 3)
                return RetVal;

            var ExtPos = FileName.LastIndexOf(".") + 1;
            if (ExtPos == FileLen || ExtPos == 0)
                return RetVal;

            return FileName.Substring(FileName.Length - (FileLen - ExtPos));
        }


        /// <summary>
        /// Returns the last path segment, e.g. "C:\a\b.txt" gives "b.txt" and "C:\a\" gives "a".
        /// Throws on null.
        /// </summary>
        public string SPI_GetFileFromPath(string Path)
        {
            string RetStr = "";
            string TempStr = Path.Trim(' ');
            int TempInt;

            if (string.IsNullOrWhiteSpace(TempStr))
                return RetStr;



            // Substring(1) tests characters 1 onward, so this matches only an exact
            // three-character drive root like "C:\".
            if (TempStr.Substring(1) == @":\")
                return RetStr;

            // A trailing backslash is dropped so a folder path yields its own name.
            if (TempStr.Substring(TempStr.Length - 1) == @"\")
                TempStr = TempStr.Substring(0, TempStr.Length - 1);

            TempInt = TempStr.LastIndexOf(@"\") + 1;
            if (TempInt == 0)
                TempInt = TempStr.LastIndexOf(@"/") + 1;

            if (TempInt > 0)
                RetStr = TempStr.Substring(TempInt, TempStr.Length - TempInt);
            else
                RetStr = TempStr;

            return RetStr;
        }


        /// <summary>
        /// Returns DirSep alone for blank input. A path already ending in "/" or "\" is kept even
        /// when DirSep is different.
        /// </summary>
        public string SPI_BackslashAtEnd(string Path, string DirSep = @"\")
        {
            if ( string.IsNullOrWhiteSpace(Path))
                return DirSep;

            if ((Path.Substring(Path.Length - 1) == "/" || Path.Substring(Path.Length - 1) == @"\" || Path.Substring(Path.Length - 1) == DirSep ))
                return Path;

            return Path + DirSep;
        }


        /// <summary>
        /// Removes one trailing "/" or "\". When RootDelimiter is given and appears nowhere in the
        /// result, it is appended, which keeps "C:" from losing its root, e.g. "C:\" with ":\"
        /// gives "C:\".
        /// </summary>
        public string SPI_NoBackslashAtEnd(string Path, string RootDelimiter = "")
        {
            if (string.IsNullOrWhiteSpace(Path))
                return "";

            string Temp = Path.Substring(Path.Length - 1);
            string RetVal;

            if (Temp == "/" || Temp == @"\")
                RetVal = Path.Substring(0, Path.Length - 1);
            else
                RetVal = Path;

            if (!string.IsNullOrWhiteSpace(RootDelimiter))
            {
                // FTP URLs always use "/" as the root delimiter.
                if (Path.Length >= 6 && Path.Substring(0, 6).ToUpper() == "FTP://")
                    RootDelimiter = "/";

                if (RetVal.IndexOf(RootDelimiter) + 1 == 0)
                    RetVal += RootDelimiter;
            }

            return RetVal;
        }


        /// <summary>
        /// Removes and returns the first field from InputStr, leaving the rest in InputStr.
        /// Example: input "a,\"b,c\",d" returns "a", then "b,c", then "d". Double quotes inside a
        /// quoted field are collapsed to one.
        /// </summary>
        public string SPI_ParseDelimitedString(ref string InputStr, string Delimiter = ",")
        {
            // With a space delimiter, leading and trailing blanks would otherwise produce empty
            // fields.
            if (Delimiter == " ")
                InputStr = InputStr.Trim(' ');

            if (string.IsNullOrWhiteSpace(InputStr))
            {
                InputStr = "";
                return "";
            }

            if ( Delimiter != System.Environment.NewLine )
                InputStr = InputStr.Replace(System.Environment.NewLine, "; ");

            var InQuotes = false;
            var DelimLen = Delimiter.Length;
            var InputLen = InputStr.Length;

            int i;
            // Positions are 1-based, following the Mid/Left/Right helpers used below.
            for (i = 1; i <= InputLen - DelimLen + 1; i++)
            {
                if (InputStr.Substring(i - 1, DelimLen) == Delimiter && InQuotes == false)
                    break;


                if (InputStr.Substring(i - 1, 1) == "\"")
                    // Actually quotes within quotes is a a problem
                    if (InQuotes == false)
                        InQuotes = true;
                    else if (i < InputStr.Length)
                        if (InputStr.Substring(i, 1) == "\"")
                            i += 1;
                        else
                            InQuotes = !InQuotes;
                    else
                        InQuotes = false;
            }

            var Result = Mid(InputStr, 1, i - 1);
            // No delimiter was found, so the whole remaining input is the field.
            if (i > InputLen - DelimLen + 1)
                Result = InputStr;
            // Skips past the delimiter; Mid returns "" once the start is beyond the end.
            InputStr = Mid(InputStr, i + DelimLen, 0);

            if (Left(Result, 1) == "\"" && Result.Length > 1 && Right(Result, 1) == "\"")
            {
                if (Result.Length == 2)
                    // all one quote
                    Result = "";
                else
                    // Convert double quotes to single quotes
                    Result = Mid(Result, 2, Result.Length - 2).Replace("\"\"", "\"");
            }

            return Result;
        }


        /// <summary>
        /// Truncates at the first NUL, as for a fixed-size C buffer; a string with no NUL is
        /// returned unchanged.
        /// </summary>
        public static string SPI_CstrToVBstr(string CString)
        {
            var NullPos = CString.IndexOf('\0') + 1;
            if (NullPos > 0)
                return CString.Substring(0, NullPos - 1);
            else
                return CString;
        }


        /// <summary>
        /// Rounds by way of double and Int32, e.g. (2.345, 2) gives 2.35. Values scaled beyond
        /// Int32 range throw OverflowException, and Convert.ToInt32 rounds halves to even.
        /// </summary>
        public decimal SPI_Round(decimal Value, int Decimals)
        {
            if (Decimals >= 0)
                return (decimal)(Convert.ToInt32((double)Value * Math.Pow(10.0, Decimals)) / Math.Pow(10.0, Decimals));
            else
                return (decimal)(Convert.ToInt32((double)Value / Math.Pow(10.0, Decimals)) * Math.Pow(10.0, Decimals));
        }


        public string SPI_GetLogonId()
        {
            return System.Environment.UserName;
        }

        /// <summary>
        /// Joins two 32-bit halves into one long, keeping LowInt's bits unsigned, e.g. (1, -1)
        /// gives 0x1FFFFFFFF.
        /// </summary>
        public static long SPI_IntegersToLong(int HighInt, int LowInt)
        {
            long LowLong;

            if (LowInt < 0)
            {
                // Rebuilding the sign bit as 0x80000000 stops sign extension from filling the high
                // 32 bits.
                LowLong = ((uint)(LowInt & 0x7FFFFFFF));
                LowLong |= 0x080000000;
            }
            else
                LowLong = LowInt;

            return ((long)HighInt << 32) | LowLong;
        }

        /// <summary>
        /// Inverse of MELRADEX_IntegersToLong: splits the value into signed high and low halves
        /// with their bits unchanged.
        /// </summary>
        public static void SPI_LongToIntegers(ref int HighInt, ref int LowInt, long LongValue)
        {
            var HighLong = (long)(LongValue >> 32);

            // An arithmetic shift never leaves HighLong above 0x7FFFFFFF, so the plain cast branch
            // is the one taken.
            if (HighLong > 0x7FFFFFFF)
                HighInt = (int)(HighLong & 0x7FFFFFFF) | unchecked((int)0x080000000);
            else
                HighInt = (int)HighLong;

            var LowLong = LongValue & unchecked((long)0x0FFFFFFFF);
            if (LowLong > 0x7FFFFFFF)
                LowInt = (int)(LowLong & 0x7FFFFFFF) | unchecked((int)0x080000000);
            else
                LowInt = (int)LowLong;
        }




        public string SPI_FormatByteCount(long NumBytes, bool IsDir = false, bool IsDrive = false, bool ExplorerRules = false)
        {
            return FormatByteCount(NumBytes, IsDir, IsDrive, ExplorerRules);
        }


        /// <summary>
        /// Returns "" for folders. Drive sizes show whole MB from 4 MB up, e.g. 5 MB is "5MB" but
        /// 1.5 MB is "1.5MB". With ExplorerRules, file sizes are always rounded up to KB, e.g. 1
        /// byte gives "1KB" and 0 gives "0KB".
        /// </summary>
        public static string FormatByteCount(long NumBytes, bool IsDir = false, bool IsDrive = false, bool ExplorerRules = false)
        {
            string RetVal = "";

            if (IsDir)
                return RetVal;

            if (IsDrive)
            {
                if (NumBytes >= 1024 * 1024 * 1024)
                    RetVal = string.Format("{0:n1}GB", NumBytes / 1024.0 / 1024 / 1024);
                else if (NumBytes >= 4 * 1024 * 1024)
                    RetVal = string.Format("{0:n0}MB", NumBytes / 1024.0 / 1024);
                else if (NumBytes >= 1024 * 1024)
                    RetVal = string.Format("{0:n1}MB", NumBytes / 1024.0 / 1024);
                else if (NumBytes >= 1024)
                    RetVal = string.Format("{0:n0}KB", NumBytes / 1024.0);
                else
                    RetVal = string.Format("{0:n0}B", NumBytes);
            }
            else
            {
                if (NumBytes >= 1024 * 1024 * 1024 && !ExplorerRules)
                    RetVal = string.Format("{0:n1}GB", NumBytes / 1024.0 / 1024 / 1024);
                else if (NumBytes >= 1024 * 1024 && !ExplorerRules)
                    RetVal = string.Format("{0:n1}MB", NumBytes / 1024.0 / 1024);
                else
                    RetVal = string.Format("{0:n0}KB", (int)((NumBytes + 1023) / 1024.0));
            }

            return RetVal;
        }


        /// <summary>
        /// True for NT 5.2 and later; 5.0 and 5.1 are excluded.
        /// </summary>
        public bool SPI_IsWin2003()
        {
            var OSInfo = System.Environment.OSVersion;

            var IsWin2003 = OSInfo.Platform == System.PlatformID.Win32NT && OSInfo.Version.Major >= 5;
            if (IsWin2003 && OSInfo.Version.Major == 5 && OSInfo.Version.Minor < 2)
                IsWin2003 = false;
            return IsWin2003;
        }

        public bool SPI_IsVista()
        {
            var OSInfo = System.Environment.OSVersion;

            return OSInfo.Platform == System.PlatformID.Win32NT && OSInfo.Version.Major >= 6;
        }

        public bool SPI_IsWin7()
        {
            var OSInfo = System.Environment.OSVersion;

            return OSInfo.Platform == System.PlatformID.Win32NT && (OSInfo.Version.Major > 6 || (OSInfo.Version.Major == 6 && OSInfo.Version.Minor >= 1));
        }

        public bool IsWin8()
        {
            var OSInfo = System.Environment.OSVersion;

            return OSInfo.Platform == System.PlatformID.Win32NT && (OSInfo.Version.Major > 6 || (OSInfo.Version.Major == 6 && OSInfo.Version.Minor >= 2));
        }

        public bool IsWin10()
        {
            var OSInfo = System.Environment.OSVersion;

            return OSInfo.Platform == System.PlatformID.Win32NT && OSInfo.Version.Major >= 10;
        }


        /// <summary>
        /// Maps an NT version to a display name, using the running OS when VersionMajor is 0.
        /// Builds newer than 10.0 collapse to "10+" names, and " x64" is added on 64-bit Windows.
        /// </summary>
        public string GetOperatingSystemName(int VersionMajor = 0, int VersionMinor = 0, bool IsWorkstation = false)
        {
            if (VersionMajor == 0)
            {
                VersionMajor = System.Environment.OSVersion.Version.Major;
                VersionMinor = System.Environment.OSVersion.Version.Minor;
            }

            string RetVal;

            if (VersionMajor > 10)
            {
                if (IsWorkstation)
                    RetVal = "Windows 10+";
                else
                    RetVal = "Server 2016+";
            }
            else if (VersionMajor == 10)
            {
                if (VersionMinor == 0)
                {
                    if (IsWorkstation)
                        RetVal = "Windows 10 or later";
                    else
                        RetVal = "Server 2016 or later";
                }
                else
                {
                    if (IsWorkstation)
                        RetVal = "Windows 10+";
                    else
                        RetVal = "Server 2016+";
                }
            }
            else if (VersionMajor == 6)
            {
                switch (VersionMinor)
                {
                    case 0:
                        if (IsWorkstation)
                            RetVal = "Vista";
                        else
                            RetVal = "Server 2008";
                        break;

                    case 1:
                        if (IsWorkstation)
                            RetVal = "Windows 7";
                        else
                            RetVal = "Server 2008 R2";
                        break;

                    case 2:
                        if (IsWorkstation)
                            RetVal = "Windows 8";
                        else
                            RetVal = "Server 2012";
                        break;

                    case 3:
                        if (IsWorkstation)
                            RetVal = "Windows 8.1";
                        else
                            RetVal = "Server 2012 R2";
                        break;

                    default:
                        if (IsWorkstation)
                            RetVal = "Windows 8.1+";
                        else
                            RetVal = "Server 2012 R2+";
                        break;
                }
            }
            else if (VersionMajor == 5)
            {
                switch (VersionMinor)
                {
                    case 0:
                        if (IsWorkstation)
                            RetVal = "Windows 2000 Workstation";
                        else
                            RetVal = "Server 2000";
                        break;

                    case 1:
                        if (IsWorkstation)
                            RetVal = "Windows XP";
                        else
                            RetVal = "Unknown";
                        break;

                    case 2:
                        if (IsWorkstation)
                        {
                            // On 5.2 a workstation is reported as XP only on 64-bit machines;
                            // otherwise the name is "Unknown".
                            if (Is_x64)
                                RetVal = "Windows XP";
                            else
                                RetVal = "Unknown";
                        }
                        else
                            RetVal = "Server 2003";
                        break;

                    default:
                        RetVal = "Unknown";
                        break;
                }
            }
            else
                RetVal = "Unknown";

            // Is_x64 reflects the machine, not the OS version passed in, so the suffix is added
            // even when a version is supplied.
            if (Is_x64)
                RetVal += " x64";
            return RetVal;
        }



        public int SPI_WinMajor()
        {
            return System.Environment.OSVersion.Version.Major;
        }


        public int SPI_WinMinor()
        {
            return System.Environment.OSVersion.Version.Minor;
        }


        public static string SPI_HexStringFromBytes(byte[] InputBytes)
        {
            return DisplayHexFromBytes(InputBytes);
        }


        /// <summary>
        /// Lowercase hex with no separators, e.g. {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string DisplayHexFromBytes(byte[] InputBytes)
        {
            var DispBytes = new StringBuilder(512);

            for (var i = 0; i < InputBytes.Length; i++)
                DispBytes.Append(string.Format("{0:x2}", InputBytes[i]));

            return DispBytes.ToString();
        }

        /// <summary>
        /// Writes the segment in lines of BytesPerLine bytes, each ending in a newline; an empty
        /// segment gives "".
        /// </summary>
        public static string DisplayHexFromBytes(ArraySegment<byte> InputBytes, int BytesPerLine = 32)
        {
            var DispBytes = new StringBuilder(512);

            var LastByte = InputBytes.Offset + InputBytes.Count - 1;
            for ( var Offset = InputBytes.Offset; Offset <= LastByte; )
            {
                var Len = LastByte + 1 - Offset;
                if (Len > BytesPerLine)
                    Len = BytesPerLine;

                for ( var i = 1; i <= Len; i++ )
                {
                    DispBytes.Append(string.Format("{0:x2}", InputBytes.Array[Offset]));
                    Offset++;
                }

                DispBytes.Append(Environment.NewLine);
            }

            return DispBytes.ToString();
        }


        /// <summary>
        /// Parses strings like "1.5 GB", "20M" or "512bytes" using binary multipliers, e.g. "2K"
        /// gives 2048. Returns false for an empty string, and throws on null.
        /// </summary>
        public bool SPI_StringToByteCount(string ByteStr, ref decimal NumBytes)
        {
            int ByteMult;
            decimal DblNumBytes;
            var RetVal = false;
            string WorkStr;
            string LastChars;

            ByteMult = 0;

            WorkStr = ByteStr.ToUpper().Trim(' ');


            LastChars = WorkStr.Length >= 2 ? WorkStr.Substring(WorkStr.Length - 2) : WorkStr;

            switch (LastChars)
            {
                case "GB":
                    ByteMult = 3;
                    WorkStr = WorkStr.Substring(0, WorkStr.Length - 2);
                    break;

                case "MB":
                    ByteMult = 2;
                    WorkStr = WorkStr.Substring(0, WorkStr.Length - 2);
                    break;

                case "KB":
                    ByteMult = 1;
                    WorkStr = WorkStr.Substring(0, WorkStr.Length - 2);
                    break;

                default:
                    // An empty string throws here, because Substring(-1) is out of range.
                    switch (WorkStr.Substring(WorkStr.Length - 1))
                    {
                        case "G":
                            ByteMult = 3;
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        case "M":
                            ByteMult = 2;
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        case "K":
                            ByteMult = 1;
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        case "B":
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        default:
                            if (WorkStr.EndsWith("BYTES"))
                                WorkStr = WorkStr.Substring(0, WorkStr.Length - 5);
                            break;
                    }
                    break;
            }

            WorkStr = WorkStr.Trim(' ');

            if (decimal.TryParse(WorkStr, out DblNumBytes))
            {
                // Math.Pow(1024, n) is exact for n up to 3, so converting to decimal loses
                // nothing.
                NumBytes = DblNumBytes * (decimal)Math.Pow(Convert.ToDouble(1024), ByteMult);
                RetVal = true;
            }
            else
                RetVal = false;

            // The length check repeats the empty-input rule; an empty string has already thrown
            // above.
            return ByteStr.Length > 0 && RetVal;
        }



        /// <summary>
        /// Long version of the parser: the fraction is truncated toward zero by the cast, e.g.
        /// "1.5K" gives 1536 and "0.3K" gives 307.
        /// </summary>
        public bool SPI_StringToByteCount(string ByteStr, ref long NumBytes)
        {
            int ByteMult;
            decimal DblNumBytes;
            var RetVal = false;
            string WorkStr;
            string LastChars;

            ByteMult = 0;

            WorkStr = ByteStr.ToUpper().Trim(' ');


            LastChars = WorkStr.Length >= 2 ? WorkStr.Substring(WorkStr.Length - 2) : WorkStr;

            switch (LastChars)
            {
                case "GB":
                    ByteMult = 3;
                    WorkStr = WorkStr.Substring(0, WorkStr.Length - 2);
                    break;

                case "MB":
                    ByteMult = 2;
                    WorkStr = WorkStr.Substring(0, WorkStr.Length - 2);
                    break;

                case "KB":
                    ByteMult = 1;
                    WorkStr = WorkStr.Substring(0, WorkStr.Length - 2);
                    break;

                default:
                    switch (WorkStr.Substring(WorkStr.Length - 1))
                    {
                        case "G":
                            ByteMult = 3;
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        case "M":
                            ByteMult = 2;
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        case "K":
                            ByteMult = 1;
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        case "B":
                            WorkStr = WorkStr.Substring(0, WorkStr.Length - 1);
                            break;

                        default:
                            if (WorkStr.EndsWith("BYTES"))
                                WorkStr = WorkStr.Substring(0, WorkStr.Length - 5);
                            break;
                    }
                    break;
            }

            WorkStr = WorkStr.Trim(' ');

            if (decimal.TryParse(WorkStr, out DblNumBytes))
            {
                NumBytes = (long)(DblNumBytes * Convert.ToInt64(Math.Pow(Convert.ToDouble(1024), ByteMult)));
                RetVal = true;
            }
            else
                RetVal = false;

            return ByteStr.Length > 0 && RetVal;
        }



        /// <summary>
        /// Decimal version: 1536 gives "2KB" under n0 rounding and 1.5 million bytes gives "1.4MB".
        /// </summary>
        public string SPI_ByteCountToString(decimal NumBytes)
        {
            string RetVal;

            if (NumBytes >= 1024 * 1024 * 1024)
                RetVal = string.Format("{0:n1}GB", (NumBytes / (1024 * 1024 * 1024)));
            else if (NumBytes >= 1024 * 1024)
                RetVal = string.Format("{0:n1}MB", (NumBytes / (1024 * 1024)));
            else if (NumBytes >= 1024)
                RetVal = string.Format("{0:n0}KB", (NumBytes / (1024)));
            else
                RetVal = string.Format("{0:n0}B", NumBytes);

            return RetVal;
        }

        public string SPI_ByteCountToString(long NumBytes)
        {
            string RetVal;

            if (NumBytes >= 1024 * 1024 * 1024)
                RetVal = string.Format("{0:n1}GB", NumBytes / 1024.0 / 1024 / 1024);
            else if (NumBytes >= 1024 * 1024)
                RetVal = string.Format("{0:n1}MB", NumBytes / 1024.0 / 1024);
            else if (NumBytes >= 1024)
                RetVal = string.Format("{0:n0}KB", NumBytes / 1024.0);
            else
                RetVal = string.Format("{0:n0}B", NumBytes);

            return RetVal;
        }


        /// <summary>
        /// Creates a lock file that other processes can read but not write. It is deleted when the
        /// stream closes, so the caller must keep the returned stream open to hold the lock.
        /// Returns null when another process already holds it.
        /// </summary>
        public FileStream SPI_FileLockSet(string Path)
        {
            int ProgLevel = 0;
            FileStream RetVal = null;

            try
            {
                ProgLevel = SPIEnter("MELRADEXBase.MELRADEX_FileLockSet", EnterExitTraceLevels.Normal);
                // The 16-byte buffer is enough because the file is used only as a lock and is
                // never written.
                RetVal = new FileStream(Path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 16, FileOptions.DeleteOnClose);
                cSPILog.InsertMsg($"MELRADEX_FileLockSet Locked Path={Path}");
            }
            catch (DirectoryNotFoundException Exc)
            {
                SPIException MELRADEXExc = new SPIException("", Exc);
                if (!SPIBaseSource.SPI_MsgEnabled)
                    MELRADEXExc.SetMessage("Unable to access lock folder. Path=" + Path);
                else
                    MELRADEXExc.SetMessage("Unable to access lock folder. Path=" + Path);
                MELRADEXExc.EventCategory = SPIBase.EventCategory.NotFound;
                MELRADEXExc.EventSeverity = SPIBase.EventSeverity.Event_JobFail;
                // A missing folder is raised as a job failure, because retrying cannot succeed.
                throw MELRADEXExc;
            }
            catch (IOException Exc)
            {
                // Sharing conflicts are recorded but not thrown; the null return tells the caller
                // the lock is taken.
                SPI_ErrAttach(0, "MELRADEX_FileLockSet Unable to lock Path=" + Path, false, -1, false, SPIBase.EventSeverity.Event_None, SPIBase.EventCategory.None, Exc);
            }
            catch (Exception Exc)
            {
                SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Event_None, SPIBase.EventCategory.None, Exc);
                throw;
            }
            finally
            {
                SPIExit(ProgLevel);
            }
            return RetVal;
        }

        private readonly Random m_Random = new Random();


        public void SPI_SleepRandom(int MinDuration, int MaxDuration)
        {
            // Sleeps at least MinDuration and less than MaxDuration milliseconds.
            Thread.Sleep(GetRandomNumber(MinDuration, MaxDuration));
        }

        public string SPI_LogEventAppName { get; set; } = "";


        /// <summary>
        /// Adds routine names to an internal stack to create a route trace for this thread.
        /// Used for trapping errors.
        /// <para>RoutineIntro</para>
        /// </summary>
        /// <param name="RoutineName"></param>
        // For log file routines
        // This subroutine maintains a per thread list of currently executing routines
        // Used in trap routines to attach list to error messages.
        public int SPIEnter(string RoutineName, EnterExitTraceLevels Trace = EnterExitTraceLevels.Normal)
        {
            // Pushes a routine onto this task's call list and returns its depth. The caller must
            // pass that depth to MELRADEXExit, normally in finally, so that any deeper entries
            // left by exceptions are removed too.
            var TaskStatus = CurrentTaskStatus;

            ProgFlowStackEntry RoutineEntry = new ProgFlowStackEntry();
            RoutineEntry.RoutineName = RoutineName;
            RoutineEntry.RoutineStopwatch = new Stopwatch();
            RoutineEntry.RoutineStopwatch.Start();

            switch (Trace)
            {
                case EnterExitTraceLevels.Normal:
                    // With Count of 1 the parent's setting is ignored and tracing is turned on, so
                    // only the first entry sets the default.
                    if (TaskStatus.ProgFlow.Count > 1)
                        RoutineEntry.TraceStack = TaskStatus.ProgFlow[TaskStatus.ProgFlow.Count - 1].TraceStack;
                    else
                        RoutineEntry.TraceStack = true;
                    break;

                case EnterExitTraceLevels.NoTracing:
                    RoutineEntry.TraceStack = false;
                    break;

                case EnterExitTraceLevels.ForceTracing:
                    RoutineEntry.TraceStack = true;
                    break;

                default:
                    RoutineEntry.TraceStack = true;
                    break;
            }

            if (cSPILog.LogIsActive && RoutineEntry.TraceStack)
                cSPILog.InsertMsg("Enter " + RoutineName, true);

            TaskStatus.ProgFlow.Add(RoutineEntry);

            int Result = TaskStatus.ProgFlow.Count;

            // At most every 7 minutes, entries for threads that have ended are pruned,
            // piggybacking on ordinary Enter calls.
            if ( DateTime.UtcNow > SPI_RoutinePush_NextThreadRelease )
            {
                SPI_RoutinePush_NextThreadRelease = DateTime.UtcNow.AddMinutes(7);
                ReleaseInactiveThreads();
            }

            return Result;
        }


        /// <summary>
        /// Returns true if the tracing mode is set to trace on the specified routine or this
        /// routine's callers
        /// </summary>
        /// <value></value>
        /// <returns></returns>
        public bool SPI_TraceStack
        {
            get
            {
                // Returns false when nothing is on the stack; the setter then does nothing.
                var TaskStatus = CurrentTaskStatus;

                if (TaskStatus.ProgFlow.Count < 1)
                    return false;
                return TaskStatus.ProgFlow[TaskStatus.ProgFlow.Count - 1].TraceStack;
            }

            set
            {
                var TaskStatus = CurrentTaskStatus;

                if (TaskStatus.ProgFlow.Count < 1)
                    return;
                TaskStatus.ProgFlow[TaskStatus.ProgFlow.Count - 1].TraceStack = value;
            }
        }

        /// <summary>
        /// Removes routine names from the internal stack
        /// For log file routines
        /// This subroutine maintains a per thread list of currently executing routines
        /// Used in trap routines to attach list to error messages.
        /// </summary>
        /// <param name="RoutinePushLevel"></param>
        public void SPIExit(int RoutinePushLevel)
        {
            // Pops back to RoutinePushLevel, discarding any deeper entries left by exits that were
            // skipped. 0 means the top entry.
            var TaskStatus = CurrentTaskStatus;

            // Make sure the routine push buffer is initialized
            if (TaskStatus.ProgFlow.Count < 1)
                return;

            if (RoutinePushLevel == 0)
                RoutinePushLevel = TaskStatus.ProgFlow.Count;


            ProgFlowStackEntry Entry;
            // An out-of-range level is logged with the current flow and ignored rather than
            // thrown, because this runs in finally blocks.
            if (RoutinePushLevel <= 0 || RoutinePushLevel > TaskStatus.ProgFlow.Count)
            {
                if (cSPILog.LogIsActive)
                {
                    StringBuilder Flow = new StringBuilder(4096);
                    if (TaskStatus.ProgFlow.Count >= 1)
                    {
                        Flow.Append(Environment.NewLine);
                        Flow.Append("ProgFlow: ");
                        foreach (ProgFlowStackEntry Item in TaskStatus.ProgFlow)
                        {
                            Flow.Append(Environment.NewLine);
                            Flow.AppendFormat("    {0}", Item.RoutineName);
                        }
                    }
                    cSPILog.InsertMsg($"Invalid MELRADEXExit index={RoutinePushLevel:n0}" + Environment.NewLine + StackTrace(true, 1) + Flow.ToString(), true);
                }

                return;
            }

            // Re-adjust the subscripts
            Entry = TaskStatus.ProgFlow[RoutinePushLevel - 1];
            // Removes the given level and everything above it, e.g. level 2 of 5 leaves one entry.
            TaskStatus.ProgFlow.RemoveRange(RoutinePushLevel - 1, TaskStatus.ProgFlow.Count - RoutinePushLevel + 1);

            if (cSPILog.LogIsActive && Entry.TraceStack)
            {
                // The stopwatch is stopped only when the exit is logged; an untraced entry is
                // simply dropped.
                Entry.RoutineStopwatch.Stop();
                cSPILog.InsertMsg("Exit  " + Entry.RoutineName + " Dur=" + FormatDuration(Entry.RoutineStopwatch.Elapsed.TotalMilliseconds), true);
            }
        } // MELRADEXExit

        public int SPI_StackEntries { get { return CurrentTaskStatus.ProgFlow.Count; } }


        public bool SPI_VerifyEmptyRoutineTrace()
        {
            return CurrentTaskStatus.ProgFlow.Count < 1;
        }


        /// <summary>
        /// Lists the routines from outermost to innermost, separated by commas.
        /// </summary>
        public string SPI_DumpRoutineTrace()
        {
            string RetVal = "";

            var TaskStatus = CurrentTaskStatus;
            if (TaskStatus.ProgFlow.Count > 0)
            {
                for (var i = TaskStatus.ProgFlow.Count - 1; i >= 0; i--)
                    RetVal = ", " + TaskStatus.ProgFlow[i].RoutineName + RetVal;

                if (RetVal.Substring(0, 2) == ", ")
                    RetVal = RetVal.Substring(2, RetVal.Length - 2);
            }

            return RetVal;
        }

        /// <summary>
        /// This routine clears the per thread E data object
        /// </summary>
        public void SPI_ErrClear()
        {
            // Replaces rather than resets the task's error, so any references held elsewhere keep
            // the old one.
            CurrentTaskStatus.TaskException = new SPIException(this);
        }


        /// <summary>
        /// Records error details on the current task, and optionally throws them. AddToSaved
        /// appends to the existing error instead of replacing it. DLLErrorCode is stored as a
        /// negative number so it cannot collide with MELRADEX codes.
        /// </summary>
        public void SPI_ErrAttach
            (int Number = 0, string Desc = "", bool RaiseIt = false, int DLLErrorCode = -1,
             bool AddToSaved = false, EventSeverity EventSeverity = EventSeverity.Event_None,
             EventCategory EventCategory = EventCategory.None, Exception Exception = null, string Suffix = "")
        {
            if (DLLErrorCode != -1 && Number == 0)
                Number = -Math.Abs(DLLErrorCode); // DLL error code passed and no MELRADEX error code

            if (!AddToSaved)
            // Need to clear and create new exception information
            {
                // An exception passed with no severity is treated as a warning of category
                // Exception.
                if (Exception != null && EventSeverity == EventSeverity.Event_None)
                {
                    EventSeverity = EventSeverity.Event_Warning;
                    EventCategory = EventCategory.Exception;
                }

                // An existing MELRADEXException is kept as is, and Number, Desc and Suffix are
                // ignored.
                if (Exception != null && Exception is SPIException)
                {
                    SPI_ThreadException = (SPIException)Exception;
                    if (cSPILog.LogIsActive)
                    {
                        string LogMsg = SPI_ThreadException.ToString();
                        // Process resource counts are added once for warnings and worse; the
                        // "Threads=" check stops them being repeated when the same exception is
                        // attached again.
                        if (SPI_ThreadException.EventSeverity >= EventSeverity.Event_Warning && !SPI_ThreadException.Message.Contains("Threads="))
                        {
                            Process CurProc = Process.GetCurrentProcess();
                            LogMsg += Environment.NewLine + $"Threads={CurProc.Threads.Count:n0}, HandleCount={CurProc.HandleCount:n0}, PrivateMemorySize={FormatByteCount(CurProc.PrivateMemorySize64)}, WorkingSet={FormatByteCount(CurProc.WorkingSet64)}";
                        }
                        cSPILog.InsertMsg(LogMsg, true);
                    }

                    if (RaiseIt)
                        throw SPI_ThreadException;
                }
                else
                {
                    SPIException MELRADEXExc = new SPIException(this, true, Exception, Number, Desc, EventSeverity, EventCategory, Suffix);
                    SPI_ThreadException = MELRADEXExc;

                    if (RaiseIt)
                        throw MELRADEXExc;
                }
            }
            else
            // Need to preserve existing exception information and add new information
            {
                SPIException MELRADEXError = SPI_ThreadException;

                // Appends to the task's current error, which CurrentTaskStatus always provides.
                MELRADEXError.AddNew(Exception, Number, Desc, EventSeverity, EventCategory, Suffix);

                if (RaiseIt)
                    throw MELRADEXError;
            }
        } // MELRADEX_ErrAttach


        /// <summary>
        /// Routine to start normal process exception handling
        /// </summary>
        public void SPI_ErrRaise()
        {
            var TaskStatus = CurrentTaskStatus;
            // Guarantees a non-zero number on the thrown error, so catchers can tell it is a
            // failure.
            if (TaskStatus.TaskException.ErrNumber == 0)
                TaskStatus.TaskException.ErrNumber = (int)SPIErrCodes.Fail;    // Set to indicate general error if exception has not yet been attached

            if (cSPILog.LogIsActive)
                cSPILog.InsertMsg($"Raising error #{TaskStatus.TaskException.ErrNumber}: {SPIException.SPI_ExceptionMessage(TaskStatus.TaskException)}; StackTrace={TaskStatus.TaskException.StackTrace}", true);

            throw TaskStatus.TaskException;
        } // MELRADEX_ErrRaise





        /// <summary>
        /// Provides a 'safe' way to convert an encoded ADO.Net database object to an ordinary string value.
        /// Since object normally never contain Null, special case is included just for this rare possible
        /// condition.
        /// </summary>
        /// <param name="ObjVal"></param>
        /// <returns></returns>
        public string SPI_StringFromObj(object ObjVal)
        {
            // Both null and DBNull become "" so database values can be concatenated directly.
            if (ObjVal is null)
                return "";
            else if (Convert.IsDBNull(ObjVal))
                return "";
            else
                return ObjVal is string ? (string)ObjVal : Convert.ToString(ObjVal);
        }

        private string SPI_GetAppPath_ApplPath;

        /// <summary>
        /// Returns the executable's folder with a trailing backslash, cached after the first call.
        /// </summary>
        public string SPI_GetAppPath()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(SPI_GetAppPath_ApplPath))
                    return SPI_GetAppPath_ApplPath;

                this.SPI_GetAppPath_ApplPath = SPI_BackslashAtEnd(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), @"\");

            }
            catch (System.Exception Exc)
            {
                SPI_ErrAttach(0, "", false, -1, false, EventSeverity.Event_None, EventCategory.None, Exc);
                throw;
            }

            return SPI_GetAppPath_ApplPath;
        }


        /// <summary>
        /// Interprets a DateTime as a duration, depending on which zero date it was stored relative
        /// to. Dates after 2000 are read as a time of day only. DateZero is midnight today, so the
        /// first branch gives a large negative number.
        /// </summary>
        public double SPI_DBDuration(DateTime DateVal)
        {
            if (DateVal < new DateTime(1899, 12, 30))
                return DateVal.Subtract(DateZero).TotalSeconds;
            else if (DateVal < DBDateZero)
                return DateVal.Subtract(new DateTime(1899, 12, 30)).TotalSeconds;
            else if (DateVal > new DateTime(2000, 1, 1))
                return DateVal.TimeOfDay.TotalSeconds;
            else
                return DateVal.Subtract(DBDateZero).TotalSeconds;
        }


        /// <summary>
        /// A negative NumCharacters reads up to the NUL terminator, and 0 returns "". Otherwise one
        /// trailing NUL is dropped.
        /// </summary>
        public string SPI_MarshalString(IntPtr ptrString, int NumCharacters = -1)
        {
            string ReturnString;
            if (NumCharacters < 0)
                ReturnString = Marshal.PtrToStringUni(ptrString);
            else if (NumCharacters == 0)
                ReturnString = "";
            else
            {
                ReturnString = Marshal.PtrToStringUni(ptrString, NumCharacters);
                if (ReturnString.EndsWith(("\0")))
                    ReturnString = ReturnString.Substring(0, ReturnString.Length - 1);
            }

            return ReturnString;
        }

        /// <summary>
        /// Splits a double-NUL-terminated UTF-16 list into its strings. BufferSize is given in
        /// characters but compared against BufferSize/2, so only the first half of the buffer is
        /// scanned. An empty entry or a missing NUL ends the scan.
        /// </summary>
        public string[] SPI_MarshalMultiString(IntPtr ptrBuffer, int BufferSize)
        {
            string MultiString = Marshal.PtrToStringUni(ptrBuffer, BufferSize);

            var Result = new string[0];
            int PtrPos = 1;
            while (PtrPos < BufferSize / 2)
            {
                // Positions are 1-based, so NullPos == PtrPos means an empty string, which marks
                // the end of the list.
                int NullPos = MultiString.IndexOf('\0', PtrPos - 1) + 1;
                if (NullPos == PtrPos || NullPos <= 0)
                    break;

                Array.Resize(ref Result, Result.GetUpperBound(0) + 2);

                Result[Result.GetUpperBound(0)] = MultiString.Substring(PtrPos - 1, NullPos - PtrPos);

                // Skip past the null terminator
                PtrPos = NullPos + 1;
            }

            string[] ReturnArray = new string[Result.Length];
            Array.Copy(Result, ReturnArray, Result.Length);
            return ReturnArray;
        }

        public string SPI_DisplayArray(string[] StringArray, bool SingleLine = false)
        {
            return DisplayArray(StringArray, SingleLine);
        }


        /// <summary>
        /// A null array gives "".
        /// </summary>
        public static string DisplayArray(string[] StringArray, bool SingleLine = false)
        {
            StringBuilder DispString = new StringBuilder(512);

            if (StringArray != null)
            {
                for (int i = 0; i <= StringArray.GetUpperBound(0); i++)
                {
                    if (i > 0)
                    {
                        if (SingleLine)
                            DispString.Append(", ");
                        else
                            DispString.Append(Environment.NewLine);
                    }
                    DispString.Append(StringArray[i]);
                }
            }

            return DispString.ToString();
        }


        /// <summary>
        /// Wraps "[" and "#" in brackets so they match literally in SQL LIKE patterns, e.g. "a#1"
        /// gives "a[#]1".
        /// </summary>
        public string SPI_RemoveLikeCharacters(string InputStr)
        {
            var OuputStr = new StringBuilder(CMaxFilePath);

            int StrLen = InputStr.Length;
            for (int i = 1; i <= StrLen; i++)
            {
                string ThisChr = InputStr.Substring(i - 1, 1);
                if (ThisChr == "[" || ThisChr == "#")
                    OuputStr.Append("[" + InputStr.Substring(i - 1, 1) + "]");
                else
                    OuputStr.Append(InputStr.Substring(i - 1, 1));
            }

            return OuputStr.ToString();
        }


        public string SPI_DumpMemory(IntPtr ptrMemory, int NumBytes)
        {
            return DisplayMemory(ptrMemory, NumBytes);
        }


        public static string DisplayMemory(IntPtr ptrMemory, int NumBytes)
        {
            return DisplayMemory(ptrMemory, NumBytes, false);
        }


        /// <summary>
        /// Formats a hex dump 16 bytes per line with the printable characters between asterisks.
        /// Runs of lines identical to the previous one are shown once as "--Same--". The caller
        /// must ensure NumBytes is readable at ptrMemory.
        /// </summary>
        public static string DisplayMemory(IntPtr ptrMemory, int NumBytes, bool RelativeAddr)
        {
            StringBuilder Line = new StringBuilder(1024);
            StringBuilder CharString = new StringBuilder(18);
            int[] DWord = new int[4];
            int[] PrevDWord = new int[4];

            var Skipping = false;
            var Offset = 0;
            int BytesLeft = NumBytes;

            while (BytesLeft > 0)
            {
                bool LineChanged;
                // The last 16 bytes or fewer are never compared, so a partial final line cannot be
                // mistaken for a repeat.
                if (BytesLeft <= 16)  // force end of line
                    LineChanged = true;
                else
                {
                    DWord[0] = Marshal.ReadInt32(ptrMemory, 0);
                    DWord[1] = Marshal.ReadInt32(ptrMemory, 0 + 4);
                    DWord[2] = Marshal.ReadInt32(ptrMemory, 0 + 8);
                    DWord[3] = Marshal.ReadInt32(ptrMemory, 0 + 12);

                    if (DWord[0] == PrevDWord[0]
                        && DWord[1] == PrevDWord[1]
                        && DWord[2] == PrevDWord[2]
                        && DWord[3] == PrevDWord[3] && Line.Length > 0)
                    {
                        Skipping = true;
                        ptrMemory = IntPtr.Add(ptrMemory, 16);
                        Offset += 16;
                        BytesLeft -= 16;
                        continue;
                    }
                    else
                        LineChanged = true;
                }

                if (Skipping & LineChanged)
                {
                    Skipping = false;
                    Line.Append(Environment.NewLine);
                    Line.Append("          --Same--");
                }

                PrevDWord[0] = DWord[0];
                PrevDWord[1] = DWord[1];
                PrevDWord[2] = DWord[2];
                PrevDWord[3] = DWord[3];

                Line.Append(Environment.NewLine);

                if (RelativeAddr)
                    Line.AppendFormat($"+{Offset:d4} 0x{Offset:x4}");
                else
                    Line.Append( (ptrMemory.ToInt64()).ToString("x8"));
                Line.Append("  ");

                if (CharString.Length > 0)
                    CharString.Remove(0, CharString.Length);
                CharString.Append("*");

                for ( int j = 1; j <= 4; j++ )
                {
                    if (BytesLeft >= 4)
                    {
                        DisplayHexFromPtr(ptrMemory, 4, ref Line, ref CharString);
                        Line.Append(' ');
                    }
                    else
                    {
                        DisplayHexFromPtr(ptrMemory, BytesLeft, ref Line, ref CharString);
                        // Pads the short final group to line up the character column: 2 spaces per
                        // missing byte, 1 separator and 9 per remaining group.
                        Line.Append(new string(' ', (4 - BytesLeft) * 2 + 1 + 9 * (4 - j)));
                        CharString.Append(new string(' ', 17 - CharString.Length));
                    }

                    ptrMemory = IntPtr.Add(ptrMemory, 4);
                    Offset += 4;
                    BytesLeft -= 4;
                    if (BytesLeft <= 0)
                    {
                        if (CharString.Length >= 17)
                            break;

                        Line.Append(new string(' ', 9 * (4 - j)));
                        CharString.Append(new string(' ', 17 - CharString.Length));
                        break;
                    }
                }

                Line.Append(CharString);
                Line.Append('*');
            }

            return Line.ToString();
        }

        /// <summary>
        /// Appends uppercase hex to HexString. Only characters in Str1 are shown as themselves in
        /// CharString; everything else becomes ".".
        /// </summary>
        static void DisplayHexFromPtr ( IntPtr Pointer, int DataLen, ref StringBuilder HexString, ref StringBuilder CharString )
        {
            string Str1 = " 01234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ~!@#$%^&*()_+`{}[]:;\"'<>,.?/|\\";
            for (int i = 1; i <= DataLen; i++)
            {
                byte ThisByte = Marshal.ReadByte(Pointer);
                char ch = (char)ThisByte;
                if (Str1.IndexOf(ch) >= 0)
                    CharString.Append(ch);
                else
                    CharString.Append('.');

                int j = (ThisByte & 0xF0) >> 4;
                int k = ThisByte & 0x0F;
                HexString.Append("0123456789ABCDEF".Substring(j, 1));
                HexString.Append("0123456789ABCDEF".Substring(k, 1));
                Pointer = IntPtr.Add(Pointer, 1);
            }
        }


        public string SPI_TimeSpanDisplay(TimeSpan Interval, bool FractionalSeconds = false)
        {
            return TimeSpanDisplay(Interval, true, FractionalSeconds);
        }


        /// <summary>
        /// Negative intervals are shown by their magnitude, and zero gives "zero minutes". Without
        /// ShowSeconds, hours are dropped from 2 days up and minutes from 4 hours up, e.g. 1h 30m
        /// gives "1 hours, 30 minutes".
        /// </summary>
        public static string TimeSpanDisplay(TimeSpan Interval, bool ShowSeconds = false, bool FractionalSeconds = false)
        {
            if (Interval.Ticks < 0)
                Interval = new TimeSpan(-Interval.Ticks);

            if (Interval.TotalSeconds <= 0.0)
                return "zero minutes";

            StringBuilder RetVal = new StringBuilder(128);

            if (Interval.Days != 0)
            {
                if (!SPIBaseSource.SPI_MsgEnabled)
                {
                    if (Interval.Days > 1)
                        RetVal.AppendFormat("{0:n0} days", Interval.Days);
                    else
                        RetVal.Append("1 day");
                }
                else
                {
                    if (Interval.Days > 1)
                        RetVal.AppendFormat("{0:n0} days", Interval.Days);
                    else
                        RetVal.Append("1 day");
                }
            }

            // Uses non-short-circuit |, which has the same effect here since both sides are plain
            // reads.
            if ((Interval.TotalDays < 2.0 | ShowSeconds) && Interval.Hours != 0)
            {
                if (RetVal.Length > 1)
                    RetVal.Append(", ");
                if (!SPIBaseSource.SPI_MsgEnabled)
                {
                    if (Interval.Hours != 1)
                        RetVal.AppendFormat("{0:n0} hours", Interval.Hours);
                    else
                        RetVal.Append("1 hour");
                }
                else
                {
                    if (Interval.Hours != 1)
                        RetVal.AppendFormat("{0:n0} hours", Interval.Hours);
                    else
                        RetVal.Append("1 hour");
                }
            }

            if (Interval.TotalHours < 4.0 | ShowSeconds)
            {
                // Without ShowSeconds a zero minutes part is still written, so a short interval
                // always shows a minute figure.
                if (Interval.Minutes != 0 || (Interval.Minutes == 0 && !ShowSeconds))
                {
                    if (RetVal.Length > 1)
                        RetVal.Append(", ");
                    if (!SPIBaseSource.SPI_MsgEnabled)
                    {
                        // Under 5 minutes the minutes are shown with one decimal, e.g. 2m 30s
                        // gives "2.5 minutes".
                        if (!ShowSeconds && Interval.TotalMinutes < 5.0)
                        {
                            double Temp = Interval.Minutes + ((double)Interval.Seconds / 60.0);
                            RetVal.AppendFormat("{0:n1} minutes", Temp);
                        }
                        else if (Interval.Minutes != 1)
                            RetVal.AppendFormat("{0:n0} minutes", Interval.Minutes);
                        else
                            RetVal.Append("1 minute");
                    }
                    else
                    {
                        if (!ShowSeconds && Interval.TotalMinutes < 5.0)
                        {
                            double Temp = Interval.Minutes + ((double)Interval.Seconds / 60.0);
                            RetVal.AppendFormat("{0:n1} minutes", Temp);
                        }
                        else if (Interval.Minutes != 1)
                            RetVal.AppendFormat("{0:n0} minutes", Interval.Minutes);
                        else
                            RetVal.Append("1 minute");
                    }
                }
            }

            if (ShowSeconds)
            {
                if (FractionalSeconds)
                {
                    double DispSeconds = Interval.Seconds + Interval.Milliseconds / 1000.0;
                    if (DispSeconds != 0.0)
                    {
                        if (RetVal.Length > 1)
                            RetVal.Append(", ");
                        RetVal.Append(DispSeconds.ToString("0.000"));
                        if (!SPIBaseSource.SPI_MsgEnabled)
                        {
                            if (DispSeconds != 1.0)
                                RetVal.Append(" seconds");
                            else
                                RetVal.Append(" second");
                        }
                        else
                        {
                            if (DispSeconds != 1.0)
                                RetVal.Append(" seconds");
                            else
                                RetVal.Append(" second");
                        }
                    }
                }
                else
                {
                    if (Interval.Seconds != 0)
                    {
                        if (RetVal.Length > 1)
                            RetVal.Append(", ");
                        RetVal.Append(Interval.Seconds.ToString());
                        if (!SPIBaseSource.SPI_MsgEnabled)
                        {
                            if (Interval.Seconds != 1)
                                RetVal.Append(" seconds");
                            else
                                RetVal.Append(" second");
                        }
                        else
                        {
                            if (Interval.Seconds != 1)
                                RetVal.Append(" seconds");
                            else
                                RetVal.Append(" second");
                        }
                    }
                }
            }

            return RetVal.ToString();
        }


        /// <summary>
        /// Make sure Estimate is greater than zero somewhere in prog before call this.
        /// </summary>
        /// <param name="Estimate"></param>
        /// <returns></returns>
        public string SPI_DescribeEstimate(ref TimeSpan Estimate)
        {
            if (TimeSpan.Compare(Estimate, SPI_MinimumEstimate) <= 0)
                return "";

            string RetVal;
            if (!SPIBaseSource.SPI_MsgEnabled)
            {
                var Days = Estimate.Days;
                if (Days > 1)
                    return string.Format("{0:n0} days remaining", Days);

                var Hours = Estimate.Hours + Days * 24;
                if (Hours > 1)
                    return string.Format("{0:n0} hours remaining", Hours);

                var Minutes = Estimate.Minutes + Hours * 60;
                if (Minutes > 1)
                    return string.Format("{0:n0} minutes remaining", Minutes);

                var Seconds = Estimate.Seconds + Minutes * 60;
                // Integer arithmetic rounds to the nearest ten, e.g. 44 gives 40 and 45 gives 50.
                Seconds = ((Seconds + 5) / 10) * 10;        // Round seconds to ten seconds
                RetVal = string.Format("{0:n0} seconds remaining", Seconds);
            }
            else
            {
                var Days = Estimate.Days;
                if (Days > 1)
                    return SPIBaseSource.SPI_Msg(string.Format("{0:n0} days remaining", Days));

                var Hours = Estimate.Hours + Days * 24;
                if (Hours > 1)
                    return SPIBaseSource.SPI_Msg(string.Format("{0:n0} hours remaining", Hours));

                var Minutes = Estimate.Minutes + Hours * 60;
                if (Minutes > 1)
                    return SPIBaseSource.SPI_Msg(string.Format("{0:n0} minutes remaining", Minutes));

                var Seconds = Estimate.Seconds + Minutes * 60;
                Seconds = ((Seconds + 5) / 10) * 10;        // Round seconds to ten seconds
                RetVal = SPIBaseSource.SPI_Msg(string.Format("{0:n0} seconds remaining", Seconds));
            }
            return RetVal;
        }

        /// <summary>
        /// Removes the text inside parentheses but keeps the parentheses, e.g. "f(int a)" gives
        /// "f()". An unclosed "(" keeps everything after it.
        /// </summary>
        public static string SPI_RemoveStringsInParens(string InString)
        {
            if (string.IsNullOrWhiteSpace(InString))
                return "";

            StringBuilder RetVal = new StringBuilder(CMaxFilePath);

            int LastPos = 0;
            int POSize = 0;
            for (; ; )
            {
                POSize = InString.IndexOf('(', POSize);
                if (POSize < 0)
                    break;

                POSize += 1;
                RetVal.Append(InString.Substring(LastPos, POSize - LastPos));
                LastPos = POSize;

                POSize = InString.IndexOf(')', POSize);
                if (POSize < 0)
                    break;

                // LastPos stays at ")" so the closing parenthesis is copied with the next chunk.
                LastPos = POSize;
            }
            if (LastPos < InString.Length)
                RetVal.Append(InString.Substring(LastPos));

            return RetVal.ToString();
        }


        public string SPI_DisplayObject(object Obj)
        {
            return DisplayObject(Obj);
        }


        /// <summary>
        /// Numbers are shown with group separators, decimal with four places and dates as
        /// "yyyy-MM-dd HH:mm:ss"; null gives "(Nothing)".
        /// </summary>
        public static string DisplayObject(object Obj)
        {
            if (Obj == null)
                return "(Nothing)";
            else if (Convert.IsDBNull(Obj))
                return "(DBNull)";
            if (Obj is string)
                return Obj.ToString();
            else if (Obj is long)
                return Convert.ToInt64(Obj).ToString("n0");
            else if (Obj is int)
                return Convert.ToInt32(Obj).ToString("n0");
            else if (Obj is decimal)
                return Convert.ToDecimal(Obj).ToString("n4");
            else if (Obj is float)
                return Convert.ToSingle(Obj).ToString("g");
            else if (Obj is double)
                return Convert.ToDouble(Obj).ToString("g");
            else if (Obj is Guid)
                return ((Guid)Obj).ToString();
            else if (Obj is DateTime)
                return Convert.ToDateTime(Obj).ToString("yyyy-MM-dd HH:mm:ss");
            else
                return Obj.ToString();
        }

        /// <summary>
        /// Per-task state keyed by CurrentTaskKey. It also serves as the lock for m_TaskLogs and
        /// for all log association changes.
        /// </summary>
        private readonly Dictionary<string, TaskStatus> m_TaskDictionary = new Dictionary<string, TaskStatus>(256, StringComparer.Ordinal);

        /// <summary>
        /// Named log files keyed by LogTaskId and shared by every task that sets the same id.
        /// </summary>
        private readonly Dictionary<string, TaskLogStatus> m_TaskLogs = new Dictionary<string, TaskLogStatus>(256, StringComparer.Ordinal);

        private static AsyncLocal<int> s_AsyncId = new AsyncLocal<int>();

        /// <summary>
        /// When false, tasks are keyed by managed thread id and ReleaseInactiveThreads must prune
        /// entries for threads that have ended.
        /// </summary>
        public static bool s_UseAsyncLocal = true;

        private DateTime SPI_RoutinePush_NextThreadRelease = DateTime.UtcNow.AddMinutes(7);


        /// <summary>
        /// Returns this task's status, creating it on first use under the dictionary lock. The loop
        /// retries when a thread abort interrupts the lock, so null is never returned.
        /// </summary>
        private TaskStatus CurrentTaskStatus
        {
            get
            {
                TaskStatus TaskStatus = null;
                while (TaskStatus == null)
                {
                    try
                    {
                        TaskStatus = null;
                        lock (m_TaskDictionary)
                        {
                            string TaskKey = CurrentTaskKey();
                            if (!m_TaskDictionary.TryGetValue(TaskKey, out TaskStatus))
                            {
                                TaskStatus = new TaskStatus();
                                TaskStatus.TaskKey = TaskKey;
                                TaskStatus.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
                                TaskStatus.cSPILog = null;
                                TaskStatus.LogTaskId = "";
                                TaskStatus.SessionId = "";
                                TaskStatus.TaskException = new SPIException(this);
                                m_TaskDictionary.Add(TaskKey, TaskStatus);
                            }
                            else
                                TaskStatus.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        TaskStatus = null;
                    }
                }
                return TaskStatus;
            }
        }


        internal void AddLogReference (string TaskKey, SPILog Log)
        {
            lock (m_TaskDictionary)
            {
                TaskStatus TaskStatus = null;
                if (m_TaskDictionary.TryGetValue(TaskKey, out TaskStatus))
                    TaskStatus.AssociatedLogs.Add(Log);
            }
        }

        internal void RemoveLogReference(string TaskKey, SPILog Log)
        {
            lock (m_TaskDictionary)
            {
                TaskStatus TaskStatus = null;
                if (m_TaskDictionary.TryGetValue(TaskKey, out TaskStatus))
                    TaskStatus.AssociatedLogs.Remove(Log);
            }
        }

        /// <summary>
        /// Call this when a task's work is done so its per-task state does not pile up under
        /// AsyncLocal keys. The associated logs are released outside the lock so their code cannot
        /// deadlock against it.
        /// </summary>
        public void ExitExecutionContext()
        {
            string TaskKey = CurrentTaskKey();

            List<SPILog> LogsToDelete = null;

            // Get list of Logs that were associated with this task
            lock (m_TaskDictionary)
            {
                TaskStatus TaskStatus = null;
                if (!m_TaskDictionary.TryGetValue(TaskKey, out TaskStatus))
                    return;

                LogsToDelete = new List<SPILog>(TaskStatus.AssociatedLogs);
                TaskStatus.AssociatedLogs.Clear();
            }

            // Remove the association of these taskId with the log
            foreach ( SPILog Log in LogsToDelete)
                Log.TaskReleaseByKey(TaskKey);

            // Remove the task information from our dictionary
            lock (m_TaskDictionary) { m_TaskDictionary.Remove(TaskKey); }
        }

        /// <summary>
        /// Per-execution state: the call stack, current error, log binding and session id.
        /// </summary>
        class TaskStatus
        {
            public string TaskKey { get; set; }
            public int ManagedThreadId { get; set; }
            public string LogTaskId { get; set; }
            public SPIException TaskException { get; set; }
            public SPILog cSPILog { get; set; }
            public string SessionId { get; set; }
            public List<ProgFlowStackEntry> ProgFlow { get; set; } = new List<ProgFlowStackEntry>(16);
            public List<SPILog> AssociatedLogs { get; } = new List<SPILog>(4);
        }


        class TaskLogStatus
        {
            public SPILog cSPILog;
            public DateTime LogTaskId_LastAccess;
        }


        class ProgFlowStackEntry
        {
            public Stopwatch RoutineStopwatch { get; set; }
            public string RoutineName { get; set; }
            public bool TraceStack { get; set; }
        }


        class LogToRelease
        {
            public SPILog cLog;
            public bool DisposeLog;
            public HashSet<string> TaskIdsToRelease = new HashSet<string>();
        }


        /// <summary>
        /// Removes task entries whose managed thread id is no longer among the process's OS thread
        /// ids. It runs only in thread-keyed mode and never throws.
        /// </summary>
        public void ReleaseInactiveThreads ()
        {
            // AsyncLocal does not need this cleanup.
            if (s_UseAsyncLocal)
                return;

            try
            {
                Process Proc = Process.GetCurrentProcess();
                HashSet<int> ExecutingThreads = new HashSet<int>();
                var LogsToRelease = new Dictionary<Guid, LogToRelease>();

                foreach (ProcessThread Thread in Proc.Threads)
                    ExecutingThreads.Add(Thread.Id);

                lock (m_TaskDictionary)
                {
                    List<string> TasksToRemove = new List<string>();
                    foreach (KeyValuePair<string, TaskStatus> Entry in m_TaskDictionary)
                    {
                        TaskStatus TaskStatus = Entry.Value;
                        if (!ExecutingThreads.Contains(TaskStatus.ManagedThreadId))
                        {
                            TasksToRemove.Add(Entry.Key);

                            // Logs are released only for thread-keyed entries, or when no named
                            // task logs exist.
                            if (TaskStatus.TaskKey.StartsWith("M") || m_TaskLogs.Count == 0)
                            {
                                if (TaskStatus.cSPILog != null)
                                {
                                    LogToRelease LogToRelease = null;
                                    if (!LogsToRelease.TryGetValue(TaskStatus.cSPILog.UniqueId, out LogToRelease))
                                    {
                                        LogToRelease = new LogToRelease();
                                        LogToRelease.cLog = TaskStatus.cSPILog;
                                        LogToRelease.DisposeLog = false;
                                        LogsToRelease.Add(LogToRelease.cLog.UniqueId, LogToRelease);
                                    }
                                    LogToRelease.TaskIdsToRelease.Add(TaskStatus.TaskKey);
                                    // A log bound to a thread without a LogTaskId is disposed
                                    // along with it.
                                    if (string.IsNullOrEmpty(TaskStatus.LogTaskId))
                                        LogToRelease.DisposeLog = true;
                                }
                                else if (m_SPILog != null && !LogsToRelease.ContainsKey(m_SPILog.UniqueId))
                                {
                                    LogToRelease LogToRelease = new LogToRelease();
                                    LogToRelease.cLog = m_SPILog;
                                    LogToRelease.DisposeLog = false;
                                    LogToRelease.TaskIdsToRelease.Add(TaskStatus.TaskKey);
                                    LogsToRelease.Add(LogToRelease.cLog.UniqueId, LogToRelease);
                                }
                            }
                        }
                    }

                    foreach (string TaskKey in TasksToRemove)
                        m_TaskDictionary.Remove(TaskKey);
                }

                foreach (LogToRelease LogToRelease in LogsToRelease.Values)
                {
                    // Logs found only through the shared m_MELRADEXLog are never disposed here.
                    if (LogToRelease.DisposeLog)
                        LogToRelease.cLog.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }


        public string SPI_DisplayDictionary(IDictionary Dictionary, bool SingleLine = false)
        {
            return DisplayDictionary(Dictionary, SingleLine);
        }


        /// <summary>
        /// In single-line mode a null value is written as "key=" with nothing after it.
        /// </summary>
        public static string DisplayDictionary(IDictionary Dictionary, bool SingleLine = false)
        {
            StringBuilder DispString = new StringBuilder(512);

            foreach (DictionaryEntry Entry in Dictionary)
            {
                if (DispString.Length > 0)
                {
                    if (SingleLine)
                        DispString.Append(", ");
                    else
                        DispString.Append(Environment.NewLine);
                }

                DispString.Append(Entry.Key.ToString());
                DispString.Append('=');
                if (Entry.Value is null)
                {
                    if (!SingleLine)
                        DispString.Append("(Nothing)");
                }
                else
                    DispString.Append(Entry.Value.ToString());
            }

            return DispString.ToString();
        }


        public static string DisplayNameValueCollection (NameValueCollection NVCollection, bool SingleLine = false)
        {
            StringBuilder DispString = new StringBuilder(512);

            foreach( string Key in NVCollection.AllKeys)
            { 
                if (DispString.Length > 0)
                {
                    if (SingleLine)
                        DispString.Append(", ");
                    else
                        DispString.Append(Environment.NewLine);
                }

                DispString.Append(Key);
                DispString.Append('=');
                DispString.Append(NVCollection[Key]);
            }

            return DispString.ToString();
        }


        public string SPI_DisplayCollection(ICollection Collection, bool SingleLine = false)
        {
            return DisplayCollection(Collection, SingleLine);
        }


        public static string DisplayCollection(ICollection Collection, bool SingleLine = false)
        {
            StringBuilder DispString = new StringBuilder(512);

            foreach (object Entry in Collection)
            {
                if (DispString.Length > 0)
                {
                    if (SingleLine)
                        DispString.Append(", ");
                    else
                        DispString.Append(Environment.NewLine);
                }

                if (Entry is null)
                {
                    if (!SingleLine)
                        DispString.Append("(Nothing)");
                    else if (DispString.Length == 0)
                        DispString.Append(' ');
                }
                else
                    DispString.Append(Entry.ToString());
            }

            return DispString.ToString();
        }


        /// <summary>
        /// Default values, such as 0 for int, are treated like null and written as "(Nothing)".
        /// </summary>
        public static string DisplayIEnumerable<T>(IEnumerable<T> Collection, bool SingleLine = false)
        {
            StringBuilder DispString = new StringBuilder(512);

            foreach (T Entry in Collection)
            {
                if (DispString.Length > 0)
                {
                    if (SingleLine)
                        DispString.Append(", ");
                    else
                        DispString.Append(Environment.NewLine);
                }

                if (object.Equals(Entry, default(T)))
                {
                    if (!SingleLine)
                        DispString.Append("(Nothing)");
                    else if (DispString.Length == 0)
                        DispString.Append(' ');
                }
                else
                    DispString.Append(Entry.ToString());
            }

            return DispString.ToString();
        }


        public string SPI_GetComputerName()
        {
            return System.Environment.MachineName;
        }


        private string m_ProductName = "";

        /// <summary>
        /// Derived from the product id the first time it is read unless already set; MFT hub and
        /// server share one name.
        /// </summary>
        public string ProductName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(m_ProductName))
                {
                    if (SPI_ProductId == ProductIds.None)
                        m_ProductName = "MELRADEX";
                    else if (ProductCategory == ProductCategories.MFTHub || ProductCategory == ProductCategories.MFTServer)
                        m_ProductName = "SureSync MFT";
                    else
                        m_ProductName = SPI_ProductNameFromId(SPI_ProductId);
                }

                return m_ProductName;
            }

            set
            {
                m_ProductName = value;
            }
        }

        private readonly string m_ProgramName = "";
        public string SPI_ProgramName { get { return m_ProgramName; } }

        /// <summary>
        /// Calls the managed-cleanup path despite its false argument, because true means the call
        /// came from a finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool FromFinalize)
        {
            // Checked first because disposing a log can call back into Dispose.
            if (Disposing)      // This flag is set when the cMELRADEXLog.Dispose is called, so avoid recursive calling
                return;

            int ProgLevel = 0;

            try
            {
                if (FromFinalize == false)
                {
                    ProgLevel = SPIEnter("MELRADEXBase.Dispose");
                    // The status line is written before Disposing is set, while the per-task log
                    // is still in use.
                    if (cSPILog.LogIsActive) cSPILog.InsertMsg(SystemStatusMessage());
                    SPIExit(ProgLevel);

                    // From here on cMELRADEXLog returns only the shared log, so messages written
                    // during teardown cannot revive task logs being disposed.
                    Disposing = true;

                    ReleaseInactiveThreads();

                    // Release the log file
                    DateTime EndTime;
                    DateTime Now = DateTime.UtcNow;
                    // Both log-release loops share a 10-second budget so shutdown cannot hang on a
                    // stuck log.
                    EndTime = Now.AddSeconds(10);

                    while (DateTime.UtcNow < EndTime)
                    {
                        SPILog cLogFile = null;
                        lock (m_TaskDictionary)
                        {
                            // Each pass removes entries up to the first one with a named log, then
                            // releases that log outside the lock before looking again.
                            foreach ( string TaskKey in new List<string>(m_TaskDictionary.Keys))
                            {
                                TaskStatus TaskStatus = m_TaskDictionary[TaskKey];
                                m_TaskDictionary.Remove(TaskKey);
                                if ( TaskStatus.cSPILog != null && !string.IsNullOrWhiteSpace(TaskStatus.LogTaskId) && m_TaskLogs.ContainsKey(TaskStatus.LogTaskId))
                                {
                                    cLogFile = TaskStatus.cSPILog;
                                    m_TaskLogs.Remove(TaskStatus.LogTaskId);
                                    break;
                                }
                            }
                        }

                        if (cLogFile is null)
                            break;

                        if (object.ReferenceEquals(cLogFile, m_SPILog))
                            m_SPILog = null;
                        // Setting BufferedLineCount to 0 before flushing makes sure nothing stays
                        // buffered past Dispose.
                        cLogFile.BufferedLineCount = 0;
                        cLogFile.FlushBufferedLinesAllThreads();
                        cLogFile.Dispose();
                    }

                    // Second pass: named logs no task referenced any more.
                    while (DateTime.UtcNow < EndTime)
                    {
                        SPILog cLogFile = null;
                        lock (m_TaskDictionary)
                        {
                            foreach (string LogTaskId in new List<string>(m_TaskLogs.Keys))
                            {
                                cLogFile = m_TaskLogs[LogTaskId].cSPILog;
                                m_TaskLogs.Remove(LogTaskId);
                                if (cLogFile != null)
                                    break;
                            }
                        }

                        if (cLogFile is null)
                            break;

                        if (object.ReferenceEquals(cLogFile, m_SPILog))
                            m_SPILog = null;
                        cLogFile.BufferedLineCount = 0;
                        cLogFile.FlushBufferedLinesAllThreads();
                        cLogFile.Dispose();
                    }

                    if (m_TrappingUnhandledExceptions)
                    {
                        try
                        {
                            SPIAppCancelSource.Dispose();
                            AppDomain.CurrentDomain.UnhandledException -= UnhandledExceptionHandler;
                            TaskScheduler.UnobservedTaskException -= HandleUnobserveredTaskExceptions;
                            m_TrappingUnhandledExceptions = false;
                        }
                        catch (Exception) { }
                    }

                    if (m_SPILog != null)
                    {
                        SPILog LocalMELRADEXLog = m_SPILog;
                        m_SPILog = null;
                        LocalMELRADEXLog.Dispose();
                    }

                    // Clears the shared static reference only if it points at this instance.
                    if (SPIBaseSource.IsSPICommonInitialized && object.ReferenceEquals(SPIBaseSource.cSPI, this))
                        SPIBaseSource.cSPI = null;
                }
            }
            catch (Exception)
            {
            }
        }


        private bool m_TrappingUnhandledExceptions;
        private bool m_NoUserInterface;


        /// <summary>
        /// Threads that use MELRADEX routines that cuase TraceCPUUsageForProcess to be called,
        /// Should make sure a LogTaskId has been set upon entry.
        /// </summary>
        private SPILog m_SPILog;
        /// <summary>
        /// Returns the current task's named log if it has one, otherwise the shared log, created on
        /// demand.
        /// </summary>
        public SPILog cSPILog
        {
            get
            {
                if (Disposing)
                {
                    if (m_SPILog == null)
                        m_SPILog = new SPILog(this);
                    return m_SPILog;
                }

                var TaskStatus = CurrentTaskStatus;
                if (TaskStatus.cSPILog != null)
                    return TaskStatus.cSPILog;
                if (m_SPILog == null)
                    m_SPILog = new SPILog(this);
                return m_SPILog;
            }
        }


        /// <summary>
        /// Reading refreshes the named log's last-access time, which InactiveLogTaskIds uses to
        /// find idle logs.
        /// </summary>
        public string LogTaskId
        {
            get
            {
                if (Disposing)
                    return "";

                lock (m_TaskDictionary)
                {
                    TaskStatus TaskStatus = CurrentTaskStatus;
                    if (!string.IsNullOrWhiteSpace(TaskStatus.LogTaskId) && m_TaskLogs.ContainsKey(TaskStatus.LogTaskId))
                        m_TaskLogs[TaskStatus.LogTaskId].LogTaskId_LastAccess = DateTime.UtcNow;
                    return TaskStatus.LogTaskId;
                }
            }
            set
            {
                if (Disposing)
                    return;

                var TaskStatus = CurrentTaskStatus;

                // Setting a name binds this task to the log for that name, creating a log file
                // prefixed with the name if none exists yet. Several tasks setting the same name
                // share one log.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    lock (m_TaskDictionary)
                    {
                        TaskLogStatus TaskLogStatus = null;
                        if (!m_TaskLogs.TryGetValue(value, out TaskLogStatus))
                        {
                            TaskLogStatus = new TaskLogStatus();
                            TaskLogStatus.cSPILog = new SPILog(this);
                            TaskLogStatus.cSPILog.LogFileNamePrefix = value;
                            m_TaskLogs.Add(value, TaskLogStatus);
                        }
                        TaskStatus.cSPILog = TaskLogStatus.cSPILog;
                        TaskLogStatus.LogTaskId_LastAccess = DateTime.UtcNow;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(TaskStatus.LogTaskId))
                {
                    TaskStatus.cSPILog = null;
                }

                TaskStatus.LogTaskId = (value ?? "");
            }
        }

        public void LogTaskIdClose()
        {
            var TaskStatus = CurrentTaskStatus;
            LogTaskIdClose(TaskStatus.LogTaskId);
        }

        /// <summary>
        /// Closes a named log and unbinds every task that used it. Tasks that later set the same
        /// name get a new log.
        /// </summary>
        public void LogTaskIdClose(string CurLogTaskId)
        {
            this.ReleaseInactiveThreads();

            if (!string.IsNullOrWhiteSpace(CurLogTaskId))
            {
                SPILog cLogFile = null;
                lock (m_TaskDictionary)
                {
                    TaskLogStatus TaskLogStatus = null;
                    if (m_TaskLogs.TryGetValue(CurLogTaskId, out TaskLogStatus))
                    {
                        cLogFile = TaskLogStatus.cSPILog;
                        m_TaskLogs.Remove(CurLogTaskId);
                    }

                    foreach( TaskStatus Entry in m_TaskDictionary.Values)
                    {
                        if ( Entry.LogTaskId == CurLogTaskId )
                        {
                            Entry.LogTaskId = "";
                            Entry.cSPILog = null;
                        }
                    }
                }

                if (cLogFile != null)
                {
                    cLogFile.BufferedLineCount = 0;
                    cLogFile.FlushBufferedLinesAllThreads();
                    cLogFile.Dispose();
                    cLogFile = null;
                }
            }
        }


        public CancellationTokenSource SPIAppCancelSource = new CancellationTokenSource();

        public CancellationToken SPIAppCancelToken;


        /// <summary>
        /// Windows MAX_PATH.
        /// </summary>
        public const int CMaxPath = 260; // Microsoft.Win32.API.Constants.MAX_PATH;
        public const int CMaxFilePath = CMaxPath - 4;       // Leave less space for displays and logging purposes

        #region Public STATIC Methods and Data


        private readonly string m_ProductVersion = "";
        private readonly string m_AssemblyVersion = "";


        private bool _SPI_TerminateProgram;


        public int SPI_ErrorCountMaxCritical { get; set; } = 5;


        public int SPI_ErrorCountMaxWarnings { get; set; } = 200;


        public const int SPI_DefaultWrapTraceSize = 1000;



        /// <summary>
        /// Values for product ID's that this DLL has support for
        /// </summary>
        public enum ProductIds
        {
            None = 0,

            SureSync = 1,                        // SureSync
            SyncRT3 = 2,                         // SureSync v3 Real-Time Option
            SureSync3 = 3,                       // SureSync v3
            SureSync4 = 4,                       // SureSync v4
            Archive = 5,                         // SureSync 4 Archive Sync Option
            SPIAgent4 = 6,                       // SureSync Agent v4
            SureSyncOnLine = 7,                  // SureSync Online Service v4
            BootBack = 8,                        // BootBack v1
            Archive4 = 9,                        // SureSync Archive v4
            AdvOpenFile = 10,                    // ERS Advanced Open File v1
            SureSync5 = 11,                      // SureSync v5
            SPIAgent5 = 12,                      // SureSync Agent v5
            ArchiveOnLine = 14,                  // SureSync Archive Online Service v5
            Archive5 = 15,                       // SureSync Archive v5
            SysWideLock = 16,
            MigratePro = 17,                     // MigratePro v1
            SureSync6 = 18,                      // SureSync v6
            SPIAgent6 = 19,                      // SureSync Agent v6
            Archive6 = 20,                       // SureSync Archive v6
            ICM = 21,                            // ICM v2
            SysWideLock6 = 22,                   // System-wide Open File Lock v6
            SyncLockStatus6 = 23,                // SyncLockStatus v6
            SureSync7 = 24,                      // SureSync v7
            Archive7 = 26,                       // SureSync ArchiveSync v7
            SysWideLock7 = 27,                   // System-wide Locking Agent v7
            SyncLockStatus7 = 28,                // SureSync LockStatus v7
            MigratePro2 = 29,                    // MigratePro v6
            SPIComService6 = 30,                 // MELRADEX Communications Agent v6
            SPIComService7 = 31,                 // MELRADEX Communications Agent v7
            MigratePro7 = 32,                    // MigratePro v7
            SQLProtect7 = 33,                    // SQLProtect v7
            SyncEndpoint7 = 35,                  // SureSync Endpoint v7 (Controller v7)
            MFTServer = 36,                      // SureSync MFT v1
            MFTClient = 37,                      // SureSync MFT Client v1
            SureSync8 = 38,                      // SureSync v8
            Archive8 = 39,                       // SureSync ArchiveSync v8
            SysWideLock8 = 40,                   // System-wide Locking Agent v8
            SyncLockStatus8 = 41,                // SureSync LockStatus v8
            SPIComService8 = 42,                 // MELRADEX Communications Agent v8
            MigratePro8 = 43,                    // MigratePro v8
            SQLProtect8 = 44,                    // SQLProtect v8
            SyncEndpoint8 = 46,                  // SureSync Endpoint v8 (Controller v8)
            MFTHub = 47,                         // SureSync MFT Hub
            SPISyncWeb = 49,                    // SureSync Status Web
            SureSync9 = 50,                      // SureSync v9
            Archive9 = 51,                       // SureSync ArchiveSync v9
            SysWideLock9 = 52,                   // System-wide Locking Agent v9
            SyncLockStatus9 = 53,                // SureSync LockStatus v9
            SPIComService9 = 54,                 // SureSync Communications Agent v9
            SQLProtect9 = 55,                    // SQLProtect v9
            SyncEndpoint9 = 56,                  // SureSync Endpoint v9 (Controller v9)
            MFTBasic = 57,                       // SureSync MFT Basic
        }


        private ProductIds _ProductId;

        /// <summary>
        /// This value is interrogated to allow encrypted, or locked information to be handled appropriatel.
        /// Normally you would expect the locked/encrypted nformation to be passed as an argumnent to one of
        /// the adapter modules.  However in cases where external config programs are updating information within
        /// an archive, or within SureSync's branch folder, the product has to determine which product it is.
        /// </summary>
        public ProductIds SPI_ProductId { get { return _ProductId; }
            set
            {
                _ProductId = value;
                _ProductCategory = ProductCategories.None;
            }
        }


        public string SPI_ProductNameFromId(ProductIds ProductId)
        {
            string Str;

            switch (ProductId)
            {
                case ProductIds.SureSync:
                    Str = "SureSync";
                    break;

                case ProductIds.SyncRT3:
                    Str = "SureSync Real-Time Option";
                    break;

                case ProductIds.SureSync3:
                    Str = "SureSync";
                    break;

                case ProductIds.SureSync4:
                    Str = "SureSync";
                    break;

                case ProductIds.Archive:
                    Str = "SureSync ArchiveSync Option";
                    break;

                case ProductIds.SPIAgent4:
                    Str = "MELRADEXAgent";
                    break;

                case ProductIds.SureSyncOnLine:
                    Str = "SureSync Online Service";
                    break;

                case ProductIds.BootBack:
                    Str = "BootBack";
                    break;

                case ProductIds.Archive4:
                    Str = "ArchiveSync";
                    break;

                case ProductIds.AdvOpenFile:
                    Str = "SureSync Advanced Open File Option";
                    break;

                case ProductIds.SureSync5:
                case ProductIds.SureSync6:
                case ProductIds.SureSync7:
                case ProductIds.SureSync8:
                case ProductIds.SureSync9:
                    Str = "SureSync";
                    break;

                case ProductIds.SPIAgent5:
                case ProductIds.SPIAgent6:
                    Str = "MELRADEXAgent";
                    break;

                case ProductIds.ArchiveOnLine:
                    Str = "ArchiveSync Online Service";
                    break;

                case ProductIds.Archive5:
                case ProductIds.Archive6:
                case ProductIds.Archive7:
                case ProductIds.Archive8:
                case ProductIds.Archive9:
                    Str = "ArchiveSync";
                    break;

                case ProductIds.MigratePro:
                case ProductIds.MigratePro2:
                case ProductIds.MigratePro7:
                case ProductIds.MigratePro8:
                    Str = "MigratePro";
                    break;

                case ProductIds.SysWideLock:
                case ProductIds.SysWideLock6:
                case ProductIds.SysWideLock7:
                case ProductIds.SysWideLock8:
                case ProductIds.SysWideLock9:
                    Str = "File Locking";
                    break;

                case ProductIds.ICM:
                    Str = "Image Competition Manager";
                    break;

                case ProductIds.SyncLockStatus6:
                case ProductIds.SyncLockStatus7:
                case ProductIds.SyncLockStatus8:
                case ProductIds.SyncLockStatus9:
                    Str = "SyncLockStatus";
                    break;

                case ProductIds.SPIComService6:
                case ProductIds.SPIComService7:
                case ProductIds.SPIComService8:
                case ProductIds.SPIComService9:
                    Str = "Communications Agent";
                    break;

                case ProductIds.SQLProtect7:
                case ProductIds.SQLProtect8:
                case ProductIds.SQLProtect9:
                    Str = "SQL Protection";
                    break;

                case ProductIds.SyncEndpoint7:
                case ProductIds.SyncEndpoint8:
                case ProductIds.SyncEndpoint9:
                    Str = "SureSync Endpoint";
                    break;

                case ProductIds.MFTServer:
                    Str = "MFT Server";
                    break;

                case ProductIds.MFTBasic:
                    Str = "MFT Basic";
                    break;

                case ProductIds.MFTClient:
                    Str = "MFT Workstation";
                    break;

                case ProductIds.MFTHub:
                    Str = "MFT Hub";
                    break;

                case ProductIds.SPISyncWeb:
                    Str = "SureSync Status Web";
                    break;

                default:
                    Str = "Unsupported Product Code=" + ProductId.ToString();
                    break;
            }

            return Str;
        }


        public string SPI_ProductNameAndVersionFromId(ProductIds ProductId)
        {
            var Str = SPI_ProductNameFromId(ProductId);

            switch (ProductId)
            {
                case ProductIds.SureSync:
                    Str = Str + " v2.1";
                    break;

                case ProductIds.SyncRT3:
                    Str = "SureSync v3 Real-Time Option";
                    break;

                case ProductIds.SureSync3:
                    Str = Str + " v3";
                    break;

                case ProductIds.SureSync4:
                case ProductIds.SPIAgent4:
                case ProductIds.Archive4:
                    Str = Str + " v4.1";
                    break;

                case ProductIds.Archive:
                    Str = "SureSync v4.1 ArchiveSync Option";
                    break;

                case ProductIds.ICM:
                    Str = Str + " v2";
                    break;

                case ProductIds.MigratePro:
                    Str = Str + " v1";
                    break;

                case ProductIds.MigratePro2:
                    Str = Str + " v6";
                    break;

                case ProductIds.SureSync5:
                case ProductIds.SPIAgent5:
                case ProductIds.Archive5:
                case ProductIds.SysWideLock:
                    Str = Str + " v5";
                    break;

                case ProductIds.SureSync6:
                case ProductIds.SPIAgent6:
                case ProductIds.Archive6:
                case ProductIds.SysWideLock6:
                case ProductIds.SyncLockStatus6:
                case ProductIds.SPIComService6:
                    Str = Str + " v6";
                    break;

                case ProductIds.SureSync7:
                case ProductIds.Archive7:
                case ProductIds.SysWideLock7:
                case ProductIds.SyncLockStatus7:
                case ProductIds.SPIComService7:
                case ProductIds.MigratePro7:
                case ProductIds.SQLProtect7:
                case ProductIds.SyncEndpoint7:
                    Str = Str + " v7";
                    break;

                case ProductIds.SureSync8:
                case ProductIds.Archive8:
                case ProductIds.SysWideLock8:
                case ProductIds.SyncLockStatus8:
                case ProductIds.SPIComService8:
                case ProductIds.MigratePro8:
                case ProductIds.SQLProtect8:
                case ProductIds.SyncEndpoint8:
                    Str = Str + " v8";
                    break;

                case ProductIds.SureSync9:
                case ProductIds.Archive9:
                case ProductIds.SysWideLock9:
                case ProductIds.SyncLockStatus9:
                case ProductIds.SPIComService9:
                case ProductIds.SQLProtect9:
                case ProductIds.SyncEndpoint9:
                    Str = Str + " v9";
                    break;

                case ProductIds.MFTServer:
                case ProductIds.MFTClient:
                case ProductIds.MFTHub:
                case ProductIds.SPISyncWeb:
                case ProductIds.MFTBasic:
                    Str = Str + "";
                    break;
            }

            return Str;
        }


        public string ProductVersion { get { return m_ProductVersion; } }

        public string AssemblyVersion { get { return m_AssemblyVersion; } }


        public bool NoUserInterface { get { return m_NoUserInterface; } set { m_NoUserInterface = value; } }
        public TimeSpan SPI_MinimumEstimate { get; set; } = new TimeSpan(0, 0, 5);



        public EventSeverity SPIErr_EventSeverity { get { return this.SPI_ThreadException.EventSeverity; } set { this.SPI_ThreadException.EventSeverity = value; } }

        /// <summary>
        /// This method sets a value used to assist product log file entries.
        /// </summary>
        public EventCategory SPIErr_EventCategory { get { return this.SPI_ThreadException.EventCategory; } set { this.SPI_ThreadException.EventCategory = value; } }

        public int SPIErr_Number
        {
            get { return this.CurrentTaskStatus.TaskException.ErrNumber; }
            set { this.CurrentTaskStatus.TaskException.ErrNumber = value; }
        }

        /// <summary>
        /// THREAD SAFE ERROR DATA
        /// This value should be left at the point of the actual error, with error context
        /// Not included.  This value can be set after from MELRADEXErrAttach which then fill
        /// in the description.
        /// </summary>
        /// <value></value>
        public string SPIErr_Description
        {
            get { return SPIException.SPI_ExceptionMessage(this.CurrentTaskStatus.TaskException); }
            set { this.CurrentTaskStatus.TaskException.SetMessage(value); }
        }

        public SPIException SPI_ThreadException { get { return this.CurrentTaskStatus.TaskException; } set { this.CurrentTaskStatus.TaskException = value; } }

        /// <summary>
        /// This property fromt eh threads data area will normally be left but
        /// can be set at any time.  Automatically includes the whole call stack.
        /// </summary>
        /// <value></value>
        public string SPIErr_Source { get { return CurrentTaskStatus.TaskException.StackTrace; } }

        /// <summary>
        /// This value returns an object that describes the last exception that
        /// occurred in the last method invoked by the thread.
        /// </summary>
        /// <value></value>
        public SPIException SPIErr_LastException { get { return this.CurrentTaskStatus.TaskException; } }

        #endregion


        public static string HTMLStripOutTags(string HTML)
        {
            if (string.IsNullOrWhiteSpace(HTML))
                return "";

            var NewHTML = new StringBuilder(HTML);
            NewHTML.Replace("<p>", Environment.NewLine);
            NewHTML.Replace("<P>", Environment.NewLine);
            NewHTML.Replace("</p>", "");
            NewHTML.Replace("</P>", "");
            NewHTML.Replace("<br>", Environment.NewLine);
            NewHTML.Replace("<BR>", Environment.NewLine);
            NewHTML.Replace("<br />", Environment.NewLine);
            NewHTML.Replace("<BR />", Environment.NewLine);
            NewHTML.Replace("&lt;", "<");
            NewHTML.Replace("&LT;", "<");
            NewHTML.Replace("&gt;", ">");
            NewHTML.Replace("&GT;", ">");
            NewHTML.Replace("&amp;", "&");
            NewHTML.Replace("&AMP;", "&");
            NewHTML.Replace("&nbsp;", " ");
            NewHTML.Replace("&NBSP;", " ");
            HTML = NewHTML.ToString();

            var regex = new System.Text.RegularExpressions.Regex("<[^>]*>");
            HTML = regex.Replace(HTML, "");

            return HTML;
        }


        /// <summary>
        /// Truncates and rewrites the file. The default encoding writes a UTF-8 BOM and throws on
        /// characters it cannot encode.
        /// </summary>
        public void ReplaceFileContents(string Path, string NewContent, Encoding Encoding = null)
        {
            int ProgLevel = 0;

            try
            {
                ProgLevel = SPIEnter("MELRADEXBase.ReplaceFileContents", EnterExitTraceLevels.Normal);


                // The stream is closed only when the write succeeds; an exception leaves it for
                // the finalizer.
                var a_File = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write);
                a_File.SetLength(0);
                a_File.Seek(0, SeekOrigin.Begin);

                if (Encoding == null)
                    Encoding = new UTF8Encoding(true, true);

                var bytes = Encoding.GetBytes(NewContent);
                a_File.Write(bytes, 0, bytes.Length);

                a_File.Close();
            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                throw;
            }
            finally
            {
                SPIExit(ProgLevel);
            }
        }


        /// <summary>
        /// Packs 15-bit process and thread ids into one int as "&lt;pid&gt;0&lt;tid&gt;", keeping
        /// the last 8 digits, e.g. pid 1234 and tid 5 give 123405. Different pairs can give the
        /// same value.
        /// </summary>
        public int ProcessAndThreadId()
        {
            int TID = System.Environment.CurrentManagedThreadId;
            int PIDd = System.Diagnostics.Process.GetCurrentProcess().Id;
            PIDd = PIDd & 0x7fff;
            TID = TID & 0x7fff;
            string IDStr = string.Format("{0}0{1}", PIDd, TID);
            if (IDStr.Length > 8)
                IDStr = IDStr.Substring(IDStr.Length - 8);
            return int.Parse(IDStr);
        }


        /// <summary>
        /// Sums file sizes under the folder. A missing folder is logged and gives 0; other errors
        /// are rethrown.
        /// </summary>
        public long SPI_BytesInFolder(string FolderPath, bool ProcessSubfolders = true)
        {
            int ProgLevel = 0;
            long RetVal = 0;

            try
            {
                ProgLevel = SPIEnter("MELRADEXBase.MELRADEX_BytesInFolder", EnterExitTraceLevels.Normal);

                SearchOption SearchDepth = SearchOption.AllDirectories;
                if (!ProcessSubfolders)
                    SearchDepth = SearchOption.TopDirectoryOnly;

                var Files = Directory.GetFiles(FolderPath, "*", SearchDepth);

                var FileCount = 0;
                foreach (string FilePath in Files)
                {
                    var ThisFile = new System.IO.FileInfo(FilePath);
                    RetVal += ThisFile.Length;
                    FileCount++;
                }
            }
            catch (DirectoryNotFoundException Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                throw;
            }
            finally
            {
                SPIExit(ProgLevel);
            }

            return RetVal;
        }


        /// <summary>
        /// Looks up a culture by its display, English, native or ISO name.
        /// </summary>
        /// <param name="CultureName"></param>
        /// <returns></returns>
        public CultureInfo SPI_LookupCulture(string CultureName)
        {
            int ProgLevel = 0;
            CultureInfo RetVal = null;

            try
            {
                ProgLevel = SPIEnter("MELRADEXBase.MELRADEX_LookupCulture", EnterExitTraceLevels.Normal);

                if (string.IsNullOrWhiteSpace(CultureName))
                    return RetVal;

                foreach (CultureInfo Culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    string BestMatch = CultureName.ToUpperInvariant();
                    if (BestMatch == Culture.DisplayName.ToUpperInvariant()
                        || BestMatch == Culture.Name.ToUpperInvariant()
                        || BestMatch == Culture.EnglishName.ToUpperInvariant()
                        || BestMatch == Culture.TwoLetterISOLanguageName.ToUpperInvariant()
                        || BestMatch == Culture.ThreeLetterISOLanguageName
                        || BestMatch == Culture.ThreeLetterWindowsLanguageName
                        || BestMatch == Culture.NativeName.ToUpperInvariant())
                    {
                        RetVal = Culture;
                        cSPILog.InsertMsg($"Found CultureName={Culture.Name} from Display Name={CultureName}.");
                        break;
                    }
                }
            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                RetVal = CultureInfo.CurrentCulture;
            }
            finally
            {
                SPIExit(ProgLevel);
            }
            return RetVal;
        }


        /// <summary>
        /// Detected by the ProgramFiles(x86) variable. When unset, ExpandEnvironmentVariables
        /// leaves the text as is, which is also non-empty, so this reports true for every value.
        /// Cached after the first read.
        /// </summary>
        public bool Is_x64
        {
            get
            {
                if (!Is_x64_Initialized)
                {
                    Is_x64_x64 = Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%").Length > 0;
                    Is_x64_Initialized = true;
                }
                return Is_x64_x64;
            }
        }
        private bool Is_x64_Initialized;
        private bool Is_x64_x64;


        /// <summary>
        /// True when the process itself is 64-bit, which is different from the machine check above.
        /// </summary>
        public bool Is_x64Mode
        {
            get { return Marshal.SizeOf(typeof(IntPtr)) == 8; }
        }


        /// <summary>
        /// DateZero is midnight today, because a time-only string parses onto the current date.
        /// </summary>
        public readonly static DateTime DateZero = Convert.ToDateTime("12:00:00 AM");
        public readonly static DateTime DBDateZero = new DateTime(1900, 1, 1);
        public readonly static DateTime DBDateSafeMax = new DateTime(2078, 12, 31);      // Six days under 1-Jan-2079 to avoid overflow for durations.
        public readonly static DateTime DBDateMax = new DateTime(9999, 12, 31);



        public readonly static long MinFileTime = DBDateZero.ToFileTime();
        public readonly static long MaxFileTime = (new DateTime(2099, 12, 31)).ToFileTime();

        /// <summary>
        /// Clamps non-zero FILETIMEs to 1900-01-01 through 2099-12-31 so DateTime.FromFileTime
        /// cannot throw. 0 passes through unchanged.
        /// </summary>
        public long ValidFileTime(long FileTime)
        {
            bool InProgress = false;
            return ValidFileTime(FileTime, ref InProgress);
        }

        public long ValidFileTime(long FileTime, ref bool RangeError)
        {
            long RetVal = FileTime;

            RangeError = false;
            if (FileTime != 0)
            {
                if (FileTime < MinFileTime)
                {
                    RetVal = MinFileTime;
                    RangeError = true;
                }
                else if (FileTime > MaxFileTime)
                {
                    RetVal = MaxFileTime;
                    RangeError = true;
                }
            }
            return RetVal;
        }

        public System.DateTime DateFromFileTime(long FileTime)
        {
            bool InProgress = false;
            return DateFromFileTime(FileTime, ref InProgress);
        }

        public System.DateTime DateFromFileTime(long FileTime, ref bool RangeError)
        {
            return DateTime.FromFileTime(ValidFileTime(FileTime, ref RangeError));
        }




        public string SPI_FormalName(string FirstName, string LastName, string MiddleName = "", string NameSuffix = "", string Honors = "", string NamePrefix = "")
        {
            var Str1 = new StringBuilder(CMaxFilePath);

            if (!string.IsNullOrWhiteSpace(NamePrefix))
            {
                Str1.Append(NamePrefix);
                Str1.Append(' ');
            }

            if (!string.IsNullOrWhiteSpace(FirstName))
            {
                Str1.Append(FirstName);
                Str1.Append(' ');
            }

            if (!string.IsNullOrWhiteSpace(MiddleName))
            {
                Str1.Append(MiddleName);
                Str1.Append(' ');
            }

            Str1.Append(LastName);

            if (!string.IsNullOrWhiteSpace(NameSuffix))
            {
                Str1.Append(", ");
                Str1.Append(NameSuffix);
            }

            if (!string.IsNullOrWhiteSpace(Honors))
            {
                Str1.Append(", ");
                Str1.Append(Honors);
            }

            return Str1.ToString();
        } // FormalName


        /// <summary>
        /// Return True if mail address looks reasonable
        /// </summary>
        /// <param name="EMailAddress"></param>
        /// <returns></returns>
        public bool ValidEMailAddress(string EMailAddress)
        {
            int ProgLevel = 0;
            bool RetVal = false;

            try
            {
                ProgLevel = SPIEnter("MELRADEXBase.ValidEMailAddress", EnterExitTraceLevels.Normal);

                if (string.IsNullOrWhiteSpace(EMailAddress))
                    return false;

                RetVal = System.Text.RegularExpressions.Regex.IsMatch(EMailAddress, "\\w+([-+.']\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*");
            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                throw;
            }
            finally
            {
                SPIExit(ProgLevel);
            }
            return RetVal;
        }


        /// <summary>
        /// Uses %PUBLIC%, then the common application data folder, then a fixed folder; the
        /// trailing backslash is removed.
        /// </summary>
        public string SharedDataFolder
        {
            get
            {
                string RetVal = Environment.GetEnvironmentVariable("PUBLIC");
                if (string.IsNullOrWhiteSpace(RetVal))
                {
                    RetVal = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    if (string.IsNullOrWhiteSpace(RetVal))
                        RetVal = "c:\\Traces";
                }
                return SPI_NoBackslashAtEnd(RetVal);
            }
        }

        /// <summary>
        /// Adds the major version to the folder name, e.g. product "X" version "9.1" gives
        /// "&lt;shared&gt;\BravaDor\X9\"; the trailing backslash is kept.
        /// </summary>
        public string SharedDataFolderForProductVersion
        {
            get
            {
                int ProductMajorVer;
                int.TryParse(m_ProductVersion.Split('.')[0], out ProductMajorVer);
                // The field is read directly, so a name derived by the ProductName getter is not
                // used.
                if (ProductMajorVer == 0)
                    return SharedDataFolder + @"\BravaDor\" + this.m_ProductName + @"\";
                else
                    return SharedDataFolder + @"\BravaDor\" + this.m_ProductName + ProductMajorVer.ToString() + @"\";
            }
        }

        /// <summary>
        /// Returns "" when the major version is 0 or does not parse, since there is no earlier
        /// folder to use.
        /// </summary>
        public string SharedDataFolderForPriorProductVersion
        {
            get
            {
                int ProductMajorVer;
                int.TryParse(m_ProductVersion.Split('.')[0], out ProductMajorVer);
                if (ProductMajorVer < 1)
                    return "";
                else
                    return SharedDataFolder + @"\BravaDor\" + this.m_ProductName + (ProductMajorVer - 1).ToString() + @"\";
            }
        }


        /// <summary>
        /// Creates the versioned folder. When it is empty, and the product is not SureSync or
        /// ComService 9, the files from the previous version's folder are copied in. Returns true
        /// only when the folder ends up with files.
        /// </summary>
        public bool SharedDataFolderForProductVersionCreate()
        {
            string NewFolder = SharedDataFolderForProductVersion;

            if (!Directory.Exists(NewFolder))
                Directory.CreateDirectory(NewFolder);

            // If the folder has contents we are done.
            if (Directory.GetFiles(NewFolder).Length > 0)
                return true;

            // Copy the settings data from the prior version or unlock data from common data folder.
            // SureSync v8 stored unlock codes and licensing in the common data. This changed to v9 app data.
            // However, MELRADEXComService v8 still uses common data for this data.
            if (ProductCategory == ProductCategories.SureSync || SPI_ProductId == ProductIds.SPIComService9)
                return false;

            string PriorFolder = SharedDataFolderForPriorProductVersion;
            if (string.IsNullOrEmpty(PriorFolder) || !Directory.Exists(PriorFolder))
                return false;

            string[] Files = Directory.GetFiles(PriorFolder);
            if (Files.Length == 0)
                return false;

            foreach (string Source in Files)
                File.Copy(Source, NewFolder + Path.GetFileName(Source));

            return true;
        }

        public string BaseFolderForProduct
        {
            get { return @"\BravaDor\" + this.m_ProductName; }
        }


        /// <summary>
        /// Lists named logs not accessed since ExpireDate; the caller can then close them with
        /// LogTaskIdClose.
        /// </summary>
        public string[] InactiveLogTaskIds (DateTime ExpireDate)
        {
            List<string> LogTaskIds = new List<string>();

            lock (m_TaskDictionary)
            {
                foreach (KeyValuePair<string, TaskLogStatus> Entry in m_TaskLogs)
                {
                    if (Entry.Value.LogTaskId_LastAccess < ExpireDate)
                        LogTaskIds.Add(Entry.Key);
                }
            }

            return LogTaskIds.ToArray();
        }


        /// <summary>
        /// Rounds seconds within the hour to a multiple of NumSeconds, e.g. 1:02:07 at 5 gives
        /// 1:02:05. Convert.ToInt32 rounds halves to even. Fractions of a second are dropped.
        /// </summary>
        public static TimeSpan RoundSeconds(TimeSpan Duration, int NumSeconds = 1)
        {
            if (NumSeconds < 1 || NumSeconds > 60)
                NumSeconds = 1;

            int RoundedSeconds = (Convert.ToInt32((Duration.Minutes * 60 + Duration.Seconds) / (double)NumSeconds)) * NumSeconds;
            var NewDuration = TimeSpan.FromDays(Duration.Days);
            NewDuration = NewDuration.Add(TimeSpan.FromHours(Duration.Hours));
            return NewDuration.Add(TimeSpan.FromSeconds(RoundedSeconds));
        }

        /// <summary>
        /// Uses MELRADEX_RemoveStringsInParens to remove parenthesized information as part of converting the .NET stack
        /// trace to our simplified format.
        /// </summary>
        /// <param name="NeedFileInfo"></param>
        /// <param name="SkipFrames"></param>
        /// <returns></returns>
        public static string StackTrace(bool NeedFileInfo, int SkipFrames = 1)
        {
            var Trace = new StringBuilder(2048);
            var ST = new StackTrace(SkipFrames, NeedFileInfo);
            // Assumes one text line per frame; frame indexes and text lines are matched by
            // position.
            string[] Lines = SPI_RemoveStringsInParens(ST.ToString()).Split(new string[] { System.Environment.NewLine },
                                                                            StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < ST.FrameCount; i++)
            {
                StackFrame SF = ST.GetFrame(i);

                if (i > 3 && Lines[i].Contains("System."))
                    break;

                if (i == 0 && Lines[i].Contains("MELRADEXException..ctor"))
                    continue;

                string[] ThisLine = Lines[i].Trim(' ').Split(new char[] { ' ' }, 3);
                if ( ThisLine.Length >= 2 )
                {
                    if (Trace.Length > 0)
                        Trace.Append(System.Environment.NewLine);
                    Trace.Append("at ");
                    Trace.Append(ThisLine[1]);

                    if (NeedFileInfo && ThisLine.Length > 2 && ThisLine[2].Trim(' ').Length > 0)
                    {
                        Trace.Append(" in ");
                        Trace.Append(Path.GetFileName(SF.GetFileName()));
                        Trace.Append(", Line=");
                        Trace.Append(SF.GetFileLineNumber());
                    }
                }
            }

            return Trace.ToString();
        }


        /// <summary>
        /// Formats only the first frame after SkipFrames, in the same style; returns "" when there
        /// is nothing to show.
        /// </summary>
        public static string StackFrame(bool NeedFileInfo, int SkipFrames = 1)
        {
            var ST = new StackTrace(SkipFrames, NeedFileInfo);
            string[] Lines = SPI_RemoveStringsInParens(ST.ToString()).Split(new string[] { System.Environment.NewLine }, 2,
                                                                            StringSplitOptions.RemoveEmptyEntries);

            if (Lines.Length == 0)
                return "";

            string[] ThisLine = Lines[0].Trim(' ').Split(new char[] { ' ' }, 3);
            if (ThisLine.Length < 2)
                return "";

            if (NeedFileInfo && ThisLine.Length > 2 && ThisLine[2].Trim(' ').Length > 0)
                return $"{ThisLine[1]} in {Path.GetFileName(ST.GetFrame(0).GetFileName())}, Line={ST.GetFrame(0).GetFileLineNumber()}";
            else
                return ThisLine[1];
        }


        public string ForceValidFileName(string FileName)
        {
            var Result = new StringBuilder(FileName.Trim(' '));
            ForceValidFileName(Result);
            return Result.ToString();
        }


        /// <summary>
        /// Also called from IntersyncLib
        /// </summary>
        /// <param name="FileName"></param>
        public void ForceValidFileName(StringBuilder FileName)
        {
            while (FileName.Length > 0 && FileName[0] == ' ')
                FileName.Remove(0, 1);

            while (FileName.Length > 0 && FileName[FileName.Length - 1] == ' ')
                FileName.Remove(FileName.Length - 1, 1);

            if (FileName.Length > 0)
            {
                foreach (char InvalidChar in Path.GetInvalidFileNameChars())
                    FileName.Replace(InvalidChar, '_');
                FileName.Replace('\"', '_');
                FileName.Replace('\u2018', '\'');
                FileName.Replace('\u2019', '\'');
                // These are the cp1252 byte values of curly double quotes, read as Latin-1
                // characters.
                FileName.Replace('\x93', '\'');
                FileName.Replace('\x94', '\'');

                FileName.Replace(Environment.NewLine, "_");
                FileName.Replace('\t', '_');
                FileName.Replace('\r', '_');
                FileName.Replace('\n', '_');
                FileName.Replace("…", "...");
            }
        }


        /// <summary>
        /// Compare two string arrays to determine if they have the same values
        /// </summary>
        /// <param name="Array1"></param>
        /// <param name="Array2"></param>
        /// <returns></returns>
        public static bool StringArraysMatch(string[] Array1, string[] Array2, StringComparison ComparisonType = StringComparison.Ordinal)
        {
            bool RetVal = false;

            if (Array1 == null)
                return Array2 == null || Array2.Length == 0;

            if (Array2 == null)
                return Array1.Length == 0;

            if (Array1.Length != Array2.Length)
                return false;

            RetVal = true;
            // Arrays with more than 10 elements are compared in parallel; RetVal is only ever set
            // to false, so concurrent writes agree.
            if (Array1.Length > 10)
            {
                System.Threading.Tasks.Parallel.For(0, Array1.Length, idx => {
                    if (!Array1[idx].Equals(Array2[idx], ComparisonType))
                        RetVal = false;
                });
            }
            else
            {
                for (int i = 0; i < Array1.Length; i++)
                {
                    if (!Array1[i].Equals(Array2[i], ComparisonType))
                    {
                        RetVal = false;
                        break;
                    }
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Reports the version of the calling assembly, not of this library.
        /// </summary>
        public static string SPI_AssemblyFileVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion;
        }

        public static string SPI_ProductVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
        }

        /// <summary>
        /// Each named log is visited once, and its dump runs outside the lock so writing can block
        /// without holding up other tasks.
        /// </summary>
        public void DumpWrapTracesForAllTasks()
        {
            HashSet<string> VisitedTasks = new HashSet<string>();
            while (true)
            {
                SPILog LogFile = null;
                lock (m_TaskDictionary)
                {
                    foreach (var Entry in m_TaskLogs)
                    {
                        if (!VisitedTasks.Contains(Entry.Key))
                        {
                            VisitedTasks.Add(Entry.Key);
                            if (Entry.Value.cSPILog != null && Entry.Value.cSPILog.LogIsActive)
                            {
                                LogFile = Entry.Value.cSPILog;
                                break;
                            }
                        }
                    }
                }

                if (LogFile == null)
                    break;

                LogFile.DumpWrapTrace(false);
                LogFile.FlushBufferedLinesSince(double.MaxValue);
            }

            cSPILog.DumpWrapTrace(false);
            cSPILog.FlushBufferedLinesSince(double.MaxValue);
        }

        public byte[] ParseVersionString(string VersionString)
        {
            return ConvertVersionStringToBytes(VersionString);
        }

        public static byte[] ConvertVersionStringToBytes(string VersionString)
        {
            byte[] HexBytes = new byte[4];
            if ( VersionString != null )
            { 
                string[] Nodes = VersionString.Split('.');
                for (int i = 0; i <= Nodes.GetUpperBound(0); i++)
                {
                    if (i > 3)
                        break;
                    byte.TryParse(Nodes[i], out HexBytes[i]);
                }
            }
            return HexBytes;
        }

        public int BytesToInt(byte[] bytes)
        {
            return ConvertBytesToInt(bytes);
        }

        /// <summary>
        /// Reads the bytes big-endian, e.g. {9,1,2,0} gives 0x09010200. The caller's array is
        /// reversed in place.
        /// </summary>
        public static int ConvertBytesToInt(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }


        /// <summary>
        /// Retries for up to 15 seconds while the file is in use. The wait after delete covers
        /// files still open elsewhere, whose removal is deferred.
        /// </summary>
        public static void DeleteFileIfExists(string Path)
        {
            DateTime EndTime = DateTime.UtcNow.AddSeconds(15);
            while (File.Exists(Path))
            {
                try
                {
                    File.Delete(Path);
                    while (File.Exists(Path))
                    {
                        if (DateTime.UtcNow > EndTime)
                            return;
                        Thread.Sleep(250);
                    }
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > EndTime)
                        throw;
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Retries IOException every 250 ms for up to 15 seconds; other exceptions are thrown at
        /// once.
        /// </summary>
        public void MoveFileWithRetry(string SourceFileName, string DestFileName)
        {
            DateTime EndTime = DateTime.UtcNow.AddSeconds(15);
            if (cSPILog.LogIsActive)
                cSPILog.InsertMsg($"Moving '{SourceFileName}' to '{DestFileName}'");

            while (true)
            {
                try
                {
                    File.Move(SourceFileName, DestFileName);
                    break;
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > EndTime)
                        throw;
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// This routine will trim leading and traling spaces from and
        /// change to single, embedded sapces
        /// </summary>
        /// <param name="SourceText"></param>
        /// <returns></returns>
        public string SingleSpaceBetweenWords(string SourceText)
        {
            string RetVal = (SourceText ?? "").Trim();

            // Fast path: a string with no double space needs no rebuilding.
            if (!RetVal.Contains("  "))
                return RetVal;

            StringBuilder Source = new StringBuilder(RetVal.Length);
            bool IsSpace = false;
            for (int SrcPos = 0; SrcPos < RetVal.Length; SrcPos++)
            {
                if (RetVal.Substring(SrcPos, 1) == " ")
                {
                    if (IsSpace)
                        continue;
                    IsSpace = true;
                }
                else
                    IsSpace = false;
                Source.Append(RetVal.Substring(SrcPos, 1));
            }
            return Source.ToString();
        }

        public string ConvertToTitleCase(string InputString)
        {
           // Lowercased first so all-uppercase words such as "HELLO" are title-cased too.
           return System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(InputString.ToLowerInvariant());
        }


        /// <summary>
        /// Return a random Double value greater than or equal to 0.0 and less than 1.0.
        /// </summary>
        /// <returns></returns>
        public double GetRandomNumber()
        {
            // Random is not thread-safe, so every use goes through this lock.
            lock (m_Random)
            {
                return m_Random.NextDouble();
            }
        }


        /// <summary>
        /// Return a random integer greater than or equal to MinValue and less than MaxValue.
        /// </summary>
        /// <param name="MinValue"></param>
        /// <param name="MaxValue"></param>
        /// <returns></returns>
        public int GetRandomNumber(int MinValue, int MaxValue)
        {
            lock (m_Random)
            {
                return m_Random.Next(MinValue, MaxValue);
            }
        }


        /// <summary>
        /// Rounds to whole seconds and drops the fraction, e.g. 1:02:03.7 gives "1:02:04".
        /// </summary>
        public static string TimeSpanDisplayShort(TimeSpan Interval)
        {
            string str1 = (Interval + TimeSpan.FromSeconds(0.5)).ToString("g");

            string str2 = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            int num1 = str1.LastIndexOf(str2);

            if (num1 < 0)
            {
                return str1;
            }
            return str1.Substring(0, num1);
        }

        public enum EventCategory : short
        {
            None = 0,
            JobStart = 1,
            Rep = 2,
            Del = 3,
            Stamp = 4,              // Attributes changed
            Add = 5,
            ArchAdd = 6,
            ArchDel = 7,
            ArchAttr = 8,
            UserRescan = 9,
            FileLocked = 10,
            NoStart = 11,
            Abort = 12,
            RelationSkip = 13,      // Skipping related path
            PathSkip = 14,          // Skipping invalid path
            NoFRN = 15,
            RenameNew = 16,
            ActionBusy = 17,
            RelDateRetry = 18,
            FileSizeRetry = 19,
            FlushingJrnl = 20,
            Mismatch = 21,
            MultChanges = 22,
            ProcessFault = 23,
            CannotStamp = 24,
            CannotDelete = 25,
            DirReadError = 26,
            NoSecCopy = 27,
            RenameNonMonitored = 28,
            ReturnToQueue = 29,
            BadState = 30,
            AccessDenied = 31,
            StreamsErr = 32,
            DiskFull = 33,
            NoJournal = 34,
            USNTooOld = 35,
            SchedMissed = 36,
            License = 37,
            FileSize = 38,
            CannotCreate = 39,
            CannotDate = 40,
            Changed = 41,
            FileBusy = 42,
            NoDate = 43,
            Resolved = 44,
            NewFolder = 45,
            FileCancel = 46,
            JobCancel = 47,
            Timeout = 48,
            RetryPath = 49,
            VolumeChanged = 50,
            RenameFail = 51,
            DailyTerm = 52,
            NotFound = 53,
            InvalidSyntax = 54,
            OpenFile = 55,
            RetriesFailed = 56,
            HashMismatch = 57,
            DeltaHash = 58,
            AlreadyExists = 59,
            DroppedPath = 60,
            AdvOpenFileRetry = 61,
            RelStart = 62,
            RelEnd = 63,
            JobEnd = 64,
            ScheduleTerm = 65,
            ReSchedule = 66,
            JobCounts = 67,
            RelCounts = 68,
            IntCounts = 69,
            StoreAndForward = 70,
            WaitingOnTrigger = 71,
            CanceledByUser = 72,
            Trace = 73,
            Monitor = 77,
            StreamSkip = 78,
            Compare = 102,
            NameTooLong = 104,
            DBError = 106,
            AgentRestored = 107,
            AgentNoResp = 108,       //* Agent lost communication w/controller.
            StatusChanged = 109,
            EncryNoSup = 111,
            AlertFail = 114,
            AgentLogon = 115,
            CompareUnEq = 116,
            NoVolInfo = 117,
            RuleRemapped = 118,
            NoServerInfo = 119,
            DestinationLocked = 120,
            ArchiveBase = 121,
            AgentNotConn = 122,
            PathLogonFail = 123,
            LongNameSup = 124,
            MonRestored = 125,
            MonFail = 126,
            NoResponse = 127,
            ArchSeq = 128,
            NumDelWarning = 129,
            ReQueue = 130,
            FullFolderScan = 131,
            FolderScan = 132,
            Exception = 133,
            JournalStats = 134,
            ClearedBusy = 135,
            Info = 136,
            DBConcurrency = 137,
            UnexpectedValue = 138,
            AgentConnecting = 139,
            AlreadyCanceled = 140,
            BetweenIntervals = 141,
            PreserveSecurityFailed = 142,
            AuditFolderDelete = 143,
            TruncateDelete = 144,
            AccountAuthentication = 145,
            DeadlineMissed = 146,
            MachineAuthentication = 147,
            Completion = 148,
            CommFailure = 149,
            AlreadyDeleted = 150,   // v9
            DoesNotExist = 151,     // v9
        }

        /// <summary>
        /// Severity levels of events and exceptions.
        /// </summary>
        public enum EventSeverity
        {
            /// <summary>
            /// Ordered by seriousness so callers can compare with &gt;= thresholds.
            /// </summary>
            Event_None = 0,           // No severity
            Event_Trace = 6,
            Event_Detail = 10,
            Event_JobSum = 20,
            Event_Exception = 30,
            Event_Warning = 50,
            Event_JobFail = 70,
            Event_AppFail = 90,
        }


        public string EventCategoryText(EventCategory EventCategory)
        {
            switch (EventCategory)
            {
                case EventCategory.AccessDenied:
                    return "Access Denied";

                case EventCategory.AccountAuthentication:
                    return "Account Authentication";

                case EventCategory.ActionBusy:
                    return "Action Already Busy";

                case EventCategory.AgentNoResp:
                    return "No Response from Agent";

                case EventCategory.AgentNotConn:
                    return "Not Connected";

                case EventCategory.AgentRestored:
                    return "Connection Restored";

                case EventCategory.AlreadyCanceled:
                    return "Already Canceled";

                case EventCategory.AlreadyExists:
                    return "Already Exists";

                case EventCategory.BetweenIntervals:
                    // Shares the text of AlreadyExists.
                    return "Already Exists";

                case EventCategory.DestinationLocked:
                    return "Destination Locked";

                case EventCategory.FileLocked:
                    return "File Locked";

                case EventCategory.FileSizeRetry:
                    return "File Size";

                case EventCategory.OpenFile:
                    return "Open File";

                case EventCategory.RenameNew:
                case EventCategory.RenameNonMonitored:
                case EventCategory.RenameFail:
                    return "Rename";

                case EventCategory.ReSchedule:
                    return "Reschedule";

                case EventCategory.TruncateDelete:
                    return "Truncate Delete";

                case EventCategory.WaitingOnTrigger:
                    return "Waiting on Trigger";

                default:
                    return EventCategory.ToString();
            }
        }


        public void TraceDLLVersion()
        {
            if (cSPILog.LogIsActive)
            {
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                string CurProgram = "";
                if (entryAssembly != null)
                    CurProgram = Path.GetFileName(entryAssembly.Location) + ", ";
                cSPILog.InsertMsg($"{CurProgram}{Path.GetFileName(Assembly.GetCallingAssembly().Location)}, MELRADEX_AssemblyFileVersion={FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion}" );
            }
        }


        private DateTime TraceCPUUsageForProcess_LastMonitor;
        private TimeSpan TraceCPUUsageForProcess_LastTotalCPU;
        private double TraceCPUUsageForProcess_LastPercent;
        private Mutex TraceCPUUsageForProcess_LockRoutine = new Mutex();
        private PerformanceCounter m_CPUCounter;
        private bool m_CPUCounterInitializing;

        /// <summary>
        /// Returns process CPU use as a percentage of all cores, recalculating at most every 10
        /// seconds unless forced. The first call sets a baseline and returns 0. A log line is
        /// written when process or machine CPU moves by more than 10 points.
        /// </summary>
        public double TraceCPUUsageForProcess(bool ForceReporting = false)
        {
            if ( TraceCPUUsageForProcess_LastMonitor > DBDateZero && !ForceReporting )
            {
                if ((DateTime.UtcNow - TraceCPUUsageForProcess_LastMonitor).TotalSeconds < 10)
                    return TraceCPUUsageForProcess_LastPercent;
            }

            try
            {
                using (SPIMutexWait NetWaitLock = new SPIMutexWait(this.TraceCPUUsageForProcess_LockRoutine))
                {
                    if (m_CPUCounter == null && !m_CPUCounterInitializing)
                    {
                        // The machine-wide counter is created on a background task carrying this
                        // task's log id, because building it can take a long time.
                        m_CPUCounterInitializing = true;
                        string LocalLogTaskId = LogTaskId;
                        StartNewTask(() => { LogTaskId = LocalLogTaskId;  InitializeCPUCounter(); });
                    }

                    var CurrentProcess = Process.GetCurrentProcess();

                    DateTime CurTime = DateTime.UtcNow;

                    if (TraceCPUUsageForProcess_LastMonitor == DBDateZero)
                    {
                        TraceCPUUsageForProcess_LastTotalCPU = CurrentProcess.TotalProcessorTime;
                        TraceCPUUsageForProcess_LastMonitor = CurTime;
                        return 0;
                    }

                    var ElapsedSeconds = (CurTime - TraceCPUUsageForProcess_LastMonitor).TotalSeconds;
                    if ( ElapsedSeconds < 10 && !ForceReporting)
                        return TraceCPUUsageForProcess_LastPercent;

                    bool LogForce = ForceReporting;
                    var TotalProcessTime = CurrentProcess.TotalProcessorTime;
                    var ProcessSeconds = (TotalProcessTime - TraceCPUUsageForProcess_LastTotalCPU).TotalSeconds;
                    TraceCPUUsageForProcess_LastMonitor = CurTime;
                    TraceCPUUsageForProcess_LastTotalCPU = TotalProcessTime;

                    // For example, 4 CPU seconds over 10 seconds on 8 cores gives 5%.
                    double ProcessCPUPercent = ((ProcessSeconds * 100) / ElapsedSeconds) / Environment.ProcessorCount;

                    if ( Math.Abs(ProcessCPUPercent - TraceCPUUsageForProcess_LastPercent) > 10)
                        LogForce = true;

                    TraceCPUUsageForProcess_LastPercent = ProcessCPUPercent;

                    // Readings are skipped until initialization finishes, so the first NextValue
                    // call has already primed the counter.
                    if (m_CPUCounter != null && !m_CPUCounterInitializing)
                    {
                        var NewMachineCPU = m_CPUCounter.NextValue();

                        if (Math.Abs(NewMachineCPU - MachineCPUPercent) > 10)
                            LogForce = true;

                        MachineCPUPercent = NewMachineCPU;
                    }

                    if (cSPILog.LogIsActive && LogForce)
                        cSPILog.InsertMsg($"Process CPU Usage={TraceCPUUsageForProcess_LastPercent:n1}%, Machine CPU={MachineCPUPercent:n1}%, TotalProcessorTime={TotalProcessTime}, UserProcessorTime={CurrentProcess.UserProcessorTime}, ProcessorCount={Environment.ProcessorCount:n0}, Interval Duration={ElapsedSeconds:n1} secs");

                    return TraceCPUUsageForProcess_LastPercent;
                }
            }
            catch (Exception Exc)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, EventSeverity.Event_Trace, EventCategory.None, Exc);
                return TraceCPUUsageForProcess_LastPercent;
            }
        }


        private void InitializeCPUCounter()
        {
            try
            {
                m_CPUCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // The first NextValue of a rate counter is always 0, so it is read once here to
                // prime it.
                m_CPUCounter.NextValue();
                if (cSPILog.LogIsActive)
                    cSPILog.InsertMsg("m_CPUCounter has been initialized. ");
                using (SPIMutexWait NetWaitLock = new SPIMutexWait(this.TraceCPUUsageForProcess_LockRoutine))
                {
                    m_CPUCounterInitializing = false;
                }
            }
            catch (Exception Exc)
            {
                m_CPUCounter = null;
                SPIBaseSource.SPI_AssertErrAttach(Exc);
            }
        }


        /// <summary>
        /// Visual Basic style 1-based substring. A Length of 0 means to the end, and a start past
        /// the end gives "". Start must be at least 1.
        /// </summary>
        public static string Mid(string str, int Start, int Length = 0)
        {
            if (string.IsNullOrEmpty(str))
                return "";

            if (Start > str.Length)
                return "";

            if (Length == 0)
                return str.Substring(Start - 1);

            if (Start - 1 + Length >= str.Length)
                return str.Substring(Start - 1);

            return str.Substring(Start - 1, Length);
        }


        public static string Left(string str, int Length)
        {
            if (string.IsNullOrEmpty(str))
                return "";

            if (Length == 0)
                return "";

            if (Length >= str.Length)
                return str;

            return str.Substring(0, Length);
        }


        public static string Right(string str, int Length)
        {
            if (string.IsNullOrEmpty(str))
                return "";

            if (Length == 0)
                return "";

            if (Length >= str.Length)
                return str;

            return str.Substring(str.Length - Length);
        }


        public static int SPIThreadId
        {
            get
            {
                if (IsWindows)
                    return GetCurrentThreadId();
                else
                    return Environment.CurrentManagedThreadId;
            }
        }

        #region DotNet Conversion Functions

        [DllImport("Kernel32.dll", EntryPoint = "GetComputerNameEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, StringBuilder lpBuffer, ref int lpnSize);

        enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified,
            ComputerNameMax
        }

        /// <summary>
        /// Returns the Windows message text for an error code. Only the low 16 bits are used, so an
        /// HRESULT such as 0x80070005 decodes as 5. It returns "" for 0 and on other operating
        /// systems.
        /// </summary>
        public static string DecodeAPIError(int APIErrorCode)
        {
            if (!IsWindows)
                return "";

            string RetVal = "";
            int ThisProgLevel = 0;
            try
            {
                ThisProgLevel = SPIBaseSource.cSPI.SPIEnter("MELRADEXBase." + MethodInfo.GetCurrentMethod().Name);

                const int FORMAT_MESSAGE_FROM_HMODULE = 0x800;

                // BitLocker Locked Drives Error cannot be decoded using 0x80070000 | BDE_FVE_LOCKED_VOLUME 
                if (APIErrorCode == unchecked((int)0x80310000))  // BDE_FVE_LOCKED_VOLUME
                    return "Unable to unlock BitLocker locked drive. ";

                int RetNum = 0;
                int InetErrNum = 0;
                var ErrMsg = new StringBuilder(FORMAT_MESSAGE_FROM_SYSTEM);

                APIErrorCode = Math.Abs(APIErrorCode & 0xffff);
                if (APIErrorCode == 0)
                    return RetVal;

                if (APIErrorCode == 12003) // WININET: ERROR_INTERNET_EXTENDED_ERROR
                {
                    RetNum = ErrMsg.Capacity;
                    ErrMsg.Append(Environment.NewLine);
                    if (Convert.ToBoolean(InternetGetLastResponseInfo(ref InetErrNum, ErrMsg, ref RetNum)))
                    {
                        ;
                    }
                    else if (Marshal.GetLastWin32Error() == 122)
                    {
                        ErrMsg.Capacity = RetNum+2;
                        RetNum = ErrMsg.Capacity;
                        Convert.ToBoolean(InternetGetLastResponseInfo(ref InetErrNum, ErrMsg, ref RetNum));
                    }
                }
                else if (APIErrorCode >= 12000 && APIErrorCode <= 12999)
                {
                    IntPtr InetLib = GetModuleHandle("wininet.dll");
                    if (InetLib != IntPtr.Zero)
                    {
                        int InetArgsAddr = 0;
                        RetNum = FormatMessageFromHandle(FORMAT_MESSAGE_FROM_HMODULE | FORMAT_MESSAGE_FROM_SYSTEM |
                                                         FORMAT_MESSAGE_IGNORE_INSERTS, InetLib, APIErrorCode, 0,
                                                         ErrMsg, ErrMsg.Capacity, ref InetArgsAddr);
                    }
                    else
                        ErrMsg.Append("(Cannot decode error because cannot load wininet.dll. ");
                }
                // NETWORK SPECIFIC ERRORS
                else if (APIErrorCode == ERROR_EXTENDED_ERROR)
                    ErrMsg.Append(SPI_GetNetError());
                else
                {
                    int Args = 0;
                    RetNum = FormatMessageFromHandle(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, APIErrorCode, 0, ErrMsg, ErrMsg.Capacity, ref Args);
                }

                // Line breaks in system messages are flattened so the text fits on one log line.
                RetVal = Convert.ToString(ErrMsg.ToString().Replace(Environment.NewLine, " ")).Trim(' ');
            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                RetVal = "(Unable to decode API Error Code.) ";
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(ThisProgLevel);
            }

            return RetVal;
        }

        static string SPI_GetNetError()
        {
            if (!IsWindows)
                return "";

            string RetVal = "";

            var Buffer = new StringBuilder(2048);

            var ProviderName = new StringBuilder(CMaxFilePath);

            int Error = 0;

            if (WNetGetLastError(ref Error, Buffer, Buffer.Capacity, ProviderName, ProviderName.Capacity) == 0)
                RetVal = string.Format(" Provider={0}, ProviderError={1} 0x{1:x}, {2}", ProviderName.ToString(), Error, Buffer.ToString());

            return RetVal;
        }

        [DllImport("kernel32", EntryPoint = "FormatMessage", SetLastError = true, CharSet = CharSet.Auto)]
        extern static int FormatMessageFromHandle(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, ref int Arguments);

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int InternetGetLastResponseInfo(ref int lpdwError, StringBuilder lpszBuffer, ref int lpdwBufferLength);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        extern static IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("mpr.dll", EntryPoint = "WNetGetLastError", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int WNetGetLastError(ref int lpError, StringBuilder ErrorBuf, int nErrorBufSize, StringBuilder NameBuf, int nNameBufSize);

        #endregion

        #region Async Support Routine

        /// <summary>
        /// Turns a wait handle into a Task with no blocked thread. The registration is removed
        /// after it fires.
        /// </summary>
        public static Task WaitOneAsync(WaitHandle waitHandle)
        {
            if (waitHandle == null)
                throw new ArgumentNullException("waitHandle");

            var tcs = new TaskCompletionSource<bool>();
            var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle,
                delegate { tcs.TrySetResult(true); }, null, -1, true);
            var t = tcs.Task;
            t.ContinueWith(_ => rwh.Unregister(null));
            return t;
        }

        #endregion

        /// <summary>
        /// Duration is in milliseconds. Values up to 2000 show as "12.345ms"; longer ones use
        /// TimeSpan format, e.g. "00:00:02.5000000".
        /// </summary>
        public static string FormatDuration(double Duration)
        {
            if ( Duration > 2000 )
                return TimeSpan.FromMilliseconds(Duration).ToString();
            else
                return Duration.ToString("n3") + "ms";
        }
        public static string FormatDuration(TimeSpan Duration)
        {
            return FormatDuration(Duration.TotalMilliseconds);
        }


        /// <summary>
        /// Cached after the first read. GetComputerNameEx is a kernel32 call and is used only when
        /// not on Windows.
        /// </summary>
        public static string LocalMachineClusterName
        {
            get
            {
                if (_LocalMachineClusterName == null)
                {
                    if (IsWindows)
                    {
                        _LocalMachineClusterName = System.Environment.MachineName;
                    }
                    else
                    {
                        var Buffer = new StringBuilder(1024);

                        int Size = Buffer.Capacity;
                        if (GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsHostname, Buffer, ref Size))
                        {
                            Buffer.Capacity = Size;
                            _LocalMachineClusterName = Buffer.ToString();
                        }
                        else
                        {
                            Buffer.Capacity = Size;
                            _LocalMachineClusterName = "";
                        }
                    }
                }
                return _LocalMachineClusterName;
            }
        }
        static string _LocalMachineClusterName;

        /// <summary>
        /// Converts a 'Legacy' SureLinkerLib wildcard style pattern match spec
        /// into something that works with the Regular Expression method.
        /// </summary>
        public static bool SPILike(string text, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                return false;

            var sPattern = new StringBuilder(pattern);

            // Runs of wildcards collapse to a single "*" so the pattern has no redundant ".*"
            // sequences.
            while (sPattern.ToString().IndexOf("?*") != -1)
                sPattern.Replace("?*", "*");
            while (sPattern.ToString().IndexOf("*?") != -1)
                sPattern.Replace("*?", "*");
            while (sPattern.ToString().IndexOf("**") != -1)
                sPattern.Replace("**", "*");

            // Backslash is escaped first so the escapes added after it are not doubled.
            sPattern.Replace(@"\", @"\\");
            sPattern.Replace("$", @"\$");
            sPattern.Replace("^", @"\^");
            sPattern.Replace(".", @"\.");
            sPattern.Replace("(", @"\(");
            sPattern.Replace(")", @"\)");
            sPattern.Replace("*", ".*");
            sPattern.Replace("?", @".");

            sPattern.Insert(0, "^");
            sPattern.Append("$");

            var pt = new Regex(sPattern.ToString(), RegexOptions.IgnoreCase);
            return pt.IsMatch(text);
        }




        public static bool SPIIsDate(object expression)
        {
            if (expression is null)
                return false;

            DateTime WorkDate;

            if (DateTime.TryParse(expression.ToString(), out WorkDate))
                return true;

            return false;
        }


        /// <summary>
        /// Accepts numbers in the current culture, hex prefixed by "0x" or "&amp;H", and
        /// "true"/"false".
        /// </summary>
        public static bool SPIIsNumeric(object expression)
        { 
            if (expression is null)
                return false;

            if (expression is string)
            {
                string StringValue = (string)expression;
                if ( double.TryParse(StringValue, NumberStyles.Any, CultureInfo.CurrentCulture, out var _))
                    return true;

                if (StringValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    if (long.TryParse(StringValue.Substring("0x".Length), NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out var _))
                        return true;
                }
                else if (StringValue.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
                {
                    if (long.TryParse(StringValue.Substring("&H".Length), NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out var _))
                        return true;
                }
            }
            else
            {
                if (double.TryParse(expression.ToString(), out var _))
                    return true;
            }

            if (bool.TryParse(expression.ToString(), out var _))
                return true;

            return false;
        }


        public void SPI_LogEvent(string LogMessage, EventLogEntryType EventType, int EventID = 0)
        {
            SPI_LogEvent(LogMessage, true, EventType, EventID);
        }

        /// <summary>
        /// Writes to the Windows Application log under MELRADEX_LogEventAppName, or the program
        /// name when that is blank. Failures, such as an unregistered source, are swallowed.
        /// </summary>
        internal void SPI_LogEvent(string LogMessage, bool AllowTrace, EventLogEntryType EventType, int EventID = 0)
        {
            if (!IsWindows)
                return;

            try
            {
                if (string.IsNullOrWhiteSpace(SPI_LogEventAppName))
                    SPI_LogEventAppName = SPI_ProgramName;

                using (EventLog evtLog = new EventLog("Application"))
                {
                    evtLog.Source = SPI_LogEventAppName;
                    evtLog.MachineName = SPI_GetComputerName();

                    LogMessage = $"{SPI_ProgramName} ({AssemblyVersion}): " + Environment.NewLine + LogMessage;

                    if (EventID != 0)
                    {
                        evtLog.WriteEntry(LogMessage, EventType, EventID);
                        if (AllowTrace)
                            cSPILog.InsertMsg("MELRADEX_LogEvent: EventType=" + EventType.ToString() + ", EventId=" + EventID.ToString() + ", Message=" + LogMessage);
                    }
                    else
                    {
                        evtLog.WriteEntry(LogMessage, EventType);
                        if (AllowTrace)
                            cSPILog.InsertMsg("MELRADEX_LogEvent: EventType=" + EventType.ToString() + ", Message=" + LogMessage);
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// This routine allows a routine to be run under a separate task that doesn't inherit AsyncLocal values. 
        /// Normally, routines should not this.  This routine must be used by routines that are called from 
        /// non-UI threads, but must handle UI calls back to app using Dispatcher.Invoke methods, since those
        /// routines may need thread context data.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="func"></param>
        /// <returns></returns>
        public T RunAsTask<T>(Func<T> func)
        {
            T ReturnValue;
            ReturnValue = default;

            string LocalLogTaskId = LogTaskId;
            string LocalThreadSessionId = ThreadSessionId;
            using (AsyncFlowControl Flow = ExecutionContext.SuppressFlow())
            {
                // ExitExecutionContext is skipped if func throws; the exception comes back wrapped
                // in AggregateException from Wait.
                var task = new Task(() => { ThreadSessionId = LocalThreadSessionId;  LogTaskId = LocalLogTaskId; ReturnValue = func(); ExitExecutionContext() ; }, TaskCreationOptions.LongRunning);
                task.Start();
                task.Wait();
            }
            ThreadSessionId = LocalThreadSessionId;
            LogTaskId = LocalLogTaskId;

            return ReturnValue;
        }

        public string SystemStatusMessage()
        {
            Process ProcessInfo = Process.GetCurrentProcess();
            StringBuilder SysStatus = new StringBuilder();

            SysStatus.AppendFormat($"SystemStatus m_TaskDictionary.Count={m_TaskDictionary.Count:n0}");
            SysStatus.AppendFormat($", m_TaskLogs.Count={m_TaskLogs.Count:n0}");
            SysStatus.AppendFormat($", Threads={ProcessInfo.Threads.Count:n0}");
            SysStatus.AppendFormat($", ProcessorCount={Environment.ProcessorCount:n0}");
            SysStatus.Append(Environment.NewLine);

            SysStatus.AppendFormat($"    HandleCount={ProcessInfo.HandleCount:n0}");
            SysStatus.AppendFormat($", TotalProcessorTime={ TimeSpanDisplayShort(ProcessInfo.TotalProcessorTime)}");
            SysStatus.AppendFormat($", UserProcessorTime={ TimeSpanDisplayShort(ProcessInfo.UserProcessorTime)}");
            SysStatus.Append(Environment.NewLine);

            SysStatus.AppendFormat($"    WorkingSet={FormatByteCount(ProcessInfo.WorkingSet64)}");
            SysStatus.AppendFormat($", PrivateMemorySize={FormatByteCount(ProcessInfo.PrivateMemorySize64)}");
            SysStatus.AppendFormat($", PeakWorkingSet={FormatByteCount(ProcessInfo.PeakWorkingSet64)}");
            return SysStatus.ToString();
        }


        public TResult ExecuteAsyncFunction<TResult>(Func<Task<TResult>> function)
        {
            // Blocks the caller until the function completes; running it on the thread pool avoids
            // capturing the caller's synchronization context.
            return Task.Run(async () => { return await function(); }).Result;
        }

        /// <summary>
        /// Starts work without inheriting AsyncLocal values, so it gets a fresh task key, and frees
        /// that task's state when the work ends.
        /// </summary>
        public Task StartNewTask(Action function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            using (AsyncFlowControl Flow = ExecutionContext.SuppressFlow())
            {
                return Task.Factory.StartNew(() => { function();  ExitExecutionContext(); }, creationOptions);
            }
        }

        public Task<TResult> StartNewTaskWithResult<TResult>(Func<TResult> function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            using (AsyncFlowControl Flow = ExecutionContext.SuppressFlow())
            {
                return Task.Factory.StartNew(() => { TResult Result = function(); ExitExecutionContext(); return Result; }, creationOptions);
            }
        }


        /// <summary>
        /// Returns Guid.Empty for null or empty input; badly formed text throws FormatException.
        /// </summary>
        public static Guid CreateGuidFromString(string GuidString)
        {
            if (string.IsNullOrEmpty(GuidString))
                return Guid.Empty;

            return new Guid(GuidString);
        }


        /// <summary>
        /// Deletes old "*.MELRADEX_Log" files but always keeps the newest of each name series when
        /// all are old. Returns null on success, or the error instead of throwing.
        /// </summary>
        public SPIException PurgeObsoleteTraces(string TracePath, DateTime OldestToKeep)
        {
            int ProgDepth = 0;
            int RetVal = 0;

            try
            {
                ProgDepth = SPIEnter("MELRADEXBase.PurgeObsoleteTraces");
                if (!Directory.Exists(TracePath))
                    return null;

                var DI = new DirectoryInfo(TracePath);

                var FileInfos = DI.EnumerateFiles("*.MELRADEX_Log", SearchOption.AllDirectories);
                List<FileInfo> FilesToDelete = new List<FileInfo>();
                List<FileInfo> FileList = FileInfos.OrderBy(f => f.FullName).ToList();

                if (cSPILog.LogIsActive)
                    cSPILog.InsertMsg($"{FileList.Count:n0} log files will be examined. ");

                var CurPrefix = "";
                var CurFile = (FileInfo)null;

                // This sort will cluster log files together by the shared part of the file name
                foreach (FileInfo logFile in FileList)
                {
                    var NewPrefix = "";
                    if ( logFile.Name.Length > 22)
                    {
                        // Expects names ending in " YYMMDD <14 chars>", e.g. "Job 240105
                        // 123456.MELRADEX_Log". The series prefix is everything before the date.
                        int YYMMDDLoc = logFile.Name.LastIndexOf(" ");
                        if ( logFile.Name.Length - YYMMDDLoc == 15 && logFile.Name.Substring(YYMMDDLoc - 7, 1) == " " )
                        {
                            string YYMMDDStr = logFile.Name.Substring(YYMMDDLoc - 6, 6);
                            DateTime Value = DBDateZero;
                            if ( DateTime.TryParse("20" + YYMMDDStr.Substring(0, 2) + "-" + YYMMDDStr.Substring(2, 2) + "-" + YYMMDDStr.Substring(4, 2), out Value ))
                                NewPrefix = logFile.Name.Substring(0, YYMMDDLoc-7);
                        }
                    }
                   
                    // A name that does not match has an empty prefix, so all such files form one
                    // series.
                    if (NewPrefix != CurPrefix)
                    { 
                        if (CurFile != null)
                        {
                            FilesToDelete.Add(CurFile);
                            CurFile = null;
                        }
                        CurPrefix = NewPrefix;

                        // If the first file is old, delete it unless there are more files
                        if (logFile.LastWriteTimeUtc < OldestToKeep)
                            CurFile = logFile;
                    }
                    else
                    {
                        // As soon as there is a file that people want to keep, we stop saving
                        // an pervious file, so ignore any deletions of this file.
                        // Otherwise, get rid of the prior oldest file if there are newer versions
                        //
                        if (logFile.LastWriteTimeUtc >= OldestToKeep)
                            CurFile = null;
                        else
                            FilesToDelete.Add(logFile);
                    }
                }

                if (CurFile != null)
                {
                    FilesToDelete.Add(CurFile);
                    CurFile = null;
                }

                foreach (FileInfo FileToDelete in FilesToDelete)
                {
                    try
                    { 
                        File.Delete(FileToDelete.FullName);
                        RetVal++;
                        if (cSPILog.LogIsActive)
                            cSPILog.InsertMsg($"ModDate={FileToDelete.LastWriteTime:yyyy-MM-dd HH:mm:ss} deleted {FileToDelete.FullName}");
                    }
                    catch (Exception Exc)
                    { 
                        SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Event_None, SPIBase.EventCategory.None, Exc);
                        if (cSPILog.LogIsActive)
                            cSPILog.InsertMsg($"Failed to delete ModDate={FileToDelete.LastWriteTime:yyyy-MM-dd HH:mm:ss}, {FileToDelete.FullName}" + Environment.NewLine + "    " + SPIException.SPI_ExceptionMessage(SPIErr_LastException));
                    }
                }

                return null;
            }
            catch (Exception Exc)
            {
                return new SPIException(this, Exc, 0, "Failed to purge obsolete traces. ", EventSeverity.Event_Warning, EventCategory.Exception);
            }
            finally
            {
                SPIExit(ProgDepth);
            }
        }
    }
}
