/*
 * Edits archive rules and their intervals against a bound ArchiveRuleSetObject. Rule buttons act
 * on the rule set itself. Interval buttons go one level down to the rule set's
 * SelectedArchiveRule, so they need both a DataContext and a selected rule. Every click handler
 * catches exceptions and hands them to DebugNotify with this control. The constructor attaches
 * only Loaded, whose first run themes the control, the rule panel and the intervals panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32 ;

using Telerik.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ArchiveRuleControl.xaml
    /// </summary>
    public partial class ArchiveRuleControl : System.Windows.Controls.UserControl
    {

        #region //// <-- Members On/Off ReadOnly - Class Access Only --------------------->

        /// <summary>
        /// Goes true once the panels are themed. WPF can raise Loaded again each time the control
        /// is reattached to a loaded tree, and this flag stops the theme calls from repeating.
        /// </summary>
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #endregion

        #region //// <-- Form/Dialog events --------------------------------------------->

        private void ArchiveRuleControl_Loaded(object sender, RoutedEventArgs e)
        {
            if ( !m_ControlLoaded )
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true); 
                Globals.g_WPFThemes.SetPanelToTheme( panelRule, null, null, null, true, true, false );
                Globals.g_WPFThemes.SetPanelToTheme(panelIntervals, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
        }

        private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void Interval_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Delegates creation to the rule set; an unbound control does nothing.
        /// </summary>
        private void NewArchiveRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext == null)
                    return;
                ((ArchiveRuleSetObject)DataContext).CreateNewArchiveRule();
            }
            catch ( Exception ex )
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Removes whichever rule the rule set holds as selected; this handler passes no rule of
        /// its own.
        /// </summary>
        private void DeleteArchiveRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext == null)
                    return;
                ((ArchiveRuleSetObject)DataContext).DeleteSelectedArchiveRule();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void NewArchiveRuleInterval_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext == null)
                    return;

                // Intervals belong to a rule, so the new interval goes to the rule set's current
                // selection. With nothing selected the click is a no-op rather than an error.
                ArchiveRuleObject selectedRule = ((ArchiveRuleSetObject)DataContext).SelectedArchiveRule;
                if (selectedRule == null)
                    return;
                selectedRule.CreateNewArchiveRuleInterval();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void DeleteArchiveRuleInterval_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext == null)
                    return;

                // Uses the same two-step lookup as adding an interval: first the bound rule set,
                // then its selected rule. That rule then decides which of its intervals to delete.
                ArchiveRuleObject selectedRule = ((ArchiveRuleSetObject)DataContext).SelectedArchiveRule;
                if (selectedRule == null)
                    return;
                selectedRule.DeleteSelectedArchiveRuleInterval();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        #endregion

        #region //// <-- class constructors -------------------------------------------->

        public ArchiveRuleControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(ArchiveRuleControl_Loaded);
        }

        #endregion
    }
}
