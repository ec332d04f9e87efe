using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LandaRia;

namespace SPIStdBaseWLib
{
    /// <summary>
    /// Windows helpers that go beside SPIBase: the event log, UNC paths, unmanaged memory, the
    /// high resolution timer and the user and machine names written to AlterUser columns.
    /// Off Windows each call falls back to what the platform has.
    /// </summary>
    public class SPIBaseW : IDisposable
    {
        private SPIBase m_cSPI;

        public SPIBaseW(SPIBase clsSPI)
        {
            m_cSPI = clsSPI;
        }

        /// <summary>
        /// The current user and the local computer, as "DOMAIN\User on COMPUTER".
        /// </summary>
        public static string UserAndMachineNames
        {
            get { return Environment.UserDomainName + "\\" + Environment.UserName + " on " + MachineName.LocalMachine.ComputerName; }
        }

        /// <summary>
        /// Milliseconds from the high resolution performance counter. Only differences between
        /// two readings mean anything.
        /// </summary>
        public static double HighResTimer()
        {
            return Stopwatch.GetTimestamp() * 1000.0d / Stopwatch.Frequency;
        }

        /// <summary>
        /// The system's text for a Win32 error code; SPIBase decodes it. It takes a long so that a
        /// file importing both SPIBase and SPIBaseW statically calls SPIBase's int form.
        /// </summary>
        public static string DecodeAPIError(long APIErrorCode)
        {
            return SPIBase.DecodeAPIError(unchecked((int)APIErrorCode));
        }

        /// <summary>
        /// Waits Milliseconds (fractions too): sleeps the whole milliseconds but the last, then
        /// waits out the rest on the high resolution timer. Alertable gives up the time slice
        /// while waiting out the rest; otherwise it spins.
        /// </summary>
        public static void SleepHighRes(double Milliseconds, bool Alertable)
        {
            if (Milliseconds <= 0)
                return;
            double EndTime = HighResTimer() + Milliseconds;
            if (Milliseconds >= 2)
                Thread.Sleep((int)Milliseconds - 1);
            while (HighResTimer() < EndTime)
            {
                if (Alertable)
                    Thread.Sleep(0);
                else
                    Thread.SpinWait(20);
            }
        }

        /// <summary>
        /// Writes the message to the Application event log through SPIBase. Returns false when
        /// it could not be written.
        /// </summary>
        public bool SPI_LogEvent(string LogMessage, EventLogEntryType EventType, int EventID = 0)
        {
            try
            {
                m_cSPI.SPI_LogEvent(LogMessage, EventType, EventID);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A path on a mapped drive ("X:\dir") as its UNC path ("\\server\share\dir"). Any other
        /// path, or a drive that is not mapped, is returned unchanged.
        /// </summary>
        public string MELRADEX_UNCPath(string Path)
        {
            if (!SPIBase.IsWindows || (Path ?? "").Length < 2 || Path[1] != ':')
                return Path;
            var RemoteName = new StringBuilder(1024);
            int Length = RemoteName.Capacity;
            if (WNetGetConnection(Path.Substring(0, 2), RemoteName, ref Length) != 0)
                return Path;
            return RemoteName.ToString() + Path.Substring(2);
        }

        /// <summary>
        /// Allocates Size bytes of unmanaged memory; free it with MELRADEX_MemoryFree.
        /// </summary>
        public IntPtr MELRADEX_MemoryAllocate(int Size)
        {
            return Marshal.AllocHGlobal(Size);
        }

        /// <summary>
        /// Frees memory from MELRADEX_MemoryAllocate and sets the pointer to zero.
        /// </summary>
        public void MELRADEX_MemoryFree(ref IntPtr Memory)
        {
            if (Memory != IntPtr.Zero)
                Marshal.FreeHGlobal(Memory);
            Memory = IntPtr.Zero;
        }

        /// <summary>
        /// True when this computer's operating system is not a server edition.
        /// </summary>
        public bool IsWorkstation
        {
            get { return !SPIBase.IsServer; }
        }

        public void Dispose()
        {
            m_cSPI = null;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string LocalName, StringBuilder RemoteName, ref int Length);
    }
}
