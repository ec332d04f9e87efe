namespace MFTDbHubLib
{
    /// <summary>
    /// The method-bracket trace calls of SetHubIdForNewDatabaseAsync: Start/Stop pair one SPIEnter
    /// with one SPIExit, SpiLogMsg writes a trace line while the log is active.
    /// </summary>
    public partial class MFTDbHub
    {
        private enum Level { LogT, Trce }

        private int m_SpiExecRoutineIdx;

        private void SpiExecMethodStart(string RoutineName) => m_SpiExecRoutineIdx = SPIBaseSource.cSPI.SPIEnter(RoutineName);

        private void SpiExecMethodStop() => SPIBaseSource.cSPI.SPIExit(m_SpiExecRoutineIdx);

        private void SpiLogMsg(Level Category, string Msg, Level Detail)
        {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(Msg, true, true);
        }
    }
}
