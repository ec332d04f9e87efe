/*
 * Themes the attributes page and its RadGridView. The grid is themed in the constructor, right
 * after InitializeComponent, so it is styled before the control loads. The control and panelPage
 * are themed later, on the first Loaded event only, and a flag suppresses repeat Loaded events.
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
    /// Interaction logic for RuleAttributesControl.xaml
    /// </summary>
    public partial class RuleAttributesControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        public RuleAttributesControl()
        {
            InitializeComponent();

            // Default theme load for RadGv
			Globals.g_WPFThemes.SetRadGridviewTheme(this.gvAttributes);

            // The grid theme is already applied at this point, while the control and panel themes
            // wait for Loaded.
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RuleAttributesControl_Loaded);
        }
        private void RuleAttributesControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.m_ControlLoaded == true)
                    return;

                Globals.g_WPFThemes.SetControlToTheme(this);

                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);

                // Reached only if both theming calls succeeded, so a failure leaves the next
                // Loaded event to retry.
                this.m_ControlLoaded = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
    }
}
