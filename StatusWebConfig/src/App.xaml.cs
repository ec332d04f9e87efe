using System.Windows;

namespace StatusWebConfig
{
    /// <summary>
    /// Interaction logic for App.xaml: the application opens MainWindow at start-up, which creates
    /// the shared SPIBase, the theme and, once loaded, the configuration and the StatusMon.
    /// </summary>
    public partial class App : Application
    {
    }
}
