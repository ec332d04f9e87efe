using Microsoft.Win32;

namespace LandaRia
{
    /// <summary>
    /// Windows version queries; read on Windows only.
    /// </summary>
    internal static class OSVersionHelper
    {
        /// <summary>
        /// True when Windows reports a server installation (InstallationType "Server" or "Server Core").
        /// </summary>
        public static bool IsWindowsServer
        {
            get
            {
                using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    return (Key?.GetValue("InstallationType") as string ?? "").StartsWith("Server");
                }
            }
        }
    }
}
