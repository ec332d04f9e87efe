/*
 * Wraps an MftEntities context so each wrapper's lifetime is tracked: construction opens a
 * numbered SPI routine and raises a process-wide count of live contexts and its peak, and disposal
 * reverses both. Dispose must be called to decrement the count, release the context and close the
 * routine.
 */
#nullable enable
using System;
using System.Threading;
using static SPIBaseSource;

namespace MFTDbHubLib
{
    public class MFTEntitiesWrapper : IDisposable
    {
        public static int NumActiveContexts => _NumActiveContexts;
        private static int _NumActiveContexts = 0;

        public static int MaxNumActiveContexts => _MaxNumActiveContexts;
        private static int _MaxNumActiveContexts = 0;

        public MftEntities MFTEntities => _MFTEntities!;
        private MftEntities? _MFTEntities;

        private int m_RoutineIdx;

        private static int s_InstanceCount;

        public MFTEntitiesWrapper(string ConnectionString)
        {
            // Each instance gets a distinct routine name, so the first becomes
            // "MFTEntitiesWrapper.1" and the second "MFTEntitiesWrapper.2".
            var idx = Interlocked.Increment(ref s_InstanceCount);
            m_RoutineIdx = cSPI.SPIEnter($"MFTEntitiesWrapper.{idx}");
            _MFTEntities = new MftEntities(ConnectionString);
            Interlocked.Increment(ref _NumActiveContexts);
            if (_NumActiveContexts > _MaxNumActiveContexts)
            {
                _MaxNumActiveContexts = _NumActiveContexts;
            }
        }

        #region IDisposable Support
        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Guarding on the field, as well as on disposedValue, means a second Dispose
                    // call neither decrements the count twice nor disposes the context again.
                    if (_MFTEntities != null)
                    {
                        Interlocked.Decrement(ref _NumActiveContexts);
                        MFTEntities.Dispose();
                        _MFTEntities = null;
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(
                                $"Disposed MFTEntities. NumActiveContexts={NumActiveContexts:n0}, MaxNumActiveContexts={MaxNumActiveContexts:n0}");
                        }
                        // Closes the routine opened in the constructor, using the index SPIEnter
                        // returned there.
                        cSPI.SPIExit(m_RoutineIdx);
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
