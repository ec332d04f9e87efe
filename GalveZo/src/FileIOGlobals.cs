using SPIStdBaseWLib;

namespace GalveZo
{
    /// <summary>
    /// Values shared by the file I/O service's classes.
    /// </summary>
    internal static class FileIOGlobals
    {
        internal static FileIOService g_cFileIOService;                         // The running file I/O service.
        internal static string g_ServiceLogTaskId;                              // Log task id of the service itself.
        internal static SPIBaseW g_cBaseW;                                      // SPIBaseW of the hosting program.
        internal static MELRADEXVssLibInterface.SPIVSS g_cVssFunctions;         // Shadow copy functions, when started.
    }
}
