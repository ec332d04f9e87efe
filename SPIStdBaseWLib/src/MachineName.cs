using System;
using LandaRia;

namespace SPIStdBaseWLib
{
    /// <summary>
    /// A computer's name as connections and messages use it: "\\" prefixes are dropped and
    /// "." or "localhost" stand for this computer. LocalMachine is this computer.
    /// </summary>
    public class MachineName
    {
        private static MachineName s_LocalMachine;

        public MachineName(string Name)
        {
            Name = (Name ?? "").Trim().TrimStart('\\');
            if (Name == "." || string.Equals(Name, "localhost", StringComparison.OrdinalIgnoreCase))
                Name = LocalMachineName;
            ComputerName = Name;
            ComputerNameUpper = Name.ToUpperInvariant();
        }

        public string ComputerName { get; }

        public string ComputerNameUpper { get; }

        /// <summary>
        /// The name shown in messages.
        /// </summary>
        public string DisplayName
        {
            get { return ComputerName; }
        }

        public static MachineName LocalMachine
        {
            get { return s_LocalMachine ?? (s_LocalMachine = new MachineName(LocalMachineName)); }
        }

        /// <summary>
        /// The physical host name of this computer (SPIBase's on Windows).
        /// </summary>
        public static string LocalMachineName
        {
            get { return SPIBase.IsWindows ? SPIBase.LocalMachineName : Environment.MachineName; }
        }

        /// <summary>
        /// The cluster's host name, or "" when this computer is not in a cluster.
        /// </summary>
        public static string LocalMachineClusterName
        {
            get { return SPIBase.IsWindows ? SPIBase.LocalMachineClusterName : ""; }
        }
    }
}
