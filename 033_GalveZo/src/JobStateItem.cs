using System;

namespace GalveZo
{
    /// <summary>
    /// The file I/O service's state of one job: its file tasks, copy block tasks and statistics.
    /// </summary>
    internal class JobStateItem
    {
        internal JobStateItem(Guid JobId)
        {
            this.JobId = JobId;
        }

        internal Guid JobId { get; }
    }
}
