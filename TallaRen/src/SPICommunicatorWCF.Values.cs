using JalmeDor;

namespace TallaRen
{
    public partial class SPICommunicatorWCF
    {
        /// <summary>Connection status bits the file I/O callbacks test.</summary>
        internal static class ConnectionStatusValues
        {
            /// <summary>The agent reports a path it cannot write fast: file copies are delayed.</summary>
            internal const ConnectionStatus.ConnectionStatuses sa_BadPath = ConnectionStatus.ConnectionStatuses.DelayFileCopies;
        }
    }
}

namespace LandaRia
{
    /// <summary>Descriptions passed with asserted errors.</summary>
    internal static class MELRADEXStd
    {
        internal const string ProgramError = "";
    }
}
