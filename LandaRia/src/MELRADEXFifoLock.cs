using System;

using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using System.Threading;

using static LandaRia.SPIBaseSource;

namespace LandaRia
{
    /// <summary>
    /// This lock grants readers, upgraders and writers in arrival order through m_WaitingTasks, on
    /// top of a ReaderWriterLockSlim. It caps first-level read locks with a semaphore and logs
    /// waits and hold times.
    /// </summary>
    public class MELRADEXFifoLock : IDisposable
    {

        /// <summary>
        /// This is one queued request. A write or upgradeable waiter has its own event. The shared
        /// read entry has a null WaitEvent and ThreadId 0, and all readers are woken through
        /// m_WaitingReadEvent.
        /// </summary>
        private class WaitTaskInfo : IDisposable
        {
            public ManualResetEvent WaitEvent { get; set; }
            public int ManagedThreadId { get; set; }

            public bool IsWriteLock { get; set; }

            public bool IsUpgradeableLock { get; set; }

            /// <summary>
            /// This node is kept so the entry can be removed from the list in O(1).
            /// </summary>
            public LinkedListNode<WaitTaskInfo> WaitListNode { get; set; }  // node in m_WaitingTasks holding the WaitTask

            public void Dispose()
            {

                if (WaitEvent != null)
                {
                    WaitEvent.Dispose();
                    WaitEvent = null;
                }

            }

        }

        private LinkedList<WaitTaskInfo> m_WaitingTasks = new LinkedList<WaitTaskInfo>();

        public string LockName { get; set; }

        public bool DisplayCaller { get; set; }

        public bool TraceReadLocks { get; set; }        // set True to output log message each time a ReadLock is entered/exited 

        public bool TraceWriteLocks { get; set; } = true;  // set True to output log message each time a Writlock is entered/exited 

        public int OwningManagedThreadId { get; set; } = 0; // ManagedThreadId of owning thread on last EnterWriteLock


        private bool m_ReadEventInWaitingTasks = false;
        /// <summary>
        /// The event is reset whenever any waiter is queued and set only when the read entry
        /// reaches the head of the queue.
        /// </summary>
        private ManualResetEvent m_WaitingReadEvent = new ManualResetEvent(false);   // A single event used to signal threads waiting to acquire a Read lock, or upgrade to Write lock or just waiting for a Write lock

        private SemaphoreSlim m_ThrottleReadLocks;

        /// <summary>
        /// A count of nested entries that skipped the semaphore. ExitReadLock decrements it in
        /// place of a Release.
        /// </summary>
        private int m_NumThrottleSkips = 0;             // tracks number of times ThrottleReadLocks.Wait() wasn't executed. The Semaphore object can't hand free up more than cMaxReadLocks
        private int m_MaxReadLocks;                     // max number of Read locks allowed at a given time
        private static int s_DefaultMaxReadLocks = 30;

        private long m_LockId = 1;

        private ReaderWriterLockSlim m_LockObject;
        private int m_NumActiveLocks = 0;               // Count of Read and Write locks held

        /// <summary>
        /// A nonzero value means an upgradeable lock was granted from the queue. Until it is
        /// exited, only readers, or waiters on that same thread, may be released.
        /// </summary>
        private int m_UpgradeLockOwnerId = 0;           // to avoid deadlock upgrading locks, when lock entered for upgradable return the managed ThreadId
                                                        // don't releas the next task until the entering thread exits the lock

        private int _MaxLocksCreated = 0;               // track the max number of locks created

        public int MaxLocksCreated
        {
            get
            {
                return this._MaxLocksCreated;
            }
        }


        private Stopwatch m_LockStopwatch = null;

        private bool m_UseGlobalLockId = false;              // set True to use GlobalLockId instead of per-object LockId.  This is useful to distinguish multiple agents 
                                                             //   using the same MELRADEXFifoLock instance, in which case you want to review the GlobalLockId instead of LockId

        private static long s_GlobalLockId = 0;              // base for GlobalLockId, counter is incremented for each lock entered

        public long CurrentLockId { get { return m_LockId; } }                        // assumes EnterLock and ExitLock are thread safe with respect to access to the m_LockId object


        private int m_WaitingReadCount = 0;
        private int m_WaitingUpgradeCount = 0;
        private int m_WaitingWriteCount = 0;


        public bool IsWriteLockHeld { get { return m_LockObject.IsWriteLockHeld; } }
        public bool IsReadLockHeld { get { return m_LockObject.IsReadLockHeld; } }
        public bool IsUpgradeableReadLockHeld { get { return m_LockObject.IsUpgradeableReadLockHeld; } }


        private void IncrementLockCount()
        {

            // m_LockObject is also used as the monitor that guards the counters, the ids and the
            // stopwatch.
            lock (m_LockObject)
            {
                m_NumActiveLocks++;
                this.OwningManagedThreadId = Thread.CurrentThread.ManagedThreadId;


                // Keeps a high-water mark of simultaneous locks. For example, if counts of 1, 3
                // and 2 are seen, MaxLocksCreated reports 3.
                if (m_NumActiveLocks > this.MaxLocksCreated)
                {
                    this._MaxLocksCreated = m_NumActiveLocks;
                }


                // The lock id and hold-time stopwatch change only on the change from 0 to 1 active
                // locks. Recursive and overlapping locks therefore share one id and one duration.
                // For example, three overlapping readers all log the same id.
                if (this.m_NumActiveLocks == 1)
                {
                    // increment m_LockId, when m_LockId reaches Int64.MaxValue can expect incorrect m_LockId values

                    if (m_UseGlobalLockId)
                    {
                        this.m_LockId = Interlocked.Increment(ref MELRADEXFifoLock.s_GlobalLockId);
                    }
                    else
                    {
                        // This is a plain increment, not atomic. It relies on the surrounding lock
                        // on m_LockObject.
                        this.m_LockId = this.m_LockId + 1;
                    }


                    // start m_LockStopwatch - used to trace durationWriteLocks have been held

                    if (m_LockStopwatch == null)
                    {
                        m_LockStopwatch = Stopwatch.StartNew();
                    }
                    else
                    {
                        m_LockStopwatch.Restart();
                    }
                }
            }

        }
  
        private void WaitOnMaxLocks()
        {

            lock (m_LockObject)
            {
                // if no active Read locks and tasks are waiting for Write or Upgradeable locks then need to release next waiting task

                if (m_NumActiveLocks == 0)
                {
                    if (m_WaitingWriteCount > 0 || m_WaitingUpgradeCount > 0)
                    {
                        if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg("Release next task due to unexpected deadlock on FIFO lock. " +
                            string.Format("{0}-{1:n0}, m_NumActiveLocks={2:n0}", this.LockName, this.m_LockId, this.m_NumActiveLocks) + Environment.NewLine +
                            string.Format("    RecursiveReadCount={0:n0}, RecursiveUpgradeCount={1:n0}, RecursiveWriteCount={2:n0}, m_WaitingTasks.Count={3:n0}", m_LockObject.RecursiveReadCount, m_LockObject.RecursiveUpgradeCount, m_LockObject.RecursiveWriteCount, m_WaitingTasks.Count) + Environment.NewLine +
                            string.Format("    WaitingReadCount={0:n0}, WaitingUpgradeCount={1:n0}, WaitingWriteCount={2:n0}", this.WaitingReadCount, this.WaitingUpgradeCount, this.WaitingWriteCount));

                        this.ReleaseNextWaitingTask();

                    }

                }


                // if read lock about to be taken and don't need to throttle number of read locks, skip m_ThrottleReadLocks.Wait() and increment m_NumThrottleSkips

                if (m_LockObject.IsWriteLockHeld || m_LockObject.IsUpgradeableReadLockHeld || m_LockObject.IsReadLockHeld)
                {
                    m_NumThrottleSkips++;
                    return;
                }

            }



            // The wait is logged and timed only when the semaphore is already exhausted. If a slot
            // is free, Wait returns without blocking.
            if (m_ThrottleReadLocks.CurrentCount == 0)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Waiting on MaxLocks for {0}-{1:n0}, m_MaxReadLocks={2:n0}, CurrentCount={3:n0}", this.LockName, this.m_LockId, m_MaxReadLocks, m_ThrottleReadLocks.CurrentCount));

                m_ThrottleReadLocks.Wait();
                stopwatch.Stop();

                if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("MaxLocks wait for {0}-{1:n0}, Duration={2}, m_MaxReadLocks={3:n0}, CurrentCount={4:n0}", this.LockName, this.m_LockId,
                    SPIBase.FormatDuration(stopwatch.Elapsed.TotalMilliseconds), m_MaxReadLocks, m_ThrottleReadLocks.CurrentCount));

            }

            else
            {
                m_ThrottleReadLocks.Wait();
            }

        }



        // Retrieves the number of times the current thread has entered the thread lock into write mode, as an indication of recursion.
        public int RecursiveWriteCount
        {
            get
            {
                return this.m_LockObject.RecursiveWriteCount;
            }

        }



        // ReaderWriterLockSlim API

        #region ReaderWriterLockSlim API


        //
        // Summary:
        //     Gets the total number of unique threads that have entered the lock in read mode.
        //
        // Returns:
        //     The number of unique threads that have entered the lock in read mode.

        public int CurrentReadCount  // Gets a value that indicates the total number of threads that have entered the lock in read mode
        {

            get
            {
                return this.m_LockObject.CurrentReadCount;
            }
        }

        //
        // Summary:
        //     Gets the number of times the current thread has entered the lock in read
        //     mode, as an indication of recursion.
        //
        // Returns:
        //     0 if the current thread has not entered read mode, 1 if the thread has entered
        //     read mode but has not entered it recursively, or n if the thread has entered
        //     the lock recursively n - 1 times.
        public int RecursiveReadCount // Gets a value that indicates the total number of times the current thread has entered the lock in read mode
        {
            get
            {
                return this.m_LockObject.RecursiveReadCount;
            }

        }

        //
        // Summary:
        //     Gets the number of times the current thread has entered the lock in upgradeable
        //     mode, as an indication of recursion.
        //
        // Returns:
        //     0 for a thread that does not own the lock in upgradeable mode, 1 for a thread
        //     that owns the lock in upgradeable mode, or a greater value for a thread that
        //     has entered upgradeable mode recursively.
        public int RecursiveUpgradeCount	// Gets a value that indicates the total number of times the current thread has entered the lock in upgradeable mode
        {
            get
            {
                return this.m_LockObject.RecursiveUpgradeCount;
            }

        }

        //
        // Summary:
        //     Gets a value that indicates the total number of threads that are currently waiting
        //     to acquire a read lock.
        //
        // Returns:
        //     A value that indicates the total number of threads that are currently waiting
        //     to acquire a read lock.

        public int WaitingReadCount	// Gets a value that indicates the total number of threads that are currently waiting to acquire a lock for reading
        {

            get
            {
                // the ReaderWriterLockSlim wait count doesn't always add up correctly for read locks.  In unit testing a single thread is typically waiting on a read lock,
                //  however WaitingReadCount is returned as 0

                if (this.m_WaitingReadCount > m_LockObject.WaitingReadCount)
                {
                    return m_WaitingReadCount; 
                }
                else
                {
                    return this.m_LockObject.WaitingReadCount;
                }
            }

        }



        public int WaitingUpgradeCount	// Gets a value that indicates the total number of threads that are currently waiting to acquire a lock in upgradeable mode
        {
            get
            {
                return this.m_WaitingUpgradeCount;
            }
        }

        public int WaitingWriteCount    // Gets a value that indicates the total number of threads that are currently waiting to acquire a lock in write mode.
        {
            get
            {
                return m_WaitingWriteCount;
            }
        }





        //
        // Summary:
        //     Gets a value that indicates the lock recursion policy.
        //
        // Returns:
        //     One of the enumeration values that indicates the lock recursion policy.

        public System.Threading.LockRecursionPolicy RecursionPolicy
        {
            get
            {
                return m_LockObject.RecursionPolicy;
            }
        }


        //
        // Summary:
        //     Enters the lock in write mode.
        //
        // Exceptions:
        //   System.Threading.LockRecursionException:
        //     The lock is being held in a mode that prevents acquiring write access (The System.Threading.ReaderWriterLockSlim.RecursionPolicy
        //     property is System.Threading.LockRecursionPolicy.NoRecursion and the current
        //     thread has already entered the lock in a way that will not allow re-entry in
        //     write mode (for example, if the thread holds a read lock). -or-The current thread
        //     has entered read mode, so trying to enter the lock in write mode would create
        //     the possibility of a deadlock).
        //
        //   System.Threading.SynchronizationLockException:
        //     Attempting to acquire a write lock for this instance would create a deadlock.
        //
        //   System.ObjectDisposedException:
        //     The System.Threading.ReaderWriterLockSlim object has been disposed.
        public void EnterWriteLock()
        {
            Stopwatch lockWaitStopwatch = null;
            WaitTaskInfo waitTask = null;

            // do an initial non-blocking attempt to enter write lock to account for scenarios where the lock is not held

            lock (this.m_WaitingTasks)
            {

                // A non-empty queue means a write lock must take its turn even when the lock could
                // be taken right now. Otherwise it would jump ahead of earlier waiters. This
                // doesn't apply when this thread already holds write or upgradeable mode, since
                // queuing would then deadlock on itself.
                if (m_WaitingTasks.Count > 0 && !m_LockObject.IsWriteLockHeld && !m_LockObject.IsUpgradeableReadLockHeld) // there is a wait list and it is unexpectedly not blocking the write lock
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("Waiting for WriteLock {0}-{1:n0}, m_WaitingTasks.Count={2:n0}, CurrentReadCount={3:n0}",
                                                             this.LockName, this.m_LockId, m_WaitingTasks.Count, m_LockObject.CurrentReadCount) + Environment.NewLine +
                                                 string.Format("    WaitingReadCount={0:n0}, WaitingUpgradeCount={1:n0}, WaitingWriteCount={2:n0}",
                                                               this.WaitingReadCount, this.WaitingUpgradeCount, this.WaitingWriteCount) + this.AddCaller());

                    lockWaitStopwatch = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo { WaitEvent = new ManualResetEvent(false), IsWriteLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };

                    m_WaitingWriteCount += 1;
                    waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);

                    // Resetting the shared read event makes new readers block behind this writer
                    // instead of passing it.
                    m_WaitingReadEvent.Reset();
                }
                else if (!m_LockObject.TryEnterWriteLock(0))
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("Waiting for WriteLock {0}-{1:n0}, m_WaitingTasks.Count={2:n0}, CurrentReadCount={3:n0}",
                                                             this.LockName, this.m_LockId, m_WaitingTasks.Count, m_LockObject.CurrentReadCount) + this.AddCaller());

                    lockWaitStopwatch = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo {WaitEvent = new ManualResetEvent(false), IsWriteLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId};

                    m_WaitingWriteCount += 1;
                    waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);

                    m_WaitingReadEvent.Reset();
                }
            }


            // if waiting on task then Wait on WaitEvent set by next task lock owner. Always call m_LockObject.EnterWriteLock() after WaitEvent.WaitOne() to ensure proper handling of ReaderWriterLockSlim in case multiple tasks have read locks

            if (waitTask != null)
            {
                // The ManualResetEvent is set only by ReleaseNextWaitingTask, and each event
                // belongs to one waiter.
                waitTask.WaitEvent.WaitOne();
                waitTask.Dispose();   // release WaitHandle held in WaitEvent
                waitTask = null;

                m_LockObject.EnterWriteLock();

                lockWaitStopwatch.Stop();
            }



            this.IncrementLockCount();


            if (cSPI.cSPILog.LogIsActive)
            {
                if (TraceWriteLocks || (lockWaitStopwatch != null && lockWaitStopwatch.Elapsed.TotalMilliseconds > 0))
                {
                    cSPI.cSPILog.InsertMsg(string.Format("EnterWriteLock locked {0}-{1:n0}, LockWait={2}, m_NumActiveLocks={3:n0}",
                                                          this.LockName, this.m_LockId, lockWaitStopwatch == null ? "0.0ms" : SPIBase.FormatDuration(lockWaitStopwatch.Elapsed.TotalMilliseconds), this.m_NumActiveLocks) + Environment.NewLine +
                                            string.Format("    RecursiveReadCount={0:n0}, RecursiveUpgradeCount={1:n0}, RecursiveWriteCount={2:n0}, m_WaitingTasks.Count={3:n0}", m_LockObject.RecursiveReadCount, m_LockObject.RecursiveUpgradeCount, m_LockObject.RecursiveWriteCount, m_WaitingTasks.Count) + Environment.NewLine +
                                            string.Format("    WaitingReadCount={0:n0}, WaitingUpgradeCount={1:n0}, WaitingWriteCount={2:n0}", this.WaitingReadCount, this.WaitingUpgradeCount, this.WaitingWriteCount));
                }

            }



        }

        //
        // Summary:
        //     Enters the lock in upgradeable mode.
        //
        // Exceptions:
        //   System.Threading.LockRecursionException:
        //     The lock is already held in upgradeable or write mode and System.Threading.ReaderWriterLockSlim.RecursionPolicy
        //     is set to System.Threading.LockRecursionPolicy.NoRecursion.
        //
        //   System.Threading.SynchronizationLockException:
        //     Attempting to acquire an upgradeable lock for this instance would create a
        //     deadlock. If System.Threading.ReaderWriterLockSlim.RecursionPolicy is System.Threading.LockRecursionPolicy.NoRecursion,
        //     then trying to enter the lock in upgradeable mode when the thread has already
        //     entered read mode creates the possibility of a deadlock.
        //
        //   System.ObjectDisposedException:
        //     The System.Threading.ReaderWriterLockSlim object has been disposed.

        public void EnterUpgradeableReadLock()
        {
            Stopwatch lockWaitStopwatch = null;
            WaitTaskInfo waitTask = null;


            // do an initial non-blocking attempt to enter UpgradeableReadLock to account for scenarios where the lock is not held

            lock (this.m_WaitingTasks)
            {

                // Any queued task, or any waiting writer, sends upgradeable requests to the end of
                // the queue to keep arrival order.
                if (m_WaitingTasks.Count > 0 || m_WaitingWriteCount > 0)     // will block upgradeable read lock if tasks are waiting - this is probably more restrictive than it needs to be
                {
                    // A thread that already holds upgradeable or write mode re-enters directly,
                    // because queuing behind itself would deadlock.
                    if (!m_LockObject.IsUpgradeableReadLockHeld && !m_LockObject.IsWriteLockHeld)
                    {

                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("Waiting for UpgradeableReadLock {0}-{1:n0}, m_WaitingTasks.Count={2:n0}", this.LockName, this.m_LockId, m_WaitingTasks.Count) + Environment.NewLine +
                                                   string.Format("    WaitingReadCount={0:n0}, WaitingUpgradeCount={1:n0}, WaitingWriteCount={2:n0}",
                                                                 this.WaitingReadCount, this.WaitingUpgradeCount, this.WaitingWriteCount) + this.AddCaller());

                        lockWaitStopwatch = Stopwatch.StartNew();
                        waitTask = new WaitTaskInfo { WaitEvent = new ManualResetEvent(false), IsUpgradeableLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };

                        m_WaitingUpgradeCount += 1;
                        waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);

                        m_WaitingReadEvent.Reset();
                    }
                }


                // if initial lock fails start waiting on task because a lock is held
                if (waitTask == null && !m_LockObject.TryEnterUpgradeableReadLock(0))
                {

                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Waiting for UpgradeableReadLock {0}-{1:n0}, m_WaitingTasks.Count={2:n0}", this.LockName, this.m_LockId, m_WaitingTasks.Count) + this.AddCaller());

                    lockWaitStopwatch = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo { WaitEvent = new ManualResetEvent(false), IsUpgradeableLock = true, ManagedThreadId = Thread.CurrentThread.ManagedThreadId };

                    m_WaitingUpgradeCount += 1;
                    waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);

                    m_WaitingReadEvent.Reset();
                }


            }


            if (waitTask != null)
            {
                waitTask.WaitEvent.WaitOne();
                waitTask.Dispose();   // release WaitHandle held in WaitEvent
                waitTask = null;

                m_LockObject.EnterUpgradeableReadLock();  // with the upgradable lock in anticipaion of upgrading to a write lock

                if (lockWaitStopwatch != null) { lockWaitStopwatch.Stop(); }

            }


            this.IncrementLockCount();


            if (cSPI.cSPILog.LogIsActive)
            {
                if (TraceWriteLocks || (lockWaitStopwatch != null && lockWaitStopwatch.Elapsed.TotalMilliseconds > 0))
                {
                    cSPI.cSPILog.InsertMsg(string.Format("EnterUpgradeableReadLock locked {0}-{1:n0}, LockWait={2}, m_NumActiveLocks={3:n0}",
                                                          this.LockName, this.m_LockId, lockWaitStopwatch == null ? "0.0ms" : SPIBase.FormatDuration(lockWaitStopwatch.Elapsed.TotalMilliseconds), this.m_NumActiveLocks) + Environment.NewLine +
                                            string.Format("    RecursiveReadCount={0:n0}, RecursiveUpgradeCount={1:n0}, RecursiveWriteCount={2:n0}", m_LockObject.RecursiveReadCount, m_LockObject.RecursiveUpgradeCount, m_LockObject.RecursiveWriteCount) + Environment.NewLine +
                                            string.Format("    CurrentReadCount={0:n0}, m_WaitingTasks.Count={1:n0}", m_LockObject.CurrentReadCount, m_WaitingTasks.Count) + Environment.NewLine +
                                            string.Format("    WaitingReadCount={0:n0}, WaitingUpgradeCount={1:n0}, WaitingWriteCount={2:n0}", this.WaitingReadCount, this.WaitingUpgradeCount, this.WaitingWriteCount));
                }

            }

        }


        //
        // Summary:
        //     Tries to enter the lock in read mode.
        //
        // Exceptions:
        //   System.Threading.LockRecursionException:
        //     The System.Threading.ReaderWriterLockSlim.RecursionPolicy property is System.Threading.LockRecursionPolicy.NoRecursion
        //     and the current thread has already entered read mode. -or-The System.Threading.ReaderWriterLockSlim.RecursionPolicy
        //     property is System.Threading.LockRecursionPolicy.NoRecursion, and the current
        //     thread has already entered the lock in write mode.
        //
        //   System.Threading.SynchronizationLockException:
        //     The thread has already entered the lock in a way that requires exclusive access,
        //     such as upgradeable mode.
        //
        //   System.ObjectDisposedException:
        //     The System.Threading.ReaderWriterLockSlim object has been disposed.

        public void EnterReadLock()
        {

            // This runs before the FIFO checks so the read-lock cap is applied before a reader
            // joins the wait list. It may block on the semaphore with no monitor held.
            WaitOnMaxLocks();

            // do an initial non-blocking attempt to enter read lock to account for scenarios where the lock is not held

            Stopwatch lockWaitStopwatch = null;
            WaitTaskInfo waitTask = null;

            lock (this.m_WaitingTasks)
            {
                if (m_WaitingTasks.Count > 0 || m_WaitingWriteCount > 0 || m_WaitingUpgradeCount > 0)     // will block read lock if tasks are waiting - this is probably more restrictive than it needs to be
                {
                    // A thread that already holds any mode of the lock re-enters without queuing
                    // so that recursive reads cannot deadlock behind its own queued waiters.
                    if (!m_LockObject.IsReadLockHeld && !m_LockObject.IsUpgradeableReadLockHeld && !m_LockObject.IsWriteLockHeld)
                    {

                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("Waiting for ReadLock {0}-{1:n0}, m_WaitingTasks.Count={2:n0}", this.LockName, this.m_LockId, m_WaitingTasks.Count) + Environment.NewLine +
                                                   string.Format("    WaitingReadCount={0:n0}, WaitingUpgradeCount={1:n0}, WaitingWriteCount={2:n0}",
                                                                 this.WaitingReadCount, this.WaitingUpgradeCount, this.WaitingWriteCount) + this.AddCaller());


                        lockWaitStopwatch = Stopwatch.StartNew();
                        waitTask = new WaitTaskInfo { WaitEvent = null, ManagedThreadId = 0 };

                        // Only one read entry is ever queued. Later readers reuse it and block on
                        // the same shared m_WaitingReadEvent, so m_WaitingReadCount counts queued
                        // read entries, not waiting threads.
                        if (!m_ReadEventInWaitingTasks)
                        {
                            m_WaitingReadEvent.Reset();
                            m_WaitingReadCount += 1;
                            waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                            m_ReadEventInWaitingTasks = true;
                        }
                    }
                }

                // if initial lock fails start waiting on task because a lock is held
                if (waitTask == null && !m_LockObject.TryEnterReadLock(0))
                {
                    
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("Waiting for ReadLock {0}-{1:n0}, m_WaitingTasks.Count={2:n0}", this.LockName, this.m_LockId, m_WaitingTasks.Count) + this.AddCaller());


                    lockWaitStopwatch = Stopwatch.StartNew();
                    waitTask = new WaitTaskInfo { WaitEvent = null, ManagedThreadId = 0 };

                    if (!m_ReadEventInWaitingTasks)                         // there isn't already WaitEvent == null task in the ManualResetEvent queue
                    {
                        m_WaitingReadEvent.Reset();
                        m_WaitingReadCount += 1;
                        waitTask.WaitListNode = m_WaitingTasks.AddLast(waitTask);
                        m_ReadEventInWaitingTasks = true;
                    }


                }

            }


            if (waitTask != null)
            {
                // Every read waiter blocks on the shared event even when its own waitTask never
                // got a list node. The event is reset when any waiter is queued and set again when
                // the read entry is released.
                m_WaitingReadEvent.WaitOne();

                // The FIFO signal only gives this thread its turn. ReaderWriterLockSlim still
                // decides actual entry, so this call may block again if a writer holds the lock.
                m_LockObject.EnterReadLock();

                lockWaitStopwatch.Stop();

            }


            this.IncrementLockCount();

            if (this.TraceReadLocks || (lockWaitStopwatch != null && lockWaitStopwatch.Elapsed.TotalMilliseconds > 0))
            {
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("EnterReadLock locked {0}-{1:n0}, LockWait={2}, m_NumActiveLocks={3:n0}",
                                                          this.LockName, this.m_LockId, lockWaitStopwatch == null ? "0.0ms" : SPIBase.FormatDuration(lockWaitStopwatch.Elapsed.TotalMilliseconds), this.m_NumActiveLocks) + Environment.NewLine +
                                            string.Format("    RecursiveReadCount={0:n0}, RecursiveUpgradeCount={1:n0}, RecursiveWriteCount={2:n0}", m_LockObject.RecursiveReadCount, m_LockObject.RecursiveUpgradeCount, m_LockObject.RecursiveWriteCount) + Environment.NewLine +
                                            string.Format("    CurrentReadCount={0:n0}, m_WaitingTasks.Count={1:n0}", m_LockObject.CurrentReadCount, m_WaitingTasks.Count) + Environment.NewLine +
                                            string.Format("    WaitingReadCount={0:n0}, WaitingUpgradeCount={1:n0}, WaitingWriteCount={2:n0}", this.WaitingReadCount, this.WaitingUpgradeCount, this.WaitingWriteCount));
                }

            }


        }

        //
        // Summary:
        //     Reduces the recursion count for write mode, and exits write mode if the resulting
        //     count is 0 (zero).
        //
        // Exceptions:
        //   System.Threading.SynchronizationLockException:
        //     The current thread has not entered the lock in write mode.
        //
        //   System.ObjectDisposedException:
        //     The System.Threading.ReaderWriterLockSlim object has been disposed.
        public void ExitWriteLock()
        {

            lock (this.m_LockObject)
            {

                // The count drops on every exit, including nested ones, so a value of 0 means no
                // lock of any mode is held.
                m_NumActiveLocks -= 1;
                if (m_NumActiveLocks == 0) this.OwningManagedThreadId = 0;

                if (cSPI.cSPILog.LogIsActive && TraceWriteLocks)
                {
                    // The hold time is logged only at the outermost write exit. Nested exits log
                    // the recursion counts instead.
                    if (m_LockObject.RecursiveWriteCount <= 1)
                    {
                        m_LockStopwatch.Stop();

                        cSPI.cSPILog.InsertMsg(string.Format("ExitWriteLock {0}-{1:n0}, LockDuration={2}, WaitingReadCount={3:n0}, m_WaitingUpgradeCount={4:n0}, m_WaitingWriteCount={5:n0}",
                                                              this.LockName, this.m_LockId, SPIBase.FormatDuration(m_LockStopwatch.Elapsed), this.WaitingReadCount, m_WaitingUpgradeCount, m_WaitingWriteCount));
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg(string.Format("ExitWriteLock {0}-{1:n0}, m_NumActiveLocks={2:n0}, WaitingReadCount={3:n0}, m_WaitingUpgradeCount={4:n0}, m_WaitingWriteCount={5:n0}",
                                                              this.LockName, this.m_LockId, this.m_NumActiveLocks, this.WaitingReadCount, m_WaitingUpgradeCount, m_WaitingWriteCount) + Environment.NewLine +
                                             string.Format("    RecursiveReadCount={0:n0}, RecursiveUpgradeCount={1:n0}, RecursiveWriteCount={2:n0}", this.RecursiveReadCount, this.RecursiveUpgradeCount, this.RecursiveWriteCount));
                    }
                }

                // free up next waiting task
                lock (this.m_WaitingTasks)
                {
                    if (m_LockObject.RecursiveWriteCount == 1 && !m_LockObject.IsUpgradeableReadLockHeld)
                    {
                        ReleaseNextWaitingTask();
                    }

                    m_LockObject.ExitWriteLock();
                }

            }

        }


        //
        // Summary:
        //     Reduces the recursion count for upgradeable mode, and exits upgradeable mode
        //     if the resulting count is 0 (zero).
        //
        // Exceptions:
        //   System.Threading.SynchronizationLockException:
        //     The current thread has not entered the lock in upgradeable mode.
        //
        //   System.ObjectDisposedException:
        //     The System.Threading.ReaderWriterLockSlim object has been disposed.
        public void ExitUpgradeableReadLock()
        {
            lock (m_LockObject)
            {

                m_NumActiveLocks -= 1;
                if (m_NumActiveLocks == 0) this.OwningManagedThreadId = 0;


                if (cSPI.cSPILog.LogIsActive && TraceWriteLocks)
                {
                    if (m_LockObject.RecursiveUpgradeCount <= 1)
                    {
                        m_LockStopwatch.Stop();

                        cSPI.cSPILog.InsertMsg(string.Format("ExitUpgradeableReadLock {0}-{1:n0}, LockDuration={2}, WaitingReadCount={3:n0}, m_WaitingUpgradeCount={4:n0}, m_WaitingWriteCount={5:n0}",
                                                              this.LockName, this.m_LockId, SPIBase.FormatDuration(m_LockStopwatch.Elapsed), this.WaitingReadCount, m_WaitingUpgradeCount, m_WaitingWriteCount) + Environment.NewLine +
                                             string.Format("    m_WaitingTasks.Count={0:n0}, CurrentReadCount={1:n0}, m_ReadEventInWaitingTasks={2}, m_NumActiveLocks={3:n0}", m_WaitingTasks.Count, m_LockObject.CurrentReadCount, m_ReadEventInWaitingTasks, m_NumActiveLocks));
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg(string.Format("ExitUpgradeableReadLock {0}-{1:n0}, WaitingReadCount={2:n0}, m_WaitingUpgradeCount={3:n0}, m_WaitingWriteCount={4:n0}",
                                                              this.LockName, this.m_LockId, this.WaitingReadCount, m_WaitingUpgradeCount, m_WaitingWriteCount) + Environment.NewLine +
                                             string.Format("    RecursiveReadCount={0:n0}, RecursiveUpgradeCount={1:n0}, RecursiveWriteCount={2:n0}", m_LockObject.RecursiveReadCount, m_LockObject.RecursiveUpgradeCount, m_LockObject.RecursiveWriteCount) + Environment.NewLine +
                                             string.Format("    m_WaitingTasks.Count={0:n0}, CurrentReadCount={1:n0}, m_ReadEventInWaitingTasks={2}, m_NumActiveLocks={3:n0}", m_WaitingTasks.Count, m_LockObject.CurrentReadCount, m_ReadEventInWaitingTasks, m_NumActiveLocks));
                    }
                }

                // free up next waiting task
                lock (this.m_WaitingTasks)
                {
                    m_UpgradeLockOwnerId = 0;
                    if (m_LockObject.CurrentReadCount <= 1 || m_ReadEventInWaitingTasks) // okay to release next task
                    {
                        // Nested upgradeable exits do not release a waiter; only the outermost one
                        // does.
                        if (m_LockObject.RecursiveUpgradeCount == 1)
                        {
                            ReleaseNextWaitingTask();
                        }
                    }


                    m_LockObject.ExitUpgradeableReadLock();
                }

            }

        }


        //
        // Summary:
        //     Reduces the recursion count for read mode, and exits read mode if the resulting
        //     count is 0 (zero).
        //
        // Exceptions:
        //   System.Threading.SynchronizationLockException:
        //     The current thread has not entered the lock in read mode.
        //
        //   System.ObjectDisposedException:
        //     The System.Threading.ReaderWriterLockSlim object has been disposed.
        public void ExitReadLock()
        {
            lock (m_LockObject)
            {

                m_NumActiveLocks -= 1;
                if (m_NumActiveLocks == 0) this.OwningManagedThreadId = 0;


                if (cSPI.cSPILog.LogIsActive && TraceReadLocks)
                {
                    if (m_LockObject.RecursiveReadCount <= 1)
                    {
                        m_LockStopwatch.Stop();

                        cSPI.cSPILog.InsertMsg(string.Format("ExitReadLock {0}-{1:n0}, LockDuration={2}, WaitingReadCount={3:n0}, m_WaitingUpgradeCount={4:n0}, m_WaitingWriteCount={5:n0}",
                                                              this.LockName, this.m_LockId, SPIBase.FormatDuration(m_LockStopwatch.Elapsed), this.WaitingReadCount, m_WaitingUpgradeCount, m_WaitingWriteCount) + Environment.NewLine +
                                                               string.Format("    m_WaitingTasks.Count={0:n0}, CurrentReadCount={1:n0}, m_ReadEventInWaitingTasks={2}, m_NumActiveLocks={3:n0}", m_WaitingTasks.Count, m_LockObject.CurrentReadCount, m_ReadEventInWaitingTasks, m_NumActiveLocks));
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg(string.Format("ExitReadLock {0}-{1:n0}, WaitingReadCount={2:n0}, m_WaitingUpgradeCount={3:n0}, m_WaitingWriteCount={4:n0}",
                                                              this.LockName, this.m_LockId, this.WaitingReadCount, m_WaitingUpgradeCount, m_WaitingWriteCount) + Environment.NewLine +
                                             string.Format("    RecursiveReadCount={0:n0}, RecursiveUpgradeCount={1:n0}, RecursiveWriteCount={2:n0}", m_LockObject.RecursiveReadCount, m_LockObject.RecursiveUpgradeCount, m_LockObject.RecursiveWriteCount) + Environment.NewLine +
                                             string.Format("    m_WaitingTasks.Count={0:n0}, CurrentReadCount={1:n0}, m_ReadEventInWaitingTasks={2}, m_NumActiveLocks={3:n0}", m_WaitingTasks.Count, m_LockObject.CurrentReadCount, m_ReadEventInWaitingTasks, m_NumActiveLocks));
                    }
                }

                // The next waiter is released only by the last reader out, or when a read entry is
                // queued. This stops every exiting reader from waking a writer while other readers
                // still hold the lock.
                lock (this.m_WaitingTasks)
                {
                    if (m_LockObject.CurrentReadCount <= 1 || m_ReadEventInWaitingTasks) // okay to call ReleaseNextWaitingTask
                    {
                        if (m_LockObject.RecursiveReadCount <= 1)
                        {
                            ReleaseNextWaitingTask();
                        }
                    }

                    // The release happens before the underlying exit, while the monitor is still held,
                    // so the woken thread's EnterXxx call is what actually waits for this exit.
                    m_LockObject.ExitReadLock();
                }

                // Each exit either releases a semaphore slot or pays back one skipped Wait, so
                // Release calls never exceed the Wait calls that were made.
                if (m_NumThrottleSkips == 0)
                {
                    m_ThrottleReadLocks.Release();
                }
                else
                {
                    this.m_NumThrottleSkips--;
                }

            }

        }

        #endregion    // ReaderWriterLockSlim API


        private string AddCaller()
        {
            string s;


            if (DisplayCaller)
            {
                s = ", " + SPIBase.StackFrame(true, 3);
                // When the caller is a wrapper method, the frame one level higher is shown, so the
                // log names the real call site.
                if (s.Contains("MELRADEXReaderWriterWait"))
                {
                    s = ", " + SPIBase.StackFrame(true, 4);
                }
            }
            else
            {
                s = "";
            }


            return s;

        }


        // Wake up the next waiting task
        // assumes m_WaitingTasks is a FIFO queue
        private void ReleaseNextWaitingTask()
        {

            lock (this.m_WaitingTasks)
            {
                if (m_WaitingTasks.Count == 0) return;

                for (LinkedListNode<WaitTaskInfo> node = m_WaitingTasks.First; node != null; node = node.Next)
                {
                    WaitTaskInfo waitTask = node.Value;

                    if (m_UpgradeLockOwnerId != 0 && waitTask.ManagedThreadId != m_UpgradeLockOwnerId && waitTask.WaitEvent != null) // ignore all task trying to lock untill exit of threadId that owns upgrade
                    {
                        continue;
                    }


                    // remove from linked list
                    m_WaitingTasks.Remove(node);                      // LinkedListNode.Remove is a 0(1) operatoin

                    // A null WaitEvent marks the single shared read entry. Setting
                    // m_WaitingReadEvent wakes every thread blocked in EnterReadLock at once, not
                    // just one.
                    if (waitTask.WaitEvent == null)
                    {
                        // set flags before setting the read event to ensure count variables are correct - see .EnterReadLock
                        m_WaitingReadCount -= 1;
                        // These are cleared before the Set so that a reader arriving right after
                        // the wake-up adds a fresh read entry instead of counting on one that has
                        // already been removed.
                        m_ReadEventInWaitingTasks = false;

                        this.m_WaitingReadEvent.Set();
                    }
                    else
                    {
                        if (waitTask.IsWriteLock)
                        {
                            m_WaitingWriteCount -= 1;
                        }
                        else if (waitTask.IsUpgradeableLock)
                        {
                            m_WaitingUpgradeCount -= 1;
                            // Recording the thread that gets the upgradeable lock makes later
                            // releases skip other write and upgrade waiters until
                            // ExitUpgradeableReadLock resets this id to 0.
                            m_UpgradeLockOwnerId = waitTask.ManagedThreadId;
                        }
                        waitTask.WaitEvent.Set();       // Signal the next task to lock
                    }


                    if (cSPI.cSPILog.LogIsActive)
                    {
                        if (waitTask.WaitEvent == null)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("{0} {1}-{2} released task for Read, m_WaitingTasks.Count={3:n0}", "ReleaseNextWaitingTask", this.LockName, this.m_LockId, this.m_WaitingTasks.Count));
                        }
                        else if (waitTask.IsWriteLock)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("{0} {1}-{2} released task for Write, ThreadId={3}, m_WaitingTasks.Count={4:n0}", "ReleaseNextWaitingTask", this.LockName, this.m_LockId, waitTask.ManagedThreadId, this.m_WaitingTasks.Count));
                        }
                        else /* waitTask.IsUpgradeableLock */
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("{0} {1}-{2} released task for Upgradeable, ThreadId={3}, m_WaitingTasks.Count={4:n0}", "ReleaseNextWaitingTask", this.LockName, this.m_LockId, waitTask.ManagedThreadId, this.m_WaitingTasks.Count));
                        }
                    }


                    break;

                }

            }

        }



        public MELRADEXFifoLock(string LockName)
        {

            m_LockObject = new ReaderWriterLockSlim();

            this.LockName = LockName;

            m_MaxReadLocks = s_DefaultMaxReadLocks;
            // The default cap applies, so at most s_DefaultMaxReadLocks first-level read locks are
            // held at once.
            m_ThrottleReadLocks = new SemaphoreSlim(s_DefaultMaxReadLocks, s_DefaultMaxReadLocks);
        }


        public MELRADEXFifoLock(string LockName, System.Threading.LockRecursionPolicy recursionPolicy)
        {

            m_LockObject = new ReaderWriterLockSlim(recursionPolicy);

            this.LockName = LockName;

            m_MaxReadLocks = s_DefaultMaxReadLocks;
            m_ThrottleReadLocks = new SemaphoreSlim(s_DefaultMaxReadLocks, s_DefaultMaxReadLocks);
        }


        public MELRADEXFifoLock(string LockName, System.Threading.LockRecursionPolicy recursionPolicy, bool UseGlobalLockId)
        {

            m_LockObject = new ReaderWriterLockSlim(recursionPolicy);

            this.LockName = LockName;

            this.m_UseGlobalLockId = UseGlobalLockId;
            // With a global id, the starting id is taken from the shared counter, so ids stay
            // unique across every instance that uses it.
            if (this.m_UseGlobalLockId) { m_LockId = Interlocked.Increment(ref MELRADEXFifoLock.s_GlobalLockId); }


            m_MaxReadLocks = s_DefaultMaxReadLocks;
            m_ThrottleReadLocks = new SemaphoreSlim(s_DefaultMaxReadLocks, s_DefaultMaxReadLocks);
        }


        // Full Constructor
        public MELRADEXFifoLock(string LockName, System.Threading.LockRecursionPolicy recursionPolicy, bool UseGlobalLockId, int MaxReadLocks)
        {

            m_LockObject = new ReaderWriterLockSlim(recursionPolicy);

            this.LockName = LockName;

            this.m_UseGlobalLockId = UseGlobalLockId;
            if (this.m_UseGlobalLockId) { m_LockId = Interlocked.Increment(ref MELRADEXFifoLock.s_GlobalLockId); }


            m_MaxReadLocks = MaxReadLocks;
            // MaxReadLocks is used as both the initial and the maximum count, so it must be at
            // least 1. Zero would make every first-level read lock block forever, and a negative
            // value throws.
            m_ThrottleReadLocks = new SemaphoreSlim(MaxReadLocks, MaxReadLocks);
        }



        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (m_LockStopwatch != null && m_LockStopwatch.IsRunning)
                    {
                        m_LockStopwatch.Stop();
                        m_LockStopwatch = null;
                    }

                    if (m_WaitingTasks != null)
                    {
                        lock (m_WaitingTasks)
                        {
                            // The list is copied before the loop so the wait entries can be
                            // disposed while iterating. Disposing closes their events, so a thread
                            // still blocked on one of them is not woken by this.
                            foreach (WaitTaskInfo waitTask in new List<WaitTaskInfo>(m_WaitingTasks))
                            {
                                waitTask.Dispose();
                            }
                        }
                    }


                    // The slim lock is disposed after the queued waiters' events are disposed.
                    if (m_LockObject != null)
                    {
                        m_LockObject.Dispose();
                        m_LockObject = null;
                    }
                    if (this.m_WaitingReadEvent != null)
                    {
                        m_WaitingReadEvent.Dispose();
                        this.m_WaitingReadEvent = null;
                    }
                }

            }
            // This is set even when disposing is false, so a later Dispose(true) does nothing.
            disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion



    }


}
