/*
 * Hands out numeric ids for a hub service from a shared database table of per-hub HubControls
 * rows. InitializeHub must run first. It finds the hub assigned to the local machine, makes sure a
 * master range row with HubId 0 exists, and then loads or creates this hub's row into the static
 * m_HubControl, which every later call reads and changes. The GetNew*Id methods take ids from
 * ranges held in m_HubControl under the m_LockHubRecord mutex and write the next value back with
 * raw SQL. When a range runs low, the matching GetNew*IdRange method claims a fresh block from the
 * master row with a compare-and-swap update. ShutdownHub releases this hub's queue claims and
 * marks the hub inactive.
 */
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using static SPIBaseSource;

namespace MFTUtil
{
    public class HubManager
    {
        /// <summary>
        /// Prefix for the method names passed to SPIEnter for tracing.
        /// </summary>
        static string ModuleName = "HubManager";

        /// <summary>
        /// Guards every read and change of m_HubControl's counters and the lazy JournalJobKey load.
        /// It is created unowned and unnamed, so it serves this process only.
        /// </summary>
        public static System.Threading.Mutex m_LockHubRecord = new System.Threading.Mutex(false);
        /// <summary>
        /// This hub's row, set by InitializeHub and kept in memory after its context is disposed.
        /// It holds the live Next/Last counters, and the id methods dereference it without a null
        /// check, so it must be set before any of them is called.
        /// </summary>
        public static MFTDbHubLib.HubControl m_HubControl;
        /// <summary>
        /// Guid.Empty means the key has not been loaded yet.
        /// </summary>
        static Guid _JournalJobKey = Guid.Empty;

        /// <summary>
        /// Returns 0 until InitializeHub has set the hub row; 0 is also the id of the master range
        /// row.
        /// </summary>
        internal static short HubId
        {
            get
            {
                if (m_HubControl == null)
                {
                    return 0;
                }

                return m_HubControl.HubId;
            }
        }

        internal static Guid JournalJobKey
        {
            get
            {
                // Checked once without the lock for the fast path and again under it, so two
                // threads racing on first use load or create only one key.
                if (_JournalJobKey == Guid.Empty)
                {
                    using (SPIMutexWait cMutexWait = new SPIMutexWait(m_LockHubRecord))
                    {
                        if (_JournalJobKey == Guid.Empty)
                        {
                            // The key name includes HubId, so a call made before InitializeHub
                            // uses the hub 0 name.
                            _JournalJobKey = Globals.g_cMFTDb.ControlValueGet("JournalJobKey-" + HubId.ToString(), Guid.Empty);
                            if (_JournalJobKey == Guid.Empty)
                            {
                                // When nothing is stored, a new Guid is created and saved, so
                                // later starts read the same key back.
                                _JournalJobKey = Guid.NewGuid();
                                Globals.g_cMFTDb.ControlValueSet("JournalJobKey-" + HubId.ToString(), _JournalJobKey);
                            }
                        }
                    }
                }

                return _JournalJobKey;
            }
        }

        /// <summary>
        /// Block sizes claimed from the master row on each range request. Several members share the
        /// value 10000, which C# allows. FileInstanceIds also serves as the wrap limit for
        /// RuleSetInstanceId.
        /// </summary>
        public enum IdAllocationIntervals
        {
            CompletionIds = 10000,
            EncryptionIds = 10000,
            ExecIds = 10000,
            FileIds = 100000,
            FileInstanceIds = 100000,
            ServerIds = 500,
            VolumeIds = 20
        }

        /// <summary>
        /// Must run before any id method. Any error is attached to the SPI error state and
        /// rethrown.
        /// </summary>
        internal static void InitializeHub()
        {
            int iFn = 0;
            try
            {
                iFn = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Tracelevel1);


                using (MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var cEntitiesContext = cEntitiesWrapper.MFTEntities;

                    // Looks up this machine's Servers row by the upper-case computer name; only
                    // the first match is used.
                    var cServerInfo =
                        (from s in cEntitiesContext.Servers.AsNoTracking()
                         where s.ServerName == MachineName.LocalMachine.ComputerNameUpper
                         select new { s.ServerId, s.ServerName, s.HubId
                         }).FirstOrDefault();

                    // Fails the start when the local machine has no Servers row at all.
                    if (cServerInfo == null)
                    {
                        throw new System.ApplicationException("No Server record was found for the current machine. ");
                    }

                    // A HubId of 0 is reserved for the master range row, so it cannot name this
                    // hub.
                    if (cServerInfo.HubId == 0)
                    {
                        throw new System.ApplicationException("The current machine is not configured as a MFT Hub service. ");
                    }

                    // The master range row (HubId 0) is the shared pool that every hub draws id
                    // blocks from. It is created only when it is missing.
                    if ((from m in cEntitiesContext.HubControls
                         where m.HubId == 0
                         select m).FirstOrDefault() == null)
                    {   // We need to make the master range record

                        // Grouping every row under the constant 1 yields a single row of column
                        // maxima. With no HubControls rows there is no group, and the result is
                        // null.
                        var cSeeds = (
                            from c in cEntitiesContext.HubControls
                            group c by 1 into Group
                            select new { MaxServerId = Group.Max(x => x.ServerIdLast),
                            MaxVolumeId = Group.Max(x => x.VolumeIdLast),
                            MaxFileId = Group.Max(x => x.FileIdLast),
                            MaxEncryptionId = Group.Max(x => x.EncryptionIdLast),
                            MaxExecId = Group.Max(x => x.ExecIdLast),
                            MaxCompletionId = Group.Max(x => x.CompletionIdLast)
                            }).FirstOrDefault();

                        // m_HubControl holds the master row only briefly; the hub's own row
                        // replaces it right after this save.
                        m_HubControl = new MFTDbHubLib.HubControl();
                        m_HubControl.AlterDate = System.DateTime.UtcNow;
                        m_HubControl.HubId = 0;
                        m_HubControl.HubDBGuid = Globals.g_cMFTDb.DBGuid;
                        m_HubControl.Flags = 0x00000000;
                        m_HubControl.IsActive = false;
                        m_HubControl.IsGroupMaster = false;
                        m_HubControl.IsHubMaster = false;
                        m_HubControl.IsHub = false;

                        m_HubControl.ServerId = 0;
                        m_HubControl.ServerName = "MasterRange";    // intentionally not a valid maching name

                        m_HubControl.RuleSetInstanceIdNext = 1;     // intentionally NOT "MasterRange"

                        // An empty table starts every pool at 1, except servers, which start at 2.
                        // Otherwise each pool resumes one past the highest Last any hub holds, so
                        // a maximum FileIdLast of 200000 gives FileIdNext 200001.
                        if (cSeeds == null)
                        {
                            m_HubControl.CompletionIdNext = 1;
                            m_HubControl.EncryptionIdNext = 1;
                            m_HubControl.ExecIdNext = 1;
                            m_HubControl.FileIdNext = 1;
                            m_HubControl.ServerIdNext = 1 + 1;
                            m_HubControl.VolumeIdNext = 1;
                        }
                        else
                        {
                            m_HubControl.CompletionIdNext = cSeeds.MaxCompletionId + 1;
                            m_HubControl.EncryptionIdNext = cSeeds.MaxEncryptionId + 1;
                            m_HubControl.ExecIdNext = cSeeds.MaxExecId + 1;
                            m_HubControl.FileIdNext = cSeeds.MaxFileId + 1;
                            m_HubControl.ServerIdNext = cSeeds.MaxServerId + 1;
                            m_HubControl.VolumeIdNext = cSeeds.MaxVolumeId + 1;
                        }

                        cEntitiesContext.HubControls.Add(m_HubControl);
                        // Saved before the hub row is built, because the range methods read and
                        // update the master row in the database through queries and SQL, not
                        // through the change tracker.
                        Globals.g_cMFTDb.SaveChanges(cEntitiesContext);
                    }

                    // Queried with tracking, so the changes made below are written by SaveChanges.
                    m_HubControl =
                        (from c in cEntitiesContext.HubControls
                         where c.HubId == (int)cServerInfo.HubId
                         select c).FirstOrDefault();

                    // A new hub row takes its first ranges from the master row here. Those calls
                    // update the master row with SQL at once, while this row is only inserted by
                    // the SaveChanges below.
                    if (m_HubControl == null)
                    {   // We need to create the Hub record for this machine/service
                        m_HubControl = new MFTDbHubLib.HubControl();
                        m_HubControl.AlterDate = System.DateTime.UtcNow;
                        m_HubControl.HubId =  cServerInfo.HubId;
                        m_HubControl.HubDBGuid = Globals.g_cMFTDb.DBGuid;
                        m_HubControl.Flags = 0x00000000;
                        m_HubControl.IsActive = true;
                        m_HubControl.IsGroupMaster = true;      // this Hub should always be the group master
                        m_HubControl.IsHubMaster = true;        // this Hub should always be the worldwide master
                        m_HubControl.IsHub = true;

                        m_HubControl.ServerId = cServerInfo.ServerId;
                        m_HubControl.ServerName = cServerInfo.ServerName;

                        m_HubControl.RuleSetInstanceIdNext = 1;

                        GetNewCompletionIdRange(cEntitiesContext);
                        GetNewExecIdRange(cEntitiesContext);
                        GetNewFileIdRange(cEntitiesContext);
                        GetNewServerIdRange(cEntitiesContext);
                        GetNewVolumeIdRange(cEntitiesContext);

                        cEntitiesContext.HubControls.Add(m_HubControl);
                    }

                    // Applied on every start, new row or not. It marks the hub active and brings
                    // HubId and ServerName in line with the Servers row.
                    m_HubControl.IsActive = true;
                    m_HubControl.AlterDate = System.DateTime.UtcNow;

                    m_HubControl.IsHub = true;

                    m_HubControl.HubId = cServerInfo.HubId;
                    m_HubControl.ServerName = cServerInfo.ServerName;

                    Globals.g_cMFTDb.SaveChanges(cEntitiesContext);

                    // Writes the resulting hub row to the log when logging is on.
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(m_HubControl.ToString(), true);
                    }
                }
            }
            catch (Exception exc)
            {
                // Rethrown, so a failed start reaches the caller, unlike ShutdownHub, which does
                // not rethrow.
                SPI_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                cSPI.SPIExit(iFn);
            }
        }



        /// <summary>
        /// Exclusive end of the 200-id block this process may hand out from memory. Its starting
        /// value of 0 forces the first call to go to the database.
        /// </summary>
        static Int64 GetNewFileId_EndOfRange = 0;

        /// <summary>
        /// Uses two levels: a 200-id block inside the hub's 100000-id range. When Next reaches the
        /// block end, the range is renewed if fewer than about 200 ids remain. The block end then
        /// moves to Next + 200, and the hub row stores one past it, so a restart resumes after the
        /// block. Trace for range 1..100000: the first call with Next 1 sets the end to 201, stores
        /// 202 and returns 1. Ids 2..200 then come from memory, and at 201 the end becomes 401 and
        /// 402 is stored.
        /// </summary>
        internal static Int64 GetNewFileId()
        {
            Int64 iFileId = 0;

            using (SPIMutexWait cMutexWait = new SPIMutexWait(m_LockHubRecord))
            {
                if (m_HubControl.FileIdNext >= GetNewFileId_EndOfRange)
                {
                    using (MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                    {
                        var cEntitiesContext = cEntitiesWrapper.MFTEntities;

                        int interval = 200;
                        // With Last 100000, a Next of 99800 or more takes a new range. Otherwise
                        // Next + 200 stays below Last, so a block never runs past the range.
                        if (m_HubControl.FileIdNext >= m_HubControl.FileIdLast - interval)
                        {   // We need a new range
                            GetNewFileIdRange(cEntitiesContext);
                            // Writes the new range to this hub's row, so the hub keeps it after a
                            // restart.
                            Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set FileIdNext=@P0, FileIdLast=@P1, AlterDate=GETUTCDATE() Where HubId=@P2 ",
                                                                        m_HubControl.FileIdNext, m_HubControl.FileIdLast, m_HubControl.HubId);
                        }

                        GetNewFileId_EndOfRange = m_HubControl.FileIdNext +  interval;

                        // Stores one past the block end, so every id handed out from memory stays
                        // below the stored value.
                        Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set FileIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=@P1 ",
                                                                        GetNewFileId_EndOfRange + 1, m_HubControl.HubId);
                    }
                }

                iFileId = m_HubControl.FileIdNext;
                ++m_HubControl.FileIdNext;
            }

            // Logged after the lock is released, so writing the log does not hold up other
            // callers.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("GetNewFileId FileId={0:n0}", iFileId), true);
            }

            return iFileId;
        }

        /// <summary>
        /// Claims 100000 file ids from the master row and makes them the current range in
        /// m_HubControl. The caller writes them to the hub row.
        /// </summary>
        static private void GetNewFileIdRange(MFTDbHubLib.MftEntities EntitiesContext)
        {
            Int64 iFileIdRangeBase;
            Int64 iFileIdRangeLast;
            // Compare-and-swap loop. It reads the master's FileIdNext and moves it past the block
            // only if it still holds the value read. When 0 rows are updated, another allocator
            // moved it first, so the loop reads again and retries. For example, base 300001 gives
            // last 400000 and sets the master to 400001.
            do
            {
                iFileIdRangeBase = WelreRix.EntityHelper.ExecuteLinqQuery(() => EntitiesContext.HubControls
                                        .AsNoTracking()
                                        .Where(m => m.HubId == 0).FirstOrDefault(), "MasterRanageRecord").FileIdNext;
                iFileIdRangeLast = iFileIdRangeBase + (int)IdAllocationIntervals.FileIds - 1;

            } while (Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set FileIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=0 and FileIdNext=@P1 ",
                   (iFileIdRangeLast + 1), iFileIdRangeBase) <= 0);

            // Since it's unlikely that more than one instance of the HUB Service is executing, there should not be any contention. 
            m_HubControl.FileIdNext = iFileIdRangeBase;
            m_HubControl.FileIdLast = iFileIdRangeLast;
        }



        /// <summary>
        /// Block end for completion ids, used the same way as GetNewFileId_EndOfRange.
        /// </summary>
        static Int64 GetNewCompletionId_EndOfRange = 0;

        /// <summary>
        /// Gets the next available value for the CompletionId field for new rows. 
        /// </summary>
        /// <returns></returns>
        internal static Int64 GetNewCompletionId()
        {
            Int64 iCompletionId = 0;

            using (SPIMutexWait cMutexWait = new SPIMutexWait(m_LockHubRecord))
            {
                if (m_HubControl.CompletionIdNext >= GetNewCompletionId_EndOfRange)
                {
                    using (MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                    {
                        var cEntitiesContext = cEntitiesWrapper.MFTEntities;

                        int interval = 200;
                        // With a 10000-id range such as 1..10000, renewal starts once Next reaches
                        // 9800.
                        if (m_HubControl.CompletionIdNext >= m_HubControl.CompletionIdLast - interval)
                        {   // We need a new range
                            GetNewCompletionIdRange(cEntitiesContext);
                            Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set CompletionIdNext=@P0, CompletionIdLast=@P1, AlterDate=GETUTCDATE() Where HubId=@P2 ",
                                                                        m_HubControl.CompletionIdNext, m_HubControl.CompletionIdLast, m_HubControl.HubId);
                        }

                        // Moves the block end and stores one past it on the hub row, as
                        // GetNewFileId does.
                        GetNewCompletionId_EndOfRange = m_HubControl.CompletionIdNext +  interval;

                        Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set CompletionIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=@P1 ",
                                                                        GetNewCompletionId_EndOfRange + 1, m_HubControl.HubId);
                    }
                }

                iCompletionId = m_HubControl.CompletionIdNext;
                ++m_HubControl.CompletionIdNext;
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("GetNewCompletionId CompletionId={0:n0}", iCompletionId), true);
            }

            return iCompletionId;
        }

        /// <summary>
        /// Uses the same compare-and-swap claim as GetNewFileIdRange, taking 10000 completion ids.
        /// </summary>
        static private void GetNewCompletionIdRange(MFTDbHubLib.MftEntities EntitiesContext)
        {
            Int64 iCompletionIdRangeBase;
            Int64 iCompletionIdRangeLast;
            do
            {
                iCompletionIdRangeBase = WelreRix.EntityHelper.ExecuteLinqQuery(() => EntitiesContext.HubControls
                                        .AsNoTracking()
                                        .Where(m => m.HubId == 0).FirstOrDefault(), "MasterRanageRecord").CompletionIdNext;

                iCompletionIdRangeLast = iCompletionIdRangeBase + (int)IdAllocationIntervals.CompletionIds - 1;

            } while (Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set CompletionIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=0 and CompletionIdNext=@P1 ",
                   (iCompletionIdRangeLast + 1), iCompletionIdRangeBase) <= 0);

            // Since it's unlikely that more than one instance of the HUB Service is executing, there should not be any contention. 
            m_HubControl.CompletionIdNext = iCompletionIdRangeBase;
            m_HubControl.CompletionIdLast = iCompletionIdRangeLast;
        }



        /// <summary>
        /// Claims 10000 exec ids with the same retry loop. In this class only InitializeHub calls
        /// it, and the result is kept only in m_HubControl, so writing it to the hub row is up to
        /// the caller.
        /// </summary>
        internal static void GetNewExecIdRange(MFTDbHubLib.MftEntities EntitiesContext)
        {
            Int64 iCompletionIdRangeBase;
            Int64 iCompletionIdRangeLast;
            do
            {
                iCompletionIdRangeBase = WelreRix.EntityHelper.ExecuteLinqQuery(() => EntitiesContext.HubControls
                                        .AsNoTracking()
                                        .Where(m => m.HubId == 0).FirstOrDefault(), "MasterRanageRecord").ExecIdNext;

                iCompletionIdRangeLast = iCompletionIdRangeBase + (int)IdAllocationIntervals.ExecIds - 1;

            } while (Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set ExecIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=0 and ExecIdNext=@P1 ",
                   (iCompletionIdRangeLast + 1), iCompletionIdRangeBase) <= 0);

            // Since it's unlikely that more than one instance of the HUB Service is executing, there should not be any contention. 
            m_HubControl.ExecIdNext = iCompletionIdRangeBase;
            m_HubControl.ExecIdLast = iCompletionIdRangeLast;
        }



        /// <summary>
        /// Keeps no in-memory block: every call writes the next value to the hub row before
        /// returning, so after a restart the hub resumes after the last id handed out.
        /// </summary>
        internal static int GetNewServerId()
        {
            int iServerId = 0;

            using (SPIMutexWait cMutexWait = new SPIMutexWait(m_LockHubRecord))
            {
                using (MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var cEntitiesContext = cEntitiesWrapper.MFTEntities;

                    // Renews when Next reaches Last, so ids run from the range base to Last - 1.
                    // For example, base 2 with 500 ids gives last 501, so ids 2..500 are returned
                    // before renewal.
                    if (m_HubControl.ServerIdNext >= m_HubControl.ServerIdLast)
                    {   // We need a new range
                        GetNewServerIdRange(cEntitiesContext);
                        Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set ServerIdNext=@P0, ServerIdLast=@P1, AlterDate=GETUTCDATE() Where HubId=@P2 ",
                                                                    m_HubControl.ServerIdNext, m_HubControl.ServerIdLast, m_HubControl.HubId);
                    }

                    // Writes Next + 1 before the in-memory increment below, so the stored value is
                    // the next unused id.
                    Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set ServerIdNext=@P0 Where HubId=@P1 ",
                                                                m_HubControl.ServerIdNext + 1, m_HubControl.HubId);
                }

                iServerId = m_HubControl.ServerIdNext;
                ++m_HubControl.ServerIdNext;
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("GetNewServerId ServerId={0:n0}", iServerId), true);
            }

            return iServerId;
        }

        /// <summary>
        /// Claims a block of 500 server ids from the master row, with the same compare-and-swap
        /// retry as the other range methods.
        /// </summary>
        static private void GetNewServerIdRange(MFTDbHubLib.MftEntities EntitiesContext)
        {
            Int32 iIdRangeBase;
            Int32 iIdRangeLast;
            do
            {
                iIdRangeBase = WelreRix.EntityHelper.ExecuteLinqQuery(() => EntitiesContext.HubControls
                                        .AsNoTracking()
                                        .Where(m => m.HubId == 0).FirstOrDefault(), "MasterRanageRecord").ServerIdNext;

                iIdRangeLast = iIdRangeBase + (int)IdAllocationIntervals.ServerIds - 1;

            } while (Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set ServerIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=0 and ServerIdNext=@P1 ", iIdRangeLast + 1, iIdRangeBase) <= 0);

            // Since it's unlikely that more than one instance of the HUB Service is executing, there should not be any contention. 
            m_HubControl.ServerIdNext = iIdRangeBase;
            m_HubControl.ServerIdLast = iIdRangeLast;
        }



        /// <summary>
        /// Uses the same per-call scheme as GetNewServerId, with 20-id ranges. Base 1 gives last
        /// 20, so ids 1..19 are returned before renewal.
        /// </summary>
        internal static int GetNewVolumeId()
        {
            int iVolumeId = 0;

            using (SPIMutexWait cMutexWait = new SPIMutexWait(m_LockHubRecord))
            {
                using (MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var cEntitiesContext = cEntitiesWrapper.MFTEntities;

                    if (m_HubControl.VolumeIdNext >= m_HubControl.VolumeIdLast)
                    {   // We need a new range
                        GetNewVolumeIdRange(cEntitiesContext);
                        Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set VolumeIdNext=@P0, VolumeIdLast=@P1, AlterDate=GETUTCDATE() Where HubId=@P2 ",
                                                                    m_HubControl.VolumeIdNext, m_HubControl.VolumeIdLast, m_HubControl.HubId);
                    }

                    Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set VolumeIdNext=@P0 Where HubId=@P1 ",
                                                                    m_HubControl.VolumeIdNext + 1, m_HubControl.HubId);
                }

                iVolumeId = m_HubControl.VolumeIdNext;
                ++m_HubControl.VolumeIdNext;
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("GetNewVolumeId VolumeId={0:n0}", iVolumeId), true);
            }

            return iVolumeId;
        }

        /// <summary>
        /// Claims 20 volume ids from the master row with the compare-and-swap loop.
        /// </summary>
        static private void GetNewVolumeIdRange(MFTDbHubLib.MftEntities EntitiesContext)
        {
            Int32 iIdRangeBase;
            Int32 iIdRangeLast;
            do
            {
                iIdRangeBase = WelreRix.EntityHelper.ExecuteLinqQuery(() => EntitiesContext.HubControls
                                        .AsNoTracking()
                                        .Where(m => m.HubId == 0).FirstOrDefault(), "MasterRanageRecord").VolumeIdNext;

                iIdRangeLast = iIdRangeBase + (int)IdAllocationIntervals.VolumeIds - 1;

            } while (Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Update HubControls Set VolumeIdNext=@P0, AlterDate=GETUTCDATE() Where HubId=0 and VolumeIdNext=@P1 ",
                   (iIdRangeLast + 1), iIdRangeBase) <= 0);

            // Since it's unlikely that more than one instance of the HUB Service is executing, there should not be any contention. 
            m_HubControl.VolumeIdNext = iIdRangeBase;
            m_HubControl.VolumeIdLast = iIdRangeLast;
        }



        /// <summary>
        /// RuleSetInstanceIds are counted per hub and cycle without using the master row. Values
        /// run from 1 to 99999 and then wrap: handing out 99999 moves Next to 100000, which resets
        /// it to 1. The new Next is saved on every call.
        /// </summary>
        internal static Int64 GetNewRuleSetInstanceId()
        {
            Int64 iRuleSetInstanceId;

            using (SPIMutexWait cMutexWait = new SPIMutexWait(m_LockHubRecord))
            {
                using (MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var cEntitiesContext = cEntitiesWrapper.MFTEntities;

                    iRuleSetInstanceId = m_HubControl.RuleSetInstanceIdNext;
                    ++m_HubControl.RuleSetInstanceIdNext;
                    if (m_HubControl.RuleSetInstanceIdNext >= (int)IdAllocationIntervals.FileInstanceIds)
                    {
                        m_HubControl.RuleSetInstanceIdNext = 1;
                    }

                    Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext, "Update HubControls Set RuleSetInstanceIdNext=@P0 Where HubId=@P1 ",
                                                                    m_HubControl.RuleSetInstanceIdNext, m_HubControl.HubId);

                }
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("GetNewRuleSetInstanceId RuleSetInstanceId={0:n0}", iRuleSetInstanceId), true);
            }

            return iRuleSetInstanceId;
        }



        /// <summary>
        /// Does nothing if InitializeHub never set the hub row.
        /// </summary>
        internal static void ShutdownHub()
        {
            if (m_HubControl == null) return;

            int iFn = 0;
            try
            {
                iFn = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Tracelevel1);

                using (MFTDbHubLib.MFTEntitiesWrapper cEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    var cEntitiesContext = cEntitiesWrapper.MFTEntities;

                    // Clears BusyHubId on the QueuedActions, QueuedFolderScans and
                    // QueuedStateScans rows held by this hub, then marks the hub row inactive.
                    Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext,
                                            "Update QueuedActions Set BusyHubId=0 Where BusyHubId=@P0 ", m_HubControl.HubId);

                    Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext,
                                            "Update QueuedFolderScans Set BusyHubId=0 Where BusyHubId=@P0 ", m_HubControl.HubId);

                    Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext,
                                            "Update QueuedStateScans Set BusyHubId=0 Where BusyHubId=@P0 ", m_HubControl.HubId);

                    Globals.g_cMFTDb.ExecuteSqlCommand(cEntitiesContext,
                                            "Update HubControls Set IsActive=0 Where HubId=@P0 ", m_HubControl.HubId);
                }
            }
            catch (Exception exc)
            {
                // Errors are recorded but not rethrown, so a database failure during shutdown does
                // not reach the caller.
                SPI_AssertErrAttach(exc, "", "");
            }
            finally
            {
                cSPI.SPIExit(iFn);
            }
        }
    }
}
