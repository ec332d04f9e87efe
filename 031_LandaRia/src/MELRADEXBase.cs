using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace LandaRia
{
    /// <summary>
    /// Basic .Net version of MELRADEX Base and Wrap-Trace 
    /// </summary>

    public partial class SPIBase : System.IDisposable
    {
        private const string ModuleName = "MELRADEXBase";

        public readonly Guid InstanceId = Guid.NewGuid();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern int GetCurrentThreadId();


        public SPIBase(string ProductName, ProductIds ProductId, string ProductVersion, string AssemblyVersion, bool HasUserInterface = true, SPIProgramIds ProgramId = SPIProgramIds.Unknown)
        {
            m_ProductName = ProductName;
            _ProductId = ProductId;
            _SPIProgramId = ProgramId;
            m_ProductVersion = ProductVersion;
            m_AssemblyVersion = AssemblyVersion;
            m_NoUserInterface = !HasUserInterface;

            try
            {
                SPIAppCancelToken = SPIAppCancelSource.Token;
                // Falls back to "MELRADEX" when the main module cannot be read or the file name
                // has no dot (LastIndexOf returns -1 and Substring throws).
                m_ProgramName = SPI_GetFileFromPath(Process.GetCurrentProcess().MainModule.FileName);
                m_ProgramName = m_ProgramName.Substring(0, m_ProgramName.LastIndexOf('.'));
            }
            catch (Exception)
            {
                m_ProgramName = "MELRADEX";
            }

            // The first instance created before common initialization becomes the shared instance
            // used by static helpers.
            if (!SPIBaseSource.IsSPICommonInitialized)
                SPIBaseSource.cSPI = this;

            SPIBaseSource.SPI_MsgToken(14194554857475423291ul, true);

            try
            {
                // Process-wide exception hooks are attached only from a foreground thread named
                // "Main Thread", so secondary instances do not register duplicate handlers.
                if (Thread.CurrentThread.Name == "Main Thread" && !Thread.CurrentThread.IsBackground)
                {
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
                    TaskScheduler.UnobservedTaskException += HandleUnobserveredTaskExceptions;
                    // Records the subscription so Dispose knows to detach both handlers.
                    m_TrappingUnhandledExceptions = true;
                }

                // Failures here are swallowed so that a tracing problem never prevents
                // construction.
                TraceDLLVersion();
            }
            catch (Exception)
            {
            }
        }


        // AppDomain level unhandled exception handler 
        [SecurityCritical]
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Records the failure as an application-level exception before the process may
            // terminate.
            this.SPI_ErrAttach(0, $"Unhandled Exception, IsTerminating={args.IsTerminating}", false, -1, false, SPIBase.EventSeverity.Event_AppFail, SPIBase.EventCategory.Exception, (Exception)args.ExceptionObject);
            // Dumps buffered trace lines from all task logs while the process is still running.
            this.DumpWrapTracesForAllTasks();
        }

        private void HandleUnobserveredTaskExceptions(object sender, UnobservedTaskExceptionEventArgs args)
        {
            try
            {
                // Marking the exception observed first keeps the runtime from escalating it even
                // if the logging below throws.
                args.SetObserved();

                this.SPI_ErrAttach(0, $"UnobservedTaskException caught. ", false, -1, false, SPIBase.EventSeverity.Event_AppFail, SPIBase.EventCategory.Exception, args.Exception);
                // Flushes every task's wrap trace so the lines leading up to the failure reach the
                // log files.
                this.DumpWrapTracesForAllTasks();
            }
            catch (System.Exception)
            { }
        }
    }
}
