using System;
using System.Windows;

namespace MFTFileStatus
{
    /// <summary>
    /// Interaction logic for App.xaml: the application opens MainWindow at start-up.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow Wnd = new MainWindow();
            try
            {
                Wnd.Show();
            }
            catch (InvalidOperationException)
            {
                // The window closed itself while starting (its initialization failed).
                Shutdown();
            }
        }
    }
}
