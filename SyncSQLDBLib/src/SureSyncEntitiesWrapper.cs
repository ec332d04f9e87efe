/*
 * Wraps a SureSyncEntities context so its life is traced and counted. The constructor opens an SPI
 * enter trace tagged with a per-instance sequence number, creates the context, and raises a
 * process-wide live count and its peak. Dispose lowers the count, disposes the context, logs both
 * counts when logging is active, and closes the trace using the routine index saved at
 * construction.
 */
using System;

namespace SyncSQLDBLib
{
    public class SureSyncEntitiesWrapper : System.IDisposable
    {
        private static int _NumActiveContexts = 0;
        private static int _MaxNumActiveContexts = 0;

        public static int NumActiveContexts
        {
            get => _NumActiveContexts;
        }
        public static int MaxNumActiveContexts
        {
            get => _MaxNumActiveContexts;
        }

        private SureSyncEntities _SureSyncEntities;
        public SureSyncEntities SureSyncEntities
        {
            get => _SureSyncEntities;
        }

        private int m_RoutineIdx;
        public SureSyncEntitiesWrapper(string ConnectionString)
        {
            // Interlocked gives each wrapper a distinct number, so the third wrapper traces as
            // SureSyncEntitiesWrapper.3.
            int iInstance = System.Threading.Interlocked.Increment(ref s_InstanceCount);
            m_RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                string.Format("SureSyncEntitiesWrapper.{0}", iInstance),
                LandaRia.SPIBase.EnterExitTraceLevels.eetNormal);

            _SureSyncEntities = new SureSyncEntities(ConnectionString);
            System.Threading.Interlocked.Increment(ref _NumActiveContexts);

            // Keeps the highest live count seen: with 4 live contexts and a peak of 3, the peak
            // becomes 4.
            if (_NumActiveContexts > _MaxNumActiveContexts)
            {
                _MaxNumActiveContexts = _NumActiveContexts;
            }
        }

        private static int s_InstanceCount;
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Together with disposedValue, this lets one wrapper lower the live count only
                    // once, even if Dispose is called again.
                    if (_SureSyncEntities != null)
                    {
                        System.Threading.Interlocked.Decrement(ref _NumActiveContexts);

                        SureSyncEntities.Dispose();
                        _SureSyncEntities = null;

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"Disposed SureSyncEntitiesWrapper. " +
                                $"NumActiveContexts={NumActiveContexts:n0}, MaxNumActiveContexts={MaxNumActiveContexts:n0}", true, true);
                        }

                        // Pairs with the SPIEnter from the constructor through m_RoutineIdx, and
                        // runs only on the disposing path.
                        SPIBaseSource.cSPI.SPIExit(m_RoutineIdx);
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
