/*
 * Holds the code-behind for a user control whose only behavior is applying the shared theme to
 * itself and to two named panels, panelPage and panelPointInTime. The constructor builds the XAML
 * tree, then attaches a Loaded handler once; that handler themes the control the first time it is
 * loaded and skips the work on any later load.
 */
using Telerik.Windows.Controls;
using Rebex.Net;
using Rebex.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls.ChromelessWindow;
using MFTConnectorLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleRestoreOptionsControl.xaml
    /// </summary>
    public partial class RuleRestoreOptionsControl : UserControl
    {
        //******************************************
        #region Class Variables
        private bool EventsSubscribed = false;
        /// <summary>
        /// Set true after the first themed load; WPF raises Loaded again each time the control
        /// re-enters a visual tree, so this keeps theming to one pass.
        /// </summary>
        private bool m_ControlLoaded = false;
        //******************************************
        #endregion

        public RuleRestoreOptionsControl()
        {

            InitializeComponent();

            SubscribeToEvents();

        }

        //=================================================================================================
        void RuleRestoreOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            if(!m_ControlLoaded)
            {
                Globals.g_WPFThemes.SetControlToTheme(this,null,null);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPointInTime, null, null);
                m_ControlLoaded = true;

            }
        }
        //=================================================================================================
        void SubscribeToEvents()
        {
            // Guards against attaching the Loaded handler twice, which would run the handler twice
            // per load.
            if(EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += new RoutedEventHandler(RuleRestoreOptionsControl_Loaded);

        }


        //=================================================================================================

    }//end class
}
