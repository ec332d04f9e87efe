using System;
using System.Threading;
using static LandaRia.SPIBaseSource;

namespace LandaRia
{
    /// <summary>
    /// A named mutex whose waits are traced: a wait that does not get the mutex at once is logged
    /// with MutexName when the trace is active.
    /// </summary>
    public class MELRADEXMutexTraced : IDisposable
    {
        private readonly Mutex m_Mutex;

        public string MutexName { get; set; }

        public MELRADEXMutexTraced(string MutexName, bool InitiallyOwned = false)
        {
            this.MutexName = MutexName;
            m_Mutex = new Mutex(InitiallyOwned);
        }

        public bool WaitOne()
        {
            return WaitOne(Timeout.Infinite);
        }

        public bool WaitOne(int MillisecondsTimeout)
        {
            if (m_Mutex.WaitOne(0))
            {
                return true;
            }
            if (cSPI.cSPILog.LogIsActive)
            {
                cSPI.cSPILog.InsertMsg($"Waiting for mutex {MutexName}, Timeout={MillisecondsTimeout}", true);
            }
            bool Acquired = m_Mutex.WaitOne(MillisecondsTimeout);
            if (!Acquired && cSPI.cSPILog.LogIsActive)
            {
                cSPI.cSPILog.InsertMsg($"Timed out waiting for mutex {MutexName}", true);
            }
            return Acquired;
        }

        public void ReleaseMutex()
        {
            m_Mutex.ReleaseMutex();
        }

        public void Dispose()
        {
            m_Mutex.Dispose();
        }
    }

    /// <summary>
    /// Holds a mutex for a using block: waits in the constructor and releases in Dispose.
    /// </summary>
    public class SPIMutexWait : IDisposable
    {
        private readonly Mutex m_Mutex;
        private readonly MELRADEXMutexTraced m_MutexTraced;

        public SPIMutexWait(Mutex Mutex)
        {
            m_Mutex = Mutex;
            m_Mutex.WaitOne();
        }

        public SPIMutexWait(MELRADEXMutexTraced Mutex)
        {
            m_MutexTraced = Mutex;
            m_MutexTraced.WaitOne();
        }

        public void Dispose()
        {
            m_Mutex?.ReleaseMutex();
            m_MutexTraced?.ReleaseMutex();
        }
    }

    /// <summary>
    /// A named reader/writer lock: the MELRADEXFifoLock, which grants the lock in arrival order.
    /// </summary>
    public class SPIReaderWriterLockSlim : MELRADEXFifoLock
    {
        public SPIReaderWriterLockSlim(string LockName, LockRecursionPolicy recursionPolicy)
            : base(LockName, recursionPolicy)
        {
        }

        public SPIReaderWriterWait CreateReadLock() => SPIReaderWriterWait.CreateReadLock(this);

        public SPIReaderWriterWait CreateWriteLock() => SPIReaderWriterWait.CreateWriteLock(this);
    }

    /// <summary>
    /// Holds a read or write lock of a MELRADEXFifoLock for a using block.
    /// </summary>
    public class SPIReaderWriterWait : IDisposable
    {
        private readonly MELRADEXFifoLock m_Lock;
        private readonly bool m_IsWriteLock;

        private SPIReaderWriterWait(MELRADEXFifoLock Lock, bool IsWriteLock)
        {
            m_Lock = Lock;
            m_IsWriteLock = IsWriteLock;
            if (IsWriteLock)
            {
                Lock.EnterWriteLock();
            }
            else
            {
                Lock.EnterReadLock();
            }
        }

        public static SPIReaderWriterWait CreateReadLock(MELRADEXFifoLock Lock)
        {
            return new SPIReaderWriterWait(Lock, false);
        }

        public static SPIReaderWriterWait CreateWriteLock(MELRADEXFifoLock Lock)
        {
            return new SPIReaderWriterWait(Lock, true);
        }

        public void Dispose()
        {
            if (m_IsWriteLock)
            {
                m_Lock.ExitWriteLock();
            }
            else
            {
                m_Lock.ExitReadLock();
            }
        }
    }
}
