/*
 * Themes an alert filter user control. The constructor builds the component tree, themes the
 * filter grid at once and attaches a Loaded handler; that handler themes the control and its page
 * panel on the first load only.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32 ;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for AlertFilterControl.xaml
    /// </summary>
    public partial class AlertFilterControl : UserControl
    {

        #region //// <-- Members On/Off ReadOnly - Class Access Only --------------------->

        /// <summary>
        /// Goes true after the first Loaded pass, so the theme calls run once even though WPF
        /// raises Loaded again each time the control is reattached to a loaded tree.
        /// </summary>
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #endregion

        #region //// <-- Form/Dialog events --------------------------------------------->

        private void AlertFilterControl_Loaded(object sender, RoutedEventArgs e)
        {
            if ( !m_ControlLoaded )
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme( panelPage, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
        }

        #endregion

        #region //// <-- class constructors -------------------------------------------->

        public AlertFilterControl()
        {
            InitializeComponent();
            // Grid theming comes right after InitializeComponent because gridFilterType exists
            // only once the markup has been loaded.
            Globals.g_WPFThemes.SetRadGridviewTheme(gridFilterType);
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(AlertFilterControl_Loaded);
        }

        #endregion
    }
}
