/*
 * Code-behind for the logging options control: on first load it themes the control and its
 * panelPage and panelOptions panels, then chooses the tooltip for the trace-option codes text box.
 * The Loaded handler is attached once from the constructor and guarded so its work runs only on
 * the first load; any exception in it goes to DebugNotify.
 */
using System;
using Telerik.Windows.Controls;
using Telerik.Windows.Themes;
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
    /// Interaction logic for RuleSetLogging.xaml
    /// </summary>
    public partial class RuleSetLogging : UserControl
    {
        //******************************************
        #region Class Variables
        private bool EventsSubscribed = false;
        private bool m_ControlLoaded = false;
        //******************************************
        #endregion

        public RuleSetLogging()
        {

            InitializeComponent();

            SubscribeToEvents();

        }

        //=================================================================================================
        void RuleSetLogging_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions, null, null);
                    // Set before the tooltip step, so if that step throws the control still counts
                    // as loaded and later Loaded events will not retry it.
                    m_ControlLoaded = true;

                    // The tooltip depends only on the licensed organization id: any value other
                    // than "1" gets a short generic hint, while "1" gets the list of letter codes.
                    if (Globals.g_cSyncLicense.LicensedOrgId != "1")//Our ID
                    {
                        this.txtTraceOptionCodes.ToolTip = "Use only when directed by Contoso technical support. ";
                    }
                    else
                    {
                        // The \r\n splits the tooltip into two lines of codes.
                        this.txtTraceOptionCodes.ToolTip = "K=Skipped journal events, D=Extreme Detail (Security Descriptors, Rebex, Transmission Sizes, Throttle calls)\r\n" +
                                                            "M=Memory, H=Transmission Headers ";
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
        //=================================================================================================
        void SubscribeToEvents()
        {
            if(EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += new RoutedEventHandler(RuleSetLogging_Loaded);

        }


        //=================================================================================================

    }//end class
}
