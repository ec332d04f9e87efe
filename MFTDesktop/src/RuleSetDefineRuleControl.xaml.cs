/*
 * Code-behind for a control that lists rules in rgvWizRules and forwards add, edit and delete
 * commands to the RuleSetObject in its DataContext. The constructor builds the XAML tree, themes
 * the grid and attaches, once, a Loaded handler that themes the control and panelPage the first
 * time it loads. Adding goes through AddRuleWithWizard; edit and delete are enabled only while a
 * row is selected and pass that row, cast to RuleObject, to EditWizRule or RemoveWizRule. Every
 * Executed handler sends exceptions, including failed casts, to DebugNotify.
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
    /// Interaction logic for RuleSetDefineRuleControl.xaml
    /// </summary>
    public partial class RuleSetDefineRuleControl : UserControl
    {


        //******************************************
        #region Class Variables
        private bool EventsSubscribed = false;
        /// <summary>
        /// True after the first Loaded; later Loaded events, raised whenever the control is
        /// re-attached to a visual tree, then skip theming.
        /// </summary>
        private bool m_ControlLoaded = false;
        //******************************************
        #endregion

        public RuleSetDefineRuleControl()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which is what assigns rgvWizRules.
            Globals.g_WPFThemes.SetRadGridviewTheme(this.rgvWizRules);

            SubscribeToEvents();

        }
        //=================================================================================================
        void RuleSetDefineRuleControl_Loaded(object sender, RoutedEventArgs e)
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

            this.Loaded += new RoutedEventHandler(RuleSetDefineRuleControl_Loaded);

        }


        #region AddCommand
        //=================================================================================================
        private void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
              // Without a data context there is no rule set to add to, so the command returns
              // quietly.
              if(this.DataContext == null)
                {
                    return;
                }
              


                // A DataContext of any other type makes this cast throw; the catch below reports
                // it through DebugNotify.
                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                cRuleSet.AddRuleWithWizard();

            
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


            // Edit needs a grid with a selected row; otherwise the command reports it cannot run.
            if (this.rgvWizRules != null && this.rgvWizRules.SelectedItem != null)
            {
                e.CanExecute = true;
                return;
            }

            e.CanExecute = false;

          
        }
        //=================================================================================================
        private void EditCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                {
                    return;
                }

                // Checked again because Executed can be invoked without CanExecute having been
                // consulted.
                if (this.rgvWizRules.SelectedItem == null)
                {
                    return;
                }

             

                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                // The selected item must be a RuleObject or the cast throws into the catch block.
                cRuleSet.EditWizRule((RuleObject)this.rgvWizRules.SelectedItem);


            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }


        #endregion

        #region DeleteCommand
        //=================================================================================================
        private void DeleteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {


            // Same selection rule as edit: delete is available only while a row is selected.
            if (this.rgvWizRules != null && this.rgvWizRules.SelectedItem != null)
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


                // Rechecked for the same reason as in edit, before the item is cast and handed
                // over for removal.
                if (this.rgvWizRules.SelectedItem == null)
                {
                    return;
                }

             

                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                // What removal does to the rule list is up to RemoveWizRule; this handler only
                // supplies the selected row.
                cRuleSet.RemoveWizRule((RuleObject)this.rgvWizRules.SelectedItem);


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
