/*
 * Applies the theme to the control and to panelPage the first time the control is loaded, with the
 * constructor attaching the Loaded handler once.
 */
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
	/// <summary>
	/// Interaction logic for MoveToNodeControl.xaml
	/// </summary>
	public partial class MoveToNodeControl : UserControl
	{
		private bool m_ControlLoaded = false;

		#region Construction
		public MoveToNodeControl()
		{
			InitializeComponent();
			SubscribeToEvents();
		}

		#endregion
		#region Events


		private bool EventsSubscribed = false;
		private void SubscribeToEvents()
		{
			if (EventsSubscribed) return;
			EventsSubscribed = true;
			
 			this.Loaded += new RoutedEventHandler(MoveToNodeControl_Loaded);
		}


		private void MoveToNodeControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The flag keeps the theme from being applied again when Loaded fires more than once.
			if (!m_ControlLoaded)
			{
 				Globals.g_WPFThemes.SetControlToTheme(this as Control);
				Globals.g_WPFThemes.SetPanelToTheme(panelPage);

				m_ControlLoaded = true;
			}

		} // MoveToNodeControl_Loaded

 		#endregion

	} // MoveToNodeControl
} // MFTDesktop
