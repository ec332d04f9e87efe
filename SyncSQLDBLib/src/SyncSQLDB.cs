/*
 * Keeps track of which SQL database the library uses and keeps that database usable: an XML list
 * of recently used databases, opening it with credentials, prompts and retries, creating and
 * upgrading its schema, numbering series in SPI_Controls, and background deletion of job data. The
 * constructor must run first, since it installs the SPIBase instance every method logs through.
 * ValidateDB loads the list, builds the static DBProviderConnectionString, probes the server,
 * creates or converts the database, then saves the list and refreshes DbMRUList. Deletions flow
 * from QueueDeleteJobRequest through flags on RootPaths and RelationJobs to one worker task
 * draining m_DeleteQueue into DeleteHistory.
 */
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace SyncSQLDBLib
{
    public partial class SyncSQLDB
    {
        /// <summary>
        /// Signature of PendingDeleteCountChanged; NewCount is the number of history and
        /// file-action rows DeleteHistory still counts as remaining.
        /// </summary>
        public delegate void PendingDeleteCountChangedEventHandler(long NewCount);
        /// <summary>
        /// Raised from the PendingDeleteCount setter on whichever thread changes the count, which
        /// during deletes is the background worker task, so UI handlers have to marshal to their
        /// own thread.
        /// </summary>
        public event PendingDeleteCountChangedEventHandler PendingDeleteCountChanged;

        /// <summary>
        /// The values combine with |: inside ValidateDB ForcePrompt implies PromptOnError, and in a
        /// non-interactive process all three are cleared. Example: ForcePrompt alone (1) becomes
        /// ForcePrompt|PromptOnError (3).
        /// </summary>
        [Flags]
        public enum ValidateDB_Options : int
        {
            None = 0,
            ForcePrompt = 1,
            PromptOnError = 2,
            CreateNewDB = 4,
        }

        /// <summary>
        /// Prefix for the names passed to SPIEnter throughout the class.
        /// </summary>
        private static string ModuleName = "SyncSQLDB";

        /// <summary>
        /// The configuration row ValidateDB last opened successfully; it is only written there.
        /// </summary>
        private SureSyncDBConfig.DBConfigRow m_LastConfigOpened;

        /// <summary>
        /// The schema version expected under DBVersion in SPI_Controls; ValidateDB converts 90, 91
        /// and 92 forward and rejects any other mismatch.
        /// </summary>
        const int CurrentDbVersion = 93;

        /// <summary>
        /// Typed dataset mirroring the configuration XML; loaded lazily by LoadSyncDbConfig and
        /// written by SaveSyncDbConfig.
        /// </summary>
        internal SureSyncDBConfig SyncDBConfig;

        /// <summary>
        /// Backing field of PendingDeleteCount; changed only through the private setter so the
        /// change event stays in step with it.
        /// </summary>
        private long _PendingDeleteCount;
        private ObservableCollection<DbMRUItem> _DbMRUList;
        /// <summary>
        /// Pending delete requests, taken from the front by DeleteObjectsWorker. The list also
        /// serves as the lock object that guards starting the worker.
        /// </summary>
        private List<DeleteJobRequest> m_DeleteQueue = new List<DeleteJobRequest>();
        /// <summary>
        /// Non-null while a worker task is recorded; the worker clears it when it exits so
        /// StartBackgroundDeletes can start a new one.
        /// </summary>
        private Task m_DeleteWorkerTask;
        /// <summary>
        /// Exceptions returned by background deletes are enqueued here under a lock on the queue
        /// itself; readers need to take the same lock.
        /// </summary>
        public Queue<SPIException> BackgroundExceptions = new Queue<SPIException>();
        /// <summary>
        /// Unnamed mutex, initially unowned, held for the whole of ControlNumIncrement so calls on
        /// this instance run one at a time; other instances and processes are kept apart only by
        /// the conditional UPDATE inside that method.
        /// </summary>
        private Mutex ControlNumIncrement_LockDB = new Mutex(false);

        /// <summary>
        /// Created by the constructor; static, so the last constructed instance's object is shared
        /// by all.
        /// </summary>
        internal static SPICryptoLib.SPICrypto g_cCrypto = null;
        internal static SPIWPFLib.WPFTheme g_WPFThemes { get; set; }
        /// <summary>
        /// Command timeout in seconds for every new context; static, so a change affects all
        /// instances.
        /// </summary>
        public static int DefaultTimeout = 300; // Seconds

        /// <summary>
        /// Provider invariant name given to the entity connection string builder; IsSQLServer
        /// compares against the same text.
        /// </summary>
        static string DBProviderName { get; set; } = "System.Data.SqlClient";
        /// <summary>
        /// Static ADO.NET connection string shared by all instances; ValidateDB and
        /// CreateNewDatabase rewrite it, and the context factories read it when building their
        /// cached entity connection string.
        /// </summary>
        public static string DBProviderConnectionString { get; set; }

        /// <summary>
        /// Installs clsSPI as the global SPIBase before SPIEnter, because every call below goes
        /// through SPIBaseSource.cSPI. A theme object is created when none is passed so later
        /// alerts and DebugNotify calls always have one.
        /// </summary>
        public SyncSQLDB(SPIBase clsSPI, SPIWPFLib.WPFTheme clsWPFThemes = null, string DBConnectionString = "")
        {
            SPIBaseSource.cSPI = clsSPI;
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New");

                SPIBaseSource.cSPI.TraceDLLVersion();
                g_cCrypto = new SPICryptoLib.SPICrypto(SPIBaseSource.cSPI);
                EntityHelper.SetSPICommon(clsSPI);

                g_WPFThemes = clsWPFThemes;
                if (g_WPFThemes == null)
                    g_WPFThemes = new SPIWPFLib.WPFTheme(clsSPI, null, "");

                // Only a non-empty argument overwrites the static connection string; an empty one
                // leaves any value set earlier by another instance in place.
                if ((DBConnectionString ?? string.Empty).Length > 0)
                    DBProviderConnectionString = DBConnectionString;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Hides SQL credentials for logging by replacing the segment starting at User ID= (or
        /// UID=, found case-insensitively) and the one segment after it with (SQL credentials);.
        /// Example: Data Source=S;User ID=u;Password=p;Initial Catalog=D gives Data Source=S;(SQL
        /// credentials);Initial Catalog=D. Strings without either key come back unchanged; null
        /// gives an empty string.
        /// </summary>
        internal static string DisplayableConnectionString(string ConnectionString)
        {
            string DisplayableConnectionString = null;
            ConnectionString = ConnectionString ?? "";
            var Index = ConnectionString.ToUpperInvariant().IndexOf("USER ID=");
            if (Index < 0)
            {
                Index = ConnectionString.ToUpperInvariant().IndexOf("UID=");
                if (Index < 0)
                    return ConnectionString;
            }

            // Index 0 means the key opens the string, so nothing precedes the placeholder.
            if (Index > 0)
                DisplayableConnectionString = ConnectionString.Substring(0, Index);
            else
                DisplayableConnectionString = "";

            DisplayableConnectionString += "(SQL credentials);";
            // The first semicolon ends the user segment and the second ends the segment after it;
            // when there is no semicolon, or either one is the last character, nothing is appended
            // after the placeholder.
            Index = ConnectionString.IndexOf(";", Index);
            if (Index > 0)
            {
                Index += 1;     // Move past semi-colon
                if (Index >= ConnectionString.Length)
                    return DisplayableConnectionString;

                Index = ConnectionString.IndexOf(";", Index);
                if (Index > 0)
                {
                    Index += 1; // Move past semi-colon
                    if (Index >= ConnectionString.Length)
                        return DisplayableConnectionString;
                    DisplayableConnectionString += ConnectionString.Substring(Index);
                }
            }
            return DisplayableConnectionString;
        }

        /// <summary>
        /// True only for the exact provider name System.Data.SqlClient.
        /// </summary>
        private static bool IsSQLServer
        {
            get { return (DBProviderName == "System.Data.SqlClient"); }
        }

        /// <summary>
        /// Parses the static connection string on each read and returns "" while it is empty;
        /// SQLServerName and SQLFailoverPartner below work the same way on DataSource and
        /// FailoverPartner.
        /// </summary>
        public string SQLDatabaseName
        {
            get
            {
                if ((DBProviderConnectionString ?? string.Empty).Length == 0)
                    return "";
                var ConnectionString = new SqlConnectionStringBuilder(DBProviderConnectionString);
                return ConnectionString.InitialCatalog;
            }
        }

        public string SQLServerName
        {
            get
            {
                if ((DBProviderConnectionString ?? string.Empty).Length == 0)
                    return "";
                var ConnectionString = new SqlConnectionStringBuilder(DBProviderConnectionString);
                return ConnectionString.DataSource;
            }
        }

        public string SQLFailoverPartner
        {
            get
            {
                if ((DBProviderConnectionString ?? string.Empty).Length == 0)
                    return "";
                var ConnectionString = new SqlConnectionStringBuilder(DBProviderConnectionString);
                return ConnectionString.FailoverPartner;
            }
        }

        /// <summary>
        /// Hold the user name and password in stored, encoded form, as taken from the configuration
        /// row or re-encoded from dialog input; ValidateDB sets both on each attempt.
        /// </summary>
        public string Register1 { get; set; }

        public string Register2 { get; set; }

        /// <summary>
        /// Displays a windows help file to the designated topic.
        /// </summary>
        /// <param name="HelpTopicId"></param>
        /// <remarks>
        /// Note: To re-enable SureSync help, you must enable the following registry value:
        /// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\HTMLHelp\1.0, hh.exe REG_SZ "Disabled registry entry"
        /// This corresponds to the Windows Help features, Advanced Settings, option: "Turn off registration for 
        /// HTML file types". 
        /// 
        /// You may also need to enable HKEY_CLASSES_ROOT\CHM.File item.
        /// </remarks>
        public void DisplayHelpTopic(string HelpTopicId = "")
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayHelpTopic");

                // An empty topic opens topic 1. The help file is looked up first in a folder named
                // by the UI culture's two-letter code, for example de gives
                // <AppPath>de\<ProductName>.de.chm, then falls back to <AppPath><ProductName>.chm.
                if (string.IsNullOrEmpty(HelpTopicId))
                    HelpTopicId = "1";

                string AppLangLephyr = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                string HelpFilePath = SPIBaseSource.AppPath + AppLangLephyr + @"\" + SPIBaseSource.cSPI.ProductName + @"." + AppLangLephyr + @".chm";
                if (!(File.Exists(HelpFilePath)))
                    HelpFilePath = SPIBaseSource.AppPath + SPIBaseSource.cSPI.ProductName + @".chm";

                // Changes the process-wide current directory to the help file's folder as a side
                // effect that outlives the call.
                Environment.CurrentDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(HelpFilePath, false);
                // A new Form instance is passed as owner, so no existing window is needed; errors
                // go to DebugNotify in the catch and are not rethrown.
                System.Windows.Forms.Help.ShowHelp(new System.Windows.Forms.Form(), HelpFilePath, System.Windows.Forms.HelpNavigator.TopicId, HelpTopicId);

            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }


        }

        /// <summary>
        /// The setter is private and raises PendingDeleteCountChanged only on a real change, so
        /// repeated assignments of the same count, such as the several resets to 0 in
        /// DeleteHistory, fire at most once.
        /// </summary>
        public long PendingDeleteCount
        {
            get { return _PendingDeleteCount; }
            private set
            {
                if (value != _PendingDeleteCount)
                {
                    _PendingDeleteCount = value;
                    if (PendingDeleteCountChanged != null)
                        PendingDeleteCountChanged(_PendingDeleteCount);
                }
            }
        }


        public ObservableCollection<DbMRUItem> DbMRUList
        {
            get
            {
                // Built once from the configuration, loading it first if needed, newest LastAccess
                // first, with Ordinal numbered from 1. Example: rows last accessed at times 1, 3
                // and 2 get Ordinals 3, 1 and 2. Later changes are pushed in by ValidateDB rather
                // than by rebuilding.
                if (_DbMRUList == null)
                {
                    if (SyncDBConfig == null)
                        LoadSyncDbConfig();
                    var _DbMRUListIn = SyncDBConfig.DBConfig.OrderByDescending(m => m.LastAccess).Select(m => new DbMRUItem()
                    {
                        DatabaseName = m.DatabaseName,
                        DBConfigId = m.DBConfigId,
                        LastAccess = m.LastAccess,
                        Ordinal = 0,
                        Register1 = m.Register1,
                        Register2 = m.Register2,
                        SQLInstanceName = m.SQLInstanceName,
                        SQLFailoverPartner = m.FailoverPartner
                    }).ToList();
                    for (int i = 1; i <= _DbMRUListIn.Count; i += 1)
                        _DbMRUListIn[i - 1].Ordinal = i;
                    _DbMRUList = new ObservableCollection<DbMRUItem>(_DbMRUListIn);
                }

                return _DbMRUList;
            }
        }

        /// <summary>
        /// Public method to remove a DbMRU item from the DbMRUList observable collection.
        /// </summary>
        /// <param name="MRUItemToDelete"></param>
        /// <remarks>This routine should be run on the main thread.</remarks>
        public void RemoveDbMRU(DbMRUItem MRUItemToDelete)
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RemoveDbMRU");

                // Reading DbMRUList also loads SyncDBConfig when needed, which the query below
                // relies on. Then the first configuration row whose DatabaseName and
                // SQLInstanceName match case-insensitively is deleted, and passing null to
                // SaveSyncDbConfig makes it back up the file before writing.
                DbMRUList.Remove(MRUItemToDelete);

                var SyncDBConfigRow =
                SyncDBConfig.DBConfig
                .Where(m => m.DatabaseName.ToUpperInvariant() == MRUItemToDelete.DatabaseName.ToUpperInvariant() && m.SQLInstanceName.ToUpperInvariant() == MRUItemToDelete.SQLInstanceName.ToUpperInvariant()).FirstOrDefault();
                if (SyncDBConfigRow != null)
                {
                    SyncDBConfigRow.Delete();
                    SaveSyncDbConfig(null);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Removed MRU for {0}, Database={1}", MRUItemToDelete.SQLInstanceName, MRUItemToDelete.DatabaseName));
                }

            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        /// <summary>
        /// Cached after the first non-empty read of DatabaseGuid; while that value is missing the
        /// getter queries again on every access and returns Guid.Empty.
        /// </summary>
        public System.Guid DBGuid
        {
            get
            {
                if (_DBGuid == System.Guid.Empty)
                    _DBGuid = ControlValueGet("DatabaseGuid", _DBGuid);
                return _DBGuid;
            }
        }

        /// <summary>
        /// Returns the next value in the series that starts at 1, incrementing by increment.
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="Increment">When Increment is greater than one, a range is reserved.</param>
        /// <param name="Mod11">Set to true to apply a modulus 11 check digit to the values.</param>
        /// <param name="LastNumAllocated">Receives the value that was returned.</param>
        /// <returns></returns>
        public long ControlNumIncrement(string ItemName, int Increment, bool Mod11, ref long LastNumAllocated)
        {
            // EndOfRange is passed as zero, which disables the in-memory shortcut even when
            // LastNumAllocated is set, so this overload always reserves from the database;
            // LastNumAllocated still receives the value returned.
            long dummy = 0;
            return ControlNumIncrement(ItemName, Increment, Mod11, ref LastNumAllocated, ref dummy);
        }

        /// <summary>
        /// Returns the next value in the series that starts at 1, incrementing by 1.
        /// </summary>
        /// <param name="ItemName"></param>
        /// <returns></returns>
        public long ControlNumIncrement(string ItemName)
        {
            // One value, no check digit, no reserved range: always one database round trip.
            long dummy = 0;
            long dummy2 = 0;
            return ControlNumIncrement(ItemName, 1, false, ref dummy, ref dummy2);
        }

        /// <summary>
        /// Returns the next value in the series that starts at 1, incrementing by 1.
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="Increment">When Increment is greater than one, a range is reserved. You can then get
        /// additional numbers from that reserved range by supplying the LastNumAllocated and EndOfrange.</param>
        /// <returns></returns>
        public long ControlNumIncrement(string ItemName, int Increment)
        {
            // Reserves Increment numbers but discards the range, so the rest of the block is never
            // handed out by this overload.
            long dummy = 0;
            long dummy2 = 0;
            return ControlNumIncrement(ItemName, Increment, false, ref dummy, ref dummy2);
        }

        /// <summary>
        /// Returns the next value in the series that starts at 1, incrementing by increment.
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="Increment">When Increment is greater than one, a range is reserved. You can then get
        /// additional numbers from that reserved range by supplying the LastNumAllocated and EndOfrange.</param>
        /// <param name="Mod11">Set to true to apply a modulus 11 check digit to the values. (Mod 11 digits 
        /// look like this: [2,1,10,8,5] )</param>
        /// <returns></returns>
        public long ControlNumIncrement(string ItemName, int Increment, bool Mod11)
        {
            // As above, with check digits when Mod11 is true.
            long dummy = 0;
            long dummy2 = 0;
            return ControlNumIncrement(ItemName, Increment, Mod11, ref dummy, ref dummy2);
        }

        /// <summary>
        /// Returns the next value in the series that starts at 1, incrementing by increment.
        /// </summary>
        /// <param name="ItemName"></param>
        /// <param name="Increment">When Increment is greater than one, a range is reserved. You can then get
        /// additional numbers from that reserved range by supplying the LastNumAllocated and EndOfrange.</param>
        /// <param name="Mod11">Set to true to apply a modulus 11 check digit to the values. (Mod 11 digits 
        /// look like this: [2,1,10,8,5] )</param>
        /// <param name="LastNumAllocated">Useful when Increment is greater than one. Supply the value that was
        /// returned from the previous call to ControlNumIncrement. You can then get all the numbers in the 
        /// reserved range by repeatedly running this method. If you supply the LastNumAllocated and EndOfRange,
        /// then this routine will be used to subsequently locate higher numbers in that range.</param>
        /// <param name="EndOfRange">If LastNumAllocated is supplied and This value contains the last number
        /// in the reservered block from the last call to this routine, then this routine will be used
        /// to subsequently locate higher numbers in that range. To use that range, you need to supply the value that was
        /// returned from this routin as LastNumAllocated and supply the EndOfRange that was set by this routine.</param>
        /// <returns></returns>
        public long ControlNumIncrement(string ItemName, int Increment, bool Mod11, ref long LastNumAllocated,
            ref long EndOfRange)
        {
            // Hands out numbers from a series stored in BigIntValue under ItemName, where the
            // stored value is the last number reserved. Each database round trip reserves
            // Increment numbers and returns the first; callers that pass back LastNumAllocated and
            // EndOfRange take further numbers from that block without the database. Example:
            // stored 20, Increment 10 returns 21, sets EndOfRange 30 and stores 30.
            long ReturnValue = 0;
            int SPIReturn = 0;

            ReturnValue = 0;

            try
            {
                // The finally always releases the mutex, including on the early return from the
                // shortcut below.
                ControlNumIncrement_LockDB.WaitOne();
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlNumIncrement");

                // Check to see if this increment has already been used...
                if (LastNumAllocated != 0 && EndOfRange != 0)
                {
                    // Shortcut inside a reserved block: with LastNumAllocated 21 and EndOfRange
                    // 30, the next value 22 is returned without a query. Once the candidate is no
                    // longer below EndOfRange, the loop below reserves a new block. With Mod11 the
                    // candidate is the next valid check-digit number instead of +1.
                    if (Mod11)
                        ReturnValue = CheckDigitMod11Next(LastNumAllocated);
                    else
                        ReturnValue = LastNumAllocated + 1;

                    if (ReturnValue < EndOfRange)
                        return ReturnValue;
                }

                // Retry loop: each pass re-reads the row in a fresh context and ends only after an
                // insert through SaveChanges or a conditional update that matched a row.
                while (true)
                {
                    using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                    {
                        SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;

                        var ControlItem = EntityHelper.ExecuteLinqQuery<SPI_Control>(() =>
                            EntitiesContext.SPI_Controls.Where(i => i.ItemName == ItemName).FirstOrDefault(), "ControlItem");

                        // First use of ItemName: the row starts at 0, so the series begins at 1
                        // (or the first valid check-digit number) and the new row is saved holding
                        // EndOfRange.
                        if (ControlItem == null)
                        {
                            ControlItem = new SPI_Control
                            {
                                ItemName = ItemName,
                                BigIntValue = 0,
                                AlterUser = "",
                                ItemDescription = "",
                                StringValue = ""
                            };
                            EntitiesContext.SPI_Controls.Add(ControlItem);
                            // Wrap-around: when another Increment would pass int.MaxValue, the
                            // stored value restarts at 1, so the next number is 2 or the next
                            // check-digit number after 1. Example: Increment 10 with stored
                            // 2,147,483,640 resets, because the limit is 2,147,483,637.
                            if (ControlItem.BigIntValue >= (int.MaxValue - Increment))
                                ControlItem.BigIntValue = 1;
                            if (Mod11)
                                ControlItem.BigIntValue = CheckDigitMod11Next((int)ControlItem.BigIntValue);
                            else
                                ControlItem.BigIntValue += 1;
                            ReturnValue = (int)ControlItem.BigIntValue;
                            EndOfRange = ReturnValue + Increment - 1;
                            // Keeps EndOfRange at least ReturnValue when Increment is zero or
                            // negative. Example: ReturnValue 21 with Increment 0 computes 20 and
                            // is raised to 21.
                            if (EndOfRange < ReturnValue)
                                EndOfRange = ReturnValue;
                            ControlItem.BigIntValue = EndOfRange;
                            ControlItem.AlterDate = DateTime.UtcNow;
                            ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;
                            SaveChanges(EntitiesContext);
                            break;
                        }
                        else
                        {
                            // OrigValue is the value this pass read; the UPDATE below repeats it
                            // in its WHERE clause, so it changes the row only if no other writer
                            // moved the series since the read.
                            long OrigValue = ControlItem.BigIntValue;

                            // Same wrap-around rule as for a new row.
                            if (ControlItem.BigIntValue >= (int.MaxValue - Increment))
                                ControlItem.BigIntValue = 1;
                            if (Mod11)
                                ControlItem.BigIntValue = CheckDigitMod11Next((int)ControlItem.BigIntValue);
                            else
                                ControlItem.BigIntValue += 1;

                            ReturnValue = (int)ControlItem.BigIntValue;
                            EndOfRange = ReturnValue + Increment - 1;
                            if (EndOfRange < ReturnValue)
                                EndOfRange = ReturnValue;
                            ControlItem.BigIntValue = EndOfRange;
                            ControlItem.AlterDate = DateTime.UtcNow;
                            // The tracked entity is changed only to compute the new values; it is
                            // never saved through SaveChanges, and the conditional UPDATE writes
                            // them instead.
                            ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;

                            // Note: use parameterized string to avoid SQL injection attacks.
                            if ((ExecuteSqlCommand(EntitiesContext,
                                "Update SPI_Controls Set BigIntValue=@P0, AlterDate=@P1, AlterUser=@P2 " +
                                "Where ItemName=@P3 and BigIntValue=@P4 ",
                                ControlItem.BigIntValue, ControlItem.AlterDate, ControlItem.AlterUser,
                                ItemName, OrigValue)) > 0)
                            {
                                // Only a matched row ends the loop; zero rows means another writer
                                // changed BigIntValue after the read, and the while loop retries
                                // with a fresh read.
                                break;
                            }
                        }

                        // Another thread already incremented the value. Start over and try again.
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Written in finally, so LastNumAllocated is also set when an exception escapes,
                // to whatever ReturnValue held at that point.
                LastNumAllocated = ReturnValue;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Returning ItemName={0}, NextNum={1:n0}, EndOfRange={2:n0}", ItemName, LastNumAllocated, EndOfRange));

                SPIBaseSource.cSPI.SPIExit(SPIReturn);
                // The mutex is released last, after logging and SPIExit, so the next caller on
                // this instance starts only once this one is fully done.
                ControlNumIncrement_LockDB.ReleaseMutex();
            }

            return ReturnValue;
        }


        /// <summary>
        /// Returns the next modulus 11 number after the supplied number.
        /// </summary>
        /// <param name="WithCheckDigit">The last number to start from.</param>
        /// <returns></returns>
        long CheckDigitMod11Next(long WithCheckDigit)
        {
            long Result = 0;
            // Drops the existing check digit by integer division, then tries each following base
            // number until CheckDigitMod11 accepts one. Example: 1236 gives base 123, so 124 is
            // tried: 4×2 + 2×3 + 1×4 = 18, 18 mod 11 = 7, check digit 4, result 1244.
            long WithoutCheckDigit = WithCheckDigit / 10;

            // Bases whose check digit would be 10 or 11 are skipped, so consecutive results can
            // jump by more than ten.
            for (WithoutCheckDigit += 1; WithoutCheckDigit < long.MaxValue; WithoutCheckDigit += 1)
            {
                Result = CheckDigitMod11(WithoutCheckDigit);
                if (Result > 0)
                    break;
            }
            return Result;
        }

        /// <summary>
        /// Applies a modulus-11 check digit to a number.
        /// </summary>
        /// <param name="WithoutCheckDigit">Pass the number without the Mod-11 digit.</param>
        /// <returns>The result with the Mod-11 digit appended.</returns>
        /// <remarks>This routine returns zero if the provided number cannot accommodate a Mod-11 digit.</remarks>
        long CheckDigitMod11(long WithoutCheckDigit)
        {
            long Result = 0;
            int CheckDigit = 0;
            long Sum = 0;
            long i = 0;
            long Digit = 0;

            i = WithoutCheckDigit;
            // Weights start at 2 for the rightmost digit and rise by one per digit, wrapping from
            // 9 back to 2. Example: 123 gives 3×2 + 2×3 + 1×4 = 16; 16 mod 11 = 5; 11 − 5 = 6;
            // result 1236.
            CheckDigit = 2;
            Sum = 0;
            while (i != 0)
            {
                Digit = i % 10;
                Sum += (Digit * CheckDigit);
                ++CheckDigit;
                if (CheckDigit > 9)
                    CheckDigit = 2;
                i = i / 10;
            }
            // A remainder of 0 or 1 would need a check digit of 11 or 10, which doesn't fit one
            // decimal digit, so 0 is returned and CheckDigitMod11Next moves on; an input of 0 ends
            // up here too.
            Digit = 11 - (Sum % 11);
            if (Digit > 9)
                Result = 0;
            else
                Result = (WithoutCheckDigit * 10) + Digit;

            return Result;
        }


        /// <summary>
        /// This is the preferred routine for making changes to the Entity Framework database. This 
        /// routine automatically populates the AlterDate and AlterUser fields of all changed records.
        /// </summary>
        /// <param name="EntitiesContext"></param>
        /// <returns></returns>
        public int SaveChanges(SureSyncEntities EntitiesContext)
        {
            // Captures the caller's stack frame and hands the save to EntityHelper together with
            // the current DBProviderConnectionString.
            var CallingModule = SPIBase.StackFrame(true);
            return EntityHelper.SaveChanges(EntitiesContext, DBProviderConnectionString, CallingModule);
        }

        /// <summary>
        /// Async twin; the frame is captured before the await.
        /// </summary>
        public async Task<int> SaveChangesAsync(SureSyncEntities EntitiesContext)
        {
            var CallingModule = SPIBase.StackFrame(true);
            return await EntityHelper.SaveChangesAsync(EntitiesContext, DBProviderConnectionString, CallingModule);
        }

        /// <summary>
        /// Reads the configuration XML into SyncDBConfig, replacing its contents. If the file is
        /// missing, the dataset stays as it was, a new empty one on first use. Any failure leaves a
        /// fresh empty dataset and deletes the file, so all saved database entries are lost and the
        /// next save starts a new file.
        /// </summary>
        private void LoadSyncDbConfig()
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadSyncDbConfig");

                // Makes sure the product-version shared data folder exists before any path inside
                // it is used.
                SPIBaseSource.cSPI.SharedDataFolderForProductVersionCreate();

                if (SyncDBConfig == null)
                    SyncDBConfig = new SureSyncDBConfig();

                var ConfigFileFolder = SyncDBConfigFolder;
                var ConfigFileName = ConfigFileFolder + DBInfoFileName;
                if (File.Exists(ConfigFileName))
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Loading database configuration from {0}", ConfigFileName));

                    // Constraints are off while clearing and reading so rows load in any order;
                    // turning them back on validates the data and throws into the catch if a
                    // constraint is broken.
                    SyncDBConfig.EnforceConstraints = false;

                    SyncDBConfig.Clear();

                    // SaveSyncDbConfig writes the file without a schema, so the typed dataset's
                    // own tables and columns receive the data.
                    SyncDBConfig.ReadXml(ConfigFileName, System.Data.XmlReadMode.Auto);

                    // Rows read without a Flags value get 0, so later code can read the column
                    // without null checks.
                    foreach (var ConfigRow in SyncDBConfig.DBConfig)
                    {
                        if (ConfigRow.IsFlagsNull())
                            ConfigRow.Flags = 0;
                    }

                    // AcceptChanges marks every loaded row Unchanged, so HasChanges in
                    // SaveSyncDbConfig reports only edits made after loading.
                    SyncDBConfig.AcceptChanges();
                    SyncDBConfig.EnforceConstraints = true;
 

                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating empty configuration due to loading error. ");
                // Replacing the dataset instead of clearing it discards any partly loaded rows;
                // the inner try ignores a failure to delete the file.
                SyncDBConfig = new SureSyncDBConfig();
                try
                {
                    string BadConfigPath = SyncDBConfigFolder + DBInfoFileName;
                    if (File.Exists(BadConfigPath))
                        File.Delete(BadConfigPath);
                }
                catch (Exception)
                {
                    // whatever.
                }
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Returns Folder used to store configuration file. The folder returned by
        /// this routine conforms to the folder defined by .NET and will change based
        /// on OS features (such as UAC status in Windows 7).
        /// </summary>
        private string SyncDBConfigFolder
        {
            get
            {
                // Resolved once per instance. A process whose executable is MFTUTIL.EXE uses a
                // fixed sub-path under SharedDataFolder; every other process uses the
                // product-version shared folder, created on demand.
                if (_SyncDBConfigFolder == null)
                {
                    // The Windows for All users version needs to keep the config file
                    // in the shared sub-folder due to running in user context when called
                    // via an extension as opposed to a utility or command-line tool.
                    if (SPIBaseSource.cSPI.SPI_GetFileFromPath(Process.GetCurrentProcess().MainModule.FileName)
                        .ToUpperInvariant() == "MFTUTIL.EXE")
                    {
                        _SyncDBConfigFolder = SPIBaseSource.cSPI.SharedDataFolder + @"\BravaDor\SureSync9\";
                    }
                    else
                    {
                        _SyncDBConfigFolder = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;
                        SPIBaseSource.cSPI.SharedDataFolderForProductVersionCreate();
                    }
                }

                return _SyncDBConfigFolder;
            }
        }

        /// <summary>
        /// Writes SyncDBConfig to the XML file, backing up the previous file first when the change
        /// is more than a LastAccess update. ConfigToOpen null always backs up; a Modified row is
        /// compared column by column, ignoring LastAccess; an Added or Unchanged row never does. An
        /// existing file with no pending changes is left alone, and a missing file is always
        /// written.
        /// </summary>
        public void SaveSyncDbConfig(SureSyncDBConfig.DBConfigRow ConfigToOpen)
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SaveSyncDbConfig");

                // Force MRU loading so that the file will be saved with any MRU updated.
                var ignore = DbMRUList;

                var ConfigFolder = SyncDBConfigFolder;
                var ConfigFileName = ConfigFolder + DBInfoFileName;
                if (File.Exists(ConfigFileName))
                {
                    // HasChanges also counts rows deleted by the 180-day expiry in ValidateDB, so
                    // those deletions alone cause a write.
                    if (!SyncDBConfig.HasChanges())
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("No changes are present in the configuration file. ");
                        return;
                    }

                    bool GoBack = false;
                    if (ConfigToOpen == null)
                        GoBack = true;
                    else if (ConfigToOpen.RowState == DataRowState.Modified)
                    {
                        // Backup the existing file if something really changed
                        foreach (DataColumn c in SyncDBConfig.DBConfig.Columns)
                        {
                            // LastAccess changes on every open, so it alone never causes a backup.
                            if (c.ColumnName == "LastAccess") continue;

                            // A DBNull in either the current or original version counts as a
                            // change; non-null values are compared through their display strings.
                            if (
                                Convert.IsDBNull(ConfigToOpen[c, DataRowVersion.Original]) ||
                                Convert.IsDBNull(ConfigToOpen[c]))
                            {
                                GoBack = true;
                                break;
                            }

                            var OriVal = SPIBase.DisplayObject(ConfigToOpen[c]);
                            var ChVal = SPIBase.DisplayObject(ConfigToOpen[c, DataRowVersion.Original]);
                            if (OriVal != ChVal)
                            {
                                GoBack = true;
                                break;
                            }
                        }
                    }

                    if (GoBack)
                    {
                        // Only one backup is kept: an existing .bak is deleted, then the current
                        // file is renamed to it. A failure here reaches the catch and is rethrown
                        // before anything is written.
                        if (File.Exists(ConfigFileName + ".bak"))
                            File.Delete(ConfigFileName + ".bak");

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                string.Format("Saving backup DB configuration to {0}", ConfigFileName + ".bak"));

                        File.Move(ConfigFileName, ConfigFileName + ".bak");
                    }
                }

                // AcceptChanges purges rows marked deleted and clears change state before writing,
                // so the file holds only current rows and HasChanges starts fresh.
                SyncDBConfig.AcceptChanges();
                // Every DateTime value gets Kind Unspecified before writing; see ForceAllUTCTimes.
                ForceAllUTCTimes(SyncDBConfig);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Saving updated DB configuration to {0}", ConfigFileName));
                // IgnoreSchema writes only the data; LoadSyncDbConfig relies on the typed
                // dataset's built-in schema when reading it back.
                SyncDBConfig.WriteXml(ConfigFileName, XmlWriteMode.IgnoreSchema);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Sets up the database.
        /// </summary>
        /// <param name="Options"></param>
        /// <param name="MRUItem"></param>
        /// <param name="ParentWindow"></param>
        /// <returns></returns>
        /// <remarks>Must run on main thread.</remarks>
        public SPIException ValidateDB(ValidateDB_Options Options, DbMRUItem MRUItem, System.Windows.Window ParentWindow = null)
        {
            // Chooses a database (the given MRUItem, or the most recently used one), decodes its
            // credentials and loops until a database opens at CurrentDbVersion, prompting,
            // retrying, creating or converting as Options allow. Returns null on success; every
            // failure, including a cancelled dialog or program termination, comes back as an
            // exception object rather than being thrown. On success the configuration is saved,
            // entries unused for 180 days are dropped and DbMRUList is refreshed.
            SPIException ReturnedException = null;
            int SPIReturn = 0;

            // Save the connection string on the way in, because we may rip away any connection
            // on an exception, but it is safe restoring the original connection string on failure.
            var DBProviderConnectionStringIn = DBProviderConnectionString;
            ReturnedException = null;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ValidateDB");

                // Clears the cached Guid so DBGuid reads the opened database's value, not the
                // previous database's.
                _DBGuid = System.Guid.Empty;

                if ((DBProviderName ?? string.Empty).Length == 0)
                    throw new ApplicationException("You cannot access the database before setting DBProviderName.");

                // ForcePrompt implies PromptOnError, so a forced dialog also allows the error
                // prompts later in the loop.
                if ((Options & ValidateDB_Options.ForcePrompt) != 0)
                    Options |= ValidateDB_Options.PromptOnError;

                // Without an interactive session no dialog may appear, so all three prompt and
                // create flags are dropped and failures surface only as returned exceptions.
                if (!(Environment.UserInteractive))
                    Options &= ~(ValidateDB_Options.ForcePrompt | ValidateDB_Options.CreateNewDB
                        | ValidateDB_Options.PromptOnError);

                if (SyncDBConfig == null)
                    LoadSyncDbConfig();

                SureSyncDBConfig.DBConfigRow ConfigRow = null;

                // Load the proper configuration information into ConfigRow
                if (MRUItem != null)
                {
                    // An empty id describes a database not yet in the configuration; with an empty
                    // configuration and a user interface the dialog is forced. The new row stays
                    // detached from the table until the success path adds it, so a failed open
                    // leaves the configuration unchanged.
                    if (MRUItem.DBConfigId == Guid.Empty)
                    {
                        // A new row is being added...
                        if (SyncDBConfig.DBConfig.Count() == 0 && !SPIBaseSource.cSPI.NoUserInterface)
                            Options |= ValidateDB_Options.ForcePrompt;

                        ConfigRow = SyncDBConfig.DBConfig.NewDBConfigRow();
                        ConfigRow.CertFindType = 0;
                        ConfigRow.CertMatchValue = "";
                        ConfigRow.DatabaseName = MRUItem.DatabaseName;
                        ConfigRow.DBConfigId = Guid.NewGuid();
                        ConfigRow.FailoverPartner = MRUItem.SQLFailoverPartner;
                        ConfigRow.Flags = 0;
                        ConfigRow.LastAccess = DateTime.UtcNow;
                        ConfigRow.Register1 = MRUItem.Register1;
                        ConfigRow.Register2 = MRUItem.Register2;
                        ConfigRow.SQLInstanceName = MRUItem.SQLInstanceName;
                    }
                    else
                    {
                        // An existing row is being re-opened...
                        ConfigRow = SyncDBConfig.DBConfig.Where(m => m.DBConfigId == MRUItem.DBConfigId).FirstOrDefault();
                        // An id no longer in the configuration gets a detached row keeping the
                        // same DBConfigId, filled from the MRU item.
                        if (ConfigRow == null)
                        {
                            // It may have been unconfigured...
                            ConfigRow = SyncDBConfig.DBConfig.NewDBConfigRow();
                            ConfigRow.CertFindType = 0;
                            ConfigRow.CertMatchValue = "";
                            ConfigRow.DatabaseName = MRUItem.DatabaseName;
                            ConfigRow.DBConfigId = MRUItem.DBConfigId;
                            ConfigRow.FailoverPartner = MRUItem.SQLFailoverPartner;
                            ConfigRow.Flags = 0;
                            ConfigRow.LastAccess = DateTime.UtcNow;
                            ConfigRow.Register1 = MRUItem.Register1;
                            ConfigRow.Register2 = MRUItem.Register2;
                            ConfigRow.SQLInstanceName = MRUItem.SQLInstanceName;
                        }
                        else
                        {
                            // An existing row is touched only in memory here; the new LastAccess
                            // is written by the save on success.
                            ConfigRow.LastAccess = DateTime.UtcNow;
                        }
                    }
                }
                else
                {
                    // Load the most recently used
                    ConfigRow = SyncDBConfig.DBConfig.OrderByDescending(m => m.LastAccess).FirstOrDefault();
                }

                // Nothing to open: without PromptOnError this throws and is returned; with it the
                // dialog is forced so the user can choose.
                if (ConfigRow == null)
                {
                    if ((Options & ValidateDB_Options.PromptOnError) == 0)
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, "No database has been configured. ",
                            SPIBase.EventSeverity.seCritical, SPIBase.EventCategory.ecConfiguration);

                    Options |= ValidateDB_Options.ForcePrompt;
                }

                // Fix any missing credentials...
                if (ConfigRow != null)
                {
                    // Rows without certificate settings get a lookup by subject distinguished name
                    // built from the local computer name; the *7 credential path below uses these
                    // settings.
                    if (ConfigRow.IsCertMatchValueNull() || ConfigRow.CertMatchValue.Length == 0 ||
                        ConfigRow.IsCertFindTypeNull())
                    {
                        ConfigRow.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;
                        ConfigRow.CertMatchValue = string.Format("CN={0}, O=BravaDor",
                            "SPISureSync-" + MachineName.LocalMachine.ComputerName);
                    }
                }

                // Loop until we find a database that initially exists...
                bool PromptOnError = false;
                // Server errors of class 20 or higher may be retried silently until this deadline,
                // four minutes after the call started.
                var ExpireAt = DateTime.UtcNow.AddMinutes(4);

                while (true)
                {
                    // Each attempt clears the cached entity connection string and the provider
                    // string, so contexts created during this attempt are built from the settings
                    // computed below.
                    _EntityConnectionString = null;
                    DBProviderConnectionString = "";

                    // A terminating program ends the loop with a stopping-severity exception
                    // object and no database opened.
                    if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                    {
                        ReturnedException = new SPIException(SPIBaseSource.cSPI, null, 0,
                            "Program is terminating.", SPIBase.EventSeverity.seStopping, SPIBase.EventCategory.ecUserInterface);

                        break;
                    }

                    // We can throw away results of this prompt, but we did it to give
                    // the user a chance to provide credentials for a system database
                    // for attachCopy or other functions...
                    if ((Options & ValidateDB_Options.ForcePrompt) != 0)
                        Options |= ValidateDB_Options.PromptOnError;

                    string PasswordIn = "";
                    string Base64PasswordIn = "";

                    // The dialog returns the row to open and, through the refs, a user name and an
                    // encoded password; cancelling throws, and ValidateDB returns that exception
                    // as its result.
                    if ((Options & ValidateDB_Options.ForcePrompt) != 0 ||
                        (Options & ValidateDB_Options.CreateNewDB) != 0)
                    {
                        OpenDatabase DatabaseDlg = new OpenDatabase();
                        if (ParentWindow != null)
                            DatabaseDlg.Owner = ParentWindow;
                        else
                            DatabaseDlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                        ConfigRow = DatabaseDlg.OpenOrCreateDatabase(ref PasswordIn,
                                                                     ref Base64PasswordIn, this);
                        if (ConfigRow == null)
                        {
                            throw new SPIException(SPIBaseSource.cSPI, null, 0, "Database open dialog was canceled. ",
                                SPIBase.EventSeverity.seStopping, SPIBase.EventCategory.ecConfiguration);
                        }
                    }

                    SqlConnectionStringBuilder ConnectionString = new SqlConnectionStringBuilder();

                    string UserName = "";
                    string Password = "";
                    // Register1 and Register2 start as the row's stored values; the dialog branch
                    // further down may replace them.
                    Register1 = ConfigRow.Register1;
                    Register2 = ConfigRow.Register2;

                    if ((ConfigRow.Register1 ?? string.Empty).Length > 0)
                    {
                        // Values starting with *7 are decrypted with the private key of a
                        // certificate from the LocalMachine store; the two-character prefix is
                        // removed before the Base64 text is decrypted.
                        if (ConfigRow.Register1.StartsWith(@"*7"))
                        {
                            string SelfSignedSubject = "SPISureSync-" + MachineName.LocalMachine.ComputerName;
                            X509FindType FindBy = (X509FindType)ConfigRow.CertFindType;
                            string FindMatch = ConfigRow.CertMatchValue;
                            // A stored FindByTimeExpired search type is replaced by the
                            // subject-name lookup before searching.
                            if (FindBy == X509FindType.FindByTimeExpired)
                            {
                                FindBy = X509FindType.FindBySubjectDistinguishedName;
                                FindMatch = string.Format("CN={0}, O=BravaDor", SelfSignedSubject);
                            }
                            var ConfigCert = SPICryptoLib.CertificateCreator.FindCert(StoreLocation.LocalMachine, FindMatch, FindBy);
                            if (ConfigCert == null)
                            {
                                // A missing certificate can be recovered interactively only by an
                                // administrator: after the alert the dialog is forced and the loop
                                // restarts; every other case throws.
                                if ((Options & ValidateDB_Options.PromptOnError) != 0)
                                {
                                    var winPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                                    if (winPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
                                    {
                                        g_WPFThemes.DisplayAlert(
                                            "The required database certificate was not found. A new certificate must be created by " +
                                            "supplying credentials for a database. You will be prompted to create a new database " +
                                            "or open a database. If you open your database, be sure to click the credentials " +
                                            "button. ",
                                            null, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400);
                                        Options |= ValidateDB_Options.ForcePrompt;
                                        ConfigRow = null;
                                        continue;
                                    }
                                }
                                throw new SPIException(SPIBaseSource.cSPI, null, 0,
                                "The required database certificate was not found. Create a new certificate by starting " +
                                "the Desktop as Administrator and re-opening your database explicitly or create a new database. " +
                                "You will need to provide new credentials for your database to trigger creating the certificate. ",
                                SPIBase.EventSeverity.seCritical, SPIBase.EventCategory.ecConfiguration);
                            }

                            // ToXmlString(true) exports the private parameters as XML, which the
                            // asymmetric Decrypt takes as its key for both values.
                            var PrivateXmlKey = ConfigCert.PrivateKey.ToXmlString(true);
                            using (var Asymm = new SPICryptoLib.SPICrypto.Asymmetric())
                            {
                                UserName = Asymm.Decrypt(
                                    new SPICryptoLib.SPICrypto.Data { Base64 = ConfigRow.Register1.Substring(2) },
                                    PrivateXmlKey).Text;
                                Password = Asymm.Decrypt(
                                    new SPICryptoLib.SPICrypto.Data { Base64 = ConfigRow.Register2.Substring(2) },
                                    PrivateXmlKey).Text;
                            }
                        }
                        else
                        {
                            // Values without the prefix are decoded with the symmetric
                            // TranslateFrom, passing 1 for the user name and 2 for the password.
                            UserName = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(ConfigRow.Register1, 1);
                            Password = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(ConfigRow.Register2, 2);
                        }
                    }
                    else if ((Base64PasswordIn ?? string.Empty).Length > 0)
                    {
                        // No stored credentials but the dialog supplied an encoded password:
                        // PasswordIn holds the user name here, the password is decoded from
                        // Base64PasswordIn, and Register1 and Register2 are set to encoded forms;
                        // this block does not change the row.
                        UserName = PasswordIn;
                        Password = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(Base64PasswordIn, 2);
                        Register1 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(UserName, 1);
                        Register2 = Base64PasswordIn;
                    }

                    // Same connection settings as CreateNewDatabase, with the row's instance,
                    // failover partner and catalog.
                    ConnectionString.ApplicationName = @"EntityFramework";
                    ConnectionString.DataSource = ConfigRow.SQLInstanceName;
                    ConnectionString.FailoverPartner = ConfigRow.FailoverPartner ?? "";
                    ConnectionString.InitialCatalog = ConfigRow.DatabaseName;
                    ConnectionString.MultipleActiveResultSets = true;
                    ConnectionString.AsynchronousProcessing = true;
                    ConnectionString.ConnectRetryCount = 2;
                    ConnectionString.MaxPoolSize = 200;
                    EntityHelper.DisableTransparentNetworkIPResolution(ConnectionString);
                    // An empty decoded password selects Windows integrated security even when a
                    // user name was decoded.
                    if ((Password ?? string.Empty).Length > 0)
                    {
                        ConnectionString.IntegratedSecurity = false;
                        ConnectionString.UserID = UserName;
                        ConnectionString.Password = Password;
                    }
                    else
                        ConnectionString.IntegratedSecurity = true;

                    // From here on the context factories build their entity string from this
                    // value, since the cache was cleared at the top of the loop.
                    DBProviderConnectionString = ConnectionString.ConnectionString;

                    // ---------------------------------------------------------------------
                    // Make sure database instance exists...
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(DisplayableConnectionString(DBProviderConnectionString));
                    int dbVersion = 0;
                    bool DBExists = false;
                    Exception DBException = null;
                    // Opening a plain SqlConnection proves the server and catalog are reachable;
                    // the DBVersion read that follows uses the context factory. If the open
                    // succeeds but the read fails, DBExists stays true and dbVersion stays 0, so
                    // the database is handled as a new one below.
                    try
                    {
                        using (SqlConnection pConnection = new SqlConnection(DBProviderConnectionString))
                        {
                            pConnection.Open();
                            DBExists = true;
                        }

                        // Check DBVersion
                        dbVersion = ControlValueGet("DBVersion", 0);
                    }
                    catch (SqlException ex)
                    {
                        // Example of the retry rule set just below: class 20 two minutes in,
                        // non-interactive, retries after a 10-second sleep; the same error five
                        // minutes in fails. Errors below class 20 never retry.
                        DBException = new SPIException(SPIBaseSource.cSPI, ex, 0, "Unable to open database.",
                            SPIBase.EventSeverity.seCritical, SPIBase.EventCategory.ecConfiguration);
                        // 20-25 are severe hardware/server problems; the database may take a while to startup...
                        PromptOnError = ex.Class >= 20 &&
                            ((Options & ValidateDB_Options.PromptOnError) != 0 || DateTime.UtcNow < ExpireAt);
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are kept for the messages below and attached to the
                        // error chain; this branch leaves PromptOnError as it was.
                        DBException = ex;
                        SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, 0, 0, ex);
                    }
                    if (!(DBExists))
                    {
                        // Interactive runs ask the user whether to retry; non-interactive runs
                        // keep PromptOnError true from the catch and retry without asking.
                        if (PromptOnError)
                        {
                            if ((Options & ValidateDB_Options.PromptOnError) != 0)
                                PromptOnError = g_WPFThemes.DisplayConfirm(
                                        string.Format("The database ({0}, {1}) does not exist or cannot be opened. ",
                                        ConfigRow.SQLInstanceName, ConfigRow.DatabaseName) +
                                        "Do you want to retry opening the database? " + Environment.NewLine +
                                        Environment.NewLine + SPIException.SPI_ExceptionMessage(DBException),
                                        null, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400, true);
                            if (PromptOnError)
                            {
                                // Ten seconds between attempts; the loop top then resets the
                                // connection strings before trying again.
                                Thread.Sleep(10000);
                                continue;   // ==========>
                            }
                        }
                        // Otherwise, with prompting allowed, the user is told and the dialog is
                        // forced on the next pass; without it the open fails with the exception
                        // below.
                        if ((Options & ValidateDB_Options.PromptOnError) != 0)
                        {
                            g_WPFThemes.DisplayAlert(
                                    string.Format("The database ({0}, {1}) does not exist or cannot be opened. ",
                                    ConfigRow.SQLInstanceName, ConfigRow.DatabaseName) +
                                    "You will be prompted to create a new database or open another existing database. " +
                                    Environment.NewLine +
                                    Environment.NewLine + SPIException.SPI_ExceptionMessage(DBException),
                                    null, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400);
                            Options |= ValidateDB_Options.ForcePrompt;
                            ConfigRow = null;
                            continue;       // ==========>
                        }
                        throw new SPIException(SPIBaseSource.cSPI, DBException, 0,
                            string.Format("The database ({0}, {1}) does not exist or cannot be opened. ",
                            ConfigRow.SQLInstanceName, ConfigRow.DatabaseName),
                            SPIBase.EventSeverity.seCritical, SPIBase.EventCategory.ecConfiguration);
                    }

                    // ---------------------------------------------------------------------
                    // Create new database...
                    if (dbVersion == 0)
                    {
                        // DBVersion 0 means SPI_Controls had no value, or the read failed. Only a
                        // caller allowing prompts may turn such a database into a new one;
                        // otherwise it is rejected.
                        if ((Options & ValidateDB_Options.PromptOnError) == 0)
                            throw new SPIException(SPIBaseSource.cSPI, null, 0,
                                string.Format("The database ({0}, {1}) does not appear to be a SureSync database. ",
                                ConfigRow.SQLInstanceName, ConfigRow.DatabaseName),
                                SPIBase.EventSeverity.seCritical, SPIBase.EventCategory.ecConfiguration);

                        using (SqlConnection SureSyncCnnA = new SqlConnection(DBProviderConnectionString))
                        {
                            SureSyncCnnA.Open();
                            using (SqlCommand SureSyncCmdA = new SqlCommand(
                                @"select count(*) from sys.Tables where type='U' and name not like 'sys%'", SureSyncCnnA))
                            {
                                // A database with user tables is not overwritten; the user is sent
                                // back to the dialog instead.
                                if (Convert.ToInt32(SureSyncCmdA.ExecuteScalar()) > 0)
                                {
                                    g_WPFThemes.DisplayAlert(
                                        string.Format("The database ({0}, {1}) does not appear to be a SureSync database. ",
                                        ConfigRow.SQLInstanceName, ConfigRow.DatabaseName) +
                                        "You will be prompted to create a new database or open another existing database. ",
                                        null, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400);
                                    Options |= ValidateDB_Options.ForcePrompt;
                                    ConfigRow = null;
                                    continue;       // ==========>
                                }
                            }
                        }


                        // Create the new database...
                        CreateNewDatabase(ConfigRow.SQLInstanceName, ConfigRow.DatabaseName, "",
                            UserName, Password, ConfigRow.FailoverPartner, null);
                        // CreateNewDatabase writes DBVersion itself, so the local value is set to
                        // match without reading it back.
                        dbVersion = CurrentDbVersion;
                    }

                    // A version-92 database is converted, then checked for the
                    // IX_RelationId_NextArchiveThin index on FileActions; when the count query
                    // returns no row or zero, DBInitializeSS.sql runs again. The check runs even
                    // when the conversion fails.
                    if (dbVersion == 92)
                    {
                        if (ConvertDatabase92to93())
                            dbVersion = 93;

                        // Verify correct version and script...
                        using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                        {
                            SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;

                            var Results = SqlQuery<int>(EntitiesContext,
                                "SELECT COUNT(*) as index_count FROM sys.indexes WHERE " +
                                "object_id = OBJECT_ID('dbo.FileActions') AND name='IX_RelationId_NextArchiveThin' ");
                            if (Results.Count == 0 || Results[0] == 0)
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Repairing DB by adding scripts. ");

                                string strSQL = File.ReadAllText(SPIBaseSource.cSPI.SPI_GetAppPath() + "DBInitializeSS.sql");
                                ExecuteSQLScript(strSQL, EntitiesContext);
                            }
                        }

                    }

                    // Stepwise upgrade: each block runs only if the previous step left dbVersion
                    // at its input, so 90 goes to 91, 92 and 93 in one pass. A failed step leaves
                    // dbVersion where it stopped, and the check below rejects it. The 92 block
                    // here serves databases that started at 90 or 91.
                    if (dbVersion != CurrentDbVersion)
                    {
                        if (dbVersion == 90)
                        {
                            if (ConvertDatabase90to91())
                                dbVersion = 91;
                        }

                        if (dbVersion == 91)
                        {
                            if (ConvertDatabase91to92())
                                dbVersion = 92;
                        }

                        if (dbVersion == 92)
                        {
                            if (ConvertDatabase92to93())
                                dbVersion = 93;
                        }
                    }

                    // Walk through database requires changes...
                    if (dbVersion != CurrentDbVersion)
                    {
                        // Still not current: non-interactive callers get an exception, interactive
                        // ones are sent back to the dialog.
                        if ((Options & ValidateDB_Options.PromptOnError) == 0)
                            throw new SPIException(SPIBaseSource.cSPI, null, 0,
                                string.Format("The database ({0}, {1}) is not at a compatible version level. ",
                                ConfigRow.SQLInstanceName, ConfigRow.DatabaseName),
                                SPIBase.EventSeverity.seCritical, SPIBase.EventCategory.ecConfiguration);

                        g_WPFThemes.DisplayAlert(
                            "Your requested database is not at a compatible version level. You will be prompted to " +
                            "create a new database or open another existing database. ",
                            null, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400);
                        Options |= ValidateDB_Options.ForcePrompt;
                        ConfigRow = null;
                        continue;
                    }

                    // -------------------------------
                    // Success -- we found a database
                    // -------------------------------

                    ConfigRow.LastAccess = DateTime.UtcNow;
                    // A detached row joins the table only now, after the database opened;
                    // SaveSyncDbConfig then writes it, backing up the old file only when an
                    // existing row changed in more than LastAccess.
                    if (ConfigRow.RowState == DataRowState.Detached)
                        SyncDBConfig.DBConfig.Rows.Add(ConfigRow);
                    m_LastConfigOpened = ConfigRow;
                    SaveSyncDbConfig(ConfigRow);

                    break;      // ==========>
                }

                // Any path that leaves DBProviderConnectionString empty here ends in a returned
                // exception, and the finally restores the caller's value.
                if ((DBProviderConnectionString ?? string.Empty).Length == 0)
                    throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");

                // -----------------------------------------------------------------------------
                // Sweep through old database records
                // -----------------------------------------------------------------------------

                // Remove all entries over 180-days old in the MRU table
                var ExpireMRUDate = DateTime.UtcNow.AddDays(-180);
                // Entries whose LastAccess is older than 180 days are marked deleted; ToList takes
                // a snapshot first because Delete changes the rows being enumerated.
                foreach (var OldMru in SyncDBConfig.DBConfig.Where(c => c.LastAccess < ExpireMRUDate).ToList())
                    OldMru.Delete();

                // The previous save accepted all changes, so only the expiry deletions can make
                // this save write anything; without them it returns early.
                SaveSyncDbConfig(ConfigRow);

                // Reading DbMRUList builds it first when needed, so the check always passes. The
                // list is refilled in place with Clear and Add so bindings to the same
                // ObservableCollection see the change.
                if (DbMRUList != null)
                {
                    // Add new database...
                    List<DbMRUItem> ObservableEntries = SyncDBConfig.DBConfig.OrderByDescending(m => m.LastAccess).Select(m => new DbMRUItem
                    {
                        DatabaseName = m.DatabaseName,
                        DBConfigId = m.DBConfigId,
                        LastAccess = m.LastAccess,
                        Ordinal = 0,
                        Register1 = m.Register1,
                        Register2 = m.Register2,
                        SQLInstanceName = m.SQLInstanceName,
                        SQLFailoverPartner = m.FailoverPartner
                    }).ToList();

                    DbMRUList.Clear();
                    for (int i = 1; i <= ObservableEntries.Count; i += 1)
                    {
                        ObservableEntries[i - 1].Ordinal = i;
                        DbMRUList.Add(ObservableEntries[i - 1]);
                    }
                }


            }
            catch (SPIException ex)
            {
                // SPIExceptions thrown above, such as a cancelled dialog, are returned as they
                // are; other exceptions are wrapped with category ecSQL.
                ReturnedException = ex;
            }
            catch (Exception ex)
            {
                ReturnedException = new SPIException(SPIBaseSource.cSPI, true, ex, 0, "Unable to open the SureSync database. ",
                        SPIBase.EventSeverity.seError, SPIBase.EventCategory.ecSQL);
            }
            finally
            {
                // Any failure restores the connection string the caller had, so a failed switch
                // leaves the previous database selected.
                if (ReturnedException != null)
                    DBProviderConnectionString = DBProviderConnectionStringIn;

                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
            return ReturnedException;
        }

        /// <summary>
        /// Seeds five default archive rules with eleven intervals in one SaveChanges, only when the
        /// ArchiveRules table is empty. Times are in seconds: 86,400.0 × 90 is 7,776,000, ninety
        /// days, and 60.0 × 24 × 60 is 86,400, one day. Errors go to DebugNotify and are not
        /// rethrown, so database creation carries on without the rules.
        /// </summary>
        private void CreateDefaultArchiveRules()
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateDefaultArchiveRules");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    // Projecting true and taking FirstOrDefault returns false for an empty table,
                    // so a single existing rule skips all seeding.
                    if (EntityHelper.ExecuteLinqQuery<bool>(() =>
                        EntitiesContext.ArchiveRules.AsNoTracking().Select(i => true).FirstOrDefault(), "HasRules"))
                        return;     // ==========>

                    // Each interval copies its rule's AlterDate, AlterUser and ArchiveRuleId; the
                    // rule and its intervals are linked only through ArchiveRuleId.
                    var NewRule = new ArchiveRule
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = @"System",
                        ArchiveRetention = 86400.0 * 90,
                        ArchiveRuleId = System.Guid.NewGuid(),
                        ArchiveRuleName = @"Normal Documents",
                        Flags = 0,       // Normal deletion
                        RecentVersions = 3
                    };
                    EntitiesContext.ArchiveRules.Add(NewRule);

                    // The first rule's interval ends are 86,400 (one day), 604,800 (seven days)
                    // and 94,608,000 (1,095 days), keeping at most 3, 5 and 5 versions.
                    var Interval1 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule.AlterDate,
                        AlterUser = NewRule.AlterUser,
                        ArchiveRuleId = NewRule.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),

                        // Applies to all versions within the clean-up depth (25 days)
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesInactiveRecords,

                        // 1 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 1 * 24 * 60 * 60,
                        MaxVersions = 3
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval1);

                    var Interval2 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule.AlterDate,
                        AlterUser = NewRule.AlterUser,
                        ArchiveRuleId = NewRule.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesActiveRecords,
                        // 7 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 7 * 24 * 60 * 60,
                        MaxVersions = 5
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval2);

                    var Interval3 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule.AlterDate,
                        AlterUser = NewRule.AlterUser,
                        ArchiveRuleId = NewRule.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesMods,
                        // 1095 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 1095.0 * 24 * 60 * 60,
                        MaxVersions = 5
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval3);

                    // 3-Year Documents
                    var NewRule1 = new ArchiveRule
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = @"System",
                        ArchiveRetention = 86400.0 * 90,
                        ArchiveRuleId = System.Guid.NewGuid(),
                        ArchiveRuleName = @"3-Year Documents",
                        Flags = (int)SureSyncEnums.ArchiveRuleFlags.NormalDeletion,
                        RecentVersions = 2
                    };
                    // The 3-Year rule's intervals end at one day, 90 days (7,776,000) and 1,095
                    // days, keeping at most 3, 6 and 3 versions.
                    EntitiesContext.ArchiveRules.Add(NewRule1);

                    var Interval1_1 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule1.AlterDate,
                        AlterUser = NewRule1.AlterUser,
                        ArchiveRuleId = NewRule1.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),

                        // Applies to all versions within the clean-up depth (25 days)
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesInactiveRecords,

                        // 1 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 1 * 24 * 60 * 60,
                        MaxVersions = 3
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval1_1);

                    var Interval1_2 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule1.AlterDate,
                        AlterUser = NewRule1.AlterUser,
                        ArchiveRuleId = NewRule1.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        // Year Months 1 through 3
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesAllRecords,
                        // 90 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 90 * 24 * 60 * 60,
                        MaxVersions = 6
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval1_2);

                    var Interval1_3 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule1.AlterDate,
                        AlterUser = NewRule1.AlterUser,
                        ArchiveRuleId = NewRule1.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesMods,
                        // 1095 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 1095.0 * 24 * 60 * 60,
                        MaxVersions = 3
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval1_3);

                    var NewRule2 = new ArchiveRule
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = @"System",
                        ArchiveRetention = 86400.0 * 90,
                        ArchiveRuleId = System.Guid.NewGuid(),
                        ArchiveRuleName = @"7-Year Documents",
                        Flags = 0,       // Normal deletion
                        RecentVersions = 3
                    };
                    EntitiesContext.ArchiveRules.Add(NewRule2);

                    // The 7-Year rule's intervals end at 14 days (1,209,600), 90 days and 365 × 7
                    // days (220,752,000).
                    var Interval2_1 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule2.AlterDate,
                        AlterUser = NewRule2.AlterUser,
                        ArchiveRuleId = NewRule2.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        // 14 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 14.0 * 24 * 60 * 60,
                        MaxVersions = 5,
                        // Active Records only (nothing with inactive records or mods)
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesActiveRecords
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval2_1);

                    var Interval2_2 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule2.AlterDate,
                        AlterUser = NewRule2.AlterUser,
                        ArchiveRuleId = NewRule2.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesAllRecords,
                        // 90 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 90 * 24 * 60 * 60,
                        MaxVersions = 5
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval2_2);

                    var Interval2_3 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule2.AlterDate,
                        AlterUser = NewRule2.AlterUser,
                        ArchiveRuleId = NewRule2.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesMods,
                        // 7 years * 365 days/year * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 365.0 * 7 * 24 * 60 * 60,
                        MaxVersions = 4
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval2_3);

                    // Temporary Files keeps one recent version, with one day of retention and a
                    // single one-day interval.
                    var NewRule3 = new ArchiveRule
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = @"System",
                        ArchiveRetention = 60.0 * 24 * 60,
                        ArchiveRuleId = System.Guid.NewGuid(),
                        ArchiveRuleName = @"Temporary Files",
                        Flags = (int)SureSyncEnums.ArchiveRuleFlags.NormalDeletion,
                        RecentVersions = 1
                    };
                    EntitiesContext.ArchiveRules.Add(NewRule3);

                    var Interval3_1 = new ArchiveRuleInterval
                    {
                        AlterDate = NewRule3.AlterDate,
                        AlterUser = NewRule3.AlterUser,
                        ArchiveRuleId = NewRule3.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),

                        // Applies to all versions within the clean-up depth (25 days)
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesInactiveRecords,

                        // 1 days * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        IntervalEnd = 1 * 24 * 60 * 60,
                        MaxVersions = 3
                    };
                    EntitiesContext.ArchiveRuleIntervals.Add(Interval3_1);

                    // All Copies Forever uses 50 × 365 days, 1,576,800,000 seconds, for both
                    // retention and interval end, with int.MaxValue as the version limit.
                    var NewRule5 = new ArchiveRule()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = "System",
                        // 50 years * 365 days/year * 24 hours/day * 60 minutes/hour * 60 seconds/minute
                        ArchiveRetention = 365.0 * 50 * 24 * 60 * 60,
                        ArchiveRuleId = System.Guid.NewGuid(),
                        ArchiveRuleName = "All Copies Forever",
                        Flags = 0,
                        RecentVersions = 1
                    };

                    EntitiesContext.ArchiveRules.Add(NewRule5);

                    var Interval5_1 = new ArchiveRuleInterval()
                    {
                        AlterDate = NewRule5.AlterDate,
                        AlterUser = NewRule5.AlterUser,
                        ArchiveRuleId = NewRule5.ArchiveRuleId,
                        ArchiveRuleIntervalId = System.Guid.NewGuid(),
                        Flags = (int)SureSyncEnums.ArchiveRuleIntervalFlags.IntervalIncludesMods,
                        MaxVersions = int.MaxValue,
                        IntervalEnd = 365.0 * 50 * 24 * 60 * 60
                    };

                    EntitiesContext.ArchiveRuleIntervals.Add(Interval5_1);



                    // All five rules and eleven intervals are inserted by this one save.
                    SaveChanges(EntitiesContext);
                }
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        /// <summary>
        /// Creates Low, Normal and High priority rows and records Normal's id as DefaultPriorityId.
        /// Each PriorityId comes from ControlNumIncrement("PriorityId"), which commits its own
        /// update at once; on a fresh database the ids are 1, 2 and 3, so DefaultPriorityId becomes
        /// 2.
        /// </summary>
        private void CreateDefaultPriorities()
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetDefaultPriorities");

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;

                    // checked narrows the long series value to int and throws on overflow instead
                    // of wrapping.
                    var LowPriority = new PriorityDefinition
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = "System",
                        EventDelay = 180.0,
                        Flags = 0,
                        MaxBlockSize = 0,
                        MaxNetLoad = 50,
                        NumThreads = 0,
                        PeakBandwidth = 0,
                        PriorityId = checked((int)ControlNumIncrement("PriorityId")),
                        PriorityName = "Low",
                        TaskPriority = 0
                    };
                    EntitiesContext.PriorityDefinitions.Add(LowPriority);

                    var NormalPriority = new PriorityDefinition
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = "System",
                        EventDelay = 5.0,
                        Flags = 0,
                        MaxBlockSize = 0,
                        MaxNetLoad = 100,
                        NumThreads = 0,
                        PeakBandwidth = 0,
                        PriorityId = checked((int)ControlNumIncrement("PriorityId")),
                        PriorityName = "Normal",
                        TaskPriority = 2
                    };
                    EntitiesContext.PriorityDefinitions.Add(NormalPriority);

                    var HighPriority = new PriorityDefinition
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = "System",
                        EventDelay = 5.0,
                        Flags = 0,
                        MaxBlockSize = 0,
                        MaxNetLoad = 100,
                        NumThreads = 0,
                        PeakBandwidth = 0,
                        PriorityId = checked((int)ControlNumIncrement("PriorityId")),
                        PriorityName = "High",
                        TaskPriority = 3
                    };
                    EntitiesContext.PriorityDefinitions.Add(HighPriority);

                    // The three rows are inserted together; the numbers used for their ids were
                    // already committed by ControlNumIncrement.
                    SaveChanges(EntitiesContext);
                    // Written through its own context once the priorities are saved.
                    ControlValueSet("DefaultPriorityId", NormalPriority.PriorityId);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Creates the root desktop folder with DesktopFolderId 0 and then sets the FolderId
        /// control value to 0, unless any folder already exists, in which case both steps are
        /// skipped.
        /// </summary>
        private void CreateDesktopFoldersTable()
        {
            // SPIEnter runs before the try; the Finished label below calls SPIExit for both the
            // normal path and the early exit.
            int SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateDesktopFoldersTable");
            try
            {
                // Root Desktop Folder...
                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    // goto leaves the using block, so the wrapper is disposed before Finished
                    // runs.
                    if (EntityHelper.ExecuteLinqQuery<bool>(() =>
                        EntitiesContext.DesktopFolders.AsNoTracking().Select(i => true).FirstOrDefault(), "HasFolders"))
                        goto Finished;  // ==========>

                    var f = new DesktopFolder();
                    f.DesktopFolderId = 0;      // Special key - false ID
                    f.FolderName = MachineName.LocalMachine.ComputerName + " Jobs";
                    f.FolderDescription = "Folder for holding Jobs, Schedules, and Real-Time Monitors";
                    f.NextSecurityId = 1;      // First SecurityDefn
                    f.AlterDate = DateTime.UtcNow;
                    f.AlterUser = "System";
                    f.Flags = 0;
                    EntitiesContext.DesktopFolders.Add(f);

                    SaveChanges(EntitiesContext);
                }

                // Creating the DB is a special case because corrupted data will be 
                // automatically merged in by processing. But folders cannot be deleted
                // when duplicates exist. So, just live with it, putting it here doesn't
                // really help much anyway...
                ControlValueSet("FolderId", 0);
            }
            catch (Exception)
            {
                throw;
            }

        // Reached after the FolderId write or directly by the goto above.
        Finished:
            SPIBaseSource.cSPI.SPIExit(SPIReturn);
        }

        /// <summary>
        /// Cached entity connection string built by the context factories; ValidateDB sets it to
        /// null to force a rebuild.
        /// </summary>
        private string _EntityConnectionString;
        /// <summary>
        /// Resolved by SyncDBConfigFolder on first use.
        /// </summary>
        private string _SyncDBConfigFolder;
        /// <summary>
        /// Cache for DBGuid; Guid.Empty means not read yet or not found.
        /// </summary>
        private Guid _DBGuid = Guid.Empty;
        private string _DBInfoFolder;

        /// <summary>
        /// Defaults to the product-version shared folder while empty; an assigned value gets a
        /// trailing backslash from SPI_BackslashAtEnd.
        /// </summary>
        public string DBInfoFolder
        {
            get
            {
                if ((_DBInfoFolder ?? string.Empty).Length == 0)
                    _DBInfoFolder = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;

                return _DBInfoFolder;
            }
            set
            {
                _DBInfoFolder = SPIBaseSource.cSPI.SPI_BackslashAtEnd(value);
            }
        }

        public string DBInfoFileNameStandard { get; } = "SureSyncDBConfig.xml";

        public string DBInfoFileNameScheduler { get; } = "SureSyncSchedulerDBConfig.xml";


        /// <summary>
        /// The file validator and command scheduler programs use a separate file name, so their
        /// database list is kept apart from the other programs'.
        /// </summary>
        public string DBInfoFileName
        {
            get
            {
                if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.SPIProgramFileValidator ||
                    SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.SPICmdScheduler)
                    return DBInfoFileNameScheduler;
                return DBInfoFileNameStandard;
            }
        }

        /// <summary>
        /// Applies the DataTable overload to every table in the set.
        /// </summary>
        public static void ForceAllUTCTimes(DataSet DataSet)
        {
            foreach (DataTable t in DataSet.Tables)
            {
                ForceAllUTCTimes(t);
            }
        }
        /// <summary>
        /// Sets DateTimeKind.Unspecified on every non-null DateTime value of every non-deleted row,
        /// keeping the clock value. Rows that were Unchanged are accepted again afterwards, so this
        /// pass doesn't turn them into pending modifications; Added or Modified rows keep their
        /// state. n counts the values rewritten for the log line.
        /// </summary>
        public static void ForceAllUTCTimes(DataTable Table)
        {
            int n = 0;
            foreach (DataRow r in Table.Rows)
            {
                // A deleted row's current values can't be read, so it is skipped.
                if (r.RowState == DataRowState.Deleted)
                    continue;
                var StartRowState = r.RowState;
                foreach (DataColumn c in Table.Columns)
                {
                    if (!Convert.IsDBNull(r[c.Ordinal]))
                    {
                        if (c.DataType == typeof(DateTime))
                        {
                            r[c] = DateTime.SpecifyKind(Convert.ToDateTime(r[c]), DateTimeKind.Unspecified);
                            n += 1;
                        }
                    }
                }
                // Assigning a value marks an Unchanged row Modified even when only the Kind
                // changed; AcceptChanges puts it back.
                if (r.RowState == DataRowState.Modified && StartRowState == DataRowState.Unchanged)
                    r.AcceptChanges();
            }
            // IsSPICommonInitialized is checked first because this static method can run before
            // any constructor installed the SPIBase.
            if (SPIBaseSource.IsSPICommonInitialized && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("AdjustTimeValues altered {0} values for table={1}", n, Table.TableName));
        }

        /// <summary>
        /// Removes FileHistories and then FileActions rows for one job (RelationId), optionally one
        /// root path, in small batches with pauses, updating PendingDeleteCount as it goes.
        /// PreserveFolders keeps folder rows and files that still have history. Root paths are
        /// flagged ProcessJobDeletion at the start and unflagged at the end, and each phase stops
        /// early when the program terminates. Errors are returned as an SPIException, not thrown.
        /// </summary>
        private SPIException DeleteHistory(int RelationId, System.Guid RootPathId, bool PreserveFolders)
        {
            int SPIReturn = 0;
            int RowsDeleted = 0;
            SPIException ReturnEx = null;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteHistory");

                var RelationName = "";

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;


                    // The job name is read only for the log lines.
                    RelationName =
                        EntityHelper.ExecuteLinqQuery<string>(() =>
                            EntitiesContext.RelationJobs.Where(r => r.RelationId == RelationId).Select(r => r.RelationName).FirstOrDefault(),"RelationName");

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("RelationId={0:n0}, RootPathId={1}, PreserveFolders={2}",
                            RelationId, RootPathId, PreserveFolders) + Environment.NewLine +
                            string.Format("    Job={0}", RelationName));

                    // Only roots not yet flagged are loaded; RootPathId Guid.Empty selects every
                    // root of the job. DeleteObjectsWorker's scan also picks up roots carrying
                    // this flag.
                    var RootsToProcess =
                    EntityHelper.ExecuteLinqQuery<List<RootPath>>(()=>
                        EntitiesContext.RootPaths.Where(
                        r => r.RelationId == RelationId && (RootPathId == Guid.Empty || r.RootPathId == RootPathId)
                            && (r.Flags & (int)SureSyncEnums.RootPathFlags.ProcessJobDeletion) == 0).ToList(), "RootsToProcess");

                    foreach (var Root in RootsToProcess)
                        Root.Flags |= (int)SureSyncEnums.RootPathFlags.ProcessJobDeletion;
                    SaveChanges(EntitiesContext);
                }

                // Counts are refreshed at most every five seconds; UpdateStatus holds the time of
                // the next refresh and starts at now so the first pass counts.
                DateTime UpdateStatus = DateTime.UtcNow;

                while (!SPIBaseSource.cSPI.SPI_TerminateProgram)
                {
                    using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                    {
                        SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                        // Ten-minute timeout for the batched deletes below, overriding
                        // DefaultTimeout.
                        EntitiesContext.Database.CommandTimeout = 600;      // 10 minutes


                        if (DateTime.UtcNow >= UpdateStatus)
                        {
                            UpdateStatus = DateTime.UtcNow.AddSeconds(5);
                            long HistItemsToDelete = EntityHelper.ExecuteLinqQuery<long>(() =>
                                EntitiesContext.FileHistories.AsNoTracking().Where(fa => fa.RelationId == RelationId && (RootPathId == Guid.Empty || fa.RootPathId == RootPathId)).LongCount(), "HistItemsToDelete");
                            long FileActionsToDelete = EntityHelper.ExecuteLinqQuery<long>(() =>
                                EntitiesContext.FileActions.AsNoTracking().Where(fa => fa.RelationId == RelationId && (!PreserveFolders || !fa.IsFolder)).LongCount(),"FileActionsToDelete");
                            PendingDeleteCount = HistItemsToDelete + FileActionsToDelete;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                    string.Format("FileActionsToDelete={0:n0}, HistItemsToDelete={1:n0}, PendingDeleteCount={2:n0}",
                                        FileActionsToDelete, HistItemsToDelete, PendingDeleteCount));
                            // Leaves the history phase once no history rows remain for the job or
                            // root; the FileActions part of PendingDeleteCount honours
                            // PreserveFolders but not RootPathId.
                            if (HistItemsToDelete == 0)
                                break;       // ==========>
                        }


                        int Deleted = 0;


                        // Whole-job deletion and any call with PreserveFolders false delete
                        // histories by RelationId alone; only a preserving per-root call filters
                        // by RootPathId too. Each statement deletes the rows matching up to 500
                        // keys chosen by the TOP 500 subquery.
                        if ((RootPathId == Guid.Empty) || !(PreserveFolders))
                        {
                            Deleted = ExecuteSqlCommand(EntitiesContext,
                                @"Delete h2 from FileHistories as h2 inner join " +
                                @"(select top 500 h.RelationId, h.FileId, h.RootPathId from FileHistories as h " +
                                @"Where h.RelationId=@P0 ) " +
                                @" as q on q.RelationId=h2.RelationId and q.FileId = h2.FileId and q.RootPathId = h2.RootPathId ",
                                RelationId);
                        }
                        else
                        {
                            Deleted = ExecuteSqlCommand(EntitiesContext,
                                @"Delete h2 from FileHistories as h2 inner join " +
                                @"(select top 500 h.RelationId, h.FileId, h.RootPathId from FileHistories as h " +
                                @"Where h.RelationId=@P0 and h.RootPathId=@P1 ) " +
                                @" as q on q.RelationId=h2.RelationId and q.FileId = h2.FileId and q.RootPathId = h2.RootPathId ",
                                RelationId, RootPathId);
                        }

                        // A batch that deletes nothing also ends this phase, even between count
                        // refreshes.
                        if (Deleted == 0)
                            break;

                        RowsDeleted += Deleted;

                        // 200 ms pause between history batches.
                        Thread.Sleep(200);
                    }
                }


                if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                    return ReturnEx;

                // Starts in the past so the first folder pass refreshes the count at once.
                UpdateStatus = DateTime.UtcNow.AddSeconds(-1);
                while (!SPIBaseSource.cSPI.SPI_TerminateProgram)
                {

                    // Use multi-step process to get paths to try to optimize query...
                    List<long> FoldersToDelete = null;

                    using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                    {
                        SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                        EntitiesContext.Database.CommandTimeout = 1800;  // 30 minutes


                        // Folder lists: a preserving call for one root gets none and leaves the
                        // loop; a preserving whole-job call gets folders that are parents of
                        // non-folder files with no history; a full delete gets every folder of the
                        // job.
                        if (PreserveFolders)
                        {
                            if (RootPathId != Guid.Empty)
                            {
                                // Pending retirement
                                FoldersToDelete = new List<long>();
                                break;
                            }
                            else
                            {
                                // The inner query lists distinct (RelationId, ParentFileId) pairs
                                // of non-folder files with no history row; joining them back to
                                // FileActions keeps the parents that are folders of this job.
                                FoldersToDelete =
                                EntityHelper.ExecuteLinqQuery<List<long>>(() =>
                                    EntitiesContext.FileActions.AsNoTracking().Join(
                                        (from SubFiles in EntitiesContext.FileActions
                                         from h in EntitiesContext.FileHistories.Where(x =>
                                             x.RelationId == SubFiles.RelationId && x.FileId == SubFiles.FileId).DefaultIfEmpty()
                                         where h == null && !SubFiles.IsFolder && SubFiles.ParentFileId != null
                                         select new
                                         {
                                             RelId = SubFiles.RelationId,
                                             ParentFileId = SubFiles.ParentFileId
                                         }).Distinct(),
                                        r => new { RelationId = r.RelationId, FileId = r.FileId },
                                        fa => new { RelationId = fa.RelId, FileId = (long)fa.ParentFileId },
                                        (r, fa) => new { r, fa })
                                    .Where(x => x.r.RelationId == RelationId && x.r.IsFolder)
                                    .Select(x => x.r.FileId).Distinct().ToList(), "ParentFoldersForDeletes");
                            }
                        }
                        else
                        {
                            FoldersToDelete =
                                EntityHelper.ExecuteLinqQuery<List<long>>(() =>
                                EntitiesContext.FileActions.AsNoTracking().Where(r => r.RelationId == RelationId && r.IsFolder).Select(r => r.FileId).Distinct().ToList(), "ParentFoldersForDeletes");
                        }

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ParentFoldersForDeletes.Count={0:n0}, PreserveFolders={1}",
                                FoldersToDelete.Count, PreserveFolders));
                        // No folders left ends the folder phase.
                        if (FoldersToDelete.Count == 0)
                            break;
                    }

                    // i numbers the folders only for the progress log.
                    int i = 0;
                    foreach (var FolderId in FoldersToDelete)
                    {
                        ++i;

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Processing FolderId={0:n0}, {1:n0} of {2:n0} folders.",
                                FolderId, i, FoldersToDelete.Count) + Environment.NewLine +
                                string.Format(
                                "    RelationId={0:n0}, RootPathId={1}, PreserveFolders={2}",
                                RelationId, RootPathId, PreserveFolders) + Environment.NewLine +
                                string.Format("    Job={0}", RelationName));
                        using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                        {
                            SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                            EntitiesContext.Database.CommandTimeout = 1800; // 30 minutes

                            // During folder processing only FileActions are counted; once none
                            // remain, the goto skips the remaining folders.
                            if (DateTime.UtcNow >= UpdateStatus)
                            {
                                UpdateStatus = DateTime.UtcNow.AddSeconds(5);
                                long FileActionsToDelete =
                                EntityHelper.ExecuteLinqQuery<long>(() =>
                                    EntitiesContext.FileActions.AsNoTracking().Where(fa =>
                                        fa.RelationId == RelationId && (!PreserveFolders || !fa.IsFolder))
                                        .LongCount(),"FileActionsToDelete");
                                int HistItemsToDelete = 0;
                                PendingDeleteCount = HistItemsToDelete + FileActionsToDelete;
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                        string.Format(
                                            "FileActionsToDelete={0:n0}, HistItemsToDelete={1:n0}, PendingDeleteCount={2:n0}",
                                    FileActionsToDelete, HistItemsToDelete, PendingDeleteCount));
                                if (PendingDeleteCount == 0)
                                    goto Finish;    // ==========>
                            }

                            // Deletes the folder's children in batches of up to 500 until a batch
                            // comes back short, pausing 10 ms between full batches.
                            while (!(SPIBaseSource.cSPI.SPI_TerminateProgram))
                            {
                                int Deleted = 0;
                                if (PreserveFolders)
                                {
                                    // In this branch PreserveFolders is true, so @P2 is -1 and the
                                    // OR keeps only non-folder children unless a RelationId equals
                                    // -1; the left join keeps only rows without any FileHistories
                                    // entry for their FileId.
                                    Deleted = ExecuteSqlCommand(EntitiesContext,
                                        @"Delete fa from FileActions as fa inner join " +
                                        @"(select top 500 fs.RelationId, fs.FileId  from FileActions as fs left join FileHistories as " +
                                        @"h on h.FileId = fs.FileId " +
                                        @"Where fs.RelationId=@P0 And fs.ParentFileId=@P1 and h.FileId is null " +
                                        @"And (fs.RelationId=@P2 Or fs.IsFolder=0) ) as fh on " +
                                        @"fh.RelationId=fa.RelationId and fh.FileId=fa.FileId Where fa.RelationId=@P0 and " +
                                        @"fa.ParentFileId=@P1 ",
                                        RelationId, FolderId, PreserveFolders ? -1 : RelationId);
                                }
                                else
                                {
                                    // Full delete: every child of the folder, folders included, is
                                    // removed.
                                    Deleted = ExecuteSqlCommand(EntitiesContext,
                                        @"Delete fa from FileActions as fa inner join " +
                                        @"(select top 500 fs.RelationId, fs.FileId  from FileActions as fs " +
                                        @"Where fs.RelationId=@P0 And fs.ParentFileId=@P1 ) as fh on " +
                                        @"fh.RelationId=fa.RelationId and fh.FileId=fa.FileId Where fa.RelationId=@P0 and " +
                                        @"fa.ParentFileId=@P1 ",
                                        RelationId, FolderId);
                                }

                                RowsDeleted += Deleted;

                                // Do at least one pause per 500 records deleted to keep the system from stalling...
                                if (Deleted < 500) break;
                                Thread.Sleep(10);
                            }
                        }

                        // Trigger folder deletion when everything is gone (cannot cascade delete because cycles are deadly)
                        if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                            return ReturnEx;

                        // Without PreserveFolders the folder row itself goes after its children,
                        // one statement per folder.
                        if (!(PreserveFolders))
                        using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                        {
                            SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;

                            var Deleted = ExecuteSqlCommand(EntitiesContext,
                                    @"Delete fa from FileActions as fa " +
                                    @"Where fa.RelationId=@P0 and fa.FileId=@P1 ",
                                    RelationId, FolderId);

                            RowsDeleted += Deleted;
                        }
                    }

                    if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                        goto Finish;
                    // A full delete makes a single pass over the folder list; a preserving delete
                    // queries the list again until it comes back empty or the count reaches zero.
                    if (!(PreserveFolders))
                        break;
                }

            Finish:
                // No point doing orphan checking if we exited early due to STOP...
                if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                    return ReturnEx;

                // Top-level rows are handled only while the last count was above zero; a
                // preserving per-root call skips this step.
                if (PendingDeleteCount > 0)
                {
                    // Check for orphans only on full deletion...
                    if (RootPathId != Guid.Empty)
                    {
                        if (PreserveFolders)
                            goto Remaining;
                    }
                    while (!SPIBaseSource.cSPI.SPI_TerminateProgram)
                    {
                        using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                        {
                            SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;

                            // Removes parentless rows of the job that have no history, up to 1000
                            // per statement; @P1 is -1 when folders are preserved (non-folders
                            // only) and RelationId otherwise (all rows). A short batch ends the
                            // loop.
                            var Deleted = ExecuteSqlCommand(EntitiesContext,
                                @"Delete fa from FileActions as fa inner join " +
                                @"(select top 1000 fs.RelationId, fs.FileId  from FileActions as fs left join " +
                                @"FileHistories as h on h.FileId = fs.FileId " +
                                @"Where fs.RelationId=@P0 And fs.ParentFileId is null and h.FileId is null " +
                                @"And (fs.RelationId=@P1 Or fs.IsFolder=0) ) as fh on " +
                            @"fh.RelationId=fa.RelationId and fh.FileId=fa.FileId Where fa.RelationId=@P0 and fa.ParentFileId is null ",
                                RelationId, PreserveFolders ? -1 : RelationId);

                            RowsDeleted += Deleted;
                            // The count is lowered by what was deleted instead of being queried
                            // again.
                            PendingDeleteCount -= Deleted;
                            if (Deleted < 1000)
                                break;

                            // Do at least one pause per 1000 records deleted to keep the system from stalling...
                            Thread.Sleep(10);
                        }
                    }
                }

            // Reached by every completed path; the count is reset before the flags are cleared.
            Remaining:
                PendingDeleteCount = 0;

                if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                    return ReturnEx;

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    // Remove the pending Delete flags when complete...
                    if (RootPathId != Guid.Empty)
                    {
                        // Flags & ~@P0 clears only the ProcessJobDeletion bit and leaves other
                        // flags; a per-root call clears one root, a whole-job call every root of
                        // the relation.
                        ExecuteSqlCommand(EntitiesContext,
                            "Update RootPaths Set Flags = (Flags & ~ @P0) " +
                                          "Where RootPathId = @P1 ", SureSyncEnums.RootPathFlags.ProcessJobDeletion, RootPathId);
                    }
                    else
                    {
                        ExecuteSqlCommand(EntitiesContext,
                            "Update RootPaths Set Flags = (Flags & ~ @P0) " +
                                          "Where RelationId = @P1 ", SureSyncEnums.RootPathFlags.ProcessJobDeletion, RelationId);
                    }
                }

                return ReturnEx;
            }
            catch (Exception ex)
            {
                // Failures are attached and returned as an SPIException wrapping the cause instead
                // of being thrown.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                ReturnEx = new SPIException("DeleteHistory aborted. ", ex);
                return ReturnEx;
            }
            finally
            {
                // The finally logs the total rows deleted and resets PendingDeleteCount to 0 on
                // every exit.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0:n0} records deleted.", RowsDeleted));
                PendingDeleteCount = 0;

                if (ReturnEx == null && SPIBaseSource.cSPI.SPI_TerminateProgram)
                    ReturnEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                        "DeleteHistory interrupted due to program termination. ",
                        SPIBase.EventSeverity.seWarning, SPIBase.EventCategory.ecUserInterface);

                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        /// <summary>
        /// Records a deletion in the database, then makes sure the worker runs. Matching root paths
        /// get ProcessJobDeletion, and the job gets DeletePending unless it already carries
        /// ProcessJobDeletion or DeletePending. The request itself is not added to m_DeleteQueue
        /// here; the worker's scan finds the flagged roots and queues work for them.
        /// </summary>
        public void QueueDeleteJobRequest(DeleteJobRequest DeleteRequest)
        {
            int SPIReturn = 0;

            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".QueueDeleteJobRequest");

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(DeleteRequest.ToString());

                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    // RootPathId Guid.Empty selects every root of the job.
                    var RootsToUpdate =
                    EntityHelper.ExecuteLinqQuery<List<RootPath>>(()=>
                        EntitiesContext.RootPaths.Where(
                            rp => rp.RelationId == DeleteRequest.RelationId && (DeleteRequest.RootPathId == Guid.Empty ||
                                                                    rp.RootPathId == DeleteRequest.RootPathId)).ToList(), "RootsToUpdate");
                    foreach (var Root in RootsToUpdate)
                    {
                        if ((Root.Flags & (int)SureSyncEnums.RootPathFlags.ProcessJobDeletion) == 0)
                            Root.Flags |= (int)SureSyncEnums.RootPathFlags.ProcessJobDeletion;
                    }

                    var JobToUpdate =
                    EntityHelper.ExecuteLinqQuery<RelationJob>(()=>
                        EntitiesContext.RelationJobs.Where(
                        rp => rp.RelationId == DeleteRequest.RelationId && (rp.Flags & (int)SureSyncEnums.RelationFlags.ProcessJobDeletion) == 0 &&
                        (rp.Flags & (int)SureSyncEnums.RelationFlags.DeletePending) == 0).FirstOrDefault(), "JobToUpdate");
                    if (JobToUpdate != null)
                        JobToUpdate.Flags |= (int)SureSyncEnums.RelationFlags.DeletePending;

                    // One SaveChanges commits the root and job flags together, before the worker
                    // is started.
                    SaveChanges(EntitiesContext);
                }

                // Now that the database has been updated def the start the background processing
                // because the third party caller may pull the database out from underneath us at
                // any time.
                StartBackgroundDeletes();
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }

        /// <summary>
        /// Starts DeleteObjectsWorker as a long-running task unless one is already recorded; the
        /// lock on m_DeleteQueue keeps two callers from both starting one.
        /// </summary>
        public void StartBackgroundDeletes()
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StartBackgroundDeletes");
                // Begin removing records for any new ...
                lock (m_DeleteQueue)
                {
                    if (m_DeleteWorkerTask == null)
                    {
                        m_DeleteWorkerTask = SPIBaseSource.cSPI.StartNewTask(() =>
                        {
                            DeleteObjectsWorker();
                        }, TaskCreationOptions.LongRunning);
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
        }


        /// <summary>
        /// Drains m_DeleteQueue one request at a time, then scans the database for flagged jobs and
        /// roots and queues requests for them; it exits when a scan leaves the queue empty or the
        /// program is terminating. Each request runs DeleteHistory with PreserveFolders =
        /// !DeleteJob, failures go to BackgroundExceptions, and job or root deletions also remove
        /// their configuration rows.
        /// </summary>
        private void DeleteObjectsWorker()
        {
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteObjectsWorker");

                while (true)
                {
                    while (!SPIBaseSource.cSPI.SPI_TerminateProgram)
                    {
                        DeleteJobRequest DeleteRequest = null;

                        // Process file deletion jobs...
                        lock (m_DeleteQueue)
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0:n0} delete requests to process. ", m_DeleteQueue.Count));

                            // An empty queue ends draining and moves on to the database scan.
                            if (m_DeleteQueue.Count == 0)
                                break;      // ========>
                            // Taken from the front under the lock, so requests run in the order
                            // they were queued.
                            DeleteRequest = m_DeleteQueue[0];
                            m_DeleteQueue.RemoveAt(0);
                        }
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(DeleteRequest.ToString());

                        var ErrorEx = DeleteHistory(DeleteRequest.RelationId, DeleteRequest.RootPathId, !DeleteRequest.DeleteJob);
                        if (ErrorEx != null)
                        {
                            lock (BackgroundExceptions)
                            {
                                BackgroundExceptions.Enqueue(ErrorEx);
                            }
                        }
                        // History-only requests stop here; only job or root deletions remove
                        // configuration rows.
                        if (!(DeleteRequest.DeleteJob) && !(DeleteRequest.DeleteRootPath))
                            continue;       // ==========>


                        // Update the core database...
                        using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                        {
                            SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                            // Whole-job requests remove the job's rule paths and then the job row;
                            // root requests remove the root's rule paths and then the root row.
                            // Rule paths go first because the RelationRulePaths-to-RootPaths
                            // foreign key added in ConvertDatabase90to91 rejects deleting a root
                            // that still has rule paths.
                            if (DeleteRequest.RootPathId == Guid.Empty && DeleteRequest.DeleteJob)
                            {
                                ExecuteSqlCommand(EntitiesContext,
                                    "Delete RelationRulePaths Where RelationId=@P0 ", DeleteRequest.RelationId);
                                ExecuteSqlCommand(EntitiesContext,
                                    "Delete RelationJobs Where RelationId=@P0 ", DeleteRequest.RelationId);
                            }
                            else if (DeleteRequest.RootPathId != Guid.Empty && DeleteRequest.DeleteRootPath)
                            {
                                ExecuteSqlCommand(EntitiesContext,
                                    "Delete RelationRulePaths Where RootPathId=@P0 ", DeleteRequest.RootPathId);
                                ExecuteSqlCommand(EntitiesContext,
                                    "Delete RootPaths Where RootPathId=@P0 ", DeleteRequest.RootPathId);
                            }
                        }
                    }

                    // Termination skips the database scan as well.
                    if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                        break;

                    using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                    {
                        SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;

                        // Jobs carrying ProcessJobDeletion are queued as full deletions on every
                        // scan.
                        var JobsToDelete =
                            EntityHelper.ExecuteLinqQuery<List<int>>(() =>
                                EntitiesContext.RelationJobs.AsNoTracking()
                                .Where(r => (r.Flags & (int)SureSyncEnums.RelationFlags.ProcessJobDeletion) != 0)
                                .Select(r => r.RelationId).ToList(), "JobsToDelete");

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0:n0} RelationJob records selected for deletion. ",
                                JobsToDelete.Count));

                        // Issue Delete requests for jobs...
                        foreach (var JobToDelete in JobsToDelete)
                        {
                            // Removes every queued request for the same job, one per locked pass,
                            // since the full deletion queued below covers them.
                            for (;;)
                            {
                                lock (m_DeleteQueue)
                                {
                                    var Match = m_DeleteQueue.Where(r => r.RelationId == JobToDelete).FirstOrDefault();
                                    if (Match == null) break;

                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Discarding: " + Match.ToString());
                                    m_DeleteQueue.Remove(Match);
                                }
                            }

                            // We merely "Preserve" the folders; a separate delete request will
                            // trigger removal of these values when the time comes.

                            var NewDelete = new DeleteJobRequest
                            {
                                DeleteJob = true,
                                DeleteRootPath = true,
                                RelationId = JobToDelete,
                                RootPathId = Guid.Empty
                            };
                            // Queued with DeleteJob and DeleteRootPath set and RootPathId
                            // Guid.Empty, so the next drain deletes the whole job's data without
                            // preserving folders and then the job's rows.
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Queuing: " + NewDelete.ToString());
                            lock (m_DeleteQueue)
                            {
                                m_DeleteQueue.Add(NewDelete);
                            }
                        }

                        // Now look for pending root path deletions...
                        var RootsToProcess =
                            EntityHelper.ExecuteLinqQuery<List<RootPath>>(() =>
                                EntitiesContext.RootPaths.AsNoTracking()
                                    .Where(
                                        r =>
                                            (r.Flags & (int)SureSyncEnums.RootPathFlags.ProcessRootDeletion) != 0 ||
                                            (r.Flags & (int)SureSyncEnums.RootPathFlags.ProcessJobDeletion) != 0).ToList(), "RootsToProcess");

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0:n0} RootPath records selected for processing. ",
                                RootsToProcess.Count));

                        // A flagged root is queued only if no queued request covers it already:
                        // one for the same job that deletes the job, covers all roots, or names
                        // this root while this root lacks ProcessRootDeletion. Example: a queued
                        // whole-job request for job 7 suppresses every flagged root of job 7.
                        foreach (var RootToProcess in RootsToProcess)
                        {
                            // For Job cleanups, supersede all queued root processes
                            if (!(m_DeleteQueue.Where(r =>
                                        r.RelationId == RootToProcess.RelationId &&
                                        (r.DeleteJob || r.RootPathId == Guid.Empty ||
                                            (r.RootPathId == RootToProcess.RootPathId && (RootToProcess.Flags & (int)SureSyncEnums.RootPathFlags.ProcessRootDeletion) == 0)))
                                        .Select(r => true).FirstOrDefault()))
                            {
                                // ProcessRootDeletion gives a request for that root that also
                                // removes it; otherwise the request covers the whole job, history
                                // only, with folders preserved.
                                var NewDelete = new DeleteJobRequest
                                {
                                    DeleteJob = false,
                                    DeleteRootPath = (RootToProcess.Flags & (int)SureSyncEnums.RootPathFlags.ProcessRootDeletion) != 0,
                                    RelationId = RootToProcess.RelationId,
                                    RootPathId = ((RootToProcess.Flags & (int)SureSyncEnums.RootPathFlags.ProcessRootDeletion) != 0)
                                                    ? RootToProcess.RootPathId : Guid.Empty
                                };
                                lock (m_DeleteQueue)
                                {
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Queuing: " + NewDelete.ToString());
                                    m_DeleteQueue.Add(NewDelete);
                                }
                            }
                        }
                    }

                    lock (m_DeleteQueue)
                    {
                        // A scan that left the queue empty ends the worker; otherwise the outer
                        // loop drains again.
                        if (m_DeleteQueue.Count == 0)
                            break;      // Exit while loop if no new items were added...
                    }
                }

                // Clearing the field lets StartBackgroundDeletes start a new worker; the finally
                // repeats this so the catch path clears it too.
                m_DeleteWorkerTask = null;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);

                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
                m_DeleteWorkerTask = null;
            }

        }


        private class EntityChangeCounts
        {
            public int Adds { get; set; }
            public int Deletes { get; set; }
            public int Updates { get; set; }
        }


        #region Database Conversions

        private class FolderInfo
        {
            public long FileId { get; set; } // bigint(10,0)
            public long? ParentFileId { get; set; } // bigint(10,0)
        }

        // Attempts to convert a 9.0 database to a 9.1 database.
        private bool ConvertDatabase90to91()
        {
            // Moves a version-90 database to 91: deletes RelationRulePaths rows whose root path no
            // longer exists with the same RootPathId and RelationId, removes the ServerId control
            // value, adds the RelationRulePaths-to-RootPaths foreign key, then writes DBVersion
            // 91. The statements run as separate commands, so a failure keeps earlier ones
            // applied, attaches the error and returns false with DBVersion unchanged.
            bool ReturnValue = false;
            int SPIReturn = 0;
            ReturnValue = false;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);
                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    EntitiesContext.Database.CommandTimeout = 600;      // 10 minutes


                    // Orphans are removed first because adding the foreign key fails while any row
                    // references a missing root.
                    ExecuteSqlCommand(EntitiesContext,
                        @"delete rrp from RelationRulePaths as rrp left join RootPaths as rp on rp.RootPathId = rrp.RootPathId and rp.RelationId = rrp.RelationId where rp.RootPathId is null ");


                    ExecuteSqlCommand(EntitiesContext, @"Delete c from SPI_Controls as c where c.ItemName='ServerId' ");

                    ExecuteSqlCommand(EntitiesContext, @"ALTER TABLE dbo.RelationRulePaths ADD CONSTRAINT FK_RelationRulePaths_RootPaths FOREIGN KEY (RootPathId) REFERENCES dbo.RootPaths (RootPathId) ON UPDATE  NO ACTION  ON DELETE  NO ACTION ");


                    // DBVersion is written only after every statement succeeded.
                    ControlValueSet("DBVersion", 91);
                    ReturnValue = true;
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
            return ReturnValue;
        }

        // Attempts to convert a 9.1 database to a 9.2 database.
        private bool ConvertDatabase91to92()
        {
            // Moves 91 to 92: deletes SecurityDefns rows whose folder, schedule or job is gone,
            // where ScheduleId or RelationId 0 is never treated as an orphan, drops five foreign
            // keys, then writes DBVersion 92. A failure returns false with DBVersion still 91.
            bool ReturnValue = false;
            int SPIReturn = 0;
            ReturnValue = false;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);
                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    EntitiesContext.Database.CommandTimeout = 600;      // 10 minutes


                    // remove orphans and empty relations from the DB...
                    ExecuteSqlCommand(EntitiesContext,
                        @"delete sd from SecurityDefns as sd left join DesktopFolders as f on f.DesktopFolderId = sd.DesktopFolderId where f.DesktopFolderId is null ");
                    ExecuteSqlCommand(EntitiesContext,
                        @"delete sd from SecurityDefns as sd left join Schedules as s on s.ScheduleId = sd.ScheduleId where sd.ScheduleId <> 0 and  s.ScheduleId is null ");
                    ExecuteSqlCommand(EntitiesContext,
                        @"delete sd from SecurityDefns as sd left join RelationJobs as j on j.RelationId = sd.RelationId where sd.RelationId <> 0 and  j.RelationId is null ");

                    // Dropping a constraint that doesn't exist raises an error, which ends the
                    // conversion there with the earlier drops already done.
                    ExecuteSqlCommand(EntitiesContext, @"ALTER TABLE dbo.SecurityDefns DROP CONSTRAINT FK_SecurityDefns_SecurityDefns ");
                    ExecuteSqlCommand(EntitiesContext, @"ALTER TABLE dbo.ArchiveRules DROP CONSTRAINT FK_ArchiveRules_ArchiveRules ");
                    ExecuteSqlCommand(EntitiesContext, @"ALTER TABLE dbo.DesktopFolders DROP CONSTRAINT FK_DesktopFolders_DesktopFolders ");
                    ExecuteSqlCommand(EntitiesContext, @"ALTER TABLE dbo.FileActions DROP CONSTRAINT FK_FileActions_FileActions ");
                    ExecuteSqlCommand(EntitiesContext, @"ALTER TABLE dbo.Previews DROP CONSTRAINT FK_Previews_Previews ");




                    ControlValueSet("DBVersion", 92);
                    ReturnValue = true;
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }
            return ReturnValue;
        }

        // Attempts to convert a 9.2 database to a 9.3 database.
        private bool ConvertDatabase92to93()
        {
            // Moves 92 to 93 by removing FileActions rows that share ParentFileId and FileNameKey
            // with another row, keeping the highest FileId of each group and deleting the removed
            // rows' histories before the rows. The version is written after the context is
            // disposed, and success or failure is returned straight from try and catch.
            int SPIReturn = 0;
            try
            {
                SPIReturn = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);
                using (SureSyncEntitiesWrapper ContextWrapper = CreateSureSyncEntitiesWrapper())
                {
                    SureSyncEntities EntitiesContext = ContextWrapper.SureSyncEntities;
                    EntitiesContext.Database.CommandTimeout = 600;      // 10 minutes


                    // -----------------------------------------------------------
                    // Find all files that share the same parent ID and file name
                    // key, sorted by parent folder ID, name key and finally by
                    // descending File ID. The first record of each group is kept
                    // and the following duplicates are removed.
                    // -----------------------------------------------------------
                    var DupeRecords =
                    EntityHelper.ExecuteLinqQuery(()=>
                    (from fa in EntitiesContext.FileActions
                     join fa2 in EntitiesContext.FileActions on new { fa.ParentFileId, fa.FileNameKey } equals new { fa2.ParentFileId, fa2.FileNameKey }
                     where fa.ParentFileId != null && (fa2.FileId != fa.FileId)
                     orderby fa.ParentFileId, fa.FileNameKey, fa.FileId descending
                     select new { FileNameKey = fa.FileNameKey, ParentFileId = fa.ParentFileId, FileId = fa.FileId }).ToList(),"DupRecords");

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Found {0:n0} duplicate records. ", DupeRecords.Count));

                    // The self-join lists a row once for every other row in its group, so FileIds
                    // 30, 20 and 10 arrive as 30, 30, 20, 20, 10, 10. The loop skips repeats of
                    // the last FileId, keeps the first FileId of each new group (30) and deletes
                    // the rest (20 and 10).
                    long? LastParentId = 0;
                    string LastFileNameKey = "";
                    long LastFileId = 0;
                    foreach (var Dupe in DupeRecords)
                    {
                        if (Dupe.FileId == LastFileId)
                            continue;
                        LastFileId = Dupe.FileId;
                        // A change of parent or name key starts a new group, whose first row, the
                        // highest FileId, is kept.
                        if (Dupe.ParentFileId != LastParentId || Dupe.FileNameKey != LastFileNameKey)
                        {
                            LastParentId = Dupe.ParentFileId;
                            LastFileNameKey = Dupe.FileNameKey;
                            continue;
                        }

                        // Duplicate exists, delete the second and following duplicate records...
                        ExecuteSqlCommand(EntitiesContext,
                            @"Delete FileHistories Where FileId=@P0 ", Dupe.FileId);
                        // FileActions goes after FileHistories so no history row is left pointing
                        // at the removed FileId.
                        ExecuteSqlCommand(EntitiesContext,
                            @"Delete FileActions Where FileId=@P0 ", Dupe.FileId);
                    }
                }

                // CurrentDbVersion is 93, so this writes the target version of this step.
                ControlValueSet("DBVersion", CurrentDbVersion);
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // The error is attached and false returned; ValidateDB's version check then treats
                // the database as not current.
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIReturn);
            }

        }

        #endregion


    }
}
