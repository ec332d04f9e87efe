/*
 * WPF window with no behavior of its own beyond loading its XAML markup.
 */
namespace MFTDesktop {
    using System.Windows;

    public partial class HelpImportFormatAgentsWindow : Window {
        public HelpImportFormatAgentsWindow() {
            InitializeComponent();
        }
    }
}
