using System;
using System.Collections.Generic;
using System.Security.Principal;
using LandaRia;

namespace GalveZo
{
    /// <summary>
    /// The file I/O service's state of one job: its transfer limits, credentials and the time it
    /// was last used.
    /// </summary>
    internal class JobStateItem : IDisposable
    {
        private bool m_Disposed;

        internal JobStateItem(Guid JobId)
        {
            this.JobId = JobId;
            LastJobReference = DateTime.UtcNow;
        }

        internal Guid JobId { get; }
        internal Guid JobKey { get; set; }
        internal string JobDisplayId { get; set; }
        internal int MaxDataBlocksize { get; set; }
        internal int MaxNetLoad { get; set; }                                   // Percent of the network the job may use.
        internal int PeakBandwidth { get; set; }                                // K/Sec, 0 for no limit.
        internal DateTime LastJobReference { get; set; }
        internal bool TraceRequestReceived { get; set; }
        internal bool AllowAsync { get; set; } = true;                          // Blocks may be sent before earlier ones are acknowledged.
        internal bool HasUNCConnections { get; set; }
        internal bool UseWindowsCredential { get; set; }
        internal bool UseLocalSystemCredential { get; set; } = true;
        internal WindowsIdentity WinId { get; set; }                            // Caller's identity when the job uses its Windows credential.
        internal SPIException CancelException { get; set; }                     // Passed on to the job's requests once it is cancelled.
        internal int NumActiveFileIOClasses;                                    // FileIOItems open for the job.
        internal Dictionary<Guid, string> BusyCopyActions { get; } = new Dictionary<Guid, string>();   // Copies in progress, by request id.

        public override string ToString()
        {
            return string.Format("JobStateItem JobDisplayId={0}, JobId={1}, JobKey={2}, MaxDataBlocksize={3:n0}, MaxNetLoad={4}%, PeakBandwidth={5:n0}",
                JobDisplayId, JobId, JobKey, MaxDataBlocksize, MaxNetLoad, PeakBandwidth);
        }

        /// <summary>
        /// Ends the job's file tasks and copy block tasks and drops its identity.
        /// </summary>
        internal void DisposeJobState()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            FileIOGlobals.g_cFileIOService.TerminateFileTasksForJob(this);
            FileIOGlobals.g_cFileIOService.TerminateCopyBlockTasksForJob(this, Guid.Empty);
            if (WinId != null)
            {
                WinId.Dispose();
                WinId = null;
            }
        }

        public void Dispose()
        {
            DisposeJobState();
        }
    }
}
