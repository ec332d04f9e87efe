using System.Windows;

namespace MFTEntStatus
{
    /// <summary>
    /// Interaction logic for App.xaml: the application opens EnterpriseStatus at start-up, which
    /// creates the shared SPIBase and the theme and runs AppInitialize.
    /// </summary>
    public partial class App : Application
    {
    }
}
