using System.Windows;

namespace MFTDbUpgrade74
{
    /// <summary>
    /// Interaction logic for App.xaml: the application opens MainWindow at start-up.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
