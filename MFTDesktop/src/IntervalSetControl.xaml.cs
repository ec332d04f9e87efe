namespace MFTDesktop
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;
    using Telerik.Windows.Data;

    /// <summary>
    /// Interaction logic for IntervalSetControl.xaml
    /// </summary>
    public partial class IntervalSetControl : UserControl
    {
        /// <summary>
        /// Construct control
        /// </summary>
        public IntervalSetControl()
        {
            // InitializeComponent must run first so gvIntervals exists before the theme is applied
            // to it; calling the theme helper earlier would hit a null field.
            InitializeComponent();

            //
            // Set theme for controls
            //
            Globals.g_WPFThemes.SetRadGridviewTheme(gvIntervals);

            // Subscribe to control events
            SubscribeToEvents();
        }

        /// <summary>
        /// Events subscribed
        /// </summary>
        bool EventsSubscribed = false;

        /// <summary>
        /// Subscribe to control events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Prevent multiple event subscribing
            if (EventsSubscribed == true)
            {
                // Returning here keeps the Loaded handler attached once, so a second call cannot
                // apply the theme twice per load.
                return;
            }
            else
            {
                // The flag is set before attaching, so even a re-entrant call during subscription
                // returns early.
                EventsSubscribed = true;
            }

            //
            // Subscribe to control events
            //
            this.Loaded += IntervalSetControl_Loaded;
        }

        /// <summary>
        /// Control loaded
        /// </summary>
        private bool m_ControlLoaded = false;

        /// <summary>
        /// Control loaded event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IntervalSetControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Prevent multiple load events
            if (m_ControlLoaded == false)
            {
                // Set to theme
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                // Loaded can fire again each time the control re-enters the visual tree, such as a
                // tab switch; m_ControlLoaded limits theming to the first load.
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);

                // Control is loaded
                m_ControlLoaded = true;
            }
        }

        #region Commands

        /// <summary>
        /// Add command executed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Determine if an object is selected to edit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Default to disabled so that an exception below leaves the Edit command unavailable
            // rather than enabled.
            e.CanExecute = false;

            try
            {
                //
                // Determine if object can be edited
                //
                if (gvIntervals.SelectedItem != null)
                {
                    //
                    // Allow record to be edited
                    //
                    e.CanExecute = true;
                }
            }
            catch (Exception ex)
            {
                // A failure while querying the grid is reported and the command simply stays
                // disabled.
                Globals.g_WPFThemes.DebugNotify(ex, this, ClassName: "", ItemName: "");
            }
        }

        /// <summary>
        /// Edit an object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IntervalSetObject ISE = null;

            try
            {
                // The selection is checked again because Executed can run without a fresh
                // CanExecute pass.
                if (gvIntervals.SelectedItem != null)
                {
                    //
                    // Get selected item
                    //
                    MFTDbHubLib.Interval Selected = (MFTDbHubLib.Interval)gvIntervals.SelectedItem;

                    //
                    // Edit the object
                    //
                    if (gvIntervals.DataContext != null)
                    {
                        // The cast uses this control's DataContext, though the guard above tests
                        // the grid's; both must hold an IntervalSetObject or the cast throws into
                        // the catch below.
                        ISE = (IntervalSetObject)this.DataContext;

                        // The edited interval is tied to the owning set's IntervalSetId so the
                        // wizard saves it back into this set.
                        IntervalObject IntervalItem = new IntervalObject(Selected, ISE.IntervalSetId);

                        // WizardOptionFlags.None opens the wizard with no extra options for
                        // editing an existing interval.
                        IntervalItem.CreateWithWizard(MFTObject.WizardOptionFlags.None);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, ClassName: "", ItemName: "");
            }
        }

        /// <summary>
        /// Determine if an object is selected to delete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Default to disabled so an exception leaves Delete unavailable.
            e.CanExecute = false;

            try
            {
                //
                // Determine if object can be deleted
                //
                if (gvIntervals.SelectedItem != null)
                {
                    //
                    // Allow record to be deleted
                    //
                    e.CanExecute = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, ClassName: "", ItemName: "");
            }
        }

        /// <summary>
        /// Delete an object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (gvIntervals.SelectedItem != null)
                {
                    // Deleting passes Guid.Empty as the set id, so the delete path does not use
                    // the owning set; the selected item must be a MftDbLib.Interval or the cast
                    // throws.
                    new IntervalObject((MFTDbHubLib.Interval)gvIntervals.SelectedItem, Guid.Empty).DeleteItem(null);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad cast, is reported instead of propagating out of the
                // command.
                Globals.g_WPFThemes.DebugNotify(ex, this, ClassName: "", ItemName: "");
            }
        }

        #endregion

    }
}
