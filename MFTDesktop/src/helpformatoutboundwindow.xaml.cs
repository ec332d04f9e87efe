/*
 * WPF window whose code only builds the content declared in its XAML.
 */
namespace MFTDesktop {
	using System.Windows;

	public partial class HelpFormatOutboundWindow : Window {
		public HelpFormatOutboundWindow() {
			InitializeComponent();
		}
	}
}
