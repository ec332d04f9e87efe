/*
 * Keeps a second copy of this program from running beside the first in the same Windows session.
 * At startup it polls for another process with the same name and session, waits up to about five
 * seconds for it to exit, and shuts down instead if that process is still there; on exit it
 * releases the hub.
 */
using System;
using System.Windows;

namespace MFTUtil
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class Application : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DateTime Expires = DateTime.UtcNow.AddSeconds(5);
            var Me = System.Diagnostics.Process.GetCurrentProcess();
            while (true)
            {
                bool Waited = false;
                foreach (var p in System.Diagnostics.Process.GetProcessesByName(Me.ProcessName))
                {
                    if ((p.Id != Me.Id) && (p.SessionId == Me.SessionId))
                        if (DateTime.UtcNow < Expires)
                        {
                            System.Threading.Thread.Sleep(1000);
                            Waited = true;
                            // Breaking out after one sleep rescans the whole process list, because
                            // the other instance may have exited in the meantime.
                            break;
                        }
                        else
                        {
                            // The deadline passed with a peer still running, so the program shuts
                            // down and returns before base.OnStartup, and the base startup never
                            // runs.
                            Current.Shutdown();
                            return;
                        }
                }

                if (!Waited)
                    break;
            }
            base.OnStartup(e);
        }

        /// <summary>
        /// Releases the hub that the MFT base database step initialized, if any.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            HubManager.ShutdownHub();
            base.OnExit(e);
        }
    }
 }
