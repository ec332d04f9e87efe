/*
 * Code-behind for a user control whose only behavior is theming: the constructor builds the XAML
 * tree and attaches a Loaded handler once, and that handler applies the shared theme to the
 * control and to panelPage, panelOptions and panelOptions2 on the first load only.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Themes;
using SPIWPFLib;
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
    /// Interaction logic for RuleSetGeneralControl.xaml
    /// </summary>
    public partial class RuleSetGeneralControl : UserControl
    {
        //******************************************
        #region Class Variables
        private bool EventsSubscribed = false;
        /// <summary>
        /// Flips to true after the first themed load, so repeated Loaded events, which WPF raises
        /// each time the control re-enters a visual tree, do nothing.
        /// </summary>
        private bool m_ControlLoaded = false;
        //******************************************
        #endregion

        public RuleSetGeneralControl()
        {
            InitializeComponent();

            SubscribeToEvents();

           
          

        }
        //=================================================================================================
        void RuleSetGeneral_Loaded(object sender, RoutedEventArgs e)
        {
            if(!m_ControlLoaded)
            {
                Globals.g_WPFThemes.SetControlToTheme(this,null,null);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions, null, null);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions2, null, null);
                m_ControlLoaded = true;
            }
        }
       
        //=================================================================================================
        void SubscribeToEvents()
        {
            // Keeps a repeat call from attaching a second Loaded handler.
            if(EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += new RoutedEventHandler(RuleSetGeneral_Loaded);

          

          

        }


        //=================================================================================================


    }//end class
}
