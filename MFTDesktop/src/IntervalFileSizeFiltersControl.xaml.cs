/*
 * Code-behind for a WPF user control that lists the file-size filters of an IntervalObject, bound
 * as DataContext, in a Telerik RadGridView named rgvSizeFilters. Routed command handlers add a row
 * and delete the selected filter, and deletion is enabled only while a row is selected. Deletion
 * removes the filter both through its own DeleteItem and from the interval's FileSizeFilters
 * collection. New rows come from IntervalObject.GetNewSizeFilter, which the grid's
 * AddingNewDataItem handler hands back as the inserted object. Every handler catches its
 * exceptions and reports them through Globals.g_WPFThemes.DebugNotify.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telerik.Windows.Controls.GridView;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Timers;
using System.Windows.Media.Animation;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for IntervalFileSizeFiltersControl.xaml
    /// </summary>
    public partial class IntervalFileSizeFiltersControl : global::System.Windows.Controls.UserControl
    {
        private bool m_ControlLoaded;
        private bool EventsSubscribed;

        public IntervalFileSizeFiltersControl()
        { 
            this.InitializeComponent();
            // The grid theme is applied in the constructor, before the first Loaded, while the
            // control and panel theming waits for Loaded.
            Globals.g_WPFThemes.SetRadGridviewTheme(this.rgvSizeFilters);
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
            {
                return;
            }
            this.EventsSubscribed = true;
            this.Loaded += IntervalFileSizeFiltersControl_Loaded;
            this.rgvSizeFilters.AddingNewDataItem += this.rgvSizeFilters_AddingNewDataItem;
        }

        private void IntervalFileSizeFiltersControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_ControlLoaded)
            {
                global::MFTDesktop.Globals.g_WPFThemes.SetControlToTheme(this as Control, null, null, null, true);
                global::MFTDesktop.Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
            return;
        }
        private void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                {
                    return;
                }
                // Makes the first grid column current so the insert begins in that column; First
                // throws if the grid has no columns, and the catch reports that.
                this.rgvSizeFilters.CurrentColumn = this.rgvSizeFilters.Columns.OfType<Telerik.Windows.Controls.GridViewColumn>().First();
                // BeginInsert opens a new row in the grid, and the grid raises AddingNewDataItem
                // for it, where rgvSizeFilters_AddingNewDataItem supplies the object.
                this.rgvSizeFilters.BeginInsert();
                IntervalObject interval = (IntervalObject)this.DataContext;
                interval.GetNewSizeFilter();
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }

        private void DeleteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Starts false so that a null grid, no selection, or an exception in the check
                // leaves the delete command disabled.
                e.CanExecute = false;
                if (this.rgvSizeFilters != null && this.rgvSizeFilters.SelectedItem != null)
                {
                    e.CanExecute = true;
                }
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }

        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null || this.rgvSizeFilters.SelectedItem == null)
                {
                    return;
                }
                IntervalObject interval = (IntervalObject)this.DataContext;
                IntervalSizeFilterObject size = (IntervalSizeFilterObject)this.rgvSizeFilters.SelectedItem;
                // The selected filter's own DeleteItem runs first, and then the same object is
                // removed from interval.FileSizeFilters.
                size.DeleteItem(null);
                interval.FileSizeFilters.Remove(size);
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }

        private void rgvSizeFilters_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                    return;
                IntervalObject interval = (IntervalObject)this.DataContext;
                // The filter returned by GetNewSizeFilter becomes the grid's new row object, so
                // the inserted row edits an object the interval created; without a DataContext the
                // handler returns before NewObject is assigned.
                e.NewObject = interval.GetNewSizeFilter();
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }
    }
}
