/*
 * Provides one shared service object that keeps per-task tracing and error state, routes trace
 * output to per-job logs, and bundles string, path, number, date, byte-count, OS and
 * product-identity helpers. Each caller's state lives in a TaskStatus found by CurrentTaskKey in
 * m_TaskDictionary. SPIEnter and SPIExit push and pop its ProgFlow stack, SPI_ErrAttach fills its
 * TaskException, and the LogTaskId setter attaches it to a shared log kept in m_TaskLogs; a lock
 * on m_TaskDictionary guards both dictionaries. Tasks started through StartNewTask, RunAsTask and
 * the tracking helpers suppress context flow so each gets its own key, and they call
 * ExitExecutionContext at the end to drop that state. ReleaseInactiveThreads prunes leftovers
 * about every seven minutes from SPIEnter, and Dispose flushes and closes every log within a
 * ten-second window.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Diagnostics;
using System.Data;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Linq;
using System.Resources;
using static LandaRia.SPIBaseSource;

namespace LandaRia
{
    /// <summary>
    /// For usage, refer to SPIBaseSource.MySPI.Dispose();
    /// </summary>
    public class SPIBase
        : IDisposable
    {
        private const string ModuleName = "SPIBase";
        /// <summary>
        /// Set only when the constructor subscribes the unhandled-exception handlers. Dispose
        /// unsubscribes them, and disposes SPIAppCancelSource, only while this is true.
        /// </summary>
        private bool m_TrappingUnhandledExceptions = false;
        /// <summary>
        /// One Random for the whole instance. GetRandomNumber locks on it around every call because
        /// Random's methods are not safe to call from several threads at once.
        /// </summary>
        private readonly Random m_Random = new Random();

        public const int SPIEncrypt_OverXC = 1;

        /// <summary>
        /// Flags and codes for the Win32 FormatMessage call in DecodeAPIError. The two flags are
        /// separate bits, so adding them there gives the same value as or-ing them.
        /// </summary>
        private const int FORMAT_MESSAGE_FROM_SYSTEM = 4096;
        private const int FORMAT_MESSAGE_IGNORE_INSERTS = 512;
        /// <summary>
        /// An error code of this value makes DecodeAPIError ask the network provider for its text
        /// through SPI_GetNetError instead of reading the system message table.
        /// </summary>
        private const int ERROR_EXTENDED_ERROR = 1208;
        private const int NO_ERROR = 0;

        /// <summary>
        /// Time of the last CPU sample taken by TraceCPUUsageForProcess. Together with the total
        /// processor time saved at that sample, the next call derives the CPU seconds used over the
        /// elapsed wall time.
        /// </summary>
        private DateTime TraceCPUUsageForProcess_LastMonitor;
        private TimeSpan TraceCPUUsageForProcess_LastTotalCPU;
        /// <summary>
        /// Last computed process CPU percentage. It is returned unchanged to calls made within 10
        /// seconds of the previous sample, and also when sampling fails.
        /// </summary>
        private double TraceCPUUsageForProcess_LastPercent;
        /// <summary>
        /// Machine-wide processor counter, created on a background task by InitializeCPUCounter. It
        /// is read only once it exists and m_CPUCounterInitializing is false.
        /// </summary>
        private PerformanceCounter m_CPUCounter;
        /// <summary>
        /// True while a background initialization of m_CPUCounter is pending. This keeps
        /// TraceCPUUsageForProcess from starting a second initialization and from reading the
        /// counter early.
        /// </summary>
        private bool m_CPUCounterInitializing;
        /// <summary>
        /// Serializes the sampling section of TraceCPUUsageForProcess and the clearing of
        /// m_CPUCounterInitializing in InitializeCPUCounter.
        /// </summary>
        private Mutex TraceCPUUsageForProcess_LockRoutine = new Mutex(false);

        /// <summary>
        /// Next UTC time at which SPIEnter runs ReleaseInactiveThreads. Each run pushes it seven
        /// minutes further, so pruning happens at most about once per seven minutes of SPIEnter
        /// traffic.
        /// </summary>
        private DateTime SPI_RoutinePush_NextThreadRelease = DateTime.UtcNow.AddMinutes(7);

        /// <summary>
        /// Set once at the start of Dispose(bool) and never cleared. From then on cSPILog returns
        /// only the shared application log, and LogTaskId reads as empty and ignores writes.
        /// </summary>
        internal bool Disposing;

        /// <summary>
        /// Cached registry key; a null or blank value means it is rebuilt on the next read of
        /// ProductRegBaseKey.
        /// </summary>
        string _ProductRegBaseKey = null;
        /// <summary>
        /// Get base Registry key under SPIRegBaseKey for this product, for example "SureSync7".
        /// Example: Software\\BravaDor\\SureSync7.
        /// </summary>
        public string ProductRegBaseKey
        {
            get
            {
                // A blank value, including one written through the setter, is rebuilt from
                // SPIRegBaseKey and ProductName. Reading this property can therefore trigger the
                // lazy derivation of ProductName.
                if (string.IsNullOrWhiteSpace(_ProductRegBaseKey))
                {
                    _ProductRegBaseKey = SPIRegBaseKey + @"\" + ProductName;
                }

                return _ProductRegBaseKey;
            }
            set
            {
                _ProductRegBaseKey = value;
            }
        }

        string _ProductRegBaseKeyWithVer = null;
        /// <summary>
        /// Get base Registry key under SPIRegBaseKey for this product, for example "SureSync7".
        /// Example: Software\\BravaDor\\SureSync7.
        /// </summary>
        public string ProductRegBaseKeyWithVer
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_ProductRegBaseKeyWithVer))
                {
                    int MajorVersion;
                    // String.Split always returns at least one element, so index 0 exists even for
                    // an empty version. TryParse leaves MajorVersion at 0 on failure.
                    int.TryParse(m_ProductVersion.Split('.')[0], out MajorVersion);
                    if (MajorVersion == 0)
                    {
                        _ProductRegBaseKeyWithVer = SPIRegBaseKey + @"\" + ProductName;
                    }
                    else
                    {
                        _ProductRegBaseKeyWithVer = SPIRegBaseKey + @"\" + ProductName + MajorVersion.ToString();
                    }
                }

                return _ProductRegBaseKeyWithVer;
            }
            set
            {
                _ProductRegBaseKeyWithVer = value;
            }
        }

        /// <summary>
        /// Get base Registry key under HKEY_LOCAL_MACHINE\SOFTWARE for BravaDor: Software\\BravaDor
        /// </summary>
        public string SPIRegBaseKey
        {
            get
            {
                // A fixed relative key under the machine's software hive; both product key
                // properties begin with it.
                return @"Software\BravaDor";
            }
        }
        
        /// <summary>
        /// Returns true when running on Windows.
        /// </summary>
        public static bool IsWindows
        {
            get { return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows); }
        }

        /// <summary>
        /// Returns true, if IsWindows and operating system is server.
        /// Otherwise returns true.
        /// </summary>
        public static bool IsServer
        {
            // Non-Windows hosts are always reported as servers. On Windows the answer comes from
            // OSVersionHelper; if that throws, the error is recorded through SPI_AssertErrAttach
            // and false is returned.
            get
            {
                if (IsWindows)
                {
                    try
                    {
                        return OSVersionHelper.IsWindowsServer;
                    }
                    catch (Exception e)
                    {
                        SPI_AssertErrAttach(e);
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns true when running on macOS.
        /// </summary>
        public static bool IsMacOS
        {
            get { return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.OSX); }
        }

        /// <summary>
        /// Returns true when running on Linux.
        /// </summary>
        public static bool IsLinux
        {
            get { return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux); }
        }

        private bool _SPI_TerminateProgram = false;
        /// <summary>
        /// Setting a new value logs it together with the caller's stack. Only the change to true
        /// acts: it cancels SPIAppCancelSource, so everything watching SPIAppCancelToken sees
        /// cancellation. Setting it back to false does not undo that, because a
        /// CancellationTokenSource cannot be reset.
        /// </summary>
        public bool SPI_TerminateProgram
        {
            get { return _SPI_TerminateProgram; }
            set
            {
                if (value != _SPI_TerminateProgram)
                {
                    _SPI_TerminateProgram = value;
                    cSPILog.InsertMsg($"SPI_TerminateProgram={_SPI_TerminateProgram} from {StackTrace(true, 1)}", lockIt: true);
                    if (_SPI_TerminateProgram)
                    {
                        SPIAppCancelSource.Cancel();    // This is a trigger for the app.
                    }
                }
            }
        }

        /// <summary>
        /// Typical Maximum to allow before shutting down a sync.
        /// </summary>
        public int SPI_ErrorCountMaxCritical { get; set; } = 5;
        public int SPI_ErrorCountCritical { get; set; }

        /// <summary>
        /// Typical Maximum to allow before shutting down a sync.
        /// </summary>
        public int SPI_ErrorCountMaxWarnings { get; set; } = 200;
        public int SPI_ErrorCountWarnings { get; set; }

        public bool DebugMode { get; set; }

        /// <summary>
        /// Families of ProductIds, filled in by ProductCategoryFromId. The value 8 is skipped, and
        /// members from 12 on are extra names, of which only two are reached by that mapping.
        /// </summary>
        public enum ProductCategories
        {
            None = 0,
            MFTServer = 1,
            MFTClient = 2,
            SureSync = 3,
            SyncLockStatus = 4,
            SPIComService = 5,
            MigratePro = 6,
            SQLProtect = 7,
            SyncEndpoint = 9,
            MFTHub = 10,
            SPISyncWeb = 11,

            // Other names callers use.
            Agent = 12,
            MFTE = 13,
            RplusCloud = 14,
            SPIManagerService = 15,
            Client = 16,
            DoForMeApp = 17,
            Fsp = 18,
            MFT = 19,
            SPI = 20,
            SPIContinuity = 21,
            SPIMapitToolset = 22,
            SPIOpsMateProblemSolution = 23,
            SPISDMSDK = 24,
            SPISuite = 25,
        }
        private ProductCategories _ProductCategory = ProductCategories.None;
        public ProductCategories ProductCategory
        {
            // Computed on first read once a product id is set, then cached until SPI_ProductId is
            // assigned again, which resets the cache to None. With no id the value stays None; an
            // id the mapping does not list makes this read throw.
            get
            {
                if (_ProductCategory == ProductCategories.None && _ProductId != ProductIds.None)
                {
                    _ProductCategory = ProductCategoryFromId(SPI_ProductId);
                }

                return _ProductCategory;
            }
        }

        /// <summary>
        /// Returns true if ProductCategory is MFTServer, MFTClient or MTHub.
        /// </summary>
        public bool IsMFT
        {
            get
            {
                // True for exactly the three categories listed. ProductCategory may throw for an
                // unmapped id, so this property can throw too.
                return (ProductCategory == ProductCategories.MFTClient ||
                        ProductCategory == ProductCategories.MFTServer || 
                        ProductCategory == ProductCategories.MFTHub);
            }
        }


        /// <summary>
        /// Maps an id to its family; versioned ids of the same line share a category. Ids outside
        /// the cases, such as the older numbered releases, throw an ApplicationException rather
        /// than returning None.
        /// </summary>
        public ProductCategories ProductCategoryFromId(ProductIds Id)
        {
            switch (Id)
            {
                case ProductIds.SureSync7:
                case ProductIds.SureSync8:
                case ProductIds.SureSync9:
                case ProductIds.SureSync10:
                    return ProductCategories.SureSync;
                case ProductIds.MigratePro7:
                case ProductIds.MigratePro8:
                    return ProductCategories.MigratePro;
                case ProductIds.SyncLockStatus7:
                case ProductIds.SyncLockStatus8:
                case ProductIds.SyncLockStatus9:
                case ProductIds.SyncLockStatus10:
                    return ProductCategories.SyncLockStatus;
                case ProductIds.SPIComService7:
                case ProductIds.SPIComService8:
                case ProductIds.SPIComService9:
                case ProductIds.SPIComService10:
                    return ProductCategories.SPIComService;
                case ProductIds.SQLProtect7:
                case ProductIds.SQLProtect8:
                case ProductIds.SQLProtect9:
                case ProductIds.SQLProtect10:
                    return ProductCategories.SQLProtect;
                case ProductIds.SyncEndpoint7:
                case ProductIds.SyncEndpoint8:
                    return ProductCategories.SyncEndpoint;
                case ProductIds.MFTServer:
                case ProductIds.MFTBasic:
                    return ProductCategories.MFTServer;
                case ProductIds.MFTClient:
                    return ProductCategories.MFTClient;
                case ProductIds.MFTHub:
                    return ProductCategories.MFTHub;
                // A case on the or of two flag members, value 257 (256 or-ed with 1). MFTServerOIS
                // and TODA are declared with the same value, so they land here too.
                case ProductIds.SureMFT | ProductIds.SureSync:
                    return ProductCategories.Agent;
                case ProductIds.SPISyncWeb:
                    return ProductCategories.SPISyncWeb;
                case ProductIds.MFT:
                case ProductIds.SureSyncMFT:
                case ProductIds.StatusWeb:
                    return ProductCategories.MFT;
                default:
                    throw new ApplicationException($"Unrecognized ProductId={_ProductId.ToString()}");
            }
        }

        /// <summary>
        /// Gets the trace prefix for SPI_ProductId.
        /// This is often used as the prefix on log file names or in log entries.
        /// </summary>
        public string ProductTracePrefix
        {
            get
            {
                // Delegates to ProductTracePrefixFromId with the current SPI_ProductId.
                return ProductTracePrefixFromId(SPI_ProductId);
            }
        }

        /// <summary>
        /// Gets the Trace Prefix based upon ProductIds passed in.
        /// </summary>
        public string ProductTracePrefixFromId(ProductIds Id)
        {
            // Gives the short text used in log names. Ids of versions 8, 9 and 10 map to a
            // per-version prefix shared across product lines, and the four server-family ids share
            // one prefix. Every other id, including all version 7 ids, gets an empty string.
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
                    return "SS9";

                case ProductIds.SureSync10:
                case ProductIds.SyncLockStatus10:
                case ProductIds.SPIComService10:
                case ProductIds.SQLProtect10:
                    return "SS10";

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
        /// Shared application log for tasks without their own LogTaskId. It is created lazily by
        /// cSPILog and disposed at the end of Dispose.
        /// </summary>
        private SPILog m_SPILog = null;

        /// <summary>
        /// Fixed at construction from the ProgramId argument; there is no setter.
        /// </summary>
        private readonly SPIProgramIds _SPIProgramId;
        /// <summary>
        /// Program that is currently being run.
        /// This is used to associate traces with the appropriate programs
        /// </summary>
        public SPIProgramIds SPIProgramId
        {
            get
            {
                return _SPIProgramId;
            }
        }

        public enum SPIAppOption
        {
            None,
            Turbo,
        }

        /// <summary>
        /// SPI Options a sync can use to modify processing.
        /// </summary>
        public SPIAppOption SPIAppOptions { get; set; }

        /// <summary>
        /// Application specific use.
        /// </summary>
        public int SPIAppOptionInt1 { get; set; }

        /// <summary>
        /// Application specific use.
        /// </summary>
        public int SPIAppOptionInt2 { get; set; }

        /// <summary>
        /// A key for the current task.
        /// With AsyncLocal, returns a unique key for this task or thread.
        /// Without AsyncLocal, returns a unique key for this thread.
        /// </summary>
        public string CurrentTaskKey()
        {
            // Thread mode: the key is M followed by the managed thread id, so everything running
            // on one thread shares one TaskStatus. ReleaseInactiveThreads recognizes these keys by
            // the M prefix.
            if (!s_UseAsyncLocal)
            {
                return "M" + Environment.CurrentManagedThreadId.ToString();
            }
            else
            {
                // AsyncLocal mode: s_AsyncId travels with the ExecutionContext, so a child started
                // without SuppressFlow inherits its parent's id and key. A context without an id
                // draws the next number from s_LastExecutionId; Interlocked.Increment keeps two
                // threads from getting the same number.
                int id = s_AsyncId.Value;
                if (id == 0)
                {
                    id = Interlocked.Increment(ref s_LastExecutionId);
                    // Stored in the AsyncLocal, so later calls in this context, and in contexts
                    // that flow from it, return the same key.
                    s_AsyncId.Value = id;
                }

                // Managed thread 1 always gets the fixed key T1, whatever its execution id. The
                // first id seen there is remembered in s_T1ExecutionId for ExecuteAsyncFunction.
                // Example: a first call on a pool thread takes id 1 and yields E1, while thread 1
                // yields T1.
                if (Environment.CurrentManagedThreadId == 1)
                {
                    if (s_T1ExecutionId == 0)
                    {
                        s_T1ExecutionId = id;
                    }
                    return "T1";
                }
                else
                {
                    return "E" + id.ToString();
                }
            }
        }

        /// <summary>
        /// An incrementing id for executions.
        /// </summary>
        private static int s_LastExecutionId;

        /// <summary>
        /// Execution id for thread1.
        /// </summary>
        private int s_T1ExecutionId;

        /// <summary>
        /// Chooses the key scheme of CurrentTaskKey for the whole process. Entries created before a
        /// change stay under keys the new scheme never produces, so they are reached again only by
        /// pruning or Dispose.
        /// </summary>
        public static bool s_UseAsyncLocal = true;
        /// <summary>
        /// Per-execution-context id; 0 means no id has been assigned in this context yet.
        /// </summary>
        static AsyncLocal<int> s_AsyncId = new AsyncLocal<int>();

        /// <summary>
        /// Gets a diplay of the current thread ID.
        /// </summary>
        public string ThreadIdDisplay()
        {
            // On Windows this shows the OS thread id with the managed id in parentheses. The task
            // id is added only when running inside a Task.
            string returnedString;
            if (IsWindows)
            {
                returnedString = $"ThreadId={GetCurrentThreadId()}({Environment.CurrentManagedThreadId})";
            }
            else
            {
                returnedString = $"ThreadId={Environment.CurrentManagedThreadId}";
            }

            if (Task.CurrentId.HasValue)
            {
                returnedString += $", TaskId={Task.CurrentId.Value}";
            }

            return returnedString;
        }

        /// <summary>
        /// Machine CPU usage percentage, as measured by the last TraceCPUUsageForProcess.
        /// </summary>
        public double MachineCPUPercent { get; set; }

        /// <summary>
        /// Converts UTC time to Local time. Retains Zero Default date.
        /// </summary>
        /// <param name="UTCTime"></param>
        /// <returns></returns>
        public DateTime SPI_UTCtoLocalTime(ref DateTime UTCTime)
        {
            // The two sentinel dates are returned unchanged, so an empty value does not shift by
            // the time-zone offset. The ref parameter is never written.
            if (UTCTime == DateZero || UTCTime == DBDateZero)
            {
                return UTCTime;
            }
            else
            {
                // SpecifyKind makes the input count as UTC even if its Kind says Local. In that
                // case ToLocalTime would otherwise return the value unchanged.
                return DateTime.SpecifyKind(UTCTime, DateTimeKind.Utc).ToLocalTime();
            }
        }

        /// <summary>
        /// Convert Local time to UTC. Retains Zero Default date.
        /// </summary>
        /// <param name="LocalTime"></param>
        /// <returns></returns>
        public DateTime SPI_LocalTimeToUTC(ref DateTime LocalTime)
        {
            if (LocalTime == DateZero || LocalTime == DBDateZero)
            {
                return LocalTime;
            }
            else
            {
                // SpecifyKind makes the input count as local even if its Kind says Utc. In that
                // case ToUniversalTime would otherwise return the value unchanged.
                return DateTime.SpecifyKind(LocalTime, DateTimeKind.Local).ToUniversalTime();
            }
        }

        /// <summary>
        /// Take a number of seconds and represent it as days?hh:mm:ss
        /// </summary>
        /// <param name="Duration"></param>
        /// <param name="ShowDays"></param>
        /// <param name="ShowSeconds"></param>
        /// <param name="ShowMilliSeconds"></param>
        public string SPI_FormatDuration(double Duration, bool ShowDays = false, bool ShowSeconds = true, bool ShowMilliSeconds = false)
        {
            // Builds the text from whole units peeled off Duration, separated by the UI culture's
            // time separator. Example with ShowDays and 90061 seconds: 1 day, then 3661 left gives
            // 01 hours, 61 left gives 01 minutes, and 1 left gives 01 seconds, so 1:01:01:01.
            // Without ShowDays the same input gives 25:01:01.
            var result = new StringBuilder(128);
            double Days;

            // Both operands are always evaluated because & does not short-circuit, which is
            // harmless here. Exactly 86400 seconds is not above the limit, so it shows as 24
            // hours.
            if (Duration > 86400.0 & ShowDays)
            {
                Days = (int)(Duration / 86400.0);
                result.Append(Days.ToString("n0"));
                result.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                Duration -= Days * 86400.0;
                double Hours = (int)(Duration / 3600.0);
                result.Append(Hours.ToString("00"));
                Duration -= Hours * 3600.0;
            }
            else
            {
                double Hours = (int)(Duration / 3600.0);
                // Without days the hour part has no upper bound and uses group separators, e.g.
                // 1,234 for very long durations.
                result.Append(Hours.ToString("#,##0"));
                Duration -= Hours * 3600.0;
            }

            result.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
            double Minutes = (int)(Duration / 60.0);
            result.Append(Minutes.ToString("00"));
            Duration -= Minutes * 60.0;

            if (ShowMilliSeconds)
            {
                result.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                // The remaining seconds keep their fraction here. ShowMilliSeconds wins over
                // ShowSeconds.
                result.Append(Duration.ToString("00.000"));
            }
            else if (ShowSeconds)
            {
                result.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                // Format 00 rounds rather than truncates, so 59.6 remaining seconds shows as 60.
                result.Append(Duration.ToString("00"));
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns Drive/Path part of a full path 
        /// C:\Folderxx\Filexxx.txt returns C:\Folderxx  
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="BackSlashAtEnd"></param>
        public string SPI_GetDirFromPath(string Path, bool BackSlashAtEnd = false)
        {
            // A null Path throws here. Leading and trailing spaces are ignored, and a blank path
            // gives the root separator or an empty string.
            string Format = Path.Trim(' ');
            if (string.IsNullOrWhiteSpace(Format))
            {
                if (BackSlashAtEnd)
                {
                    return @"\";
                }
                else
                {
                    return "";
                }
            }

            int Lowest;
            // Lowest is the 1-based position a separator must reach to count as the directory
            // split, so the root of a UNC share or drive is never cut. For
            // \\server\share\dir\f.txt the first search finds the slash after server and the
            // second the one after share, giving 15. The last slash, at 19, passes, and the result
            // is \\server\share\dir.
            if (Format.StartsWith(@"\\"))
            {
                Lowest = Format.IndexOf(@"\", 2) + 1;
                if (Lowest > 0)
                {
                    Lowest = Format.IndexOf(@"\", Lowest) + 1;
                    if (Lowest == 0)
                    {
                        // A share without a trailing separator, such as \\server\share, gets a
                        // limit past its end. No split is then allowed and the whole path is
                        // returned.
                        Lowest = Format.Length + 1;
                    }
                }
            }
            else if (Format.Length > 1 && Format.Substring(1, 1) == ":")
            {
                // For a drive path such as C:\x.txt, the separator after C: is at position 3,
                // which is allowed. The directory is then C:, or C:\ with BackSlashAtEnd.
                Lowest = 3;
            }
            else
            {
                Lowest = 1;
            }

            // Forward slashes count only when the path has no backslash at all.
            int LastSlash = Format.LastIndexOf(@"\") + 1;
            if (LastSlash == 0)
            {
                LastSlash = Format.LastIndexOf("/") + 1;
            }

            if (LastSlash < Lowest)
            {
                LastSlash = 0;
            }

            string GetDirFromPath;

            if (LastSlash > 0)
            {
                // A bare drive root of three characters keeps its backslash, so C:\ is not reduced
                // to C:.
                if (BackSlashAtEnd || (Format.Length == 3 && Format.Substring(1, 1) == ":"))
                {
                    GetDirFromPath = Format.Substring(0, LastSlash);
                }
                else
                {
                    GetDirFromPath = Format.Substring(0, LastSlash - 1);
                }
            }
            else if (BackSlashAtEnd)
            {
                // With no usable separator, e.g. a plain file name, the input itself is returned
                // as if it were a folder.
                GetDirFromPath = Format + @"\";
            }
            else
            {
                GetDirFromPath = Format;
            }

            return GetDirFromPath;
        }

        /// <summary>
        /// Returns file name part of a full path string, this does not include the extension.
        /// For example, if Path = "xxx.replaced1.fff", this will return "xxx.replaced1".
        /// </summary>
        /// <param name="File"></param>
        public string SPI_GetFileNameFromFile(string File)
        {
            // Cuts at the last dot anywhere in the string, so a dot inside a folder name counts
            // when the file name has none. Input with no dot is returned unchanged.
            int Index = File.LastIndexOf(".") + 1;
            string FileName;
            if (Index == 0)
            {
                FileName = File;
            }
            else
            {
                FileName = File.Substring(0, Index - 1);
            }

            return FileName;
        }

        public string SPI_GetExtFromFile(string FileName)
        {
            // Names shorter than three characters never get an extension here.
            string Ext = "";
            int L = FileName.Length;
            if (L < 3)
            {
                return Ext;
            }

            // Dot is the 1-based position of the last dot. A value of 0 means there is none and L
            // means it is the final character; both give an empty extension. For a.txt, L is 5 and
            // Dot is 2, so the start index L minus (L minus Dot) is 2 and the result is txt.
            int Dot = FileName.LastIndexOf(".") + 1;
            if (Dot == L || Dot == 0)
            {
                return Ext;
            }

            return FileName.Substring(FileName.Length - (L - Dot));
        }

        /// <summary>
        /// Reports File name part of a full path
        /// </summary>
        /// <param name="Path"></param>
        public string SPI_GetFileFromPath(string Path)
        {
            string FileFromPath = "";
            // A null Path throws here and a blank one gives an empty name. Only a string of the
            // exact shape X:\ counts as a drive root below; a single-character path gives an empty
            // remainder and continues.
            string Format = Path.Trim(' ');
            if (string.IsNullOrWhiteSpace(Format))
            {
                return FileFromPath;
            }

            // Root Drive has no filepath.
            if (Format.Substring(1) == @":\")
            {
                return FileFromPath;
            }

            // Ignore closing backslash.
            if (Format.Substring(Format.Length - 1) == @"\")
            {
                // A trailing backslash is dropped first, so C:\dir\ returns dir rather than an
                // empty name. A trailing forward slash is not dropped.
                Format = Format.Substring(0, Format.Length - 1);
            }

            // A backslash takes precedence; a forward slash is used only when no backslash is
            // present, so a/b\c returns c.
            int LastSlash = Format.LastIndexOf(@"\") + 1;
            if (LastSlash == 0)
            {
                LastSlash = Format.LastIndexOf("/") + 1;
            }

            // File part of path included in the path.
            if (LastSlash > 0)
            {
                FileFromPath = Format.Substring(LastSlash, Format.Length - LastSlash);
            }
            else
            {
                // With no separator, the whole trimmed input is the file name.
                FileFromPath = Format;
            }

            return FileFromPath;
        }

        /// <summary>
        /// Append a backslash to the end of a path unless it already exists, then return the new string.
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="DirSep"></param>
        public string SPI_BackslashAtEnd(string Path, string DirSep = @"\")
        {
            string result;
            // An empty or blank path becomes just the separator.
            if (string.IsNullOrWhiteSpace(Path))
            {
                result = DirSep;
            }
            else if (Path.Substring(Path.Length - 1) == "/" || Path.Substring(Path.Length - 1) == @"\" || Path.Substring(Path.Length - 1) == DirSep)
            {
                // Either slash, or the given DirSep, already ends the path. So C:\x\ is returned
                // unchanged, while C:\x becomes C:\x\.
                result = Path;
            }
            else
            {
                result = Path + DirSep;
            }
            return result;
        }

        /// <summary>
        /// Remove a forward or backward slash from the end of a path.
        /// </summary>
        /// <param name="Path"></param>
        public string SPI_NoBackslashAtEnd(string Path, string RootDelimiter = "")
        {
            // Blank or null input returns an empty string.
            if (string.IsNullOrWhiteSpace(Path))
            {
                return "";
            }

            string result;
            string LastChar = Path.Substring(Path.Length - 1);
            // Only one trailing slash of either kind is removed, so C:\a followed by two
            // backslashes still ends in one backslash.
            if (LastChar == "/" || LastChar == @"\")
            {
                result = Path.Substring(0, Path.Length - 1);
            }
            else
            {
                result = Path;
            }

            // RootDelimiter keeps roots intact: if removing the slash left no RootDelimiter in the
            // result, it is put back. With RootDelimiter \, C:\ becomes C: and then C:\ again,
            // while C:\a\ becomes C:\a.
            if (!string.IsNullOrWhiteSpace(RootDelimiter))
            {
                if (Path.StartsWith("FTP://", StringComparison.OrdinalIgnoreCase))
                {
                    RootDelimiter = "/";
                }
                if (result.IndexOf(RootDelimiter) + 1 == 0)
                {
                    result += RootDelimiter;
                }
            }

            return result;
        }

        /// <summary>
        /// Extracts the first delimited value from InputStr, removes it and its delimiter from InputStr, then returns the value.
        /// Quoted values may contain the delimiter; doubled quotes within them become single quotes.
        /// </summary>
        /// <param name="InputStr"></param>
        /// <param name="Delimiter"></param>
        public string SPI_ParseDelimitedString(ref string InputStr, string Delimiter = ",")
        {
            // For a space delimiter the input is trimmed first, so leading or trailing spaces do
            // not produce empty values.
            if (Delimiter == " ")
            {
                InputStr = InputStr.Trim(' ');
            }

            // When nothing is left to parse, both the value and the remaining input become empty.
            // This lets callers loop until InputStr is empty.
            if (string.IsNullOrWhiteSpace(InputStr))
            {
                InputStr = "";
                return "";
            }

            // Unless lines are the delimiter, line breaks become semicolon-space, so a multi-line
            // input is parsed as a single line.
            if (Delimiter != Environment.NewLine)
            {
                InputStr = InputStr.Replace(Environment.NewLine, "; ");
            }

            int Loop;
            bool InString = false;
            int DelimLen = Delimiter.Length;

            int InLen = InputStr.Length;
            // Loop is a 1-based position, scanned up to the last place a whole delimiter fits, and
            // a delimiter ends the value only outside quotes. Example for "a,b",c: the quote at 1
            // opens, the comma at 3 is skipped, the quote at 5 closes because the next character
            // is not a quote, and the comma at 6 stops the scan.
            for (Loop = 1; Loop <= InLen - DelimLen + 1; Loop++)
            {
                if (InputStr.Substring(Loop - 1, DelimLen) == Delimiter && !InString)
                {
                    break;
                }

                if (InputStr.Substring(Loop - 1, 1) == "\"")
                {
                    if (!InString)
                    {
                        InString = true;
                    }
                    else
                    {
                        // Inside quotes, a quote followed by another quote is an escaped quote:
                        // Loop skips the second one and the string stays open. Otherwise the quote
                        // closes the string.
                        if (Loop < InputStr.Length)
                        {
                            if (InputStr.Substring(Loop, 1) == "\"")
                            {
                                Loop++;
                            }
                            else
                            {
                                InString = !InString;
                            }
                        }
                        else
                        {
                            // A quote in the last position closes the string.
                            InString = false;
                        }
                    }
                }
            }

            // Everything before the stopping position is the value; in the example this is "a,b",
            // quotes included.
            string Data = Left(InputStr, Loop - 1);

            // The scan ran past the last possible delimiter position, so no delimiter was found
            // and the whole input is the value.
            if (Loop > InLen - DelimLen + 1)
            {
                Data = InputStr;
            }

            // The value and its delimiter are removed from the input; in the example the input
            // becomes c. When no delimiter was found, the start lies past the end and Mid returns
            // an empty string.
            InputStr = Mid(InputStr, Loop + DelimLen, 0);

            // A value fully enclosed in quotes loses them, and doubled quotes inside become single
            // ones. So "a,b" returns a,b, and a pair of quotes alone returns an empty string.
            if (Left(Data, 1) == "\"" && Data.Length > 1 && Right(Data, 1) == "\"")
            {
                if (Data.Length == 2)
                {
                    Data = "";
                }
                else
                {
                    Data = Mid(Data, 2, Data.Length - 2).Replace("\"\"", "\"");
                }
            }

            return Data;
        }

        /// <summary>
        /// Truncates the string at the first occurance of ChrW(0).
        /// </summary>
        /// <param name="CString"></param>
        public static string SPI_CstrToVBstr(string CString)
        {
            // strlength is the 1-based position of the first NUL, or 0 when there is none. For ab
            // followed by a NUL and cd, the result is ab. A null argument throws.
            int strlength = CString.IndexOf('\0') + 1;
            string result;
            if (strlength > 0)
            {
                result = CString.Substring(0, strlength - 1);
            }
            else
            {
                result = CString;
            }
            return result;
        }

        public decimal SPI_Round(decimal Value, int Decimals)
        {
            decimal SPI_Round;
            // Scales by a power of ten, rounds through Convert.ToInt32 and scales back.
            // Convert.ToInt32 rounds halves to even, so 0.125 at 2 decimals becomes 12.5, then 12,
            // then 0.12. The scaled value must fit an Int32, otherwise OverflowException is
            // thrown.
            if (Decimals >= 0)
            {
                SPI_Round = (decimal)(Convert.ToInt32((double)Value * Math.Pow(10.0, Decimals)) / Math.Pow(10.0, Decimals));
            }
            else
            {
                // Negative Decimals round to tens, hundreds and so on: 1234 with -2 becomes 12.34,
                // then 12, then 1200.
                SPI_Round = (decimal)(Convert.ToInt32((double)Value / Math.Pow(10.0, -Decimals)) * Math.Pow(10.0, -Decimals));
            }

            return SPI_Round;
        }

        public string SPI_GetLogonId()
        {
            return Environment.UserName;
        }

        public static long SPI_IntegersToLong(uint HighInt, uint LowInt)
        {
            // Concatenates the two 32-bit halves, so (1, 2) gives 4294967298. The uint low half
            // needs no masking because it never sign-extends. A high half above 0x7FFFFFFF gives a
            // negative long.
            return ((long)HighInt << 32) | LowInt;
        }

        /// <summary>
        /// Waits Milliseconds, then (when ForceGC) collects garbage and waits for the finalizers.
        /// </summary>
        public void PauseForceGCWait(int Milliseconds, bool ForceGC)
        {
            System.Threading.Thread.Sleep(Milliseconds);
            // WaitForPendingFinalizers after Collect lets the finalizers of the objects just
            // collected run before the method returns.
            if (ForceGC)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        public static long SPI_IntegersToLong(int HighInt, int LowInt)
        {
            // Determine Low Int value and bias as appropriate. 
            long Low;
            // A negative LowInt would sign-extend to all ones in the upper half and wipe out
            // HighInt when or-ed. So its 31 low bits are kept and bit 31 is set in the long
            // instead. Example: HighInt 0 with LowInt -1 gives 0xFFFFFFFF, i.e. 4294967295.
            if (LowInt < 0)
            {
                // Decode Negative Integer
                Low = (uint)(LowInt & 0x7FFFFFFF);
                Low |= 0x80000000;
            }
            else
            {
                Low = LowInt;
            }

            // Move the High Int Value into Proper Place.
            return (((long)HighInt) << 32) | Low;
        }

        /// <summary>
        /// Inverse of SPI_IntegersToLong. The arithmetic shift gives the upper 32 bits as a signed
        /// value, and the masked lower half is reinterpreted as an int. Example: 4294967295 splits
        /// into HighInt 0 and LowInt -1.
        /// </summary>
        public static void SPI_LongToIntegers(ref int HighInt, ref int LowInt, long LongValue)
        {
            // Get out Low Order Value
            long ValHi = LongValue >> 32;
            if (ValHi > 0x7FFFFFFF)
            {
                HighInt = unchecked((int)((ValHi & 0x7FFFFFFF) | 0x80000000));
            }
            else
            {
                HighInt = unchecked((int)ValHi);
            }

            // Convert to Unsigned by trimming off high bits.
            long ValLow = LongValue & 0xFFFFFFFF;
            // Values with bit 31 set come back as negative ints, so the two halves carry exactly
            // the bits of the long.
            if (ValLow > 0x7FFFFFFF)
            {
                LowInt = unchecked((int)((ValLow & 0x7FFFFFFF) | 0x80000000));
            }
            else
            {
                LowInt = unchecked((int)ValLow);
            }
        }

        /// <summary>
        /// To convert a byte count to a string like 123.5MB.
        /// </summary>
        /// <param name="NumBytes"></param>
        public string SPI_FormatByteCount(Int64 NumBytes, bool IsDir = false, bool IsDrive = false, bool ExplorerRules = false)
        {
            return FormatByteCount(NumBytes, IsDir, IsDrive, ExplorerRules);
        }
        public static string FormatByteCount(Int64 NumBytes, bool IsDir = false, bool IsDrive = false, bool ExplorerRules = false)
        {
            string ByteCountStr = "";
            // Directories never show a size.
            if (IsDir)
            {
                return "";
            }

            if (IsDrive)
            {
                // Drive sizes: from 1 GiB, one decimal of GB; from 4 MiB, whole MB; from 1 MiB,
                // one decimal of MB; from 1 KiB, whole KB; below that, whole bytes. All units are
                // powers of 1024, and numbers use the current culture's separators.
                if (NumBytes >= (Int64)1024 * 1024 * 1024)
                {
                    ByteCountStr = string.Format("{0:n1}GB", NumBytes / 1024.0 / 1024.0 / 1024.0);
                }
                else if (NumBytes >= (Int64)1024 * 1024 * 4)
                {
                    ByteCountStr = string.Format("{0:n0}MB", NumBytes / 1024.0 / 1024.0);
                }
                else if (NumBytes >= (Int64)1024 * 1024)
                {
                    ByteCountStr = string.Format("{0:n1}MB", NumBytes / 1024.0 / 1024.0);
                }
                else if (NumBytes >= 1024)
                {
                    ByteCountStr = string.Format("{0:n0}KB", NumBytes / 1024.0);
                }
                else
                {
                    ByteCountStr = string.Format("{0:n0}B", NumBytes);
                }
            }
            else
            {
                // File sizes: ExplorerRules skips GB and MB, so every size is shown in KB. Without
                // it, 1610612736 bytes gives 1.5GB.
                if (NumBytes >= (Int64)1024 * 1024 * 1024 && !ExplorerRules)
                {
                    ByteCountStr = string.Format("{0:n1}GB", NumBytes / 1024.0 / 1024.0 / 1024.0);
                }
                else if (NumBytes >= (Int64)1024 * 1024 && !ExplorerRules)
                {
                    ByteCountStr = string.Format("{0:n1}MB", NumBytes / 1024.0 / 1024.0);
                }
                else
                {
                    // KB here rounds up: 1 byte gives 1KB, 1025 bytes gives 2KB, and 0 gives 0KB.
                    ByteCountStr = string.Format("{0:n0}KB", (int)((NumBytes + 1023) / 1024.0));
                }
            }

            return ByteCountStr;
        }

        public bool SPI_IsWin2003()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // True for version 5.2 or higher on the NT platform; 5.0 and 5.1 are excluded.
            bool result = osInfo.Platform == PlatformID.Win32NT && !(osInfo.Version.Major < 5);
            if (result && osInfo.Version.Major == 5 && osInfo.Version.Minor < 2)
            {
                result = false;
            }

            return result;
        }

        public bool SPI_IsVista()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // True for any NT version with major 6 or higher.
            return osInfo.Platform == PlatformID.Win32NT && !(osInfo.Version.Major < 6);
        }

        public bool SPI_IsWin7()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // True for a major above 6, or 6 with a minor of at least 1.
            return osInfo.Platform == PlatformID.Win32NT && (osInfo.Version.Major > 6 || (osInfo.Version.Major == 6 && !(osInfo.Version.Minor < 1)));
        }

        public bool IsWin8()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // True for a major above 6, or 6 with a minor of at least 2.
            return osInfo.Platform == PlatformID.Win32NT && (osInfo.Version.Major > 6 || (osInfo.Version.Major == 6 && !(osInfo.Version.Minor < 2)));
        }

        public bool IsWin10()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // True for a major of 10 or higher.
            return osInfo.Platform == PlatformID.Win32NT && (osInfo.Version.Major >= 10);
        }

        public string GetOperatingSystemName(int VersionMajor = 0, int VersionMinor = 0, bool IsWorkstation = false)
        {
            // A zero major means the running OS; both parts are then read from Environment,
            // ignoring any minor passed in. IsWorkstation defaults to false, so the server names
            // are used unless told otherwise.
            if (VersionMajor == 0)
            {
                VersionMajor = Environment.OSVersion.Version.Major;
                VersionMinor = Environment.OSVersion.Version.Minor;
            }

            string result;

            // Any major above 10, and 10 with a nonzero minor, get an open-ended name with a plus
            // sign.
            if (VersionMajor > 10)
            {
                if (IsWorkstation)
                {
                    result = "Windows 10+";
                }
                else
                {
                    result = "Server 2016+";
                }
            }
            else if (VersionMajor == 10)
            {
                if (VersionMinor == 0)
                {
                    if (IsWorkstation)
                    {
                        result = "Windows 10 or later";
                    }
                    else
                    {
                        result = "Server 2016 or later";
                    }
                }
                else
                {
                    if (IsWorkstation)
                    {
                        result = "Windows 10+";
                    }
                    else
                    {
                        result = "Server 2016+";
                    }
                }
            }
            else if (VersionMajor == 6)
            {
                switch (VersionMinor)
                {
                    case 0:
                        if (IsWorkstation)
                        {
                            result = "Vista";
                        }
                        else
                        {
                            result = "Server 2008";
                        }
                        break;
                    case 1:
                        if (IsWorkstation)
                        {
                            result = "Windows 7";
                        }
                        else
                        {
                            result = "Server 2008 R2";
                        }
                        break;
                    case 2:
                        if (IsWorkstation)
                        {
                            result = "Windows 8";
                        }
                        else
                        {
                            result = "Server 2012";
                        }
                        break;
                    case 3:
                        if (IsWorkstation)
                        {
                            result = "Windows 8.1";
                        }
                        else
                        {
                            result = "Server 2012 R2";
                        }
                        break;
                    default:
                        if (IsWorkstation)
                        {
                            result = "Windows 8.1+";
                        }
                        else
                        {
                            result = "Server 2012 R2+";
                        }
                        break;
                }
            }
            else if (VersionMajor == 5)
            {
                switch (VersionMinor)
                {
                    case 0:
                        if (IsWorkstation)
                        {
                            result = "Windows 2000 Workstation";
                        }
                        else
                        {
                            result = "Server 2000";
                        }
                        break;
                    case 1:
                        if (IsWorkstation)
                        {
                            result = "Windows XP";
                        }
                        else
                        {
                            result = "Unknown";
                        }
                        break;
                    case 2:
                        if (IsWorkstation)
                        {
                            // Version 5.2 as a workstation is named only on a 64-bit system.
                            if (Is_x64)
                            {
                                result = "Windows XP";
                            }
                            else
                            {
                                result = "Unknown";
                            }
                        }
                        else
                        {
                            result = "Server 2003";
                        }
                        break;
                    default:
                        result = "Unknown";
                        break;
                }
            }
            else
            {
                result = "Unknown";
            }
            // Is_x64 appends the suffix to every result, Unknown included; e.g. 6.1 as a
            // workstation becomes Windows 7 x64.
            if (Is_x64)
            {
                result += " x64";
            }

            return result;
        }

        public int SPI_WinMajor()
        {
            return Environment.OSVersion.Version.Major;
        }

        public int SPI_WinMinor()
        {
            return Environment.OSVersion.Version.Minor;
        }

        public static string SPI_HexStringFromBytes(byte[] InputBytes)
        {
            return DisplayHexFromBytes(InputBytes);
        }

        public static string DisplayHexFromBytes(byte[] InputBytes)
        {
            var Result = new StringBuilder(512);
            // Writes two lowercase hex digits per byte with no separators, so 0x0A, 0xFF gives
            // 0aff. A null array throws.
            for (int Loop = 0; Loop < InputBytes.Length; Loop++)
            {
                Result.Append(string.Format("{0:x2}", InputBytes[Loop]));
            }

            return Result.ToString();
        }

        public static string DisplayHexFromBytes(ArraySegment<byte> InputBytes, int BytesPerLine = 32)
        {
            StringBuilder Result = new StringBuilder(512);

            // Walks only the segment's window of the underlying array, BytesPerLine bytes per
            // line, and ends every line, the last one too, with a line break. For 40 bytes at 32
            // per line this gives a line of 64 hex digits and a line of 16.
            int endPointer = InputBytes.Offset + InputBytes.Count - 1;
            for (int curPointer = InputBytes.Offset; curPointer <= endPointer; )
            {
                int NumBytes = endPointer + 1 - curPointer;
                // BytesPerLine must be at least 1, because curPointer advances only by the bytes
                // written in each pass.
                if (NumBytes > BytesPerLine)
                {
                    NumBytes = BytesPerLine;
                }

                for (int loop = 1; loop <= NumBytes; loop++)
                {
                    Result.Append(string.Format("{0:x2}", InputBytes.Array[curPointer]));
                    curPointer++;
                }

                Result.Append(Environment.NewLine);
            }

            return Result.ToString();
        }

        /// <summary>
        /// Converts a ByteCount in a string like "256GB" into 256*1024*1024*1024 returned in NumBytes
        /// </summary>
        /// <param name="ByteStr"></param>
        /// <param name="NumBytes"></param>
        public bool SPI_StringToByteCount(string ByteStr, ref decimal NumBytes)
        {
            int NumPowers = 0;
            bool SPI_StringToByteCount = false;
            // Upper-casing makes the suffixes case-insensitive. A null ByteStr throws.
            ByteStr = ByteStr.ToUpper().Trim(' ');

            // Two-letter suffixes are tested before single letters, so KB is not read as a bare B.
            // Example: 1.5 GB loses GB, is trimmed to 1.5 and becomes 1.5 times 1024 cubed,
            // 1610612736. 10K becomes 10240, and 512 bytes has BYTES removed and stays 512.
            switch (ByteStr.Length >= 2 ? ByteStr.Substring(ByteStr.Length - 2) : ByteStr)
            {
                // Convert K, M or G into KB, MB or GB
                case "GB":
                    NumPowers = 3;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "MB":
                    NumPowers = 2;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "KB":
                    NumPowers = 1;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                default:
                    switch (ByteStr.Length >= 1 ? ByteStr.Substring(ByteStr.Length - 1) : ByteStr)
                    {
                        case "G":
                            NumPowers = 3;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "M":
                            NumPowers = 2;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "K":
                            NumPowers = 1;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "B":
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        default:
                            if (ByteStr.EndsWith("BYTES"))
                            {
                                ByteStr = ByteStr.Substring(0, ByteStr.Length - 5);
                            }
                            break;
                    }
                    break;
            }

            ByteStr = ByteStr.Trim(' ');
            decimal TempNumBytes;
            // Parsed with the current culture. On failure NumBytes is left untouched and the
            // method returns false.
            if (decimal.TryParse(ByteStr, out TempNumBytes))
            {
                NumBytes = TempNumBytes * (decimal)Math.Pow(Convert.ToDouble(1024), NumPowers);
                SPI_StringToByteCount = true;
            }

            return SPI_StringToByteCount;
        }

        // Overloaded with the NumBytes parm as an Int64 vs. decimal
        public bool SPI_StringToByteCount(string ByteStr, ref Int64 NumBytes)
        {
            int NumPowers = 0;
            bool SPI_StringToByteCount = false;
            ByteStr = ByteStr.ToUpper().Trim(' ');

            switch (ByteStr.Length >= 2 ? ByteStr.Substring(ByteStr.Length - 2) : ByteStr)
            {
                // Convert K, M or G into KB, MB or GB
                case "GB":
                    NumPowers = 3;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "MB":
                    NumPowers = 2;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "KB":
                    NumPowers = 1;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                default:
                    switch (ByteStr.Length >= 1 ? ByteStr.Substring(ByteStr.Length - 1) : ByteStr)
                    {
                        case "G":
                            NumPowers = 3;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "M":
                            NumPowers = 2;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "K":
                            NumPowers = 1;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "B":
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        default:
                            if (ByteStr.EndsWith("BYTES"))
                            {
                                ByteStr = ByteStr.Substring(0, ByteStr.Length - 5);
                            }
                            break;
                    }
                    break;
            }

            ByteStr = ByteStr.Trim(' ');
            decimal TempNumBytes;
            if (decimal.TryParse(ByteStr, out TempNumBytes))
            {
                // The multiplier is an exact Int64 power of 1024, and the decimal product is cast
                // to Int64, which drops any fraction: 1.7K gives 1740. A product beyond the Int64
                // range makes the cast throw OverflowException.
                NumBytes = (Int64)(Convert.ToDecimal(TempNumBytes) * Convert.ToInt64(Math.Pow(Convert.ToDouble(1024), NumPowers)));
                SPI_StringToByteCount = true;
            }

            return SPI_StringToByteCount;
        }

        /// <summary>
        /// Converts a NumBytes (DataType=decimal) into a ByteCount in a string format
        /// </summary>
        /// <param name="NumBytes"></param>
        public string SPI_ByteCountToString(decimal NumBytes)
        {
            string bcString;

            // Same thresholds as FormatByteCount for files without ExplorerRules, except that
            // values under 1 KiB show as bytes and KB has no decimals. So 1500 gives 1KB.
            if (NumBytes >= (decimal)1024 * 1024 * (decimal)1024)
            {
                bcString = string.Format("{0:n1}GB", NumBytes / (decimal)1024 / (decimal)1024 / (decimal)1024);
            }
            else if (NumBytes >= (decimal)1024 * (decimal)1024)
            {
                bcString = string.Format("{0:n1}MB", NumBytes / (decimal)1024 / (decimal)1024);
            }
            else if (NumBytes >= (decimal)1024)
            {
                bcString = string.Format("{0:n0}KB", NumBytes / (decimal)1024);
            }
            else
            {
                bcString = string.Format("{0:n0}B", NumBytes);
            }

            return bcString;
        }

        public string SPI_ByteCountToString(Int64 NumBytes)
        {
            string bcString;

            // Int64 version of the same rule, computed in double.
            if (NumBytes >= (Int64)1024 * 1024 * 1024)
            {
                bcString = string.Format("{0:n1}GB", NumBytes / 1024.0 / 1024.0 / 1024.0);
            }
            else if (NumBytes >= (Int64)1024 * 1024)
            {
                bcString = string.Format("{0:n1}MB", NumBytes / 1024.0 / 1024.0);
            }
            else if (NumBytes >= (Int64)1024)
            {
                bcString = string.Format("{0:n0}KB", NumBytes / 1024.0);
            }
            else
            {
                bcString = string.Format("{0:n0}B", NumBytes);
            }

            return bcString;
        }

        public FileStream SPI_FileLockSet(string Path)
        {
            int MyTraceStackIndex = 0;

            FileStream LockHandle = null;
            try
            {
                MyTraceStackIndex = SPIEnter("SPIBase.SPI_FileLockSet");
                // Creating the file with FileShare.Read and DeleteOnClose makes the lock file
                // exist only while the returned stream is open. No other process can open it for
                // writing, and disposing the stream removes it. The caller owns the stream and
                // releases the lock by disposing it.
                LockHandle = new FileStream(Path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 16, FileOptions.DeleteOnClose);
                cSPILog.InsertMsg("SPI_FileLockSet Locked Path=" + Path, lockIt: true);
            }
            catch (DirectoryNotFoundException exc)
            {
                // A missing lock folder is a job failure and is thrown as an SPIException.
                var SPIErr = new SPIException("", exc);

                if (!SPI_MsgEnabled)
                {
                    SPIErr.SetMessage("Unable to access lock folder. Path=" + Path);
                }
                else
                {
                    SPIErr.SetMessage("Unable to access lock folder. Path=" + Path);
                }

                SPIErr.EventCategory = EventCategory.NotFound;
                SPIErr.EventSeverity = EventSeverity.Event_JobFail;
                throw SPIErr;
            }
            catch (IOException exc)
            {
                // Any other IOException, typically the file already being held, is recorded and
                // the method returns null. A null result therefore means the lock was not
                // obtained.
                SPI_ErrAttach(0, "SPI_FileLockSet Unable to lock Path=" + Path, Exception: exc);
            }
            catch (Exception exc)
            {
                // Any other exception is recorded and rethrown.
                SPI_ErrAttach(0, Exception: exc);
                throw;
            }
            finally
            {
                SPIExit(MyTraceStackIndex);
            }

            return LockHandle;
        }

        public void SPI_SleepRandom(int MinDuration, int MaxDuration)
        {
            // Random.Next excludes the upper bound, so the sleep is at least MinDuration and less
            // than MaxDuration milliseconds. A MaxDuration below MinDuration throws.
            Thread.Sleep(GetRandomNumber(MinDuration, MaxDuration));
        }

        /// <summary>
        /// This routine is called at the begining the routines with the call:
        /// MyTraceStackIndex = "variable name" + ".SPIEnter("RoutineName")
        /// </summary>
        /// <param name="RoutineName"></param>
        public int SPIEnter(string RoutineName, EnterExitTraceLevels Trace = EnterExitTraceLevels.Normal)
        {
            // The entry belongs to the current task's own stack, so tasks with different keys
            // never see each other's frames.
            TaskStatus ts = CurrentTaskStatus;
            ProgFlowStackEntry ProgFlowEntry = new ProgFlowStackEntry()
            {
                RoutineName = RoutineName,
                RoutineStopwatch = new Stopwatch(),
            };

            ProgFlowEntry.RoutineStopwatch.Start();

            // Normal inherits the caller's flag only when at least two frames are already on the
            // stack; with zero or one, the new frame traces. Values outside the three named levels
            // also trace.
            switch (Trace)
            {
                case EnterExitTraceLevels.Normal:
                    if (ts.ProgFlow.Count > 1)
                    {
                        ProgFlowEntry.TraceStack = ts.ProgFlow[ts.ProgFlow.Count - 1].TraceStack;
                    }
                    else
                    {
                        ProgFlowEntry.TraceStack = true;
                    }
                    break;

                case EnterExitTraceLevels.NoTracing:
                    ProgFlowEntry.TraceStack = false;
                    break;

                case EnterExitTraceLevels.ForceTracing:
                    ProgFlowEntry.TraceStack = true;
                    break;
                default:
                    ProgFlowEntry.TraceStack = true;
                    break;
            }

            if (cSPILog.LogIsActive && ProgFlowEntry.TraceStack)
            {
                cSPILog.InsertMsg("Enter " + RoutineName, lockIt: true);
            }

            // The returned value is the stack depth after the push, i.e. this frame's 1-based
            // position, and SPIExit uses it to unwind exactly to here. A call on an empty stack
            // returns 1, and a nested call returns 2.
            ts.ProgFlow.Add(ProgFlowEntry);
            int MyTraceStackIndex = ts.ProgFlow.Count;

            // Periodic pruning rides on ordinary traffic. It runs on whichever thread happens to
            // call SPIEnter after the deadline.
            if (DateTime.UtcNow > SPI_RoutinePush_NextThreadRelease)
            {
                SPI_RoutinePush_NextThreadRelease = DateTime.UtcNow.AddMinutes(7);
                ReleaseInactiveThreads();
            }

            return MyTraceStackIndex;
        }

        /// <summary>
        /// Marks or returns whether this procedure marked with SPIEnter should be traced as it is exited.
        /// True by inheritance from caller.
        /// </summary>
        public bool SPI_TraceStack
        {
            get
            {
                // Reads the top frame's flag. With no frames it reads false, and a write is
                // ignored.
                TaskStatus ts = CurrentTaskStatus;
                if (ts.ProgFlow.Count < 1)
                {
                    return false;
                }
                else
                {
                    return ts.ProgFlow[ts.ProgFlow.Count - 1].TraceStack;
                }
            }
            set
            {
                TaskStatus ts = CurrentTaskStatus;
                if (ts.ProgFlow.Count < 1)
                {
                    return;
                }

                // Changing the flag decides whether this frame's exit is logged and what
                // Normal-level callees inherit.
                ts.ProgFlow[ts.ProgFlow.Count - 1].TraceStack = value;
            }
        }

        /// <summary>
        /// This routine is called at the end the routines with the call:
        /// "variable nmae.SPIExit(MyTraceStackIndex)"
        /// </summary>
        /// <param name="RoutinePushLevel"></param>
        public void SPIExit(int RoutinePushLevel)
        {
            TaskStatus ts = CurrentTaskStatus;
            if (ts.ProgFlow.Count < 1)
            {
                return;
            }

            // An index of 0 means the top frame. The callers here pass 0 when SPIEnter did not get
            // to return an index.
            if (RoutinePushLevel == 0)
            {
                RoutinePushLevel = ts.ProgFlow.Count;
            }

            // An index outside the stack is logged together with the current stack and frame
            // names, and nothing is removed.
            if (RoutinePushLevel <= 0 || RoutinePushLevel > ts.ProgFlow.Count)
            {
                if (cSPILog.LogIsActive)
                {
                    StringBuilder shownProgflow = new StringBuilder(4096);
                    if (ts.ProgFlow.Count >= 1)
                    {
                        shownProgflow.Append(Environment.NewLine);
                        shownProgflow.Append("ProgFlow: ");

                        // A snapshot, as another thread of the task can change ProgFlow meanwhile
                        // (a slot it is clearing can show as null).
                        foreach (ProgFlowStackEntry EntryInList in ts.ProgFlow.ToArray())
                        {
                            shownProgflow.Append(Environment.NewLine);
                            shownProgflow.AppendFormat("    {0}", EntryInList?.RoutineName);
                        }
                    }
                    cSPILog.InsertMsg(
                        $"Invalid SPIExit index={RoutinePushLevel:n0}{Environment.NewLine}" +
                            StackTrace(true, 1) + shownProgflow.ToString(), lockIt: true);
                }

                return;
            }

            // Removes this frame and every frame above it, so a caller's SPIExit also unwinds
            // callees that left without calling theirs. Example: with four frames, SPIExit(2)
            // leaves only frame 1.
            ProgFlowStackEntry ProgFlowEntry = ts.ProgFlow[RoutinePushLevel - 1];
            ts.ProgFlow.RemoveRange(RoutinePushLevel - 1, ts.ProgFlow.Count - RoutinePushLevel + 1);

            // Only the frame being exited is timed and logged; frames discarded above it leave no
            // exit line.
            if (cSPILog.LogIsActive && ProgFlowEntry.TraceStack)
            {
                ProgFlowEntry.RoutineStopwatch.Stop();
                cSPILog.InsertMsg("Exit  " + ProgFlowEntry.RoutineName + " Dur=" + FormatDuration(ProgFlowEntry.RoutineStopwatch.Elapsed.TotalMilliseconds), lockIt: true);
            }
        }

        public int SPI_StackEntries
        {
            get { return CurrentTaskStatus.ProgFlow.Count; }
        }

        public bool SPI_VerifyEmptyRoutineTrace()
        {
            return (CurrentTaskStatus.ProgFlow.Count < 1);
        }

        /// <summary>
        /// Dump the SPIEnter,SPIExit memory in the case of errors or unexpected RoutineTrace state.
        /// Transmitted as part of what is put into the error logger.
        /// </summary>
        public string SPI_DumpRoutineTrace()
        {
            string routinetrace = "";

            TaskStatus ts = CurrentTaskStatus;
            if (ts.ProgFlow.Count > 0)
            {
                // Names are prepended from the top down, so they end up outermost first. Frames A,
                // B, C give A, B, C separated by comma-space once the leading separator is cut.
                for (int i = ts.ProgFlow.Count - 1; i >= 0; i--)
                {
                    routinetrace = ", " + ts.ProgFlow[i].RoutineName + routinetrace;
                }
                if (routinetrace.Substring(0, 2) == ", ")
                {
                    routinetrace = routinetrace.Substring(2);
                }
            }

            return routinetrace;
        }

        public string ThreadSessionId
        {
            get
            {
                return CurrentTaskStatus.SessionId;
            }
            set
            {
                // Stored per task; null is stored as an empty string.
                CurrentTaskStatus.SessionId = value ?? "";
            }
        }

        /// <summary>
        /// State kept per task key: trace frames, last error, session id, and the log this task
        /// writes to. It stays in m_TaskDictionary until ExitExecutionContext, pruning or Dispose
        /// removes it.
        /// </summary>
        private class TaskStatus
        {
            // LogTaskId and TaskKey are the only one used for all threads.
            public string TaskKey { get; set; }

            // This is for DumpMemory.
            public int ManagedThreadId { get; set; }

            // Thread id as reported by SPIThreadId, compared with the process's threads.
            public int OSThreadId { get; set; }

            // These are re-set when a thread goes to service another request.
            public string LogTaskId { get; set; }

            /// <summary>
            /// Stack of open SPIEnter frames, innermost last.
            /// </summary>
            public List<ProgFlowStackEntry> ProgFlow { get; set; }

            /// <summary>
            /// The task's current error, read and written by the SPIErr properties, SPI_ErrAttach,
            /// SPI_ErrRaise and SPI_ErrClear. It is never null once the entry is created.
            /// </summary>
            public SPIException TaskException { get; set; }

            /// <summary>
            /// The task log taken from m_TaskLogs when LogTaskId is set; null means the shared
            /// application log.
            /// </summary>
            public SPILog cSPILog { get; set; }

            /// <summary>
            /// Logs registered for this key through AddLogReference. ExitExecutionContext tells
            /// each one to release the key, and ReleaseInactiveTasks keeps the entry while any
            /// remain.
            /// </summary>
            public List<SPILog> AssociatedLogs { get; } = new List<SPILog>(4);

            public string SessionId { get; set; }
        }

        /// <summary>
        /// One per LogTaskId in m_TaskLogs: the shared log, its last access time for
        /// InactiveLogTaskIds, and the task keys currently writing to it.
        /// </summary>
        private class TaskLogStatus
        {
            public SPILog cSPILog;

            public DateTime LogTaskId_LastAccess;

            /// <summary>
            /// When the last key leaves this set, ExitExecutionContext or ReleaseInactiveTasks
            /// closes the log.
            /// </summary>
            public HashSet<string> TaskKeysUsingLog = new HashSet<string>();
        }

        /// <summary>
        /// One SPIEnter frame: the routine name, a stopwatch for elapsed time, and whether its exit
        /// is traced.
        /// </summary>
        class ProgFlowStackEntry
        {
            public Stopwatch RoutineStopwatch { get; set; }
            public string RoutineName { get; set; }
            public bool TraceStack { get; set; }
        }
        /// <summary>
        /// Both dictionaries are guarded by locking m_TaskDictionary. m_TaskLogs has no lock of its
        /// own, so every access to it must hold that lock.
        /// </summary>
        private Dictionary<string, TaskStatus> m_TaskDictionary = new Dictionary<string, TaskStatus>(256, StringComparer.Ordinal);
        private Dictionary<string, TaskLogStatus> m_TaskLogs = new Dictionary<string, TaskLogStatus>(256, StringComparer.Ordinal);

        /// <summary>
        /// Gets or creates the entry for CurrentTaskKey under the lock, so each key has exactly one
        /// TaskStatus.
        /// </summary>
        private TaskStatus CurrentTaskStatus
        {
            get
            {
                TaskStatus TaskStatus = null;

                // If a ThreadAbortException interrupts the lookup, the result is reset and the
                // loop tries again.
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
                                TaskStatus = new TaskStatus
                                {
                                    TaskKey = TaskKey,
                                    ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                                    OSThreadId = SPIThreadId,
                                    cSPILog = null,
                                    LogTaskId = "",
                                };
                                TaskStatus.SessionId = "";
                                TaskStatus.ProgFlow = new List<ProgFlowStackEntry>(16);
                                // A new entry starts with an empty session id, an empty stack and
                                // a fresh blank error, so the SPIErr properties never see null.
                                TaskStatus.TaskException = new SPIException(this, "", false, 0);
                                m_TaskDictionary.Add(TaskKey, TaskStatus);
                            }
                            else
                            {
                                // The thread id is refreshed on every access because a task can
                                // resume on a different thread. ReleaseInactiveThreads compares
                                // the OS thread id with the process's live threads.
                                TaskStatus.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
                                TaskStatus.OSThreadId = SPIThreadId;
                            }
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

        internal void AddLogReference(string TaskKey, SPILog Log)
        {
            // Does nothing when the key has no entry, so the key must have gone through
            // CurrentTaskStatus first.
            lock (m_TaskDictionary)
            {
                TaskStatus ts = null;
                if (m_TaskDictionary.TryGetValue(TaskKey, out ts))
                {
                    ts.AssociatedLogs.Add(Log);
                }
            }
        }

        internal void RemoveLogReference(string TaskKey, SPILog Log)
        {
            // Removes the first matching reference; an unknown key is ignored.
            lock (m_TaskDictionary)
            {
                TaskStatus ts = null;
                if (m_TaskDictionary.TryGetValue(TaskKey, out ts))
                {
                    ts.AssociatedLogs.Remove(Log);
                }
            }
        }

        public void ExitExecutionContext()
        {
            // Drops all state for the current key and is meant to run as the last step of a task.
            // A key with no entry does nothing.
            string TaskKey = CurrentTaskKey();
            string LogTaskIdToClose = null;
            List<SPILog> StaleLogs = null;
            lock (m_TaskDictionary)
            {
                TaskStatus ts = null;
                if (!m_TaskDictionary.TryGetValue(TaskKey, out ts))
                {
                    return;
                }

                // If this key was writing to a shared task log, it leaves that log's user set.
                // When it was the last user, the log is closed after the lock is released.
                if (!string.IsNullOrEmpty(ts.LogTaskId))
                {
                    TaskLogStatus tls = null;
                    if (m_TaskLogs.TryGetValue(ts.LogTaskId, out tls))
                    {
                        tls.TaskKeysUsingLog.Remove(TaskKey);

                        if (tls.TaskKeysUsingLog.Count == 0)
                        {
                            LogTaskIdToClose = ts.LogTaskId;
                        }
                    }
                }

                // The associated logs are copied and cleared under the lock, then notified outside
                // it, so slow log work does not block other tasks waiting on m_TaskDictionary.
                StaleLogs = new List<SPILog>(ts.AssociatedLogs);
                ts.AssociatedLogs.Clear();
            }

            foreach (SPILog log in StaleLogs)
            {
                if (log.LogIsActive)
                {
                    // The count printed is one less than the current size because this key is
                    // about to be removed.
                    log.InsertMsg(string.Format($"{nameof(ExitExecutionContext)} TaskKey={TaskKey}, m_TaskDictionary.Count={m_TaskDictionary.Count - 1}"));
                }

                log.TaskReleaseByKey(TaskKey);
            }

            // The entry is removed only after the logs have released the key.
            lock (m_TaskDictionary)
            {
                m_TaskDictionary.Remove(TaskKey);
            }

            if (!string.IsNullOrEmpty(LogTaskIdToClose))
            {
                LogTaskIdClose(LogTaskIdToClose);
            }
        }

        /// <summary>
        /// Per-log batch for ReleaseInactiveThreads: the log, whether to dispose it, and the keys
        /// of dead threads that used it.
        /// </summary>
        private class LogToRelease
        {
            public SPILog cLog;
            public bool DisposeLog;
            public HashSet<string> TaskIdsToRelease = new HashSet<string>();
        }

        public void ReleaseInactiveThreads()
        {
            // AsyncLocal mode prunes idle keys instead of dead threads.
            if (s_UseAsyncLocal)
            {
                ReleaseInactiveTasks();
            }
            else
            {
                // Any failure below is ignored, so a problem here never surfaces through SPIEnter,
                // which calls this method.
                try
                {
                    // Thread mode: an entry is dead when the OS thread id recorded at its last
                    // access is no longer among the process's threads. ProcessThread.Id is the OS
                    // id.
                    Process p = Process.GetCurrentProcess();
                    HashSet<int> AssignedManagedThreadIds = new HashSet<int>();
                    foreach (ProcessThread MyThread in p.Threads)
                    {
                        AssignedManagedThreadIds.Add(MyThread.Id);
                    }

                    Dictionary<Guid, LogToRelease> LogsToRelease = new Dictionary<Guid, LogToRelease>();

                    lock (m_TaskDictionary)
                    {
                        List<string> ThreadsToRemove = new List<string>();

                        foreach (KeyValuePair<string, TaskStatus> pair in m_TaskDictionary)
                        {
                            TaskStatus ts = pair.Value;
                            if (!AssignedManagedThreadIds.Contains(ts.OSThreadId))
                            {
                                ThreadsToRemove.Add(pair.Key);

                                // Logs are considered for release only for thread keys, or for any
                                // key when no task logs exist.
                                if (ts.TaskKey.StartsWith("M") || m_TaskLogs.Count == 0)
                                {
                                    if (ts.cSPILog != null)
                                    {
                                        LogToRelease lr = null;
                                        if (!LogsToRelease.TryGetValue(ts.cSPILog.UniqueId, out lr))
                                        {
                                            lr = new LogToRelease { cLog = ts.cSPILog, DisposeLog = false };
                                            LogsToRelease.Add(lr.cLog.UniqueId, lr);
                                        }

                                        lr.TaskIdsToRelease.Add(ts.TaskKey);

                                        // A thread-owned log is disposed only if at least one dead
                                        // thread used it without a LogTaskId. Logs that belong to
                                        // a LogTaskId stay open.
                                        if (string.IsNullOrEmpty(ts.LogTaskId))
                                        {
                                            lr.DisposeLog = true;
                                        }
                                    }
                                    else if (m_SPILog != null && !LogsToRelease.ContainsKey(m_SPILog.UniqueId))
                                    {
                                        // The shared application log is collected with DisposeLog
                                        // set to false, so it is never disposed here.
                                        LogToRelease lr = new LogToRelease { cLog = m_SPILog, DisposeLog = false };
                                        lr.TaskIdsToRelease.Add(ts.TaskKey);
                                        LogsToRelease.Add(lr.cLog.UniqueId, lr);
                                    }
                                }
                            }
                        }

                        // Keys are removed after the scan because a Dictionary cannot change while
                        // it is being enumerated.
                        foreach (string key in ThreadsToRemove)
                        {
                            m_TaskDictionary.Remove(key);
                        }
                    }

                    foreach (LogToRelease lr in LogsToRelease.Values)
                    {
                        if (lr.DisposeLog)
                        {
                            lr.cLog.Dispose();
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        private void ReleaseInactiveTasks()
        {
            List<string> FreedLogTaskIds = new List<string>();

            lock (m_TaskDictionary)
            {
                List<string> TasksToRemove = new List<string>();

                foreach (KeyValuePair<string, TaskStatus> pair in m_TaskDictionary)
                {
                    TaskStatus ts = pair.Value;
                    // An entry is idle when no logs reference it and no SPIEnter frame is open.
                    // Removing it also discards its session id, LogTaskId and last error; the next
                    // access recreates them blank.
                    if (ts.AssociatedLogs.Count == 0 && ts.ProgFlow.Count == 0)
                    {
                        TasksToRemove.Add(pair.Key);

                        // The idle key leaves its task log's user set; logs left with no users are
                        // closed below.
                        if (!string.IsNullOrEmpty(ts.LogTaskId))
                        {
                            TaskLogStatus tls = null;
                            if (m_TaskLogs.TryGetValue(ts.LogTaskId, out tls))
                            {
                                tls.TaskKeysUsingLog.Remove(pair.Key);

                                if (tls.TaskKeysUsingLog.Count == 0)
                                {
                                    FreedLogTaskIds.Add(ts.LogTaskId);
                                }
                            }
                        }
                    }
                }

                foreach (string key in TasksToRemove)
                {
                    m_TaskDictionary.Remove(key);
                }

                // The logs are closed while the lock is still held. Monitor locks are reentrant,
                // so LogTaskIdClose can take the lock again on this thread.
                foreach (string LogTaskId in FreedLogTaskIds)
                {
                    LogTaskIdClose(LogTaskId);
                }
            }
        }

        /// <summary>
        /// Dump the contents of a dictionary
        /// </summary>
        public string SPI_DisplayDictionary(IDictionary Dictionary, bool SingleLine = false)
        {
            return DisplayDictionary(Dictionary, SingleLine);
        }

        public static string DisplayDictionary(IDictionary Dictionary, bool SingleLine = false)
        {
            StringBuilder result = new StringBuilder(512);

            // Writes key=value pairs, separated by comma-space or by line breaks. A null value
            // shows (Nothing) in the multi-line form, but nothing after the equals sign on one
            // line.
            foreach (DictionaryEntry pair in Dictionary)
            {
                if (result.Length > 0)
                {
                    if (SingleLine)
                    {
                        result.Append(", ");
                    }
                    else
                    {
                        result.Append(Environment.NewLine);
                    }
                }

                result.Append(pair.Key.ToString());
                result.Append('=');
                if (pair.Value == null)
                {
                    if (!SingleLine)
                    {
                        result.Append("(Nothing)");
                    }
                }
                else
                {
                    result.Append(pair.Value.ToString());
                }
            }
            return result.ToString();
        }
        public static string DisplayNameValueCollection(NameValueCollection NVCollection, bool SingleLine = false)
        {
            StringBuilder result = new StringBuilder(512);

            // A key with several values gets them through the indexer as one comma-joined string.
            // A null value appends nothing.
            foreach (string key in NVCollection.AllKeys)
            {
                if (result.Length > 0)
                {
                    if (SingleLine)
                    {
                        result.Append(", ");
                    }
                    else
                    {
                        result.Append(Environment.NewLine);
                    }
                }

                result.Append(key);
                result.Append('=');
                result.Append(NVCollection[key]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Dump the contents of a collection.
        /// </summary>
        /// <param name="Collection"></param>
        public string SPI_DisplayCollection(ICollection Collection, bool SingleLine = false)
        {
            return DisplayCollection(Collection, SingleLine);
        }

        /// <summary>
        /// Dump the contents of a collection.
        /// </summary>
        /// <param name="Collection"></param>
        public static string DisplayCollection(ICollection Collection, bool SingleLine = false)
        {
            StringBuilder result = new StringBuilder(512);

            // A separator is added only once text exists, so on one line a null member must leave
            // something behind: the first null writes a single space. [null, a] on one line gives
            // a space, then comma-space, then a; without the space it would be just a.
            foreach (object member in Collection)
            {
                if (result.Length > 0)
                {
                    if (SingleLine)
                    {
                        result.Append(", ");
                    }
                    else
                    {
                        result.Append(Environment.NewLine);
                    }
                }

                if (member == null)
                {
                    if (!SingleLine)
                    {
                        result.Append("(Nothing)");
                    }
                    else if (result.Length == 0)
                    {
                        result.Append(' ');
                    }
                }
                else
                {
                    result.Append(member.ToString());
                }
            }
            return result.ToString();
        }
        public static string DisplayIEnumerable<T>(IEnumerable<T> Collection, bool SingleLine = false)
        {
            StringBuilder result = new StringBuilder(512);

            foreach (T member in Collection)
            {
                if (result.Length > 0)
                {
                    if (SingleLine)
                    {
                        result.Append(", ");
                    }
                    else
                    {
                        result.Append(Environment.NewLine);
                    }
                }

                // Comparing with default(T) treats value-type defaults like null, so for [0, 5]
                // the lines are (Nothing) and 5.
                if (object.Equals(member, default(T)))
                {
                    if (!SingleLine)
                    {
                        result.Append("(Nothing)");
                    }
                    else if (result.Length == 0)
                    {
                        result.Append(' ');
                    }
                }
                else
                {
                    result.Append(member.ToString());
                }
            }
            return result.ToString();
        }

        public string SPI_GetComputerName()
        {
            // Returns the physical DNS host name, cached for the process.
            return LocalMachineName;
        }

        /// <summary>
        /// Set from the constructor argument; a blank value makes ProductName derive one.
        /// </summary>
        private string m_ProductName = "";
        /// <summary>
        /// This input is used in all communications paths between client and server.
        /// It is used in:
        ///     SPI Logs
        ///     Error logging and registration default program name.
        ///     SPINetworkPath subsystem NetAgent interface/control
        ///     Client/Server messaging output display
        /// </summary>
        public string ProductName
        {
            get
            {
                // Derived once when blank: no product id gives SPI, two categories share one fixed
                // name, and other ids use SPI_ProductNameFromId. Reading ProductCategory throws
                // for an unmapped id. A name derived here is not refreshed by later changes to
                // SPI_ProductId.
                if (string.IsNullOrWhiteSpace(m_ProductName))
                {
                    if (SPI_ProductId == ProductIds.None)
                    {
                        m_ProductName = "SPI";
                    }
                    else if (ProductCategory == ProductCategories.MFTHub || ProductCategory == ProductCategories.MFTServer)
                    {
                        m_ProductName = "SureSync MFT";
                    }
                    else
                    {
                        m_ProductName = SPI_ProductNameFromId(SPI_ProductId);
                    }
                }
                return m_ProductName;
            }
            set
            {
                m_ProductName = value;
            }
        }

        /// <summary>
        /// Executable file name without its extension, or SPI if it cannot be read; set only by the
        /// constructor.
        /// </summary>
        private readonly string m_ProgramName = "";
        public string SPI_ProgramName
        {
            get
            {
                return m_ProgramName;
            }
        }

        public  void Dispose()
        {
            // Full cleanup; the false argument means the call does not come from a finalizer.
            Dispose(false);
        }
        protected virtual void Dispose(bool FromFinalize)
        {
            // Repeated calls return at once. Setting Disposing first also makes cSPILog return the
            // shared log from here on.
            if (Disposing)
            {
                return;
            }
            Disposing = true;

            int MyTraceStackIndex = 0;
            try
            {
                if (!FromFinalize)
                {
                    MyTraceStackIndex = SPIEnter("SPIBase.Dispose");
                    // Pruning comes first so the status written next shows only live entries.
                    ReleaseInactiveThreads();

                    if (cSPILog.LogIsActive)
                    {
                        cSPILog.InsertMsg(SystemStatusMessage() + Environment.NewLine + TaskDictionaryStatus(), lockIt: true);
                    }
                    // The exit is traced before any log is closed.
                    SPIExit(MyTraceStackIndex);

                    DateTime CompleteDateTime;
                    // One shared ten-second budget for both drain loops; logs not reached in time
                    // stay open.
                    CompleteDateTime = DateTime.UtcNow.AddSeconds(10);
                    while (DateTime.UtcNow < CompleteDateTime)
                    {
                        SPILog cLog = null;
                        lock (m_TaskDictionary)
                        {
                            // Each pass removes task entries, working from a copy of the keys,
                            // until it finds one holding a registered task log. It unregisters
                            // that log and leaves the lock, so flushing and disposing happen
                            // without blocking other threads. The loop ends when a pass finds no
                            // such log.
                            foreach (string TaskId in new List<string>(m_TaskDictionary.Keys))
                            {
                                TaskStatus ts = m_TaskDictionary[TaskId];
                                m_TaskDictionary.Remove(TaskId);
                                if (ts.cSPILog != null && !string.IsNullOrWhiteSpace(ts.LogTaskId) && m_TaskLogs.ContainsKey(ts.LogTaskId))
                                {
                                    cLog = ts.cSPILog;
                                    m_TaskLogs.Remove(ts.LogTaskId);
                                    break;
                                }
                            }
                        }

                        if (cLog == null)
                        {
                            break;
                        }

                        // If the shared log was also in use as a task log, the field is cleared so
                        // the log is not disposed a second time below.
                        if (cLog == m_SPILog)
                        {
                            m_SPILog = null;
                        }

                        cLog.BufferedLineCount = 0;
                        cLog.FlushBufferedLinesAllThreads();
                        cLog.Dispose();
                    }

                    while (DateTime.UtcNow < CompleteDateTime)
                    {
                        SPILog cLog = null;
                        lock (m_TaskDictionary)
                        {
                            // The second loop handles task logs whose users were already gone;
                            // entries with a null log are dropped without stopping the pass.
                            foreach (string TaskLogId in new List<string>(m_TaskLogs.Keys))
                            {
                                cLog = m_TaskLogs[TaskLogId].cSPILog;
                                m_TaskLogs.Remove(TaskLogId);
                                if (cLog != null)
                                {
                                    break;
                                }
                            }
                        }

                        if (cLog == null)
                        {
                            break;
                        }

                        if (cLog == m_SPILog)
                        {
                            m_SPILog = null;
                        }

                        cLog.BufferedLineCount = 0;
                        cLog.FlushBufferedLinesAllThreads();
                        cLog.Dispose();
                    }

                    // Only handlers this instance subscribed are removed.
                    if (m_TrappingUnhandledExceptions)
                    {
                        try
                        {
                            SPIAppCancelSource.Dispose();
                            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
                            TaskScheduler.UnobservedTaskException -= new EventHandler<UnobservedTaskExceptionEventArgs>(HandleUnobserveredTaskExceptions);
                            m_TrappingUnhandledExceptions = false;
                        }
                        catch (Exception)
                        {

                        }
                    }

                    // The shared log is detached before it is disposed. Any later cSPILog read
                    // creates a new one, because Disposing makes that property fall back to
                    // m_SPILog.
                    if (m_SPILog != null)
                    {
                        SPILog cLog = m_SPILog;
                        m_SPILog = null;
                        cLog.Dispose();
                    }

                    if (IsSPICommonInitialized)
                    {
                        // The process-wide cSPI from SPIBaseSource is cleared only if it points to
                        // this instance.
                        if (cSPI == this)
                        {
                            cSPI = null;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Unique id of this SPIBase instance.
        /// </summary>
        readonly public Guid InstanceId = Guid.NewGuid();

        /// <summary>
        /// The log for the current task: the task's own log when a LogTaskId is set, otherwise the shared application log.
        /// While disposing, always the shared application log.
        /// </summary>
        public SPILog cSPILog
        {
            get
            {
                // During Dispose the shared log is returned, and recreated if it was already
                // released.
                if (Disposing)
                {
                    if (m_SPILog == null)
                    {
                        m_SPILog = new SPILog(this, "", "AppLog", ".SPI_Log");
                    }
                    return m_SPILog;
                }

                var TaskStatus = CurrentTaskStatus;
                // A task with a LogTaskId writes to that task log.
                if (TaskStatus.cSPILog != null)
                {
                    return TaskStatus.cSPILog;
                }

                // Created on first need with the AppLog name and the .SPI_Log extension, the same
                // arguments the task logs use.
                if (m_SPILog == null)
                {
                    // The UniqueId will be generated for the SPI_Log if this is a new instance.
                    m_SPILog = new SPILog(this, "", "AppLog", ".SPI_Log");
                }
                return m_SPILog;
            }
        }

        public string LogTaskId
        {
            get
            {
                if (Disposing)
                {
                    return "";
                }

                // Reading refreshes the task log's last-access time, which InactiveLogTaskIds
                // compares against its expiry date. Active readers therefore keep a log from
                // looking idle.
                lock (m_TaskDictionary)
                {
                    TaskStatus TaskStatus = CurrentTaskStatus;
                    if (!string.IsNullOrWhiteSpace(TaskStatus.LogTaskId))
                    {
                        TaskLogStatus tls = null;
                        if (m_TaskLogs.TryGetValue(TaskStatus.LogTaskId, out tls))
                        {
                            tls.LogTaskId_LastAccess = DateTime.UtcNow;
                        }
                    }
                    return TaskStatus.LogTaskId;
                }
            }
            set
            {
                if (Disposing)
                {
                    return;
                }

                TaskStatus TaskStatus = CurrentTaskStatus;

                // A non-blank id joins the log registered for it, creating that log on first use,
                // so every task with the same id writes to the same log. Example: two tasks set
                // the same id and share one log, which is closed when the second of them exits.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    lock (m_TaskDictionary)
                    {
                        TaskLogStatus tls = null;
                        if (!m_TaskLogs.TryGetValue(value, out tls))
                        {
                            tls = new TaskLogStatus();
                            tls.cSPILog = new SPILog(this, "", "AppLog", ".SPI_Log");
                            // The id becomes the file name prefix, so each id's output lands in
                            // its own files.
                            tls.cSPILog.LogFileNamePrefix = value;
                            m_TaskLogs.Add(value, tls);
                        }
                        TaskStatus.cSPILog = tls.cSPILog;

                        tls.LogTaskId_LastAccess = DateTime.UtcNow;
                        tls.TaskKeysUsingLog.Add(TaskStatus.TaskKey);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(TaskStatus.LogTaskId))
                {
                    // Clearing a previously set id switches the task back to the shared
                    // application log.
                    TaskStatus.cSPILog = null;
                }

                // null is stored as an empty string.
                TaskStatus.LogTaskId = value ?? "";
            }
        }

        public void LogTaskIdClose()
        {
            TaskStatus TaskStatus = CurrentTaskStatus;
            // Closes whatever log the current task's LogTaskId names.
            LogTaskIdClose(TaskStatus.LogTaskId);
        }
        public void LogTaskIdClose(string CurLogTaskId)
        {
            // Always prunes first, even for a blank id.
            ReleaseInactiveThreads();
            if (!string.IsNullOrWhiteSpace(CurLogTaskId))
            {
                SPILog cLog = null;
                lock (m_TaskDictionary)
                {

                    TaskLogStatus tls = null;
                    // Unregisters the log and moves every task using the id back to the shared
                    // log, all under the lock. The flush and dispose happen after the lock is
                    // released.
                    if (m_TaskLogs.TryGetValue(CurLogTaskId, out tls))
                    {
                        cLog = tls.cSPILog;
                        m_TaskLogs.Remove(CurLogTaskId);
                    }

                    foreach (TaskStatus ts in m_TaskDictionary.Values)
                    {
                        if (ts.LogTaskId == CurLogTaskId)
                        {
                            ts.LogTaskId = "";
                            ts.cSPILog = null;
                        }
                    }
                }

                if (cLog != null)
                {
                    cLog.BufferedLineCount = 0;
                    cLog.FlushBufferedLinesAllThreads();
                    cLog.Dispose();
                    cLog = null;
                }
            }
        }

        public string SPI_LogEventAppName { get; set; } = "";
        /// <summary>
        /// Cancelled when SPI_TerminateProgram becomes true. The constructor copies its token into
        /// SPIAppCancelToken.
        /// </summary>
        public CancellationTokenSource SPIAppCancelSource = new CancellationTokenSource();
        public CancellationToken SPIAppCancelToken;

        public int SPIErr_Number
        {
            // These SPIErr properties all go through the current task's TaskException, so each
            // task key sees only its own last error.
            get { return CurrentTaskStatus.TaskException.ErrNumber; }
            set { CurrentTaskStatus.TaskException.ErrNumber = value; }
        }

        public string SPIErr_Description
        {
            get { return SPIException.SPI_ExceptionMessage(CurrentTaskStatus.TaskException); }
            set { CurrentTaskStatus.TaskException.SetMessage(value); }
        }

        public SPIException SPI_ThreadException
        {
            get { return CurrentTaskStatus.TaskException; }
            // Assigning replaces the task's error object. Later SPIErr reads, and SPI_ErrAttach
            // with AddToSaved, use the new one.
            set { CurrentTaskStatus.TaskException = value; }
        }

        public string SPIErr_Source
        {
            get { return CurrentTaskStatus.TaskException.StackTrace; }
        }

        public SPIException SPIErr_LastException
        {
            get { return CurrentTaskStatus.TaskException; }
        }

        public EventSeverity SPIErr_EventSeverity
        {
            get { return SPI_ThreadException.EventSeverity; }
            set { SPI_ThreadException.EventSeverity = value; }
        }

        public EventCategory SPIErr_EventCategory
        {
            get { return SPI_ThreadException.EventCategory; }
            set { SPI_ThreadException.EventCategory = value; }
        }

        /// <summary>
        /// The classic Windows path length limit. CMaxFilePath is used as a buffer size in several
        /// helpers.
        /// </summary>
        public const int CMaxPath = 260;
        public const int CMaxFilePath = 256;
        public const int SPI_DefaultWrapTraceSize = 1000;

        /// <summary>
        /// Called with constructor when program needs it, run on construction.
        /// </summary>
        public SPIBase(string ProductName, ProductIds ProductId, string ProductVersion, string AssemblyVersion,
                bool HasUserInterface = true, SPIProgramIds ProgramId = SPIProgramIds.Unknown)
        {
            // Identity values are stored before anything else, because ProductName,
            // ProductCategory and the registry and folder paths derive from them.
            m_ProductName = ProductName;
            _ProductId = ProductId;
            _SPIProgramId = ProgramId;
            m_ProductVersion = ProductVersion;
            m_AssemblyVersion = AssemblyVersion;
            m_NoUserInterface = !HasUserInterface;

            try
            {
                SPIAppCancelToken = SPIAppCancelSource.Token;
                // The program name is the main module's file name with its extension removed. Any
                // failure leaves SPI.
                m_ProgramName = SPI_GetFileFromPath(Process.GetCurrentProcess().MainModule.FileName);
                
                // Remove extension.
                m_ProgramName = m_ProgramName.Substring(0, (m_ProgramName.LastIndexOf('.')));
            }
            catch (Exception)
            {
                m_ProgramName = "SPI";
            }

            // The first instance created becomes the process-wide cSPI used by the static helpers.
            if (!IsSPICommonInitialized)
            {
                cSPI = this;
            }

            SPI_MsgToken(14194554857475423291UL, true);

            try
            {
                // Trap unhandled exceptions for the main program populate SPI_ThreadException even if it is never accessed.
                if (Thread.CurrentThread.Name == "Main Thread" && !Thread.CurrentThread.IsBackground)
                {
                    // The handlers are hooked only when constructed on a foreground thread the
                    // caller has named Main Thread. Other instances leave unhandled exceptions
                    // alone.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
                    TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(HandleUnobserveredTaskExceptions);
                    m_TrappingUnhandledExceptions = true;
                }

                // Any failure in hooking or tracing is ignored, so construction still completes.
                TraceDLLVersion();
            }
            catch (Exception)
            {

            }
        }

        [System.Security.SecurityCritical]
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Records the exception as an application failure on the current task. Then every task
            // log dumps its wrap trace and flushes, so buffered trace reaches disk before the
            // process may end.
            SPI_ErrAttach(Exception: (Exception)args.ExceptionObject,
                Desc: $"Unhandled Exception, IsTerminating={args.IsTerminating}",
                EventSeverity: EventSeverity.Event_AppFail,
                EventCategory: EventCategory.Exception);

            DumpWrapTracesForAllTasks();
        }

        void HandleUnobserveredTaskExceptions(object sender, UnobservedTaskExceptionEventArgs args)
        {
            try
            {
                // Marking the exception observed first makes the runtime's unobserved-exception
                // policy treat it as handled.
                args.SetObserved();
                SPI_ErrAttach(Exception: args.Exception,
                    Desc: "UnobservedTaskException caught. ",
                    EventSeverity: EventSeverity.Event_AppFail,
                    EventCategory: EventCategory.Exception);

                DumpWrapTracesForAllTasks();
            }
            catch (Exception)
            {

            }
        }

        private ProductIds _ProductId = ProductIds.None;
        public ProductIds SPI_ProductId
        {
            get
            {
                return _ProductId;
            }
            set
            {
                _ProductId = value;
                // Resets the cached category so ProductCategory recomputes it. The cached product
                // name and registry keys are not reset.
                _ProductCategory = ProductCategories.None;
            }
        }

        public string SPI_ProductNameFromId(ProductIds ProductId)
        {
            string ProductName;

            // Unlike ProductCategoryFromId, an unknown id does not throw; it yields a text naming
            // the unsupported code.
            switch (ProductId)
            {
                case ProductIds.SureSync:
                    ProductName = "SureSync";
                    break;
                case ProductIds.SyncRT3:
                    ProductName = "SureSync Real-Time Option";
                    break;
                case ProductIds.SureSync3:
                    ProductName = "SureSync";
                    break;
                case ProductIds.SureSync4:
                    ProductName = "SureSync";
                    break;
                case ProductIds.Archive:
                    ProductName = "SureSync ArchiveSync Option";
                    break;
                case ProductIds.SPIAgent4:
                    ProductName = "SPIAgent";
                    break;
                case ProductIds.SureSyncOnLine:
                    ProductName = "SureSync Online Service";
                    break;
                case ProductIds.BootBack:
                    ProductName = "BootBack";
                    break;
                case ProductIds.Archive4:
                    ProductName = "ArchiveSync";
                    break;
                case ProductIds.AdvOpenFile:
                    ProductName = "SureSync Advanced Open File Option";
                    break;
                case ProductIds.SureSync5:
                    ProductName = "SureSync";
                    break;
                case ProductIds.SureSync6:
                case ProductIds.SureSync7:
                case ProductIds.SureSync8:
                case ProductIds.SureSync9:
                case ProductIds.SureSync10:
                    ProductName = "SureSync";
                    break;
                case ProductIds.SPIAgent5:
                    ProductName = "SPIAgent";
                    break;
                case ProductIds.SPIAgent6:
                    ProductName = "SPIAgent";
                    break;
                case ProductIds.ArchiveOnLine:
                    ProductName = "ArchiveSync Online Service";
                    break;
                case ProductIds.Archive5:
                    ProductName = "ArchiveSync";
                    break;
                case ProductIds.Archive6:
                case ProductIds.Archive7:
                case ProductIds.Archive8:
                case ProductIds.Archive9:
                case ProductIds.Archive10:
                    ProductName = "ArchiveSync";
                    break;
                case ProductIds.MigratePro:
                case ProductIds.MigratePro2:
                case ProductIds.MigratePro7:
                case ProductIds.MigratePro8:
                    ProductName = "MigratePro";
                    break;

                case ProductIds.SysWideLock:
                case ProductIds.SysWideLock6:
                case ProductIds.SysWideLock7:
                case ProductIds.SysWideLock8:
                case ProductIds.SysWideLock9:
                case ProductIds.SysWideLock10:
                    ProductName = "File Locking";
                    break;
                case ProductIds.ICM:
                    ProductName = "Image Competition Manager";
                    break;
                case ProductIds.SyncLockStatus6:
                case ProductIds.SyncLockStatus7:
                case ProductIds.SyncLockStatus8:
                case ProductIds.SyncLockStatus9:
                case ProductIds.SyncLockStatus10:
                    ProductName = "SyncLockStatus";
                    break;
                case ProductIds.SPIComService6:
                case ProductIds.SPIComService7:
                case ProductIds.SPIComService8:
                case ProductIds.SPIComService9:
                case ProductIds.SPIComService10:
                    ProductName = "Communications Agent";
                    break;

                case ProductIds.SQLProtect7:
                case ProductIds.SQLProtect8:
                case ProductIds.SQLProtect9:
                case ProductIds.SQLProtect10:
                    ProductName = "SQL Protection";
                    break;

                case ProductIds.SyncEndpoint7:
                case ProductIds.SyncEndpoint8:
                    ProductName = "SureSync Endpoint";
                    break;

                case ProductIds.MFTServer:
                    ProductName = "MFT Server";
                    break;

                case ProductIds.MFTBasic:
                    ProductName = "MFT Basic";
                    break;

                case ProductIds.MFTClient:
                    ProductName = "MFT Workstation";
                    break;

                case ProductIds.MFTHub:
                    ProductName = "MFT Hub";
                    break;

                case ProductIds.SPISyncWeb:
                    ProductName = "SureSync Status Web";
                    break;

                default:
                    ProductName = "Unsupported Product Code=" + ProductId.ToString();
                    break;
            }

            return ProductName;
        }

        public string SPI_ProductNameAndVersionFromId(ProductIds ProductId)
        {
            string ProductName = SPI_ProductNameFromId(ProductId);

            // Starts from the base name and appends a version label. A few older ids replace the
            // whole text, ids not listed keep the base name, and the final group carries no
            // version.
            switch (ProductId)
            {
                case ProductIds.SureSync:
                    ProductName += " v2.1";
                    break;
                case ProductIds.SyncRT3:
                    ProductName = "SureSync v3 Real-Time Option";
                    break;
                case ProductIds.SureSync3:
                    ProductName += " v3";
                    break;
                case ProductIds.SureSync4:
                    ProductName += " v4.1";
                    break;
                case ProductIds.Archive:
                    ProductName = "SureSync v4.1 ArchiveSync Option";
                    break;
                case ProductIds.ICM:
                    ProductName += " v2";
                    break;
                case ProductIds.SPIAgent4:
                    ProductName += " v4.1";
                    break;
                case ProductIds.Archive4:
                    ProductName += " v4.1";
                    break;
                case ProductIds.MigratePro:
                    ProductName += " v1";
                    break;

                case ProductIds.MigratePro2:
                    ProductName += " v6";
                    break;
                case ProductIds.SureSync5:
                case ProductIds.SPIAgent5:
                case ProductIds.Archive5:
                case ProductIds.SysWideLock:
                    ProductName += " v5";
                    break;
                case ProductIds.SureSync6:
                case ProductIds.SPIAgent6:
                case ProductIds.Archive6:
                case ProductIds.SysWideLock6:
                case ProductIds.SyncLockStatus6:
                case ProductIds.SPIComService6:
                    ProductName += " v6";
                    break;
                case ProductIds.SureSync7:
                case ProductIds.Archive7:
                case ProductIds.SysWideLock7:
                case ProductIds.SyncLockStatus7:
                case ProductIds.SPIComService7:
                case ProductIds.MigratePro7:
                case ProductIds.SQLProtect7:
                case ProductIds.SyncEndpoint7:
                    ProductName += " v7";
                    break;
                case ProductIds.SureSync8:
                case ProductIds.Archive8:
                case ProductIds.SysWideLock8:
                case ProductIds.SyncLockStatus8:
                case ProductIds.SPIComService8:
                case ProductIds.MigratePro8:
                case ProductIds.SQLProtect8:
                case ProductIds.SyncEndpoint8:
                    ProductName += " v8";
                    break;

                case ProductIds.SureSync9:
                case ProductIds.Archive9:
                case ProductIds.SysWideLock9:
                case ProductIds.SyncLockStatus9:
                case ProductIds.SPIComService9:
                case ProductIds.SQLProtect9:
                    ProductName += " v9";
                    break;

                case ProductIds.SureSync10:
                case ProductIds.Archive10:
                case ProductIds.SysWideLock10:
                case ProductIds.SyncLockStatus10:
                case ProductIds.SPIComService10:
                case ProductIds.SQLProtect10:
                    ProductName += " v10";
                    break;

                case ProductIds.MFTServer:
                case ProductIds.MFTClient:
                case ProductIds.MFTHub:
                case ProductIds.SPISyncWeb:
                case ProductIds.MFTBasic:
                    // No version number on at the end of these products.
                    ProductName = ProductName ?? "";
                    break;
            }
            return ProductName;
        }

        /// <summary>
        /// Dotted version string. The text before the first dot is the major version used in
        /// registry keys and shared folder names.
        /// </summary>
        string m_ProductVersion = "";
        public string ProductVersion
        {
            get { return m_ProductVersion; }
        }

        string m_AssemblyVersion = "";
        public string AssemblyVersion
        {
            get { return m_AssemblyVersion; }
        }

        private bool m_NoUserInterface;
        public bool NoUserInterface
        {
            get { return m_NoUserInterface; }
            set { m_NoUserInterface = value; }
        }

        public enum MELRADEXExceptionCodes
        {
            OperationAbortedException = 1067
        }

        /// <summary>
        /// Error numbers from 1001 upward. SPI_ErrRaise uses Fail when no number was set.
        /// </summary>
        public enum SPIErrCodes
        {
            // These are used for the underlying SPIException class.
            UserCancel = 1001,
            FileNotFound = 1002,
            UnableToCreate = 1003,
            NewFile = 1004,
            APIError = 1005,
            WrongClass = 1006,
            WorkspaceOpenFail = 1007,
            DBOpenFail = 1008,
            NotFound = 1009,
            Fail = 1010,

            NoTemp = 1011, OpenFail = 1012, FileAttrFail = 1013, NoFileHandle = 1014,
            FileAttrChanged = 1015, RenameFail = 1016, DeleteFail = 1017, DateStampFail = 1018,
            WrongStatus = 1019, Unlicensed = 1020, LicMalfunction = 1021, MsgInitFailed = 1022,
            NoAgent = 1023,

            ExObj = 1024,
            NullReference = 1025,
            AppDomainUnloaded = 1026,
            Application = 1027,
            Argument = 1028,
            ArgumentNull = 1029,
            ArgumentOutOfRange = 1030,
            Arithmetic = 1031,
            ArrayTypeMismatch = 1032,
            BadImageFormat = 1033,
            CannotUnloadAppDomain = 1034,
            DivideByZero = 1036,
            DllNotFound = 1037,
            DuplicateWaitObject = 1038,
            Format = 1039,
            IndexOutOfRange = 1040,
            InvalidCast = 1041,
            InvalidOperation = 1042,
            NotFiniteNumber = 1043,
            ObjectDisposed = 1044,
            Overflow = 1045,
            SPIException = 1046,
            DataConstraint = 1047,
            DataException = 1048,
            DBConcurrency = 1049,
            DeletedRowInaccessible = 1050,
            DuplicateName = 1051,
            DataEvaluate = 1052,
            InRowChangingEvent = 1053,
            InvalidConstraint = 1054,
            DataInvalidExpression = 1055,
            MissingPrimaryKey = 1056,
            NoNullAllowed = 1057,
            DataOperationAborted = 1058,
            RowNotInTable = 1059,
            DataStrongTyping = 1060,
            DataSyntaxError = 1061,
            TypedDataSetGenerator = 1062,
            DataVersionNotFound = 1063,
            InvalidUser = 1064,
            InvalidPswd = 1065,
            NotAuthorized = 1066
        }
 
        /// <summary>
        /// Values are explicit, backed by Int16, and have gaps: 74 to 76, 79 to 101 and others are
        /// unused. Code must not treat them as a dense range.
        /// </summary>
        public enum EventCategory : Int16
        {
            None = 0,

            // Job Start Event
            JobStart = 1,

            // Replicate Event
            Rep = 2,

            // Delete Event
            Del = 3,

            // Stamp Event
            Stamp = 4,

            // Add Event
            Add = 5,

            // Archive Create Event
            ArchAdd = 6,

            // Archive Delete Event
            ArchDel = 7,

            // Archive Attributes Event
            ArchAttr = 8,

            // User Rescan event
            UserRescan = 9,

            // In use or flushing warning event
            FileLocked = 10,

            // Job not started due to launch rules, e.g. drive communications
            NoStart = 11,

            // The user has canceled
            Abort = 12,

            // Path being skipped due to a synchronizer or relation conflict.
            RelationSkip = 13,

            // Path is invalid
            PathSkip = 14,

            // 15 No file reference number
            NoFRN = 15,

            // 16 Renamed file handled as a new file
            RenameNew = 16,

            // 17 ActionBusy file busy
            ActionBusy = 17,

            // 18 Relocation Date retry
            RelDateRetry = 18,

            // 19 File Size Retries
            FileSizeRetry = 19,

            // 20 FlushingJrnl
            FlushingJrnl = 20,

            // 21 Mismatch
            Mismatch = 21,

            // 22 MultChanges (multiple changes to file)
            MultChanges = 22,

            // 23 ProcessFault
            ProcessFault = 23,

            // 24 CannotStamp
            CannotStamp = 24,

            // 25 CannotDelete
            CannotDelete = 25,

            // 26 DirReadError
            DirReadError = 26,

            // 27 NoSecCopy
            NoSecCopy = 27,

            // 28 RenameNonMonitored
            RenameNonMonitored = 28,

            // 29 ReturnToQueue
            ReturnToQueue = 29,

            // 30 BadState
            BadState = 30,

            // 31 AccessDenied
            AccessDenied = 31,

            // 32 StreamsErr
            StreamsErr = 32,

            // 33 Disk Full
            DiskFull = 33,

            // 34 No Journal
            NoJournal = 34,

            // 35 USN Too Old
            USNTooOld = 35,

            // 36 Sched Missed
            SchedMissed = 36,

            // 37 License
            License = 37,

            // 38 File Size
            FileSize = 38,

            // 39 Cannot Create
            CannotCreate = 39,

            // 40 Cannot Date
            CannotDate = 40,

            // 41 Changed
            Changed = 41,

            // 42 File Busy
            FileBusy = 42,

            // 43 No Date
            NoDate = 43,

            // 44 Resolved
            Resolved = 44,

            // 45 New Folder
            NewFolder = 45,

            // 46 File Cancel
            FileCancel = 46,

            // 47 Job Cancel
            JobCancel = 47,

            // 48 Timeout
            Timeout = 48,

            // 49 Retry Path
            RetryPath = 49,

            // 50 Volume Changed
            VolumeChanged = 50,

            // 51 Rename Fail
            RenameFail = 51,

            // 52 Daily Term
            DailyTerm = 52,

            // 53 Not Found
            NotFound = 53,

            // 54 Invalid Syntax
            InvalidSyntax = 54,

            // 55 OpenFile
            OpenFile = 55,

            // 56 Task Not Completed
            RetriesFailed = 56,

            // 57 Hash Mismatch
            HashMismatch = 57,

            // 58 Delta Hash
            DeltaHash = 58,

            // 59 AlreadyExists
            AlreadyExists = 59,

            // 60 Path Dropped
            DroppedPath = 60,

            // 61 Adv Open File Retry
            AdvOpenFileRetry = 61,

            // 62 Realtime path started
            RelStart = 62,

            // 63 Realtime path cycle complete
            RelEnd = 63,

            // 64 Process end event.
            JobEnd = 64,

            // 65 Schedule Term
            ScheduleTerm = 65,

            // 66 ReSchedule
            ReSchedule = 66,

            // 67 Job File Counts
            JobCounts = 67,

            // 68 Path File Counts
            RelCounts = 68,

            // 69 Intermediate File Counts
            IntCounts = 69,

            // 70 Store-And-Forward File Change
            StoreAndForward = 70,

            // 71 Real-Time PathThread Waiting for Trigger
            WaitingOnTrigger = 71,

            // 72 User cancel events for Job, Path, File
            CanceledByUser = 72,

            // 73 Trace messaging
            Trace = 73,

            // 77 Real-Time Warning Or Detail
            Monitor = 77,

            // 78 Control Data Stream Skipped
            StreamSkip = 78,

            // 102 File Compare
            Compare = 102,

            // 104 Name Too Long
            NameTooLong = 104,

            // 106 DB Error
            DBError = 106,

            // 107 Agent Restored
            AgentRestored = 107,

            // 108 Agent Comm Failure
            AgentNoResp = 108,

            // 109 Status Changed
            StatusChanged = 109,

            // 111 Encry Not Enabled
            EncryNoSup = 111,

            // 114 Alert Failure
            AlertFail = 114,

            // 115 Agent Logon Error
            AgentLogon = 115,

            // 116 Comparison Discrepancy at end of job
            CompareUnEq = 116,

            // 117 No volume info
            NoVolInfo = 117,

            // 118 A relationship mapping event
            RuleRemapped = 118,

            // 119 Server info unavailable
            NoServerInfo = 119,

            // 120 DstLockHop
            DestinationLocked = 120,

            // 121 Archive
            ArchiveBase = 121,

            // 122 Agent Not Connected
            AgentNotConn = 122,

            // 123 Logon error
            PathLogonFail = 123,

            // 124 Long name supported
            LongNameSup = 124,

            // 125 Monitor restored
            MonRestored = 125,

            // 126 Monitor failed
            MonFail = 126,

            // 127 no response
            NoResponse = 127,

            // 128 Archive sequence
            ArchSeq = 128,

            // 129 NumDelWarning
            NumDelWarning = 129,

            // 130 Re-queued for processing (USN Update)
            ReQueue = 130,

            // 131 Full folder scan needed
            FullFolderScan = 131,

            // 132 Folder scanned
            FolderScan = 132,

            // 133 Exception
            Exception = 133,

            // 134 Journal Statistics
            JournalStats = 134,

            // 135 Cleared Busy Event
            ClearedBusy = 135,

            // 136 Informational events, messages, etc.
            Info = 136,

            // 137 Database concurrency event
            DBConcurrency = 137,

            // 138 Unexpected results
            UnexpectedValue = 138,

            // 139 Attempting connection to agent
            AgentConnecting = 139,

            // 140 Already canceled
            AlreadyCanceled = 140,

            // Between intervals retries
            BetweenIntervals = 141,

            PreserveSecurityFailed = 142,

            AuditFolderDelete = 143,

            TruncateDelete = 144,

            AccountAuthentication = 145,
            DeadlineMissed = 146,
            MachineAuthentication = 147,
            Completion = 148,
            CommFailure = 149,

            AlreadyDeleted = 150,
            DoesNotExist = 151,

            // Other names callers use.
            Configuration = 152,
            NoOutboundConnection = 153,
            MELRADEX_Connection = 154,
            ecConfiguration = 155,
            CommunicationClient = 156,
            Data = 157,
            Database = 158,
            Default = 159,
            General = 160,
            Networking = 161,
            ProgrammingBug = 162,
            CommCommError = 163,
            Communications = 164,
            FileIO = 165,
            Process_Other = 166,
            Security = 167,
            UserInput = 168,
            ERR_FILE = 169,
            FileIO_CallbackNotAvailable = 170,
            SPICAT_JRNL_BUS = 171,
            SQLDatabaseError = 172,
            Unauthenticated = 173,
            AgentConsole_Wizard = 174,
            COM_COMMUNICATION = 175,
            Call = 176,
            Config = 177,
            FILE_IN_USE = 178,
            InternalError = 179,
            Network = 180,
            NoCategory = 181,
            NoErr = 182,
            SPISoftwareError = 183,
            Unknown = 184,
            UserRequest = 185,
            Version = 186,
            ecUserInterface = 187,
            nothing = 188,
            Authorization = 189,
            CPI = 190,
            ClosedOrNotFound = 191,
            CommSendRequest = 192,
            CommSocketTimedout = 193,
            Communication = 194,
            CommunicationError = 195,
            ConnectCallback = 196,
            CopyRestartFullCopy = 197,
            ERROR_IOREG = 198,
            ERROR_SECURITY = 199,
            ERR_FTPCOM = 200,
            ERR_PATH = 201,
            ERR_RUNTIME = 202,
            FILEIO_FILEASSIGN_I = 203,
            FILE_SECURITY = 204,
            Fault = 205,
            IOErrors = 206,
            IOHelper = 207,
            MELRADEXInternal = 208,
            MFTJournal = 209,
            Map = 210,
            NA = 211,
            Other = 212,
            SPICAT_RUNTIME = 213,
            SPI_UnableToConnect = 214,
            SQLDatabaseException = 215,
            SessionEnd = 216,
            Success = 217,
            System = 218,
            TCMConnection = 219,
            Undefined = 220,
            ecUnknown = 221,
            eumAbortQuestion = 222,
            AddModifyDelete = 223,
            All = 224,
            CommCanceled = 225,
            CommError = 226,
            CommTimeout = 227,
            Common_AgentDesignTimeHub = 228,
            CommunicationDisabled = 229,
            CommunicationsOut = 230,
            Connection = 231,
            CopyFailDestMakeDir = 232,
            CopyFailDiskQuota = 233,
            CopyFailDiskSpace = 234,
            CopyFailExclusiveAccessViolation = 235,
            CopyFailFileData = 236,
            CopyFailFinalizeDest = 237,
            CopyFailFinalizeDestTimeout = 238,
            CopyFailLongPathNoDir = 239,
            CopyStartNextSourceIndex = 240,
            CriticalFileError = 241,
            DataAccess = 242,
            DataAndFiles = 243,
            ERROR_DATACENTER_READWRITE = 244,
            ERR_DELETE = 245,
            ERR_FOLDER = 246,
            ERR_UNDEMUX = 247,
            Encryption = 248,
            ExceptionInCatchBlock = 249,
            FILE_TIMESTAMPS = 250,
            FileHandling = 251,
            FileIOService = 252,
            FileList = 253,
            FileOpenError = 254,
            FileProcessingHalt = 255,
            Files = 256,
            InvalidRequest = 257,
            InvalidSetting = 258,
            ItemSpecific = 259,
            JobManagement = 260,
            LocalServicesNotRunning = 261,
            MELRADEXInformation = 262,
            MELRADEX_Communication = 263,
            MELRADEX_Terminating = 264,
            MELRADEX_Timeout = 265,
            MFTTransfer = 266,
            NoInterServiceCredentials = 267,
            NotSet = 268,
            ParentActionFailed = 269,
            PingRequest = 270,
            Process_Archive = 271,
            Process_Copy = 272,
            RemoteConnectionFailure = 273,
            RevertPrevExists = 274,
            SPICAT_ZONE = 275,
            SPI_CommunicationObjectAbortedException = 276,
            SPI_EndpointUnreachable = 277,
            SPI_Program_Assert_NonFatal = 278,
            SQLDatabaseBusy = 279,
            Service = 280,
            ServicesConfiguration = 281,
            Stats = 282,
            TimeoutHTTP = 283,
            TransmitQuestionableSecurity = 284,
            ecNetwork = 285,
            ecSQL = 286,
        }

        /// <summary>
        /// Severity of an event, from tracing up to application failure.
        /// </summary>
        public enum EventSeverity
        {
            /// <summary>
            /// Ordered by value, so comparisons such as &gt;= Event_Warning select warnings and
            /// anything worse. The many aliases below share these values, so Enum.ToString on such
            /// a value may return any of the names that share it.
            /// </summary>
            Event_None = 0,

            // Low level tracing, e.g. factory statistics.
            Event_Trace = 6,

            // Lowest level of severity - file details.
            Event_Detail = 10,

            // Job and relation level summaries.
            Event_JobSum = 20,

            // Exceptions to the steady state of operation.
            Event_Exception = 30,

            // Semi-severe error.
            Event_Warning = 50,

            // Job level failure, not all files replicated due to errors in a job/not all file deletions really performed.
            Event_JobFail = 70,

            // Severe, failures that terminate a program's ability to start or run, e.g. missing an installed DLL.
            Event_AppFail = 90,

            // Other names callers use for each level.
            None = Event_None,
            Unknown = Event_None,
            SPINone = Event_None,
            NoSeverity = Event_None,
            NoError = Event_None,
            NA = Event_None,
            NotSet = Event_None,
            Success = Event_None,

            Diagnostic = Event_Trace,

            Information = Event_Detail,
            MELRADEXInformation = Event_Detail,
            ReportingOnly = Event_Detail,
            Response = Event_Detail,

            Normal = Event_JobSum,
            normal = Event_JobSum,

            Warning = Event_Warning,
            WARNING = Event_Warning,
            seWarning = Event_Warning,
            eumWarningLight = Event_Warning,
            LogEntryWarn = Event_Warning,
            Alert = Event_Warning,
            TempUnavailable = Event_Warning,

            Error = Event_JobFail,
            ERROR = Event_JobFail,
            Err = Event_JobFail,
            EVENT_ERROR = Event_JobFail,
            MELRADEX_Error = Event_JobFail,
            MELRADEXError = Event_JobFail,
            SPIErr = Event_JobFail,
            seError = Event_JobFail,
            ErrMsgBox = Event_JobFail,
            MessageBoxError = Event_JobFail,
            MELRADEXErrAttach = Event_JobFail,
            ErrorLogOnly = Event_JobFail,
            StatusError = Event_JobFail,
            ErrImportant = Event_JobFail,
            ErrMajor = Event_JobFail,

            Critical = Event_AppFail,
            critical = Event_AppFail,
            seCritical = Event_AppFail,
            Severe = Event_AppFail,
            severe = Event_AppFail,
            ErrorCritical = Event_AppFail,
            CriticalError = Event_AppFail,
            ErrorImmediate = Event_AppFail,
            Fatal = Event_AppFail,
            esFatal = Event_AppFail,
            Abort = Event_AppFail,
            Stopping = Event_AppFail,
            seStopping = Event_AppFail,
            FailSafe = Event_AppFail,
            APPLICATION_ERROR = Event_AppFail
        }

        /// <summary>
        /// This allows controlling exemptions for trace handling from the SPIEnter/SPIExit operations.
        /// Specifically, when the tasks are known to be computationally intensive and running for a long time.
        /// </summary>
        public enum EnterExitTraceLevels
        {
            /// <summary>
            /// Only three distinct values exist. SPIEnter treats NoTracing and ForceTracing as
            /// given, and any value other than these three as ForceTracing; the aliases below map
            /// every name onto one of them.
            /// </summary>
            NoTracing = 0,

            /// <summary>
            /// This procedure inherits exemptions from the calling procedure, if any, using SPI_TraceStack.
            /// If no exmemption determination is identified then trace.
            /// </summary>
            Normal = 1,

            /// <summary>
            /// This is a new toplevel task, always trace it, regardless of the previous state of tracing.
            /// </summary>
            ForceTracing = 2,

            // Other names callers use.
            Low = Normal,
            Detailed = ForceTracing,
            Full = ForceTracing,
            AppLevel = Normal,
            DEBUG = ForceTracing,
            Medium = Normal,
            Entry = Normal,
            SPI = Normal,
            Standard = Normal,
            Detail = ForceTracing,
            DetailedTracing = ForceTracing,
            All = ForceTracing,
            TraceBasic = Normal,
            TraceLevel_1 = ForceTracing,
            Application = Normal,
            CalledProcedures = Normal,
            Debug = ForceTracing,
            Enter = Normal,
            L2 = ForceTracing,
            Methods = Normal,
            TRACE_DB_ONLY = NoTracing,
            Basic = Normal,
            Calldown = Normal,
            Routine = Normal,
            VBMethod = Normal,
            DebugInfo = ForceTracing,
            TrLockObjects = Normal,
            kinFunction = Normal,
            ENTEREXIT_TRACE = Normal,
            eVerbose = ForceTracing,
            Main = Normal,
            MethodDetail = ForceTracing,
            MethodTimingsOnly = Normal,
            Mid = Normal,
            On = Normal,
            Level2 = ForceTracing,
            Default = Normal,
            LEVEL_1 = Normal,
            PublicClass = Normal,
            cSPILogTraceLevelDetails = ForceTracing,
            iTraceLevel_0_Normal = Normal,
            mptlHigh = ForceTracing,
            DefaultLevel = Normal,
            ExternalPublicMethod = Normal,
            Intermediate = Normal,
            NormalEnterTrace = Normal,
            Tracelevel1 = Normal,
            Verbose = ForceTracing,
            devtrace = ForceTracing,
            ziFrameworkTrace = ForceTracing,
            AllMethodTrace = ForceTracing,
            Flows = Normal,
            Info = Normal,
            LEVEL1 = Normal,
            MessageScope = Normal,
            Method = Normal,
            Min = NoTracing,
            Off = NoTracing,
            Parameter = Normal,
            Partial = Normal,
            Ten = Normal,
            eeEntryExit = Normal,
            eetNormal = Normal,
        }

        public enum SPIProgramIds
        {
            /// <summary>
            /// Values are explicit, 16 is not used, and several aliases share the value of Unknown.
            /// </summary>
            Unknown = 0,

            Miscellaneous = 1,

            // SureSync.exe program
            SyncFiles = 2,

            // SPIDesk.exe program
            SyncDeskTop = 3,

            // SBSchedMgr.exe program
            SyncScheduler = 4,

            // SyncStatus.exe program
            SyncStatus = 5,

            // SPIWorkFlow.exe program
            SyncPreview = 6,

            // SPICMD.exe command line
            SyncCmd = 7,

            // SPIAlert.exe
            SPIAlert = 8,

            // SyncStatusD.exe service
            SyncStatusD = 9,

            // Comservice.exe
            ComService = 10,

            // SyncLockStatus.exe program
            SyncLockStatus = 11,

            // SBSchedMgr.exe program
            SyncSchedMgr = 12,

            // SyncEndpointD.exe, SyncEndpoint.exe
            SyncEndpoint = 13,

            // SPICommCfg.exe
            SPIComConfig = 14,

            // SelbeVexr.exe
            SelbeVex = 15,

            SyncLog = 17,

            // SPIRemoteCmd.exe
            SPIRemoteCmd = 18,

            // SyncEndpointAgentD.exe
            SyncEndpointAgent = 19,

            // Monitor server status
            MFTStatus = 20,

            // MFT Website.
            Website = 21,

            // MFT Communications server and Agent server.
            Communications = 22,

            // MFT ClientAgent config.
            ClientAgentConfig = 23,

            // MFT API
            MFTAPI = 24,

            // MFT API Website
            MFTAPIWebsite = 25,

            // Other names callers use.
            JalteRio = 26,
            ManagerService = 27,
            RDPService = 28,
            RdcService = 29,
            SqlEditor = 30,
            SqlEditor_MT = 31,
            AgentService = 32,
            AgentService2 = 33,
            IOAgent = 34,
            IOManagerHubService = 35,
            MELRADEXJrnl = 36,
            MELRADEXJrnlPrvt = 37,
            MELRADEXModuleDatabaseManager = 38,
            MELRADEXModuleJobManager = 39,
            MFTOnlineFreeApp = 40,
            SPICOM_LOCAL = 41,
            SPIMFTHub = 42,
            UNKNOWN = Unknown,
            CommsService = 43,
            FIOAgt = 44,
            FIOSvr = 45,
            HubService = 46,
            LicenseManager = 47,
            LocalService = 48,
            MELRADEXClient = 49,
            MELRADEXComCnvtrProgram = 50,
            MELRADEXService = 51,
            MELRADEX_JrnlSvc_enum = 52,
            MELRADEX_SQLCoordinatorService_enum = 53,
            MFTAgent = 54,
            MFTDBAPI = 55,
            MFTDBSynch = 56,
            MFTFileStatus = 57,
            MFTSpoofingServiceLib = 58,
            MFTUtil = 59,
            MachineLocal_Service = 60,
            ManagerConsole = 61,
            ManagerMFT = 62,
            SPICmdScheduler = 63,
            SPIDesktopGUI = 64,
            SPIProgramFileValidator = 65,
            SPIUI = 66,
            StatusWebConfig = 67,
            TODA = 68,
            Undefined = Unknown,
            UndefinedProgram = Unknown,
        }

        /// <summary>
        /// Values are explicit and several, such as 13 and 25, are unused. One member sits at 256
        /// so that or-ing it with the member valued 1 gives 257, which only the two aliases
        /// declared as that combination share. Enum initializers may refer to members declared
        /// further down.
        /// </summary>
        public enum ProductIds
        {
            None = 0,

            SureSync = 1,

            SyncRT3 = 2,

            SureSync3 = 3,

            // Numbered so that it matches ProductVersion
            SureSync4 = 4,

            Archive = 5,

            SPIAgent4 = 6,

            SureSyncOnLine = 7,

            BootBack = 8,

            Archive4 = 9,

            AdvOpenFile = 10,

            SureSync5 = 11,

            SPIAgent5 = 12,

            ArchiveOnLine = 14,

            Archive5 = 15,

            SysWideLock = 16,

            MigratePro = 17,

            SureSync6 = 18,

            SPIAgent6 = 19,

            Archive6 = 20,

            ICM = 21,

            SysWideLock6 = 22,

            SyncLockStatus6 = 23,

            SureSync7 = 24,

            Archive7 = 26,

            SysWideLock7 = 27,

            SyncLockStatus7 = 28,

            MigratePro2 = 29,

            SPIComService6 = 30,

            SPIComService7 = 31,

            MigratePro7 = 32,

            SQLProtect7 = 33,

            SyncEndpoint7 = 35,

            MFTServer = 36,

            MFTClient = 37,

            SureSync8 = 38,

            Archive8 = 39,

            SysWideLock8 = 40,

            SyncLockStatus8 = 41,

            SPIComService8 = 42,

            MigratePro8 = 43,

            SQLProtect8 = 44,

            SyncEndpoint8 = 46,

            MFTHub = 47,

            SPISyncWeb = 49,

            SureSync9 = 50,

            Archive9 = 51,

            SysWideLock9 = 52,

            SyncLockStatus9 = 53,

            SPIComService9 = 54,

            SQLProtect9 = 55,

            SyncEndpoint9 = 56,

            MFTBasic = 57,

            SureSync10 = 58,

            Archive10 = 59,

            SysWideLock10 = 60,

            SyncLockStatus10 = 61,

            SPIComService10 = 62,

            SQLProtect10 = 63,

            SPISS9Spn = 64,

            SPIMFT9Spn = 65,

            SPIBUN9Spn = 66,

            SPISSMFT = 67,

            SPIMFTMFT = 68,

            // Other names callers use.
            HubSvc = 69,
            MFTDesktop = 70,
            MFT = 71,
            SureSyncMFT = 72,
            mstProduct_MFT_Server = 73,
            MFTServerOnlyLic = 74,
            MftDesktopAppsMFT = 75,
            AppProcd = 76,
            ClipperWeb = 77,
            FormFusionWeb = 78,
            MailLogWeb = 79,
            Undetermined = 80,
            mstProduct_MFT_Upload = 81,
            Archivist = 82,
            FormFusionServer = 83,
            IMSvrBrkr = 84,
            MFTAgent = 85,
            MFTDesktopApps = 86,
            MailLogX = 87,
            MailMeterWeb = 88,
            MailMeterX = 89,
            MapitPro = 90,
            ReceivedFiles = 91,
            SPI = 92,
            SPIMill = 93,
            SpiMateElite = 94,
            SupportCenter = 95,
            WorkstationEnterprise = 96,
            eCloudMFT = 97,
            mstProduct_MFT_ProSigner = 98,
            ArchivistWeb = 99,
            ArchivistX = 100,
            ClientMgr = 101,
            ClipperBeacon = 102,
            ClipperBlade = 103,
            ClipperKite = 104,
            ClipperSail = 105,
            Cmd36Platf = 106,
            Cmd36User = 107,
            CompanyKeys = 108,
            DataStorage = 109,
            DesktopManager = 110,
            FileIOAgent = 111,
            FormFusionGo = 112,
            GenericFTAssistAdvex = 113,
            GenericFTAssistSecure = 114,
            HASP = 115,
            HASPX64 = 116,
            HASP_Sentinel = 117,
            LogView = 118,
            MELRADEXCryptLock = 119,
            MELRADEXStore = 120,
            MFTEnt = 121,
            // The MFT server's agent (it runs as SureMFT | SureSync), the service an MFT client accepts.
            MFTServerOIS = SureMFT | SureSync,
            MFTSvc = 123,
            MonTrayNt = 124,
            NONE = 125,
            NoId = 126,
            NotSet = 127,
            PracticeManager = 128,
            ProIM1 = 129,
            RemoteAuth_SS9 = 130,
            RouterServer = 131,
            RouterService64 = 132,
            S360 = 133,
            SPG = 134,
            SPIBase = 135,
            SPIETAgent = 136,
            SPIETServer = 137,
            SPITS_AD = 138,
            SPITS_Computers = 139,
            SPI_ActiveMQServer = 140,
            SPS = 141,
            SSWin = 142,
            SSync = 143,
            SSyncLinux = 144,
            SSyncMac = 145,
            SSyncWin = 146,
            SVUpd = 147,
            SVUpdMon = 148,
            SWPSC = 149,
            SWPSCX64 = 150,
            SWPSCX64S = 151,
            SecureTransactionFT_MFT = 152,
            SentinelMFT = 153,
            SentinelMFTBeta = 154,
            SentinelMFTBetaV8 = 155,
            SentinelMFTV8 = 156,
            SentinelSureAgent = 157,
            SentinelSureSync = 158,
            SentinelSureSyncBeta = 159,
            SentinelSureSyncBetaV8 = 160,
            SentinelSureSyncV8 = 161,
            ServiceNt = 162,
            StatusWeb = 163,
            // A bit of its own: the agent service runs as SureMFT | SureSync.
            SureMFT = 256,
            SureSpan = 165,
            SureSyncHub = 166,
            SureSyncMFTX64 = 167,
            SureSyncMgr = 168,
            // The agent service as its peer agents accept it (the same SureMFT | SureSync).
            TODA = SureMFT | SureSync,
            TODAOIS = 170,
            TODAServer = 171,
            TrakV2 = 172,
            Tsvrnt = 173,
            Twcmdnt = 174,
            Undefined = 175,
            UndefinedProgramId = 176,
            UtilSrvs = 177,
            XL10RecoveryToolkit = 178,
            uSQLSynchronization = 179,
        }

        /// <summary>
        /// Values follow the Win32 COMPUTER_NAME_FORMAT order, because they are passed straight to
        /// GetComputerNameEx.
        /// </summary>
        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS = 0,
            ComputerNameDnsHostname = 1,
            ComputerNameDnsDomain = 2,
            ComputerNameDnsFullyQualified = 3,
            ComputerNamePhysicalNetBIOS = 4,
            ComputerNamePhysicalDnsHostname = 5,
            ComputerNamePhysicalDnsDomain = 6,
            ComputerNamePhysicalDnsFullyQualified = 7,
            ComputerNameMax = 8,
        }

        /// <summary>
        /// Win32 locale constants, kept at their API values.
        /// </summary>
        private enum LocaleDefaultType
        {
            LOCALE_SYSTEM_DEFAULT = 2048,
            LOCALE_USER_DEFAULT = 1024,
        }

        private enum LocaleTypes
        {
            LOCALE_FONTSIGNATURE = 88,
            LOCALE_ICENTURY = 36,
            LOCALE_ICOUNTRY = 5,
            LOCALE_ICURRDIGITS = 25,
            LOCALE_ICURRENCY = 27,
            LOCALE_IDATE = 33,
            LOCALE_IDAYLZERO = 38,
            LOCALE_IDEFAULTCODEPAGE = 11,
            LOCALE_IDEFAULTCOUNTRY = 10,
            LOCALE_IDEFAULTLANGUAGE = 9,
            LOCALE_IDIGITS = 17,
            LOCALE_IINTLCURRDIGITS = 26,
            LOCALE_ILANGUAGE = 1,
            LOCALE_ILDATE = 34,
            LOCALE_ILZERO = 18,
            LOCALE_IMEASURE = 13,
            LOCALE_IMONLZERO = 39,
            LOCALE_INEGCURR = 28,
            LOCALE_INEGNUMBER = 4112,
            LOCALE_INEGSEPBYSPACE = 87,
            LOCALE_INEGSIGNPOSN = 83,
            LOCALE_INEGSYMPRECEDES = 86,
            LOCALE_IPOSSEPBYSPACE = 85,
            LOCALE_IPOSSIGNPOSN = 82,
            LOCALE_IPOSSYMPRECEDES = 84,
            LOCALE_ITIME = 35,
            LOCALE_ITLZERO = 37,
            /// <summary>
            /// Int32.MinValue, i.e. only bit 31 set. It is a flag or-ed onto a locale type, not a
            /// type of its own.
            /// </summary>
            LOCALE_NOUSEROVERRIDE = -2147483648,
            LOCALE_S1159 = 40,
            LOCALE_S2359 = 41,
            LOCALE_SABBREVCTRYNAME = 7,
            LOCALE_IFIRSTDAYOFWEEK = 4108,
            LOCALE_SABBREVDAYNAME1 = 49,
            LOCALE_SABBREVDAYNAME2 = 50,
            LOCALE_SABBREVDAYNAME3 = 51,
            LOCALE_SABBREVDAYNAME4 = 52,
            LOCALE_SABBREVDAYNAME5 = 53,
            LOCALE_SABBREVDAYNAME6 = 54,
            LOCALE_SABBREVDAYNAME7 = 55,
            LOCALE_SABBREVLANGNAME = 3,
            LOCALE_SABBREVMONTHNAME1 = 68,
            LOCALE_SABBREVMONTHNAME10 = 77,
            LOCALE_SABBREVMONTHNAME11 = 78,
            LOCALE_SABBREVMONTHNAME12 = 79,
            LOCALE_SABBREVMONTHNAME13 = 4111,
            LOCALE_SABBREVMONTHNAME2 = 69,
            LOCALE_SABBREVMONTHNAME3 = 70,
            LOCALE_SABBREVMONTHNAME4 = 71,
            LOCALE_SABBREVMONTHNAME5 = 72,
            LOCALE_SABBREVMONTHNAME6 = 73,
            LOCALE_SABBREVMONTHNAME7 = 74,
            LOCALE_SABBREVMONTHNAME8 = 75,
            LOCALE_SABBREVMONTHNAME9 = 76,
            LOCALE_SCOUNTRY = 6,
            LOCALE_SCURRENCY = 20,
            LOCALE_SDATE = 29,
            LOCALE_SDAYNAME1 = 42,
            LOCALE_SDAYNAME2 = 43,
            LOCALE_SDAYNAME3 = 44,
            LOCALE_SDAYNAME4 = 45,
            LOCALE_SDAYNAME5 = 46,
            LOCALE_SDAYNAME6 = 47,
            LOCALE_SDAYNAME7 = 48,
            LOCALE_SDECIMAL = 14,
            LOCALE_SENGCOUNTRY = 4098,
            LOCALE_SENGLANGUAGE = 4097,
            LOCALE_SGROUPING = 16,
            LOCALE_SINTLSYMBOL = 21,
            LOCALE_SLANGUAGE = 2,
            LOCALE_SLIST = 12,
            LOCALE_SLONGDATE = 32,
            LOCALE_SMONDECIMALSEP = 22,
            LOCALE_SMONGROUPING = 24,
            LOCALE_SMONTHNAME1 = 56,
            LOCALE_SMONTHNAME10 = 65,
            LOCALE_SMONTHNAME11 = 66,
            LOCALE_SMONTHNAME12 = 67,
            LOCALE_SMONTHNAME2 = 57,
            LOCALE_SMONTHNAME3 = 58,
            LOCALE_SMONTHNAME4 = 59,
            LOCALE_SMONTHNAME5 = 60,
            LOCALE_SMONTHNAME6 = 61,
            LOCALE_SMONTHNAME7 = 62,
            LOCALE_SMONTHNAME8 = 63,
            LOCALE_SMONTHNAME9 = 64,
            LOCALE_SMONTHOUSANDSEP = 23,
            LOCALE_SNATIVECTRYNAME = 8,
            LOCALE_SNATIVEDIGITS = 19,
            LOCALE_SNATIVELANGNAME = 4,
            LOCALE_SNEGATIVESIGN = 81,
            LOCALE_SPOSITIVESIGN = 80,
            LOCALE_SSHORTDATE = 31,
            LOCALE_STHOUSAND = 15,
            LOCALE_STIME = 30,
            LOCALE_STIMEFORMAT = 4099,
        }

        /// <summary>
        /// Returns the public folder, or the common application data folder, without a backslash at the end.
        /// </summary>
        public string SharedDataFolder
        {
            get
            {
                // The PUBLIC environment variable comes first, then the common application data
                // folder, then a fixed folder. The trailing separator is removed.
                var result = Environment.GetEnvironmentVariable("PUBLIC");
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (string.IsNullOrWhiteSpace(result))
                    {
                        result = @"c:\Traces";
                    }
                }

                return SPI_NoBackslashAtEnd(result, "");
            }
        }

        /// <summary>
        /// This always returns ended in a backslash where the backslash should be.
        /// Example: C:\Traces\SureSync.
        /// </summary>
        public string SharedDataFolderForProductVersion
        {
            get
            {
                // Uses the stored m_ProductName, not the derived ProductName, and appends the
                // major version. Example: PUBLIC of C:\Users\Public, name X and version 9.1 give
                // C:\Users\Public, then the fixed vendor folder, then X9 with a trailing
                // backslash. A version without a numeric major leaves out the number.
                int MajorVersion;
                int.TryParse(m_ProductVersion.Split('.')[0], out MajorVersion);
                if (MajorVersion == 0)
                {
                    return SharedDataFolder + @"\BravaDor\" + m_ProductName + @"\";
                }
                else
                {
                    return SharedDataFolder + @"\BravaDor\" + m_ProductName + MajorVersion.ToString() + @"\";
                }
            }
        }

        /// <summary>
        /// This always returns ended in a backslash where the backslash should be.
        /// Example: C:\Traces\SureSync.
        /// </summary>
        public string SharedDataFolderForPriorProductVersion
        {
            get
            {
                int MajorVersion;
                int.TryParse(m_ProductVersion.Split('.')[0], out MajorVersion);
                // The previous major version's folder, e.g. X8 for 9.1. Version 1.x gives X0, and
                // a major below 1 gives an empty string.
                if (MajorVersion < 1)
                {
                    return "";
                }
                else
                {
                    return SharedDataFolder + @"\BravaDor\" + m_ProductName + (MajorVersion - 1).ToString() + @"\";
                }
            }
        }

        /// <summary>
        /// Ensure all files in the shared data folder exist for the new version, copy files if possible.
        /// Return true if file content available, else false.
        /// </summary>
        /// <returns></returns>
        public bool SharedDataFolderForProductVersionCreate()
        {
            // Creates the current folder if needed. Any file already in it means the content is
            // present.
            string CDir = SharedDataFolderForProductVersion;
            if (!Directory.Exists(CDir))
            {
                Directory.CreateDirectory(CDir);
            }

            if (Directory.GetFiles(CDir).Length > 0)
            {
                return true;
            }

            // Some product lines never inherit files from older versions.
            if (ProductCategory == ProductCategories.SureSync ||
                SPI_ProductId == ProductIds.SPIComService9 || SPI_ProductId == ProductIds.SPIComService10)
            {
                // No content transfer is allowed from previous versions.
                return false;
            }

            string InitialDir = SharedDataFolderForPriorProductVersion;
            if (string.IsNullOrEmpty(InitialDir) || !Directory.Exists(InitialDir))
            {
                return false;
            }

            string[] InitialFiles = Directory.GetFiles(InitialDir);
            if (InitialFiles.Length == 0)
            {
                return false;
            }

            // Copies only the top-level files of the prior folder; subfolders are not copied. The
            // target was just found empty, so File.Copy without overwrite does not collide, and a
            // copy failure propagates.
            foreach (string XFile in InitialFiles)
            {
                File.Copy(XFile, CDir + Path.GetFileName(XFile));
            }

            return true;
        }

        /// <summary>
        /// Returns the Base folder for a product.
        /// Example: \BravaDor\SureSync2.
        /// </summary>
        public string BaseFolderForProduct
        {
            get
            {
                return @"\BravaDor\" + m_ProductName;
            }
        }

        /// <summary>
        /// Returns the LogTaskIds whose logs were last accessed before ExpireDate.
        /// </summary>
        public string[] InactiveLogTaskIds(DateTime ExpireDate)
        {
            List<string> InactiveLogTaskIds = new List<string>();
            lock (m_TaskDictionary)
            {
                // Last-access times are recorded in UTC by the LogTaskId accessors, so ExpireDate
                // should be UTC too.
                foreach (var pair in m_TaskLogs)
                {
                    if (pair.Value.LogTaskId_LastAccess < ExpireDate)
                    {
                        InactiveLogTaskIds.Add(pair.Key);
                    }
                }
            }
            return InactiveLogTaskIds.ToArray();
        }

        /// <summary>
        /// Duration of intervals to round to (60 works).
        /// </summary>
        public static TimeSpan RoundSeconds(TimeSpan Duration, int NumSeconds = 1)
        {
            // An out-of-range NumSeconds falls back to 1.
            if (NumSeconds < 1 || NumSeconds > 60)
            {
                NumSeconds = 1;
            }
            // Rounds the minutes-and-seconds part to the nearest multiple, dropping milliseconds;
            // days and hours are kept. Example: 1:02:37 with 15 gives 157 / 15 = 10.47, so 10
            // times 15 = 150 s and 1:02:30; with 60 it gives 2.62, so 3 minutes and 1:03:00.
            // Convert.ToInt32 rounds halves to even.
            int Seconds = (Convert.ToInt32((Duration.Minutes * 60.0 + Duration.Seconds) / NumSeconds)) * NumSeconds;
            TimeSpan RoundTime = TimeSpan.FromDays(Duration.Days);
            RoundTime = RoundTime.Add(TimeSpan.FromHours(Duration.Hours));
            return RoundTime.Add(TimeSpan.FromSeconds(Seconds));
        }

        ///<summary>A fast function that finds out the caller methodName, className and lineNumber (if wanted).</summary>
        public static string StackTrace(bool NeedFileInfo, int SkipFrames = 1)
        {
            StringBuilder result = new StringBuilder(2048);
            // Frames are read twice: as text, with parenthesised parameter lists emptied so each
            // line splits cleanly on spaces, and as StackFrame objects for file and line. The two
            // are matched by index, one text line per frame.
            var st = new System.Diagnostics.StackTrace(SkipFrames, NeedFileInfo);    // expensive
            string[] SkipParenthesis = SPI_RemoveStringsInParens(st.ToString()).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            for (int I = 0; I < st.FrameCount; I++)
            {
                System.Diagnostics.StackFrame frame = st.GetFrame(I);

                // The first four frames are always kept; after that, the first framework frame
                // ends the trace.
                if (I > 3 && SkipParenthesis[I].Contains("System."))
                {
                    break;
                }

                // The object constructor shown is the first to be evaluated.
                if (I == 0 && SkipParenthesis[I].Contains("SPIException..ctor"))
                {
                    // A trace captured while an SPIException is being constructed starts at that
                    // constructor, which is skipped.
                    continue;
                }

                string[] parts = SkipParenthesis[I].Trim(' ').Split(new char[] { ' ' }, 3);

                if (parts.Length >= 2)
                {
                    if (result.Length > 0)
                    {
                        result.Append(Environment.NewLine);
                    }

                    result.Append("at ");
                    result.Append(parts[1]);
                    if (NeedFileInfo)
                    {
                        if (parts.Length > 2 && parts[2].Trim(' ').Length > 0)
                        {
                            result.Append(" in ");
                            result.Append(Path.GetFileName(frame.GetFileName()));
                            result.Append(", Line=");
                            result.Append(frame.GetFileLineNumber());
                        }
                    }
                }
            }
            return result.ToString();
        }

        public static string StackFrame(bool NeedFileInfo, int SkipFrames = 1)
        {
            // Same parsing as StackTrace, for the first frame after SkipFrames only. An empty
            // trace or an unsplittable line gives an empty string.
            var st = new System.Diagnostics.StackTrace(SkipFrames, NeedFileInfo);    // expensive
            string[] SkipParenthesis = SPI_RemoveStringsInParens(st.ToString()).Split(new string[] { Environment.NewLine }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (SkipParenthesis.Length == 0)
            {
                return "";
            }

            string[] parts = SkipParenthesis[0].Trim(' ').Split(new char[] { ' ' }, 3);
            if (parts.Length < 2)
            {
                return "";
            }

            if (NeedFileInfo)
            {
                if (parts.Length > 2 && parts[2].Trim(' ').Length > 0)
                {
                    return string.Format("{0} in {1}, Line={2}", parts[1], Path.GetFileName(st.GetFrame(0).GetFileName()), st.GetFrame(0).GetFileLineNumber());
                }
            }
            return parts[1];
        }

        /// <summary>
        /// Return a valid filename.
        /// </summary>
        public string ForceValidFileName(string FileName)
        {
            // A null FileName throws here.
            FileName = FileName.Trim(' ');
            StringBuilder ValidFileName = new StringBuilder(FileName);
            ForceValidFileName(ValidFileName);
            return ValidFileName.ToString();
        }

        /// <summary>
        /// Reformat the FileName StringBuilder on entry into a valid filename.
        /// </summary>
        /// <param name="FileName"></param>
        public void ForceValidFileName(StringBuilder FileName)
        {
            // Leading and then trailing spaces are removed in place.
            while (FileName.Length > 0)
            {
                if (FileName[0] != ' ')
                {
                    break;
                }

                FileName.Remove(0, 1);
            }

            while (FileName.Length > 0)
            {
                if (FileName[FileName.Length - 1] != ' ')
                {
                    break;
                }

                FileName.Remove(FileName.Length - 1, 1);
            }

            if (FileName.Length > 0)
            {
                // Characters the platform forbids in file names become underscores. That set
                // depends on the OS, so the same input may give different names on different
                // systems.
                foreach (char badFileNameChar in Path.GetInvalidFileNameChars())
                {
                    FileName.Replace(badFileNameChar, '_');
                }

                // On every platform, double quotes become underscores, while typographic single
                // quotes and two C1 control characters become apostrophes.
                FileName.Replace('"', '_');
                FileName.Replace('‘', '\'');
                FileName.Replace('’', '\'');
                FileName.Replace('\u0093', '\'');
                FileName.Replace('\u0094', '\'');
                // The two-character line break is replaced before single CR and LF, so CRLF
                // becomes one underscore rather than two.
                FileName.Replace(Environment.NewLine, "_");
                FileName.Replace('\t', '_');
                FileName.Replace('\r', '_');
                FileName.Replace('\n', '_');
                // The one-character ellipsis becomes three dots, so the name can grow.
                FileName.Replace("…", "...");
            }
        }

        public static bool StringArraysMatch(string[] Array1, string[] Array2, StringComparison ComparisonType = StringComparison.Ordinal)
        {
            bool tempStringArraysMatch = false;

            // A null array equals null or an empty array.
            if (Array1 == null)
            {
                return Array2 == null || Array2.Length == 0;
            }

            if (Array2 == null)
            {
                return Array1.Length == 0;
            }

            if (Array1.Length != Array2.Length)
            {
                return false;
            }

            tempStringArraysMatch = true;

            // Long arrays are compared in parallel, and every pair is checked. Workers only ever
            // write false, so the result is false whenever any pair differs. A null element makes
            // Equals throw.
            if (Array1.Length > 10)
            {
                var x = System.Threading.Tasks.Parallel.For(0, Array1.Length,
                    (idx) =>
                    {
                        if (!Array1[idx].Equals(Array2[idx], ComparisonType))
                        {
                            tempStringArraysMatch = false;
                        }
                    });
            }
            else
            {
                // Short arrays stop at the first difference. Example: [a] and [A] match with
                // OrdinalIgnoreCase but not with the default Ordinal.
                for (int idx = 0; idx < Array1.Length; idx++)
                {
                    if (!Array1[idx].Equals(Array2[idx], ComparisonType))
                    {
                        tempStringArraysMatch = false;
                        break;
                    }
                }
            }

            return tempStringArraysMatch;

        }

        public static string SPI_AssemblyFileVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion;
        }
        public static string SPI_ProductVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
        }

        public void DumpWrapTracesForAllTasks()
        {
            HashSet<string> FlushedTasks = new HashSet<string>();
            while (true)
            {
                SPILog cLog = null;
                lock (m_TaskDictionary)
                {
                    foreach (KeyValuePair<string, TaskLogStatus> pair in m_TaskLogs)
                    {
                        if (!FlushedTasks.Contains(pair.Key))
                        {
                            FlushedTasks.Add(pair.Key);
                            if (pair.Value.cSPILog != null && pair.Value.cSPILog.LogIsActive)
                            {
                                cLog = pair.Value.cSPILog;
                                break;
                            }
                        }
                    }
                }

                if (cLog == null)
                {
                    break;
                }

                cLog.DumpWrapTrace(lockIt: false);
                cLog.FlushBufferedLinesSince(double.MaxValue);
            }

            cSPILog.DumpWrapTrace(lockIt: false);
            cSPILog.FlushBufferedLinesSince(double.MaxValue);
        }

        public byte[] ParseVersionString(string VersionString) => ConvertVersionStringToBytes(VersionString);

        /// <summary>
        /// VersionString such as "2.1.0.9"
        /// </summary>
        /// <param name="VersionString"></param>
        public static byte[] ConvertVersionStringToBytes(string VersionString)
        {
            byte[] bytes = new byte[4];
            if (VersionString != null)
            {
                string[] parts = VersionString.Split('.');

                for (var I = 0; I <= parts.GetUpperBound(0); I++)
                {
                    if (I > 3)
                    {
                        break;
                    }

                    byte.TryParse(parts[I], out bytes[I]);
                }
            }

            return bytes;
        }

        public int BytesToInt(byte[] bytes) => ConvertBytesToInt(bytes);

        public static int ConvertBytesToInt(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Sometimes all refs are released but it takes the OS some small amount of time to get around to it, so we retry until empathy.
        /// </summary>
        public static void DeleteFileIfExists(string Path)
        {
            DateTime EmapthyDate = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                if (!File.Exists(Path))
                {
                    break;
                }

                try
                {
                    File.Delete(Path);
                    while (File.Exists(Path))
                    {
                        if (DateTime.UtcNow > EmapthyDate)
                        {
                            return;
                        }

                        Thread.Sleep(250);
                    }
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > EmapthyDate)
                    {
                        throw;
                    }

                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// On-demand backups may not always be able to access the destination or source files.
        /// </summary>
        public void MoveFileWithRetry(string SourceFileName, string DestFileName)
        {
            DateTime EmapthyDate = DateTime.UtcNow.AddSeconds(15);

            if (cSPILog.LogIsActive)
            {
                cSPILog.InsertMsg($"Moving '{SourceFileName}' to '{DestFileName}'", lockIt: true);
            }

            while (true)
            {
                try
                {
                    File.Move(SourceFileName, DestFileName);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > EmapthyDate)
                    {
                        throw;
                    }

                    Thread.Sleep(250);
                    continue;
                }
                break;
            }
        }

        public string SingleSpaceBetweenWords(string SourceText)
        {
            string tempstr = (SourceText ?? "").Trim();

            if (!tempstr.Contains("  "))
            {
                return tempstr;
            }

            StringBuilder Result = new StringBuilder(tempstr.Length);
            bool lastc = false;

            for (var J = 0; J < tempstr.Length; J++)
            {
                if (tempstr.Substring(J, 1) == " ")
                {
                    if (lastc)
                    {
                        continue;
                    }

                    lastc = true;
                }
                else
                {
                    lastc = false;
                }

                Result.Append(tempstr.Substring(J, 1));
            }

            return Result.ToString();
        }

        public string ConvertToTitleCase(string InputString)
        {
            return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(InputString.ToLowerInvariant());
        }

        /// <summary>
        /// Creates a random double like VB.NET Random function.
        /// </summary>
        public double GetRandomNumber()
        {
            lock (m_Random)
            {
                return m_Random.NextDouble();
            }
        }

        public int GetRandomNumber(int MinValue, int MaxValue)
        {
            lock (m_Random)
            {
                return m_Random.Next(MinValue, MaxValue);
            }
        }

        /// <summary>
        /// Removes fractional seconds from a timespan displayed with the g period.
        /// </summary>
        /// <param name="Interval"></param>
        public static string TimeSpanDisplayShort(TimeSpan Interval)
        {
            string str = (Interval + TimeSpan.FromSeconds(0.5)).ToString("g");
            string decSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            int decInStr = str.LastIndexOf(decSeparator);
            if (decInStr < 0)
            {
                return str;
            }

            return str.Substring(0, decInStr);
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
                    return "Between Intervals";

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

        /// <summary>
        /// Traces the entry assembly, the calling assembly and its file version.
        /// </summary>
        public void TraceDLLVersion()
        {
            if (cSPILog.LogIsActive)
            {
                Assembly MyProcessAssembly = Assembly.GetEntryAssembly();
                string MyEntryAssemblyRef = "";
                if (MyProcessAssembly != null)
                {
                    MyEntryAssemblyRef = Path.GetFileName(MyProcessAssembly.Location) + ", ";
                }

                cSPILog.InsertMsg($"{MyEntryAssemblyRef}{Path.GetFileName(Assembly.GetCallingAssembly().Location)}, " +
                    $"SPI_AssemblyFileVersion={FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion}", lockIt: true);
            }
        }

        /// <summary>
        /// Return the percent CPU used for our process alone, scaled by number of processors.
        /// Retain the last result for 10 seconds and return it instead of monitoring again.
        /// </summary>
        public double TraceCPUUsageForProcess(bool ForceReporting = false)
        {
            // Allow multiple accesses from other remote services.
            if (TraceCPUUsageForProcess_LastMonitor > DBDateZero && !ForceReporting)
            {
                if ((DateTime.UtcNow - TraceCPUUsageForProcess_LastMonitor).TotalSeconds < 10.0)
                {
                    return TraceCPUUsageForProcess_LastPercent;
                }
            }

            try
            {
                using (var rm = new SPIMutexWait(TraceCPUUsageForProcess_LockRoutine))
                {
                    if (m_CPUCounter == null && !m_CPUCounterInitializing)
                    {
                        m_CPUCounterInitializing = true;
                        string LocalLogTaskId = LogTaskId;
                        StartNewTask(() =>
                        {
                            LogTaskId = LocalLogTaskId;
                            InitializeCPUCounter();
                        });
                    }

                    Process p = Process.GetCurrentProcess();
                    DateTime CurrentDate = DateTime.UtcNow;

                    // First call to this
                    if (TraceCPUUsageForProcess_LastMonitor == DBDateZero)
                    {
                        TraceCPUUsageForProcess_LastTotalCPU = p.TotalProcessorTime;
                        TraceCPUUsageForProcess_LastMonitor = CurrentDate;
                        return 0.0;
                    }

                    double DurationSeconds = (CurrentDate - TraceCPUUsageForProcess_LastMonitor).TotalSeconds;

                    if (DurationSeconds < 10.0 && !ForceReporting)
                    {
                        return TraceCPUUsageForProcess_LastPercent;
                    }

                    bool TraceOutput = ForceReporting;

                    TimeSpan LocalTotalCPU = p.TotalProcessorTime;
                    double DurationUsedCPU = (LocalTotalCPU - TraceCPUUsageForProcess_LastTotalCPU).TotalSeconds;

                    TraceCPUUsageForProcess_LastMonitor = CurrentDate;
                    TraceCPUUsageForProcess_LastTotalCPU = LocalTotalCPU;

                    double CPUPercent = DurationUsedCPU * 100.0 / DurationSeconds / Environment.ProcessorCount;

                    // Only update log file for jolting changes.
                    if (Math.Abs(CPUPercent - TraceCPUUsageForProcess_LastPercent) > 10)
                    {
                        TraceOutput = true;
                    }
                    TraceCPUUsageForProcess_LastPercent = CPUPercent;

                    if (m_CPUCounter != null && !m_CPUCounterInitializing)
                    {
                        float val = m_CPUCounter.NextValue();
                        if (Math.Abs(val - MachineCPUPercent) > 10)
                        {
                            TraceOutput = true;
                        }
                        MachineCPUPercent = val;
                    }

                    if (cSPILog.LogIsActive & TraceOutput)
                    {
                        cSPILog.InsertMsg($"Process CPU Usage={TraceCPUUsageForProcess_LastPercent:n1}%, " +
                            $"Machine CPU={MachineCPUPercent:n1}%, TotalProcessorTime={LocalTotalCPU}, UserProcessorTime={p.UserProcessorTime}, " +
                            $"ProcessorCount={Environment.ProcessorCount:n0}, Interval Duration={DurationSeconds:n1} secs", lockIt: true);
                    }

                    return TraceCPUUsageForProcess_LastPercent;
                }
            }
            catch (Exception exc)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", Exception: exc, EventSeverity: EventSeverity.Event_Trace);
                return TraceCPUUsageForProcess_LastPercent;
            }
        }
        private void InitializeCPUCounter()
        {
            try
            {
                m_CPUCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                m_CPUCounter.NextValue();

                if (cSPILog.LogIsActive)
                {
                    cSPILog.InsertMsg("m_CPUCounter has been initialized. ", lockIt: true);
                }
                using (var rm = new SPIMutexWait(TraceCPUUsageForProcess_LockRoutine))
                {
                    m_CPUCounterInitializing = false;
                }
            }
            catch (Exception e)
            {
                m_CPUCounter = null;
                SPIBaseSource.SPI_AssertErrAttach(e);
            }
        }

        /// <summary>
        /// Similar to VB6 function Mid, except 1 based vs. 0 base
        /// </summary>
        /// <param name="str"></param>
        /// <param name="Start">Start position in string, starting at 1</param>
        /// <param name="Length"></param>
        public static string Mid(string str, int Start, int Length = 0)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            if (Start > str.Length)
            {
                return "";
            }

            if (Length == 0)
            {
                return str.Substring(Start - 1);
            }

            if ((Start - 1) + Length >= str.Length)
            {
                return str.Substring(Start - 1);
            }

            return str.Substring(Start - 1, Length);
        }

        /// <summary>
        /// Similar to VB6 function Left
        /// </summary>
        /// <param name="str"></param>
        /// <param name="Length"></param>
        public static string Left(string str, int Length)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            if (Length == 0)
            {
                return "";
            }

            if (Length >= str.Length)
            {
                return str;
            }

            return str.Substring(0, Length);
        }

        /// <summary>
        /// Similar to VB6 function Right
        /// </summary>
        /// <param name="str"></param>
        /// <param name="Length"></param>
        public static string Right(string str, int Length)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }

            if (Length == 0)
            {
                return "";
            }

            if (Length >= str.Length)
            {
                return str;
            }

            return str.Substring(str.Length - Length);
        }

        /// <summary>
        /// Return a thread ID value for Tracing: the OS thread id on Windows, else the managed thread id.
        /// </summary>
        public static int SPIThreadId
        {
            get
            {
                if (IsWindows)
                {
                    return GetCurrentThreadId();
                }
                else
                {
                    return Environment.CurrentManagedThreadId;
                }
            }
        }

        public static string DecodeAPIError(int APIErrorCode)
        {
            if (!IsWindows)
            {
                return "";
            }

            string DecodeAPIError = "";
            int MyTraceStackIndex = 0;
            try
            {
                MyTraceStackIndex = SPIBaseSource.cSPI.SPIEnter("SPIBase." + MethodBase.GetCurrentMethod().Name);

                if (APIErrorCode == -2144272384)
                {
                    return "Unable to unlock BitLocker locked drive. ";
                }

                var lngReturn = default(int);
                int LastInternetError = 0;
                var strError = new StringBuilder(4096);
                APIErrorCode = Math.Abs(APIErrorCode & 0xFFFF);
                if (APIErrorCode == 0)
                {
                    return DecodeAPIError;
                }

                if (APIErrorCode == (int)12003)
                {
                    lngReturn = strError.Capacity;
                    strError.Append(Environment.NewLine);
                    if (!Convert.ToBoolean(InternetGetLastResponseInfo(ref LastInternetError, strError, ref lngReturn)))
                    {
                        if (Marshal.GetLastWin32Error() == 122)
                        {
                            // 122 = The data area passed to a system call is too small.
                            strError.Capacity = lngReturn + 2;
                            lngReturn = strError.Capacity;
                            Convert.ToBoolean(InternetGetLastResponseInfo(ref LastInternetError, strError, ref lngReturn));
                        }
                    }
                }
                else if (APIErrorCode >= (int)12000 & APIErrorCode <= (int)12999)
                {
                    IntPtr hModule = GetModuleHandle("wininet.dll");
                    if (hModule != IntPtr.Zero)
                    {
                        var messageArgument = default(int);
                        // 2048 = FORMAT_MESSAGE_FROM_HMODULE
                        lngReturn = FormatMessageFromHandle(FORMAT_MESSAGE_FROM_SYSTEM + FORMAT_MESSAGE_IGNORE_INSERTS + 2048, hModule, APIErrorCode, 0, strError, strError.Capacity, ref messageArgument);
                    }
                    else
                    {
                        strError.Append("(Cannot decode error because cannot load wininet.dll. ");
                    }
                }
                else if (APIErrorCode == ERROR_EXTENDED_ERROR)
                {
                    strError.Append(SPI_GetNetError());
                }
                else
                {
                    var messageArgument = default(int);
                    lngReturn = FormatMessageFromHandle(FORMAT_MESSAGE_FROM_SYSTEM + FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, APIErrorCode, 0, strError, strError.Capacity, ref messageArgument);
                }

                DecodeAPIError = Convert.ToString(strError.ToString().Replace(Environment.NewLine, " ")).Trim(' ');

            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                DecodeAPIError = "(Unable to decode API Error Code.) ";
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(MyTraceStackIndex);
            }
            return DecodeAPIError;
        }

        [DllImport("kernel32.dll")]
        static extern int GetCurrentThreadId();

        [DllImport("kernel32", EntryPoint = "FormatMessage", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int FormatMessageFromHandle(
                  int dwFlags, IntPtr lpSource,
                  int dwMessageId, int dwLanguageId,
                  StringBuilder lpBuffer, int nSize,
                  ref int Arguments);

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int InternetGetLastResponseInfo(ref int lpdwError, StringBuilder lpszBuffer, ref int lpdwBufferLength);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("mpr.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WNetGetLastError(
         ref int lpError,
         StringBuilder ErrorBuf,
         int nErrorBufSize,
         StringBuilder NameBuf,
         int nNameBufSize);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, StringBuilder lpBuffer, ref int lpnSize);

        internal enum APIErrors
        {
            // (-1)
            INVALID_HANDLE_VALUE = -1,

            // 0.
            NO_ERROR = 0,

            // 0.
            ERROR_SUCCESS = 0,

            // 2. File not found.
            ERROR_FILE_NOT_FOUND = 2,

            // 3. Path not found.
            ERROR_PATH_NOT_FOUND = 3,

            // 5. Access Denied.
            ERROR_ACCESS_DENIED = 5,

            // 13. Invalid data.
            ERROR_INVALID_DATA = 13,

            // 15. Invalid Drive.
            ERROR_INVALID_DRIVE = 15,

            // 0x26, 38. Reached the end of the file.
            ERROR_HANDLE_EOF = 38,

            // 123. The filename, directory name, or volume label syntax is incorrect.
            ERROR_INVALID_NAME = 123,

            // 1208 = Use FormatMessage to retrive description of the (mpr.dll) error.
            ERROR_EXTENDED_ERROR = 1208
        }

        private static string SPI_GetNetError()
        {
            if (!IsWindows)
            {
                return "";
            }

            string SPI_GetNetError = "";
            var ErrorBuf = new StringBuilder(2048);
            var NameBuf = new StringBuilder(CMaxFilePath);
            int Error = 0;
            if (WNetGetLastError(ref Error, ErrorBuf, ErrorBuf.Capacity, NameBuf, NameBuf.Capacity) == (int)0)
            {
                SPI_GetNetError = string.Format(" Provider={0}, ProviderError={1} 0x{1:x}, {2}", NameBuf.ToString(), Error, ErrorBuf.ToString());
            }

            return SPI_GetNetError;
        }

        /// <summary>
        /// Waits for a WaitHandle to become signaled.
        /// </summary>
        /// <returns>A task that acts as a wait for a WaitHandle.</returns>
        public static System.Threading.Tasks.Task WaitOneAsync(WaitHandle waitHandle)
        {
            if (waitHandle == null)
            {
                throw new ArgumentNullException(nameof(waitHandle));
            }

            var tcs = new TaskCompletionSource<bool>();

            var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle,
                delegate { tcs.TrySetResult(true); }, null, -1, true);

            var t = tcs.Task;
            t.ContinueWith((antecedent) => rwh.Unregister(null));
            return t;
        }

        /// <summary>
        /// Formats a duration in milliseconds; durations over 2 seconds are shown as a TimeSpan.
        /// </summary>
        public static string FormatDuration(double Duration)
        {
            // If not rounded to milliseconds, then more goes into log file than added message content
            if (Duration > 2000)
            {
                return TimeSpan.FromMilliseconds(Duration).ToString();
            }
            return Duration.ToString("n3") + "ms";
        }

        public static string FormatDuration(TimeSpan Duration) => FormatDuration(Duration.TotalMilliseconds);

        /// <summary>
        /// The DNS host name of the cluster, or "" when it is the same as the physical machine name.
        /// </summary>
        public static string LocalMachineClusterName
        {
            get
            {
                if (_LocalMachineClusterName == null)
                {
                    var ClusterName = new StringBuilder(1024);
                    int Size = ClusterName.Capacity;
                    if (GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsHostname, ClusterName, ref Size))
                    {
                        _LocalMachineClusterName = ClusterName.ToString();
                        if (_LocalMachineClusterName.ToUpperInvariant() == LocalMachineName.ToUpperInvariant())
                        {
                            _LocalMachineClusterName = "";
                        }
                    }
                    else
                    {
                        _LocalMachineClusterName = "";
                    }
                }

                return _LocalMachineClusterName;
            }
        }
        private static string _LocalMachineClusterName = null;

        public static string LocalMachineName
        {
            get
            {
                if (_LocalMachineName == null)
                {
                    var ClusterName = new StringBuilder(1024);
                    int Size = ClusterName.Capacity;
                    if (!GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, ClusterName, ref Size))
                    {
                        ClusterName.Append("(unknown)");
                    }

                    _LocalMachineName = ClusterName.ToString();
                }

                return _LocalMachineName;
            }
        }
        private static string _LocalMachineName = null;

        ///<summary>compare a string to a pattern where '?' is 0 or 1 of any char, '*' is that or more of any char</summary>
        public static bool SPILike(string text, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                return false;

            // optimization to reduce some clock cycles
            var stringBuilder = new StringBuilder(pattern);
            while (stringBuilder.ToString().IndexOf("?*") != -1)
                stringBuilder.Replace("?*", "*");
            while (stringBuilder.ToString().IndexOf("*?") != -1)
                stringBuilder.Replace("*?", "*");
            while (stringBuilder.ToString().IndexOf("**") != -1)
                stringBuilder.Replace("**", "*");

            // the following must not be replaced because then we can't pass to Regular Expression (when needed)
            stringBuilder.Replace(@"\", @"\\");
            stringBuilder.Replace("$", @"\$");
            stringBuilder.Replace("^", @"\^");
            stringBuilder.Replace("+", @"\+");
            stringBuilder.Replace("-", @"\-");
            stringBuilder.Replace(".", @"\.");
            stringBuilder.Replace("(", @"\(");
            stringBuilder.Replace(")", @"\)");
            stringBuilder.Replace("[", @"\[");
            stringBuilder.Replace("]", @"\]");
            stringBuilder.Replace("{", @"\{");
            stringBuilder.Replace("}", @"\}");
            stringBuilder.Replace("|", @"\|");

            stringBuilder.Replace("*", ".*");
            stringBuilder.Replace("?", ".");

            // anchors
            stringBuilder.Insert(0, "^");
            stringBuilder.Append("$");

            var regex = new Regex(stringBuilder.ToString(), RegexOptions.IgnoreCase);

            return regex.IsMatch(text);
        }

        public static bool SPIIsDate(object expression)
        {
            if (expression == null)
                return false;
            DateTime result;
            return DateTime.TryParse(expression.ToString(), out result);
        }

        /// <summary>
        /// Implements VB.NET method SPIIsNumeric
        /// </summary>
        /// <param name="expression"></param>
        /// <returns>True if the expression evaluates to a number</returns>
        public static bool SPIIsNumeric(object expression)
        {
            if (expression == null)
                return false;
            if (expression is string)
            {
                // this is an attempt to optimize our efforts and save clock cycles by doing some checks for hex values
                string asString = (string)expression;
                double ignoredOutput;
                if (double.TryParse(asString,
                    NumberStyles.Any,
                    CultureInfo.CurrentCulture,
                    out ignoredOutput))
                {
                    return true;
                }
                else if (asString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    long ignoredOutput2;
                    if (long.TryParse(asString.Substring("0x".Length),
                        NumberStyles.AllowHexSpecifier,
                        CultureInfo.CurrentCulture,
                        out ignoredOutput2))
                    {
                        return true;
                    }
                }
                else if (asString.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
                {
                    long ignoredOutput3;
                    if (long.TryParse(asString.Substring("&H".Length),
                        NumberStyles.AllowHexSpecifier,
                        CultureInfo.CurrentCulture,
                        out ignoredOutput3))
                    {
                        return true;
                    }
                }
            }
            else
            {
                double ignoredOutput;
                if (double.TryParse(expression.ToString(), out ignoredOutput))
                    return true;
            }
            bool asBool;
            if (bool.TryParse(expression.ToString(), out asBool))
                return true;
            return false;
        }


        /// <summary>
        /// Writes a message to the Windows Application event log and, optionally, to the trace.
        /// </summary>
        /// <param name="LogMessage"></param>
        public void SPI_LogEvent(string LogMessage, EventLogEntryType EventType, int EventID = 0)
        {
            SPI_LogEvent(LogMessage, true, EventType, EventID);
        }

        internal void SPI_LogEvent(string LogMessage, bool AllowTrace, EventLogEntryType EventType, int EventID = 0)
        {
            if (!IsWindows)
            {
                // There is no Application event log here: what it would show goes to the trace.
                if (AllowTrace)
                {
                    cSPILog.InsertMsg("SPI_LogEvent: EventType=" + EventType.ToString() + ", EventId=" + EventID.ToString() + ", Message=" + $"{SPI_ProgramName} ({AssemblyVersion}): " + Environment.NewLine + LogMessage, lockIt: true, flushNeeded: true);
                }
                return;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(SPI_LogEventAppName))
                {
                    SPI_LogEventAppName = SPI_ProgramName;
                }

                using (var Log = new EventLog("Application"))
                {
                    Log.Source = SPI_LogEventAppName;
                    Log.MachineName = SPI_GetComputerName();
                    LogMessage = $"{SPI_ProgramName} ({AssemblyVersion}): " + Environment.NewLine + LogMessage;
                    if (EventID != 0)
                    {
                        Log.WriteEntry(LogMessage, EventType, EventID);
                        if (AllowTrace)
                        {
                            cSPILog.InsertMsg("SPI_LogEvent: EventType=" + EventType.ToString() + ", EventId=" + EventID.ToString() + ", Message=" + LogMessage, lockIt: true);
                        }
                    }
                    else
                    {
                        Log.WriteEntry(LogMessage, EventType);
                        if (AllowTrace)
                        {
                            cSPILog.InsertMsg("SPI_LogEvent: EventType=" + EventType.ToString() + ", Message=" + LogMessage, lockIt: true);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// In most cases call from the same thread to invoke the function directly.
        /// </summary>
        public T RunAsTask<T>(Func<T> func)
        {
            T ReturnValue;
            ReturnValue = default(T);

            string LocalLogTaskId = LogTaskId;
            string LocalThreadSessionId = ThreadSessionId;

            using (var x = System.Threading.ExecutionContext.SuppressFlow())
            {
                Task t = new Task(
                    () =>
                    {
                        // The are executed on a new thread.
                        ThreadSessionId = LocalThreadSessionId;
                        LogTaskId = LocalLogTaskId;
                        ReturnValue = func();
                        ExitExecutionContext();
                    },
                    TaskCreationOptions.LongRunning);

                t.Start();
                t.Wait();
            }

            // Now restore the thread context af the original thread.
            ThreadSessionId = LocalThreadSessionId;
            LogTaskId = LocalLogTaskId;

            return ReturnValue;
        }

        public string SystemStatusMessage()
        {
            Process p = Process.GetCurrentProcess();
            StringBuilder Result = new StringBuilder();
            Result.AppendFormat($"SystemStatus m_TaskDictionary.Count={m_TaskDictionary.Count:n0}");
            Result.AppendFormat($", m_TaskLogs.Count={m_TaskLogs.Count:n0}");

            Result.AppendFormat($", Threads={p.Threads.Count:n0}");
            Result.AppendFormat($", ProcessorCount={Environment.ProcessorCount:n0}");
            Result.Append(Environment.NewLine);
            Result.AppendFormat($"    HandleCount={p.HandleCount:n0}");
            Result.AppendFormat($", TotalProcessorTime={TimeSpanDisplayShort(p.TotalProcessorTime)}");
            Result.AppendFormat($", UserProcessorTime={TimeSpanDisplayShort(p.UserProcessorTime)}");
            Result.Append(Environment.NewLine);
            Int64 TotalMemory = GC.GetTotalMemory(false);
            Result.AppendFormat($"    Total Managed Memory=={FormatByteCount(TotalMemory)}");
            Result.AppendFormat($", WorkingSet={FormatByteCount(p.WorkingSet64)}");
            Result.AppendFormat($", PrivateMemorySize={FormatByteCount(p.PrivateMemorySize64)}");
            Result.AppendFormat($", PeakWorkingSet={FormatByteCount(p.PeakWorkingSet64)}");
            if (BufferManager.BytesInBufferList > 0)
            {
                Result.AppendFormat($", BytesInBufferList={FormatByteCount(BufferManager.BytesInBufferList)}");
            }
            return Result.ToString();
        }
        public string TaskDictionaryStatus()
        {
            StringBuilder Result = new StringBuilder();
            Result.AppendFormat($"TaskDictionaryStatus m_TaskDictionary.Count={m_TaskDictionary.Count:n0}");
            Result.AppendFormat($", m_TaskLogs.Count={m_TaskLogs.Count:n0}");

            lock (m_TaskDictionary)
            {
                foreach (KeyValuePair<string, TaskStatus> KeyAndValue in m_TaskDictionary)
                {
                    TaskStatus ts = KeyAndValue.Value;
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("    TaskKey={0}", KeyAndValue.Key);
                    Result.AppendFormat(", LogTaskId={0}", ts.LogTaskId);
                    Result.AppendFormat($", ManagedThreadId={ts.ManagedThreadId}");
                    if (ts.AssociatedLogs.Count > 0)
                    {
                        Result.AppendFormat($", AssociatedLogs.Count={ts.AssociatedLogs.Count:n0}");
                    }
                    Result.AppendFormat($", ProgFlow.Count={ts.ProgFlow.Count:n0}");
                }

                foreach (KeyValuePair<string, TaskLogStatus> KeyAndValue in m_TaskLogs)
                {
                    TaskLogStatus tls = KeyAndValue.Value;
                    SPILog cLog = tls.cSPILog;
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("    LogTaskId={0}", KeyAndValue.Key);
                    if (cLog != null)
                    {
                        Result.Append(", Log=");
                        if (cLog.LogIsOpen())
                        {
                            Result.Append("LogIsOpen");
                        }
                        else if (cLog.LogIsActive)
                        {
                            Result.Append("Wrap");
                        }
                        else
                        {
                            Result.Append("Inactive");
                        }
                    }
                }
            }

            return Result.ToString();
        }

        public static Guid CreateGuidFromString(string GuidString)
        {
            if (string.IsNullOrEmpty(GuidString))
            {
                return Guid.Empty;
            }
            return new Guid(GuidString);
        }

        public SPIException PurgeObsoleteTraces(string TracePath, System.DateTime OldestToKeep)
        {
            int FilesDeleted = 0;
            int MyTraceStackIndex = 0;
            try
            {
                MyTraceStackIndex = SPIEnter("SPIBase.PurgeObsoleteTraces");

                if (!Directory.Exists(TracePath))
                {
                    return null;
                }

                DirectoryInfo dinfo = new DirectoryInfo(TracePath);
                var xi1 = dinfo.EnumerateFiles("*.SPI_Log", SearchOption.AllDirectories);

                List<FileInfo> FilesToDelete = new List<FileInfo>();

                // Sort alphabetically, so the files of each base name are grouped together.
                var xi2 = xi1.OrderBy(f => f.FullName);
                var FilesFirstToLast = xi2.ToList();

                if (cSPILog.LogIsActive)
                {
                    cSPILog.InsertMsg($"{FilesFirstToLast.Count:n0} log files will be examined, OldestToKeep={OldestToKeep:yyyy-MM-dd HH:mm:ss} ", lockIt: true);
                }

                string curBaseName = "";
                FileInfo LastXFile = null;
                foreach (FileInfo XFile in FilesFirstToLast)
                {
                    string NewBase = "";
                    if (XFile.Name.Length > 22)
                    {
                        int yymmddpos = XFile.Name.LastIndexOf(" ");
                        if (XFile.Name.Length - yymmddpos == 15 && XFile.Name.Substring(yymmddpos - 7, 1) == " ")
                        {
                            string fileds = XFile.Name.Substring(yymmddpos - 6, 6);
                            DateTime testDate = DBDateZero;
                            if (DateTime.TryParse("20" + fileds.Substring(0, 2) + "-" + fileds.Substring(2, 2) + "-" + fileds.Substring(4, 2), out testDate))
                            {
                                NewBase = XFile.Name.Substring(0, yymmddpos - 7);
                            }
                        }
                    }

                    if (NewBase != curBaseName)
                    {
                        if (LastXFile != null)
                        {
                            FilesToDelete.Add(LastXFile);
                            LastXFile = null;
                        }
                        curBaseName = NewBase;
                        if (XFile.LastWriteTimeUtc < OldestToKeep)
                        {
                            LastXFile = XFile;
                        }
                    }
                    else if (XFile.LastWriteTimeUtc >= OldestToKeep)
                    {
                        LastXFile = null;
                    }
                    else
                    {
                        FilesToDelete.Add(XFile);
                    }
                }

                // Possibly obsolete container.
                if (LastXFile != null)
                {
                    FilesToDelete.Add(LastXFile);
                    LastXFile = null;
                }

                foreach (FileInfo FileToDelete in FilesToDelete)
                {
                    try
                    {
                        File.Delete(FileToDelete.FullName);
                        FilesDeleted++;
                        if (cSPILog.LogIsActive)
                        {
                            cSPILog.InsertMsg($"ModDate={FileToDelete.LastWriteTime:yyyy-MM-dd HH:mm:ss} deleted {FileToDelete.FullName}", lockIt: true);
                        }
                    }
                    catch (Exception)
                    {
                        if (cSPILog.LogIsActive)
                        {
                            cSPILog.InsertMsg($"Failed to delete ModDate={FileToDelete.LastWriteTime:yyyy-MM-dd HH:mm:ss}, {FileToDelete.FullName}{Environment.NewLine}" +
                                "    " + SPIException.SPI_ExceptionMessage(SPIErr_LastException), lockIt: true);
                        }
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                return new SPIException(this, e, 0, "Failed to purge obsolete traces. ", SPIBase.EventSeverity.Event_Warning, SPIBase.EventCategory.Exception, "");
            }
            finally
            {
                SPIExit(MyTraceStackIndex);
            }
        }

        public string SPI_DescribeEstimate(ref System.TimeSpan Estimate)
        {
            // The estimate is at or below the minimum to describe.
            if (TimeSpan.Compare(Estimate, this.SPI_MinimumEstimate) <= 0)
            {
                return "";
            }

            int NumDays, NumHours, NumMins, NumSecs;
            string Description;

            if (!SPIBaseSource.SPI_MsgEnabled)
            {
                NumDays = Estimate.Days;
                if (NumDays > 1)
                {
                    return string.Format("{0:n0} days remaining", NumDays);
                }

                NumHours = Estimate.Hours + NumDays * 24;
                if (NumHours > 1)
                {
                    return string.Format("{0:n0} hours remaining", NumHours);
                }

                NumMins = Estimate.Minutes + NumHours * 60;
                if (NumMins > 1)
                {
                    return string.Format("{0:n0} minutes remaining", NumMins);
                }

                // Display remaining seconds rounded to 10 second increments.
                NumSecs = Estimate.Seconds + NumMins * 60;
                NumSecs = ((NumSecs + 5) / 10) * 10;
                Description = string.Format("{0:n0} seconds remaining", NumSecs);
            }
            else
            {
                NumDays = Estimate.Days;
                if (NumDays > 1)
                {
                    return SPI_Msg(string.Format("{0:n0} days remaining", NumDays));
                }

                NumHours = Estimate.Hours + NumDays * 24;
                if (NumHours > 1)
                {
                    return SPI_Msg(string.Format("{0:n0} hours remaining", NumHours));
                }

                NumMins = Estimate.Minutes + NumHours * 60;
                if (NumMins > 1)
                {
                    return SPI_Msg(string.Format("{0:n0} minutes remaining", NumMins));
                }

                NumSecs = Estimate.Seconds + NumMins * 60;
                NumSecs = ((NumSecs + 5) / 10) * 10;
                Description = SPI_Msg(string.Format("{0:n0} seconds remaining", NumSecs));
            }

            return Description;
        }

        /// <summary>
        /// Strip out comments in the usual Format of Value(Comment) to produce Value()
        /// An open parenthesis without a closing one is kept with the rest of the string.
        /// </summary>
        /// <param name="InString"></param>
        /// <returns></returns>
        public static string SPI_RemoveStringsInParens(string InString)
        {
            if (string.IsNullOrWhiteSpace(InString))
            {
                return "";
            }

            StringBuilder ValidResult = new StringBuilder(CMaxFilePath);
            int StartIndex = 0;
            int EndIndex = 0;

            while (true)
            {
                EndIndex = InString.IndexOf('(', EndIndex);
                if (EndIndex < 0)
                {
                    break;
                }

                EndIndex += 1;
                ValidResult.Append(InString.Substring(StartIndex, EndIndex - StartIndex));
                StartIndex = EndIndex;
                EndIndex = InString.IndexOf(')', EndIndex);
                if (EndIndex < 0)
                {
                    // Don't strip it.
                    break;
                }

                // Skip to this terminator.
                StartIndex = EndIndex;
            }

            // Flush remain memory not yet accessed.
            if (StartIndex < InString.Length)
            {
                ValidResult.Append(InString.Substring(StartIndex));
            }

            return ValidResult.ToString();
        }

        public string SPI_DisplayObject(object Obj) => DisplayObject(Obj);

        public static string DisplayObject(object Obj)
        {
            if (Obj == null)
            {
                return "(Nothing)";
            }
            else if (Convert.IsDBNull(Obj))
            {
                return "(DBNull)";
            }
            else if (Obj is string)
            {
                return Obj.ToString();
            }
            else if (Obj is Int64)
            {
                return Convert.ToInt64(Obj).ToString("n0");
            }
            else if (Obj is Int32)
            {
                return Convert.ToInt32(Obj).ToString("n0");
            }
            else if (Obj is decimal)
            {
                return Convert.ToDecimal(Obj).ToString("n4");
            }
            else if (Obj is float)
            {
                return Convert.ToSingle(Obj).ToString("g");
            }
            else if (Obj is double)
            {
                return Convert.ToDouble(Obj).ToString("g");
            }
            else if (Obj is Guid)
            {
                return ((Guid)Obj).ToString();
            }
            else if (Obj is DateTime)
            {
                return Convert.ToDateTime(Obj).ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                return Obj.ToString();
            }
        }

        public static string HTMLStripOutTags(string HTML)
        {
            if (string.IsNullOrWhiteSpace(HTML))
            {
                return "";
            }

            StringBuilder Result = new StringBuilder(HTML);
            Result.Replace("<p>", Environment.NewLine);
            Result.Replace("<P>", Environment.NewLine);
            Result.Replace("</p>", "");
            Result.Replace("</P>", "");
            Result.Replace("<br>", Environment.NewLine);
            Result.Replace("<BR>", Environment.NewLine);
            Result.Replace("<br />", Environment.NewLine);
            Result.Replace("<BR />", Environment.NewLine);
            // Entities are decoded before tags are stripped, so an encoded "&lt;b&gt;" is removed
            // as a tag too.
            Result.Replace("&lt;", "<");
            Result.Replace("&LT;", "<");
            Result.Replace("&gt;", ">");
            Result.Replace("&GT;", ">");
            Result.Replace("&amp;", "&");
            Result.Replace("&AMP;", "&");
            Result.Replace("&nbsp;", " ");
            Result.Replace("&NBSP;", " ");
            HTML = Result.ToString();
            HTML = Regex.Replace(HTML, "<[^>]*>", "");
            return HTML;
        }

        public void ReplaceFileContents(string Path, string NewContent, Encoding Encoding = null)
        {
            int MyTraceStackIndex = 0;
            try
            {
                MyTraceStackIndex = SPIEnter("SPIBase.ReplaceFileContents");
                FileStream OutputStream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write);
                OutputStream.SetLength(0);
                OutputStream.Seek(0, SeekOrigin.Begin);
                if (Encoding == null)
                {
                    Encoding = new UTF8Encoding(true, true);
                }

                byte[] ContentBytes = Encoding.GetBytes(NewContent);
                OutputStream.Write(ContentBytes, 0, ContentBytes.Length);
                OutputStream.Close();
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            finally
            {
                SPIExit(MyTraceStackIndex);
            }
        }

        /// <summary>
        /// A number made of the process id and the managed thread id, at most 8 digits long.
        /// </summary>
        public int ProcessAndThreadId()
        {
            int ThreadId = Environment.CurrentManagedThreadId;
            int ProcessId = Process.GetCurrentProcess().Id;
            ProcessId &= 0x7FFF;
            ThreadId &= 0x7FFF;
            string Combined = $"{ProcessId}0{ThreadId}";
            if (Combined.Length > 8)
            {
                Combined = Combined.Substring(Combined.Length - 8);
            }

            return int.Parse(Combined);
        }

        public long SPI_BytesInFolder(string FolderPath, bool ProcessSubfolders = true)
        {
            int MyTraceStackIndex = 0;
            long TotalBytes = 0;
            try
            {
                MyTraceStackIndex = SPIEnter("SPIBase.SPI_BytesInFolder");
                SearchOption FolderSearchOption = SearchOption.AllDirectories;
                if (!ProcessSubfolders)
                {
                    FolderSearchOption = SearchOption.TopDirectoryOnly;
                }

                string[] FolderFiles = Directory.GetFiles(FolderPath, "*", FolderSearchOption);
                foreach (string FolderFile in FolderFiles)
                {
                    FileInfo FolderFileInfo = new FileInfo(FolderFile);
                    TotalBytes += FolderFileInfo.Length;
                }
            }
            catch (DirectoryNotFoundException e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            finally
            {
                SPIExit(MyTraceStackIndex);
            }

            return TotalBytes;
        }

        /// <summary>
        /// Finds a culture by display, native or English name, culture name or language code.
        /// </summary>
        public CultureInfo SPI_LookupCulture(string CultureName)
        {
            int MyTraceStackIndex = 0;
            CultureInfo FoundCulture = null;
            try
            {
                MyTraceStackIndex = SPIEnter("SPIBase.SPI_LookupCulture");
                if (string.IsNullOrWhiteSpace(CultureName))
                {
                    return FoundCulture;
                }

                foreach (CultureInfo Culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    string UpperName = CultureName.ToUpperInvariant();
                    if (UpperName == Culture.DisplayName.ToUpperInvariant() ||
                        UpperName == Culture.Name.ToUpperInvariant() ||
                        UpperName == Culture.EnglishName.ToUpperInvariant() ||
                        UpperName == Culture.TwoLetterISOLanguageName.ToUpperInvariant() ||
                        UpperName == Culture.ThreeLetterISOLanguageName.ToUpperInvariant() ||
                        UpperName == Culture.ThreeLetterWindowsLanguageName ||
                        UpperName == Culture.NativeName.ToUpperInvariant())
                    {
                        FoundCulture = Culture;
                        cSPILog.InsertMsg($"Found CultureName={Culture.Name} from Display Name={CultureName}.", lockIt: true);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                FoundCulture = CultureInfo.CurrentCulture;
            }
            finally
            {
                SPIExit(MyTraceStackIndex);
            }

            return FoundCulture;
        }

        public bool Is_x64
        {
            get
            {
                if (!Is_x64_Initialized)
                {
                    Is_x64_x64 = !(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%").Length <= 0);
                    Is_x64_Initialized = true;
                }
                return Is_x64_x64;
            }
        }
        private bool Is_x64_Initialized = false;
        private bool Is_x64_x64;

        public bool Is_x64Mode
        {
            get { return Marshal.SizeOf<IntPtr>(IntPtr.Zero) == 8; }
        }

        public static readonly DateTime DateZero = System.Convert.ToDateTime("12:00:00 AM");

        public static readonly DateTime DBDateZero = new System.DateTime(1900, 1, 1);
        public static readonly DateTime DBDateSafeMax = new System.DateTime(2078, 12, 31);
        public static readonly DateTime DBDateMax = new System.DateTime(9999, 12, 31);

        // Jan 01 1900 to Dec 31 2099
        public static readonly long MinFileTime = DBDateZero.ToFileTime();
        public static readonly long MaxFileTime = new DateTime(2099, 12, 31).ToFileTime();

        public long ValidFileTime(long FileTime)
        {
            bool dummyRangeError = false;
            return ValidFileTime(FileTime, ref dummyRangeError);
        }

        public long ValidFileTime(long FileTime, ref bool RangeError)
        {
            long result = FileTime;
            RangeError = false;
            if (FileTime != 0)
            {
                if (FileTime < MinFileTime)
                {
                    result = MinFileTime;
                    RangeError = true;
                }
                else if (FileTime > MaxFileTime)
                {
                    result = MaxFileTime;
                    RangeError = true;
                }
            }

            return result;
        }

        public DateTime DateFromFileTime(long FileTime)
        {
            bool dummyRangeError = false;
            return DateFromFileTime(FileTime, ref dummyRangeError);
        }
        public DateTime DateFromFileTime(long FileTime, ref bool RangeError)
        {
            DateTime DateVal = DateTime.FromFileTime(ValidFileTime(FileTime, ref RangeError));
            return DateVal;
        }

        public string SPI_FormalName(string FirstName, string LastName, string MiddleName = "", string NameSuffix = "", string Honors = "", string NamePrefix = "")
        {
            StringBuilder Result = new StringBuilder(CMaxFilePath);
            if (!string.IsNullOrWhiteSpace(NamePrefix))
            {
                Result.Append(NamePrefix);
                Result.Append(' ');
            }
            if (!string.IsNullOrWhiteSpace(FirstName))
            {
                Result.Append(FirstName);
                Result.Append(' ');
            }
            if (!string.IsNullOrWhiteSpace(MiddleName))
            {
                Result.Append(MiddleName);
                Result.Append(' ');
            }

            Result.Append(LastName);

            if (!string.IsNullOrWhiteSpace(NameSuffix))
            {
                Result.Append(", ");
                Result.Append(NameSuffix);
            }

            if (!string.IsNullOrWhiteSpace(Honors))
            {
                Result.Append(", ");
                Result.Append(Honors);
            }

            return Result.ToString();
        }

        public bool ValidEMailAddress(string EMailAddress)
        {
            int MyTraceStackIndex = 0;
            try
            {
                MyTraceStackIndex = SPIEnter("SPIBase.ValidEMailAddress");
                if (string.IsNullOrWhiteSpace(EMailAddress))
                {
                    return false;
                }

                return Regex.IsMatch(EMailAddress, @"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            finally
            {
                SPIExit(MyTraceStackIndex);
            }
        }

        /// <summary>
        /// Describes a TimeSpan in days, hours, minutes and optionally seconds.
        /// </summary>
        /// <param name="Interval"></param>
        /// <param name="ShowSeconds"></param>
        /// <param name="FractionalSeconds"></param>
        public static string TimeSpanDisplay(TimeSpan Interval, bool ShowSeconds = false, bool FractionalSeconds = false)
        {
            if (Interval.Ticks < 0)
            {
                Interval = new TimeSpan(-Interval.Ticks);
            }

            if (Interval.TotalSeconds <= 0)
            {
                return "zero minutes";
            }

            StringBuilder Result = new StringBuilder(128);

            if (Interval.Days != 0)
            {
                if (!SPI_MsgEnabled)
                {
                    if (Interval.Days > 1)
                    {
                        Result.AppendFormat("{0:n0} days", Interval.Days);
                    }
                    else
                    {
                        Result.Append("1 day");
                    }
                }
                else
                {
                    if (Interval.Days > 1)
                    {
                        Result.AppendFormat("{0:n0} days", Interval.Days);
                    }
                    else
                    {
                        Result.Append("1 day");
                    }
                }
            }

            if (Interval.TotalDays < 2 | ShowSeconds && Interval.Hours != 0)
            {
                if (Result.Length > 1)
                {
                    Result.Append(", ");
                }
                if (!SPI_MsgEnabled)
                {
                    if (Interval.Hours != 1)
                    {
                        Result.AppendFormat("{0:n0} hours", Interval.Hours);
                    }
                    else
                    {
                        Result.Append("1 hour");
                    }
                }
                else
                {
                    if (Interval.Hours != 1)
                    {
                        Result.AppendFormat("{0:n0} hours", Interval.Hours);
                    }
                    else
                    {
                        Result.Append("1 hour");
                    }
                }
            }

            if (Interval.TotalHours < 4 | ShowSeconds)
            {
                if (Interval.Minutes != 0 || (Interval.Minutes == 0 && !ShowSeconds))
                {
                    if (Result.Length > 1)
                    {
                        Result.Append(", ");
                    }
                    if (!SPI_MsgEnabled)
                    {
                        if (!ShowSeconds && Interval.TotalMinutes < 5.0)
                        {
                            double Mins = Interval.Minutes + (Interval.Seconds / 60.0);
                            Result.AppendFormat("{0:n1} minutes", Mins);
                        }
                        else if (Interval.Minutes != 1)
                        {
                            Result.AppendFormat("{0:n0} minutes", Interval.Minutes);
                        }
                        else
                        {
                            Result.Append("1 minute");
                        }
                    }
                    else
                    {
                        if (!ShowSeconds && Interval.TotalMinutes < 5.0)
                        {
                            double Mins = Interval.Minutes + (Interval.Seconds / 60.0);
                            Result.AppendFormat("{0:n1} minutes", Mins);
                        }
                        else if (Interval.Minutes != 1)
                        {
                            Result.AppendFormat("{0:n0} minutes", Interval.Minutes);
                        }
                        else
                        {
                            Result.Append("1 minute");
                        }
                    }
                }
            }

            if (ShowSeconds)
            {
                if (FractionalSeconds)
                {
                    Double Seconds = Interval.Seconds + (Interval.Milliseconds / 1000.0);
                    if (Seconds != 0)
                    {
                        if (Result.Length > 1)
                        {
                            Result.Append(", ");
                        }

                        Result.Append(Seconds.ToString("0.000"));
                        if (!SPI_MsgEnabled)
                        {
                            if (Seconds != 1)
                            {
                                Result.Append(" seconds");
                            }
                            else
                            {
                                Result.Append(" second");
                            }
                        }
                        else
                        {
                            if (Seconds != 1)
                            {
                                Result.Append(" seconds");
                            }
                            else
                            {
                                Result.Append(" second");
                            }
                        }
                    }
                }
                else
                {
                    if (Interval.Seconds != 0)
                    {
                        if (Result.Length > 1)
                        {
                            Result.Append(", ");
                        }
                        Result.Append(Interval.Seconds.ToString());
                        if (!SPI_MsgEnabled)
                        {
                            if (Interval.Seconds != 1)
                            {
                                Result.Append(" seconds");
                            }
                            else
                            {
                                Result.Append(" second");
                            }
                        }
                        else
                        {
                            if (Interval.Seconds != 1)
                            {
                                Result.Append(" seconds");
                            }
                            else
                            {
                                Result.Append(" second");
                            }
                        }
                    }
                }
            }
            return Result.ToString();
        }

        public string SPI_MarshalString(IntPtr ptrString, int NumCharacters = -1)
        {
            string MarshalString;
            if (NumCharacters < 0)
            {
                MarshalString = Marshal.PtrToStringUni(ptrString);
            }
            else if (NumCharacters == 0)
            {
                MarshalString = "";
            }
            else
            {
                MarshalString = Marshal.PtrToStringUni(ptrString, NumCharacters);
                if (MarshalString.EndsWith('\0'.ToString()))
                {
                    MarshalString = MarshalString.Substring(0, MarshalString.Length - 1);
                }
            }
            return MarshalString;
        }

        public string[] SPI_MarshalMultiString(IntPtr ptrBuffer, int BufferSize)
        {
            string sData = Marshal.PtrToStringUni(ptrBuffer, BufferSize / 2);
            string[] Array = new string[0];
            int BeginIndex, EndIndex;
            BeginIndex = 1;
            while (BeginIndex < BufferSize / 2)
            {
                EndIndex = sData.IndexOf('\0', BeginIndex - 1) + 1;
                if (EndIndex == BeginIndex || EndIndex <= 0)
                {
                    break;
                }

                System.Array.Resize(ref Array, Array.GetUpperBound(0) + 2);
                Array[Array.GetUpperBound(0)] = sData.Substring(BeginIndex - 1, EndIndex - BeginIndex);
                BeginIndex = EndIndex + 1;
            }

            string[] MarshalMultiString = new string[Array.Length];
            System.Array.Copy(Array, MarshalMultiString, Array.Length);

            return MarshalMultiString;
        }

        public string SPI_DisplayArray(string[] StringArray, bool SingleLine = false) => DisplayArray(StringArray, SingleLine);

        public static string DisplayArray(string[] StringArray, bool SingleLine = false)
        {
            var result = new StringBuilder(512);

            if (StringArray != null)
            {
                for (int I = 0; I <= StringArray.GetUpperBound(0); I++)
                {
                    if (I > 0)
                    {
                        if (SingleLine)
                        {
                            result.Append(", ");
                        }
                        else
                        {
                            result.Append(Environment.NewLine);
                        }
                    }

                    result.Append(StringArray[I]);
                }
            }

            return result.ToString();
        }

        public string SPI_RemoveLikeCharacters(string InputStr)
        {
            StringBuilder sb = new StringBuilder(CMaxFilePath);
            for (int I = 1, loopTo = InputStr.Length; I <= loopTo; I++)
            {
                string testsubstr = InputStr.Substring(I - 1, 1);
                if (testsubstr == "[" || testsubstr == "#")
                {
                    sb.Append("[" + InputStr.Substring(I - 1, 1) + "]");
                }
                else
                {
                    sb.Append(InputStr.Substring(I - 1, 1));
                }
            }

            return sb.ToString();
        }

        public string SPI_DumpMemory(IntPtr ptrMemory, int NumBytes) => DisplayMemory(ptrMemory, NumBytes, false);
        public static string DisplayMemory(IntPtr ptrMemory, int NumBytes) => DisplayMemory(ptrMemory, NumBytes, false);
        ///<summary>Dumps memory as hex and printable characters, 16 bytes per line; repeated lines are shown once as --Same--.</summary>
        public static string DisplayMemory(System.IntPtr ptrMemory, int NumBytes, bool RelativeAddr)
        {
            StringBuilder DisplayMemory = new StringBuilder(1024);
            StringBuilder CharStr = new StringBuilder(18);

            // Dump 16 bytes per line, with the characters between stars (*).
            int J;
            int[] CurLongR = new int[4];
            int[] PrevLongR = new int[4];
            bool Matched = false;
            int BytesProcessed = 0;
            int BytesRemaining = NumBytes;
            while (BytesRemaining > 0)
            {
                bool NoMatch;
                if (BytesRemaining <= 16)
                {
                    NoMatch = true;
                }
                else
                {
                    CurLongR[0] = Marshal.ReadInt32(ptrMemory + 0);
                    CurLongR[1] = Marshal.ReadInt32(ptrMemory + 4);
                    CurLongR[2] = Marshal.ReadInt32(ptrMemory + 8);
                    CurLongR[3] = Marshal.ReadInt32(ptrMemory + 12);
                    if ((CurLongR[0] == PrevLongR[0]) && (CurLongR[1] == PrevLongR[1]) && (CurLongR[2] == PrevLongR[2]) && (CurLongR[3] == PrevLongR[3]) && DisplayMemory.Length > 0)
                    {
                        Matched = true;
                        ptrMemory += 16;
                        BytesProcessed += 16;
                        BytesRemaining -= 16;
                        continue;
                    }
                    else
                    {
                        NoMatch = true;
                    }
                }

                if ((Matched) & (NoMatch == true))
                {
                    Matched = false;
                    DisplayMemory.Append(Environment.NewLine);
                    DisplayMemory.Append("          --Same--");
                }

                PrevLongR[0] = CurLongR[0];
                PrevLongR[1] = CurLongR[1];
                PrevLongR[2] = CurLongR[2];
                PrevLongR[3] = CurLongR[3];

                DisplayMemory.Append(Environment.NewLine);
                if (RelativeAddr)
                {
                    DisplayMemory.AppendFormat("+{0:d4} 0x{0:x4}", BytesProcessed);
                }
                else
                {
                    DisplayMemory.Append(ptrMemory.ToInt64().ToString("x8"));
                }

                DisplayMemory.Append("  ");

                if (CharStr.Length > 0)
                {
                    CharStr.Remove(0, CharStr.Length);
                }

                CharStr.Append("*");
                for (J = 1; J <= 4; J++)
                {
                    if (BytesRemaining >= 4)
                    {
                        DisplayHexFromPtr(ptrMemory, 4, ref DisplayMemory, ref CharStr);
                        DisplayMemory.Append(' ');
                    }
                    else
                    {
                        DisplayHexFromPtr(ptrMemory, BytesRemaining, ref DisplayMemory, ref CharStr);
                        DisplayMemory.Append(new string(' ', (4 - BytesRemaining) * 2 + 1 + (9 * (4 - J))));
                        CharStr.Append(new string(' ', 17 - CharStr.Length));
                    }
                    ptrMemory += 4;
                    BytesProcessed += 4;
                    BytesRemaining -= 4;
                    if (BytesRemaining <= 0)
                    {
                        if (CharStr.Length >= 17)
                        {
                            break;
                        }

                        // Add additional padding for out of sequence characters at the end of the line.
                        DisplayMemory.Append(new string(' ', (9 * (4 - J))));
                        CharStr.Append(new string(' ', 17 - CharStr.Length));
                        break;
                    }
                }

                DisplayMemory.Append(CharStr);
                DisplayMemory.Append('*');
            }
            return DisplayMemory.ToString();
        }

        private static void DisplayHexFromPtr(IntPtr Pointer, int DataLen, ref StringBuilder HexString, ref StringBuilder CharString)
        {
            for (int I = 1; I <= DataLen; I++)
            {
                Byte ValueByte = Marshal.ReadByte(Pointer);
                char ValueChar = (char)ValueByte;
                if (" 01234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ~!@#$%^&*()_+`{}[]:;\"'<>,.?/|\\".IndexOf(ValueChar) >= 0)
                {
                    CharString.Append(ValueChar);
                }
                else
                {
                    CharString.Append('.');
                }

                int Value1 = (ValueByte & 0xF0) >> 4;
                int Value2 = ValueByte & 0x0F;
                HexString.Append("0123456789ABCDEF".Substring(Value1, 1));
                HexString.Append("0123456789ABCDEF".Substring(Value2, 1));
                Pointer += 1;
            }
        }

        /// <summary>
        /// Describes a TimeSpan including its seconds.
        /// </summary>
        public string SPI_TimeSpanDisplay(TimeSpan Interval, bool FractionalSeconds = false) => TimeSpanDisplay(Interval, true, FractionalSeconds);

        /// <summary>
        /// Estimates at or below this are not described by SPI_DescribeEstimate.
        /// </summary>
        public System.TimeSpan SPI_MinimumEstimate { get; set; } = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Attaches an error to the current task's SPI_ThreadException, or adds it to the saved one, and optionally raises it.
        /// </summary>
        /// <param name="Number"></param>
        /// <param name="Desc"></param>
        /// <param name="RaiseIt"></param>
        /// <param name="DLLErrorCode"></param>
        /// <param name="AddToSaved"></param>
        /// <param name="EventSeverity"></param>
        /// <param name="EventCategory"></param>
        /// <param name="Exception"></param>
        /// <param name="Suffix"></param>
        public void SPI_ErrAttach(int Number = 0, string Desc = "", bool RaiseIt = false, int DLLErrorCode = -1, bool AddToSaved = false,
            EventSeverity EventSeverity = EventSeverity.Event_None, EventCategory EventCategory = EventCategory.None, Exception Exception = null,
            string Suffix = "")
        {
            if (DLLErrorCode != (int)-1)
            {
                if (Number == 0)
                {
                    Number = -Math.Abs(DLLErrorCode);
                }
            }

            if (AddToSaved == false)
            {
                // The Default "non event" severity should be changed to Exception for those attaching it under those circumstances.
                if (Exception != null && EventSeverity == EventSeverity.Event_None)
                {
                    EventSeverity = EventSeverity.Event_Warning;
                    EventCategory = EventCategory.Exception;
                }

                if (Exception != null && Exception is SPIException)
                {
                    SPI_ThreadException = (SPIException)Exception;
                    if (cSPILog.LogIsActive)
                    {
                        string MyProcessSummary = SPI_ThreadException.ToString();
                        if (SPI_ThreadException.EventSeverity >= EventSeverity.Event_Warning && !SPI_ThreadException.Message.Contains("Threads="))
                        {
                            Process p = Process.GetCurrentProcess();
                            MyProcessSummary = MyProcessSummary + Environment.NewLine +
                                string.Format($"Threads={p.Threads.Count:n0}, HandleCount={p.HandleCount:n0}, " +
                                    $"PrivateMemorySize={FormatByteCount(p.PrivateMemorySize64)}, WorkingSet={FormatByteCount(p.WorkingSet64)}");
                        };
                        cSPILog.InsertMsg(MyProcessSummary, lockIt: true);
                    }

                    if (RaiseIt == true)
                    {
                        throw SPI_ThreadException;
                    }
                }
                else
                {
                    SPIException SPIErr = new SPIException(this, true, Exception, Number, Desc, EventSeverity, EventCategory, Suffix);
                    SPI_ThreadException = SPIErr;
                    if (RaiseIt)
                    {
                        throw SPIErr;
                    }
                }
            }
            else
            {
                SPIException SPIErr = SPI_ThreadException;
                SPIErr.AddNew(Exception, Number, Desc, EventSeverity, EventCategory, Suffix);
                if (RaiseIt)
                {
                    throw SPIErr;
                }
            }
        }

        /// <summary>
        /// SPIErr_Raise is designed to be used after an error test directly.  It's a little bit like an exception handler, but maybe without the exit.
        /// </summary>
        public void SPI_ErrRaise()
        {
            TaskStatus ts = CurrentTaskStatus;
            if (ts.TaskException.ErrNumber == 0)
            {
                ts.TaskException.ErrNumber = (Int32)SPIErrCodes.Fail;
            }
            if (cSPILog.LogIsActive)
            {
                cSPILog.InsertMsg($"Raising error #{ts.TaskException.ErrNumber}: {SPIException.SPI_ExceptionMessage(ts.TaskException)}; StackTrace={ts.TaskException.StackTrace}", lockIt: true);
            }
            throw ts.TaskException;
        }

        public void SPI_ErrClear()
        {
            CurrentTaskStatus.TaskException = new SPIException(this, "", false, 0);
        }

        /// <summary>
        /// Converts an object to a string; null and DBNull become "".
        /// </summary>
        /// <param name="ObjVal"></param>
        public string SPI_StringFromObj(object ObjVal)
        {
            string SPI_StringFromObj;
            if (ObjVal == null)
            {
                SPI_StringFromObj = "";
            }
            else if (Convert.IsDBNull(ObjVal))
            {
                SPI_StringFromObj = "";
            }
            else
            {
                SPI_StringFromObj = ObjVal == null ? null : System.Convert.ToString(ObjVal);
            }

            return SPI_StringFromObj;
        }

        public string SPI_GetAppPath()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(SPI_GetAppPath_ApplPath))
                {
                    return SPI_GetAppPath_ApplPath;
                }

                SPI_GetAppPath_ApplPath = SPI_BackslashAtEnd(AppDomain.CurrentDomain.BaseDirectory, @"\");
            }
            catch (Exception exc)
            {
                SPI_ErrAttach(0, Exception: exc);
                throw;
            }

            return SPI_GetAppPath_ApplPath;
        }

        private string SPI_GetAppPath_ApplPath;

        public double SPI_DBDuration(DateTime DateVal)
        {
            double SPI_DBDuration;
            if (DateVal < new DateTime(1899, 12, 30))
            {
                SPI_DBDuration = DateVal.Subtract(DateZero).TotalSeconds;
            }
            else if (DateVal < DBDateZero)
            {
                SPI_DBDuration = DateVal.Subtract(new DateTime(1899, 12, 30)).TotalSeconds;
            }
            else if (DateVal > new DateTime(2000, 1, 1))
            {
                SPI_DBDuration = DateVal.TimeOfDay.TotalSeconds;
            }
            else
            {
                SPI_DBDuration = DateVal.Subtract(DBDateZero).TotalSeconds;
            }

            return SPI_DBDuration;
        }

        public TResult ExecuteAsyncFunction<TResult>(Func<Task<TResult>> function) => ExecuteAsyncFunction<TResult>(function, null);

        public TResult ExecuteAsyncFunction<TResult>(Func<Task<TResult>> function, string TaskName)
        {
            if (Thread.CurrentThread.ManagedThreadId == 1)
            {
                if (s_AsyncId.Value != s_T1ExecutionId)
                {
                    using (var s = ExecutionContext.SuppressFlow())
                    {
                        var t = Task.Run(async () => { return await function.Invoke(); });
                        if (!string.IsNullOrEmpty(TaskName) && cSPI.cSPILog.LogIsActive)
                        {
                            cSPILog.InsertMsg($"ExecuteAsyncFunction: TaskName={TaskName}, TaskId={t.Id}", lockIt: true);
                        }
                        return t.Result;
                    }
                }
                else
                {
                    var t = Task.Run(async () => { s_AsyncId.Value = s_T1ExecutionId; return await function.Invoke(); });
                    if (!string.IsNullOrEmpty(TaskName) && cSPI.cSPILog.LogIsActive)
                    {
                        cSPILog.InsertMsg($"ExecuteAsyncFunction: TaskName={TaskName}, TaskId={t.Id}", lockIt: true);
                    }
                    return t.Result;
                }
            }
            else
            {
                var t = Task.Run(async () => { return await function.Invoke(); });
                if (!string.IsNullOrEmpty(TaskName) && cSPI.cSPILog.LogIsActive)
                {
                    cSPILog.InsertMsg($"ExecuteAsyncFunction: TaskName={TaskName}, TaskId={t.Id}", lockIt: true);
                }
                return t.Result;
            }
        }

        /// <summary>
        /// Starts all incoming unknown tasks.
        /// </summary>
        public System.Threading.Tasks.Task StartNewTask(Action function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            using (var s = ExecutionContext.SuppressFlow())
            {
                return Task.Factory.StartNew(() =>
                {
                    // The following is executed in a new thread.
                    function.Invoke();
                    ExitExecutionContext();
                },
                creationOptions);
            }
        }

        /// <summary>
        /// Starts all incoming tasks with results.
        /// </summary>
        public Task<TResult> StartNewTaskWithResult<TResult>(Func<TResult> function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            using (var s = ExecutionContext.SuppressFlow())
            {
                return Task.Factory.StartNew(() =>
                {
                    // The following is executed in a new thread.
                    var returnedResult = function.Invoke();
                    ExitExecutionContext();
                    return returnedResult;
                },
                creationOptions);
            }
        }

        /// <summary>
        /// Each task created by SPI is tracked via name, to identify the rough percentage of tasks in existence in each category.
        /// </summary>
        public Task TrackNewTask(Action function, string TaskName, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            Task t = null;

            using (var s = ExecutionContext.SuppressFlow())
            {
                t = new Task(() =>
                {
                    // The following is executed in a new thread.
                    function.Invoke();

                    lock (m_TaskCountsByName)
                    {
                        TaskTracking tt = null;
                        if (m_TaskCountsByName.TryGetValue(TaskName, out tt))
                        {
                            tt.NumberOfActiveTasks -= 1;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                    $@"{nameof(TrackNewTask)} {TaskName} " +
                                    $"NumberOfActiveTasks={tt.NumberOfActiveTasks:n0}, " +
                                    $"NumberOfTasksCreated={tt.NumberOfTasksCreated:n0}"));
                            }
                        }
                    }
                    SPIBaseSource.cSPI.ExitExecutionContext();
                },
                creationOptions);

                t.Start();
            }

            lock (m_TaskCountsByName)
            {
                TaskTracking tt = null;
                if (!m_TaskCountsByName.TryGetValue(TaskName, out tt))
                {
                    tt = new TaskTracking();
                    m_TaskCountsByName.Add(TaskName, tt);
                }
                tt.NumberOfTasksCreated += 1;
                tt.NumberOfActiveTasks += 1;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                        $@"{nameof(TrackNewTask)} {TaskName} " +
                        $"TaskId={t.Id}, " +
                        $"NumberOfActiveTasks={tt.NumberOfActiveTasks:n0}, " +
                        $"NumberOfTasksCreated={tt.NumberOfTasksCreated:n0}"));
                }
            }

            return t;
        }

        private Dictionary<string, TaskTracking> m_TaskCountsByName = new Dictionary<string, TaskTracking>();

        class TaskTracking
        {
            public int NumberOfTasksCreated { get; set; }
            public int NumberOfActiveTasks { get; set; }
        }
        public Task<TResult> TrackNewTaskWithResult<TResult>(Func<TResult> function, string TaskName, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            Task<TResult> t = null;
            using (var s = ExecutionContext.SuppressFlow())
            {
                t = new Task<TResult>(() =>
                {
                    // The following is executed in a new thread
                    var result = function.Invoke();

                    lock (m_TaskCountsByName)
                    {
                        TaskTracking tt = null;
                        if (m_TaskCountsByName.TryGetValue(TaskName, out tt))
                        {
                            tt.NumberOfActiveTasks -= 1;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                                    $@"{nameof(TrackNewTaskWithResult)} {TaskName} " +
                                    $"NumberOfActiveTasks={tt.NumberOfActiveTasks:n0}, " +
                                    $"NumberOfTasksCreated={tt.NumberOfTasksCreated:n0}"));
                            }
                        }
                    }
                    ExitExecutionContext();
                    return result;
                },
                creationOptions);

                t.Start();
            }

            lock (m_TaskCountsByName)
            {
                TaskTracking tt = null;
                if (!m_TaskCountsByName.TryGetValue(TaskName, out tt))
                {
                    tt = new TaskTracking();
                    m_TaskCountsByName.Add(TaskName, tt);
                }
                tt.NumberOfTasksCreated += 1;
                tt.NumberOfActiveTasks += 1;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(
                        $@"{nameof(TrackNewTaskWithResult)} {TaskName} " +
                        $"TaskId={t.Id}, " +
                        $"NumberOfActiveTasks={tt.NumberOfActiveTasks:n0}, " +
                        $"NumberOfTasksCreated={tt.NumberOfTasksCreated:n0}"));
                }
            }

            return t;
        }

        public string TrackedTasksSummary(int MinCount = 2)
        {
            StringBuilder Result = new StringBuilder();
            Result.Append("Active Task Counts: ");

            lock (m_TaskCountsByName)
            {
                int TotalTasksRunning = 0;
                foreach (TaskTracking tt in m_TaskCountsByName.Values)
                {
                    TotalTasksRunning += tt.NumberOfActiveTasks;
                }
                Result.AppendFormat($"Active Task Counts. Names={m_TaskCountsByName.Count:n0}, TotalTasks={TotalTasksRunning:n0}");
                foreach (var kv in m_TaskCountsByName)
                {
                    var tt = kv.Value;
                    if (tt.NumberOfActiveTasks >= MinCount)
                    {
                        Result.Append(Environment.NewLine);
                        Result.AppendFormat("    {0} ", kv.Key);
                        Result.AppendFormat($"NumberOfActiveTasks={tt.NumberOfActiveTasks:n0}");
                        Result.AppendFormat($", NumberOfTasksCreated={tt.NumberOfTasksCreated:n0}");
                    }
                }
            }
            return Result.ToString();
        }

        public string DisplayThreadList()
        {
            StringBuilder Result = new StringBuilder();
            var TL = Process.GetCurrentProcess().Threads;
            Result.AppendFormat($"Thread Count={TL.Count:n0}");
            foreach (ProcessThread Current in TL)
            {
                Result.Append(Environment.NewLine);
                Result.AppendFormat($"    ThreadId={Current.Id:n0}");
                Result.AppendFormat($", ThreadState={Current.ThreadState}");
                Result.AppendFormat($", CurrentPriority={Current.CurrentPriority}");
                Result.AppendFormat($", StartTime={Current.StartTime:yyyy-MM-dd HH:mm:ss}");
                Result.AppendFormat($", TotalProcessorTime={Current.TotalProcessorTime}");
                Result.AppendFormat($", UserProcessorTime={Current.UserProcessorTime}");
            }
            return Result.ToString();
        }
    }
}
