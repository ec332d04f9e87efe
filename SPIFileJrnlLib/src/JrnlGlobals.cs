using SPIStdBaseWLib;

namespace SPIFileJrnlLib
{
    /// <summary>
    /// Values shared by the journal service's classes.
    /// </summary>
    internal static class JrnlGlobals
    {
        internal static SPIBaseW g_cSPIW;                                       // SPIBaseW of the hosting program.
    }
}
