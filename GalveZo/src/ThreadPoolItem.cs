using System;
using System.Collections.Generic;
using System.Linq;

namespace GalveZo
{
    /// <summary>
    /// The worker of a file task, with the UNC connections its thread made for its job; the
    /// service releases them when the job ends or goes idle.
    /// </summary>
    internal class ThreadPoolItem
    {
        private static readonly List<ThreadPoolItem> s_Items = new List<ThreadPoolItem>();
        private static readonly TimeSpan IdleTime = TimeSpan.FromMinutes(5);    // Job unused this long releases its connections.

        internal ThreadPoolItem(JobStateItem JobState)
        {
            this.JobState = JobState;
            lock (s_Items)
                s_Items.Add(this);
        }

        internal JobStateItem JobState { get; }

        /// <summary>
        /// Ends the workers of these jobs (service shutdown).
        /// </summary>
        internal static void TerminateAllThreads(List<JobStateItem> JobStates)
        {
            foreach (JobStateItem JobState in JobStates)
                ReleaseJobIdThreads(JobState);
        }

        /// <summary>
        /// Releases the connections of jobs not used for a while.
        /// </summary>
        internal static void ReleaseIdleThreads(List<JobStateItem> JobStates)
        {
            foreach (JobStateItem JobState in JobStates.Where(j => DateTime.UtcNow - j.LastJobReference > IdleTime))
            {
                if (JobState.HasUNCConnections)
                    FileIOGlobals.g_cFileIOService.ReleaseUNCThreadConnections(JobState);
            }
        }

        /// <summary>
        /// Drops a job's workers and releases their connections.
        /// </summary>
        internal static void ReleaseJobIdThreads(JobStateItem JobState)
        {
            lock (s_Items)
                s_Items.RemoveAll(i => i.JobState == JobState);
            FileIOGlobals.g_cFileIOService.ReleaseUNCThreadConnections(JobState);
        }
    }
}
