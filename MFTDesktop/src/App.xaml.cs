/*
 * Shows a splash image from the constructor while the WPF application starts up.
 */
using System.Windows;

namespace MFTDesktop {

    /// <summary>
    /// Application
    /// </summary>
    public partial class Application : System.Windows.Application {

        public Application() {
            SplashScreen splashScreen = new SplashScreen("mftsplash.png");
            // Passing true makes WPF close the splash automatically once the application has
            // finished loading.
            splashScreen.Show(true);
        }
    }
}
