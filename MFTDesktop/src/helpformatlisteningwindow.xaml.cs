/*
 * WPF window with no logic; its constructor only loads its XAML-defined layout.
 */
namespace MFTDesktop {
    using System.Windows;

    public partial class HelpFormatListeningWindow : Window {
        public HelpFormatListeningWindow() {
            InitializeComponent();
        }
    }
}
