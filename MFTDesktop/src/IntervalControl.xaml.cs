/*
 * Code-behind for a WPF user control that edits a schedule interval, including seven weekday check
 * boxes inside panelDays. The constructor wires the Loaded handler once, and the first Loaded
 * themes the control, panelPage and panelDays through Globals.g_WPFThemes. The invert and
 * select-all command handlers act directly on the check boxes' IsChecked state; nothing in this
 * code reads or writes the DataContext.
 */
using System;
using MFTDbHubLib;
using MFTCommonLib;


using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Timers;
using System.Windows.Media.Animation;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for IntervalControl.xaml
    /// </summary>
    public partial class IntervalControl : global::System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Becomes true once theming has run, so repeat Loaded events skip it.
        /// </summary>
        private bool m_ControlLoaded;
        /// <summary>
        /// Prevents SubscribeToEvents from attaching IntervalControl_Loaded a second time.
        /// </summary>
        private bool EventsSubscribed;

        public IntervalControl()
        {
            this.InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.IntervalControl_Loaded);
        }

        private void IntervalControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_ControlLoaded)
            {
                global::MFTDesktop.Globals.g_WPFThemes.SetControlToTheme(this as Control, null, null, null, true);
                global::MFTDesktop.Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                global::MFTDesktop.Globals.g_WPFThemes.SetPanelToTheme(panelDays, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
            return;
        }

        private void AddCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void DeleteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
        }

        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Flips every weekday box. IsChecked is a nullable bool, so the ! operator turns true into
        /// false and false into true but leaves null as null, which means an indeterminate box
        /// stays indeterminate. Example: Monday to Friday checked with the weekend unchecked
        /// becomes weekend only.
        /// </summary>
        private void InvertCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                cbSunday.IsChecked = !cbSunday.IsChecked;
                cbMonday.IsChecked = !cbMonday.IsChecked;
                cbTuesday.IsChecked = !cbTuesday.IsChecked;
                cbWednesday.IsChecked = !cbWednesday.IsChecked;
                cbThursday.IsChecked = !cbThursday.IsChecked;
                cbFriday.IsChecked = !cbFriday.IsChecked;
                cbSaturday.IsChecked = !cbSaturday.IsChecked;
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }

        /// <summary>
        /// Checks all seven weekday boxes regardless of their current state, including any that
        /// were indeterminate.
        /// </summary>
        private void SelectCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                cbSunday.IsChecked = true;
                cbMonday.IsChecked = true;
                cbTuesday.IsChecked = true;
                cbWednesday.IsChecked = true;
                cbThursday.IsChecked = true;
                cbFriday.IsChecked = true;
                cbSaturday.IsChecked = true;
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }

        private void EditCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
        }

        private void EditCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

    }
}
