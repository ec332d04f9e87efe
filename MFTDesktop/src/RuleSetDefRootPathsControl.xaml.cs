/*
 * Code-behind for a control that lists root paths in rgvWizRoots and routes add, edit and delete
 * requests to the RuleSetObject held in its DataContext. The constructor builds the XAML tree,
 * themes the grid and attaches, once, a Loaded handler that themes the control on first load plus
 * a grid double-click handler. Edit and delete are enabled only while a row is selected; their
 * Executed handlers, like the double-click handler, cast the selected item to RootPathObject and
 * call EditWizRootPath or RemoveWizRootPath. Exceptions in these paths go to DebugNotify, and the
 * double-click path is also wrapped in SPIEnter and SPIExit calls.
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
using Telerik.Windows.Controls.GridView;
using MFTConnectorLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleSetDefRootPathsControl.xaml
    /// </summary>
    public partial class RuleSetDefRootPathsControl : UserControl
    {
        //******************************************
        #region Class Variables
        const string ModuleName = "RuleSetDefRootPathsControl";
        private bool EventsSubscribed = false;
        /// <summary>
        /// Set on first Loaded so the theme calls run once even though Loaded fires again whenever
        /// the control is re-attached.
        /// </summary>
        private bool m_ControlLoaded = false;
        //******************************************
        #endregion

        public RuleSetDefRootPathsControl()
        {
            InitializeComponent();

            // Needs InitializeComponent to have run first, since that is what assigns rgvWizRoots.
            Globals.g_WPFThemes.SetRadGridviewTheme(this.rgvWizRoots);

            SubscribeToEvents();

        }
        //=================================================================================================
        void RuleSetDefRootPathsControl_Loaded(object sender, RoutedEventArgs e)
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

            this.Loaded += new RoutedEventHandler(RuleSetDefRootPathsControl_Loaded);
            // Attached here, after InitializeComponent, so the grid exists; the EventsSubscribed
            // guard keeps a second call from adding a duplicate double-click handler that would
            // open the editor twice.
            this.rgvWizRoots.MouseDoubleClick += rgvWizRoots_MouseDoubleClick;

        }

        #region AddCommand
        //=================================================================================================
        private void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
              // No data context means no rule set to add a root path to, so the command does
              // nothing.
              if(this.DataContext == null)
                {
                    return;
                }

                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                cRuleSet.AddWizRootPath();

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


            // Edit and delete share the same rule: allowed only while the grid exists and has a
            // selected row.
            if (this.rgvWizRoots != null && this.rgvWizRoots.SelectedItem != null)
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

                // Rechecked because Executed may be invoked without a prior CanExecute, and the
                // cast below needs a selected item.
                if (this.rgvWizRoots.SelectedItem == null)
                {
                    return;
                }

             

                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                // The cast throws if the selected item is not a RootPathObject; the exception is
                // caught below and shown through DebugNotify.
                cRuleSet.EditWizRootPath((RootPathObject)this.rgvWizRoots.SelectedItem);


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


            if (this.rgvWizRoots != null && this.rgvWizRoots.SelectedItem != null)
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


                if (this.rgvWizRoots.SelectedItem == null)
                {
                    return;
                }

             

                RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                cRuleSet.RemoveWizRootPath((RootPathObject)this.rgvWizRoots.SelectedItem);


            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }


        #endregion


        //=================================================================================================

        #region RADGridviewEvents
        // ===================================================================
        private void rgvWizRoots_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Starts at 0 so the finally block has a defined handle to pass to MELRADEXExit even
            // if MELRADEXEnter throws.
            int iHandle = 0;
            try
            {
                // The returned handle is what SPIExit in the finally block receives, pairing the
                // two calls on every path.
                iHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".rgvRootPaths_MouseDoubleClick");

                // OriginalSource is the innermost element that was clicked; sources that are not
                // FrameworkElements, such as text runs, give null here and the handler does
                // nothing.
                FrameworkElement element = e.OriginalSource as FrameworkElement;
                if (element != null)
                {
                    // Climbs from the clicked element to its enclosing cell, so double-clicks on
                    // headers, scroll bars or empty grid space, which have no cell ancestor, are
                    // ignored.
                    GridViewCell dataCell = element.ParentOfType<GridViewCell>();
                    if (dataCell == null)
                    {
                        // This early return still passes through finally, so SPIExit runs.
                        return;
                    }

                    GridViewRow row = element.ParentOfType<GridViewRow>();
                    // Edit is opened only when the clicked row carries a data item and the control
                    // has a rule set to call.
                    if (this.DataContext != null && row != null && row.DataContext != null)
                    {
                        RuleSetObject cRuleSet = (RuleSetObject)this.DataContext;//We use RuleSetObject so we can call the functions in it that actually do the work

                        cRuleSet.EditWizRootPath((RootPathObject)this.rgvWizRoots.SelectedItem);
                    }
                }


            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(iHandle);
            }
        }
        #endregion
    }//end class
}
