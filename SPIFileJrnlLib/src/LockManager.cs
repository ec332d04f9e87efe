/*
 * Keeps the locks each job reports, in a table keyed by JobKey and then by LockId, behind one
 * process-wide instance created on first access to LockManagerInstance. ProcessLockListFromJob
 * merges a job's lock list into its table and, when asked, answers with every other job's locks
 * through that job's SendLockList. ReleaseDestinationFileLock removes locks by path across all
 * jobs, and Dispose empties the table and clears the instance so the next access builds a new one.
 * m_Locks is the lock for the table.
 */
using JalmeDor;
using LandaRia;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using static SPIBaseSource;

namespace SPIFileJrnlLib
{
    /// <summary>
    /// Holds the file locks the jobs report in their lock lists, by job.
    /// </summary>
    internal class LockManager : IDisposable
    {
        private static LockManager m_LockManagerInstance;
        private static readonly Object m_LockInstance = new Object();
        /// <summary>
        /// Outer key is the JobKey, inner key the LockId; a job's inner table exists once it has
        /// sent a lock list.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<Guid, LockStatus>> m_Locks = new Dictionary<Guid, Dictionary<Guid, LockStatus>>();

        internal static LockManager LockManagerInstance
        {
            get
            {
                // Creation happens under m_LockInstance, so concurrent first callers get the same
                // instance.
                lock (m_LockInstance)
                {
                    if (m_LockManagerInstance == null)
                        m_LockManagerInstance = new LockManager();
                    return m_LockManagerInstance;
                }
            }
        }

        /// <summary>
        /// Enables a privilege in this process's token; false when it can't be.
        /// </summary>
        internal static Boolean EnablePrivilege(String PrivilegeName)
        {
            // Only a missing DLL or entry point is turned into false; other exceptions reach the
            // caller.
            try
            {
                IntPtr Token = IntPtr.Zero;
                if (!WinAPIs.OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, 0x28, ref Token))   // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
                    return false;
                WinAPIs.TOKEN_PRIVILEGES Privileges = new WinAPIs.TOKEN_PRIVILEGES() { PrivilegeCount = 1, Attributes = 2 };  // SE_PRIVILEGE_ENABLED
                if (!WinAPIs.LookupPrivilegeValue(null, PrivilegeName, ref Privileges.TheLuid))
                    return false;
                // Success needs both a true return and a last Win32 error of zero, since
                // AdjustTokenPrivileges can return true without enabling the privilege.
                return WinAPIs.AdjustTokenPrivileges(Token, false, ref Privileges, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;   // No Windows token here.
            }
        }

        /// <summary>
        /// Takes a job's lock list: a complete list replaces the job's locks, released locks are dropped.
        /// A requested reply goes back the way the job's requester asked.
        /// </summary>
        internal void ProcessLockListFromJob(LockList JobLockList, Job clsJob)
        {
            Int32 EnterId = 0;
            Guid JobKey = clsJob.JobKey;
            // There is no catch: exceptions reach the caller after the trace exit.
            try
            {
                EnterId = cSPI.SPIEnter("LockManager.ProcessLockListFromJob", SPIBase.EnterExitTraceLevels.VBMethod);
                LockList Reply = null;
                lock (m_Locks)
                {
                    Dictionary<Guid, LockStatus> JobLocks;
                    // A job seen for the first time, or a list flagged StartOfCompleteList, starts
                    // from an empty table, so such a list replaces what the job held.
                    if (!m_Locks.TryGetValue(JobKey, out JobLocks) || (JobLockList.Flags & LockList.LockList_Flags.StartOfCompleteList) != 0)
                        m_Locks[JobKey] = JobLocks = new Dictionary<Guid, LockStatus>();
                    // A null Locks counts as empty. Release or forced release removes by LockId,
                    // anything else adds or replaces. Example: a complete list with L1 and L2,
                    // then a list releasing L1, leaves the job holding L2.
                    foreach (LockStatus Lock in JobLockList.Locks ?? new List<LockStatus>())
                    {
                        if ((Lock.Flags & (LockStatus.LockStatus_Flags.LockRelease | LockStatus.LockStatus_Flags.ForceLockRelease)) != 0)
                            JobLocks.Remove(Lock.LockId);
                        else
                            JobLocks[Lock.LockId] = Lock;
                    }
                    if ((JobLockList.Flags & LockList.LockList_Flags.ReturnLockList) != 0)
                    {
                        // The reply holds clones of every other job's locks, flagged as one
                        // complete list from the service; the asking job's own locks are left out.
                        Reply = new LockList() { JobKey = JobKey, ComServiceId = JobLockList.ComServiceId, RequestId = JobLockList.RequestId, TimeStamp = DateTime.UtcNow,
                            ViaServiceBus = JobLockList.ViaServiceBus, Flags = LockList.LockList_Flags.LocksFromService | LockList.LockList_Flags.StartOfCompleteList | LockList.LockList_Flags.EndOfCompleteList,
                            Locks = m_Locks.Where(kv => kv.Key != JobKey).SelectMany(kv => kv.Value.Values).Select(l => l.Clone()).ToList() };
                    }
                }
                // Sent after m_Locks is released, so the send doesn't hold the table.
                if (Reply != null)
                    clsJob.SendLockList(Reply);
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        /// <summary>
        /// Drops any lock held on a destination file (full path, upper case).
        /// </summary>
        public void ReleaseDestinationFileLock(String FullPathUpper)
        {
            lock (m_Locks)
            {
                foreach (Dictionary<Guid, LockStatus> JobLocks in m_Locks.Values)
                {
                    // Folder and FileName are combined and upper-cased for the comparison, so the
                    // caller must pass an upper-cased full path: d:\out with a.txt matches
                    // D:\OUT\A.TXT. Matches are listed first so they can be removed while looping.
                    foreach (LockStatus Lock in JobLocks.Values.Where(l => (System.IO.Path.Combine(l.Folder ?? "", l.FileName ?? "")).ToUpperInvariant() == FullPathUpper).ToList())
                        JobLocks.Remove(Lock.LockId);
                }
            }
        }

        /// <summary>
        /// The lock driver is a Windows file system filter: its trace is noted in the log only.
        /// </summary>
        internal void StartDriverTraceForJob(Job clsJob)
        {
            if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg("Lock driver trace started for " + (clsJob == null ? "service" : clsJob.JobDisplayId), true, true);
        }

        internal void StopDriverTraceForJob(Guid JobKey)
        {
            if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg("Lock driver trace stopped for " + JobKey.ToString(), true, true);
        }

        public void Dispose()
        {
            lock (m_Locks)
                m_Locks.Clear();
            // A later LockManagerInstance access creates a fresh, empty manager.
            lock (m_LockInstance)
                m_LockManagerInstance = null;
        }
    }
}
