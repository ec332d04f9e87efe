/*
 * Themes the archive-rules page on its first Loaded event and forwards a click to the RuleObject
 * held in DataContext. Loading and clicking are independent: the click handler reads DataContext
 * on each call, so it follows whatever object is bound at that moment. Exceptions from either path
 * are reported through DebugNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MFTDesktop;
using MFTCommonLib;
using Telerik.Windows.Controls;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleArchiveRulesControl.xaml
    /// </summary>
    public partial class RuleArchiveRulesControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        public RuleArchiveRulesControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RuleArchiveRulesControl_Loaded);
        }
        private void RuleArchiveRulesControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.m_ControlLoaded == true)
                    return;

                Globals.g_WPFThemes.SetControlToTheme(this);

                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);

                this.m_ControlLoaded = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Runs on a Click event and asks the bound rule to update its archive rules, without
        /// reading any values from this control.
        /// </summary>
        private void UpdateArchiveRules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A click before a rule is bound does nothing.
                if (this.DataContext == null)
                    return;

                // If DataContext is not a RuleObject, this cast throws InvalidCastException, which
                // the catch below reports.
                RuleObject ruleObject = (RuleObject)this.DataContext;
                ruleObject.UpdateArchiveRules();
            }
            catch (Exception ex)
            {
                // Unlike the Loaded handler, this passes only the exception to DebugNotify, not
                // the control.
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }
	}
}
