using LandaRia;
using System;
using System.Threading;

#pragma warning disable 458

namespace MFTDbHistoryLib
{
    /// <summary>
    /// Owns one MFTHistoryEntities context from construction until Dispose.
    /// </summary>
    public class MFTHistoryEntitiesWrapper : IDisposable
    {
        #region Public Properties

        public static int NumActiveContexts { get { return _NumActiveContexts; } }

        public static int MaxNumActiveContexts { get { return _MaxNumActiveContexts; } }

        public MFTHistoryEntities MFTHistoryEntities { get { return _MFTEntities; } }

        #endregion

        #region Private Members

        private static int _NumActiveContexts;
        private static int _MaxNumActiveContexts;

        private MFTHistoryEntities _MFTEntities;

        private int m_RoutineIdx;

        private static int s_InstanceCount; /* DEBUG VARIABLE */

        #endregion

        #region Constructor

        public MFTHistoryEntitiesWrapper(string ConnectionString)
        {
            int InstanceNum;

            // Numbers each instance so trace entries differ, e.g. the third wrapper enters as
            // "MFTHistoryEntitiesWrapper.3".
            InstanceNum = Interlocked.Increment(ref s_InstanceCount); /* DEBUG INSTRUMENTATION */

            m_RoutineIdx = SPIBaseSource.cSPI.SPIEnter(string.Format("MFTHistoryEntitiesWrapper.{0}", InstanceNum), SPIBase.EnterExitTraceLevels.Normal); /* DEBUG INSTRUMENTATION */

            _MFTEntities = new MFTHistoryEntities(ConnectionString);

            Interlocked.Increment(ref _NumActiveContexts);  /* DEBUG INSTRUMENTATION
                                                               * NOTE: There's a significant amount of overhead to activating and then
                                                               * deactivating a Microsoft Entity Framework context object. In particular, the
                                                               * act of Inserting/Updating/Deleting a record in a table that has a nested
                                                               * reference to a record in another table triggers a lot of Entity Framework
                                                               * infrastructure stuff.
                                                               * To minimize the amount of this type of infrastructure overhead, we don't
                                                               * dispose of a Microsoft Entity Framework context object that an application
                                                               * needs to do repeated database IP/IU/IP operations; so when we need to do
                                                               * another operation we just re-use that active context object.
                                                               */

            if (_NumActiveContexts > _MaxNumActiveContexts)
            {
                // Keeps the peak number of contexts open at the same time; it never decreases.
                _MaxNumActiveContexts = _NumActiveContexts;
            }
        }

        #endregion

        #region IDisposable Support

        private bool disposedValue; // To detect redundant calls.

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_MFTEntities != null)
                    {
                        // Decremented only while the context is still held, and disposedValue
                        // stops a second call, so each wrapper lowers the count exactly once.
                        Interlocked.Decrement(ref _NumActiveContexts); /* DEBUG INSTRUMENTATION */
                        MFTHistoryEntities.Dispose();
                        // After disposal the MFTHistoryEntities property returns null.
                        _MFTEntities = null;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            // Counts are read after the decrement, so they show the contexts still
                            // open.
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Disposed MFTHistoryEntities. NumActiveContexts={0:n0}, MaxNumActiveContexts={1:n0}", NumActiveContexts, MaxNumActiveContexts), true, true); /* DEBUG INSTRUMENTATION */
                        }
                        // Closes the trace entry opened in the constructor, so the traced routine
                        // spans the wrapper's whole lifetime rather than one call.
                        SPIBaseSource.cSPI.SPIExit(m_RoutineIdx); /* DEBUG INSTRUMENTATION */
                    }
                }
                // Also set when disposing is false, so any later call does nothing.
                disposedValue = true;
            }
        }

        /* This code added to correctly implement the disposable pattern. */
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Disposable Support
    }
}
