/*
 * Code-behind for a control that shows alert filters in the grid rgvWizFilters and hands add and
 * delete requests to the RuleSetObject in its DataContext. The constructor builds the XAML tree,
 * themes the grid and attaches a once-only Loaded handler that themes the control and panelPage.
 * The routed-command handlers do no list work themselves: each checks that a data context (and,
 * for delete, a selected row) exists, casts the context and calls the matching RuleSetObject
 * method. Any exception, including a failed cast when the context is another type, is passed to
 * DebugNotify instead of propagating.
 */
using System;
using Telerik.Windows.Controls;
using Telerik.Windows.Themes;
using Rebex.Net;
using Rebex.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls.ChromelessWindow;
using MFTConnectorLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleSetDefAlertDefnsControl.xaml
    /// </summary>
    public partial class RuleSetDefAlertDefnsControl : UserControl
    {

        //******************************************
        #region Class Variables
        private bool EventsSubscribed = false;
        /// <summary>
        /// Becomes true after the first Loaded, so later Loaded events, raised whenever the control
        /// is re-attached to a visual tree, skip re-theming.
        /// </summary>
        private bool m_ControlLoaded = false;
        //******************************************
        #endregion

        public RuleSetDefAlertDefnsControl()
        {
            InitializeComponent();

            // Runs after InitializeComponent because rgvWizFilters is only assigned once the XAML
            // has been loaded.
            Globals.g_WPFThemes.SetRadGridviewTheme(this.rgvWizFilters);

            SubscribeToEvents();

        }
        //=================================================================================================
        void RuleSetDefAlertDefnsControl_Loaded(object sender, RoutedEventArgs e)
        {
            if(!m_ControlLoaded)
            {
                Globals.g_WPFThemes.SetControlToTheme(this,null,null);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null);
                m_ControlLoaded = true;
                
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

            this.Loaded += new RoutedEventHandler(RuleSetDefAlertDefnsControl_Loaded);

        }

        #region AddCommand
        //=================================================================================================
        private void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
              // With no data context there is no rule set to add to, so the command quietly does
              // nothing.
              if(this.DataContext == null)
                {
                    return;
                }
            
                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                cRuleSet.AddAlertFilter();

            }
            catch(Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }


        #endregion

        #region EditCommand
        //=================================================================================================
        private void EditCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
         
        }
        //=================================================================================================
        private void EditCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
          


        }


        #endregion

        #region DeleteCommand
        //=================================================================================================
        private void DeleteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {


            // Delete is allowed only while the grid exists and has a row selected, so with nothing
            // selected any source of this command stays disabled.
            if (this.rgvWizFilters != null && this.rgvWizFilters.SelectedItem != null)
            {
                e.CanExecute = true;
                return;
            }

            e.CanExecute = false;


        }
        //=================================================================================================
        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                {
                    return;
                }

                // Repeats the selection check because Executed can be reached without CanExecute
                // having allowed it, and the cast below needs a selected item.
                if(this.rgvWizFilters.SelectedItem == null)
                {
                    return;
                }

                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                // The selected grid item is cast to AlertDefnObj; a row of another type throws
                // here and ends up in DebugNotify.
                cRuleSet.DeleteAlertFilter((AlertDefnObj)this.rgvWizFilters.SelectedItem);


            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }


        #endregion


        //=================================================================================================
    }//end class
}
