using System;
using JalmeDor;

namespace BraleLix
{
    /// <summary>
    /// SPIC Communicator set interface
    /// </summary>
    public interface ISPICommunicatorSet : IDisposable
    {
        void ListenForAnnouncements();
        /// <summary>
        /// Returns a bool telling whether the file-I/O response was saved.
        /// </summary>
        bool SaveFileIOResponse(FileTaskRequest Response);
    }
}
