/*
 * Themes the copy-security page once, on its first Loaded event, and keeps its checkboxes
 * consistent. SecurityBox_Check recomputes the enabled state of the preserve-security box and the
 * file and folder boxes from the auditing, ownership and permissions boxes. It changes only
 * IsEnabled, never any IsChecked value. Exceptions from either handler go to DebugNotify with this
 * control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MFTDesktop;
using MFTCommonLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RuleCopySecurityControl.xaml
    /// </summary>
    public partial class RuleCopySecurityControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        public RuleCopySecurityControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RuleCopySecurityControl_Loaded);
        }

        private void RuleCopySecurityControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.m_ControlLoaded == true)
                    return;

                Globals.g_WPFThemes.SetControlToTheme(this);

                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions2);

                this.m_ControlLoaded = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Runs on check changes. It derives the enabled states from the current state of the three
        /// copy boxes, so it gives the same result whichever box raised the event.
        /// </summary>
        private void SecurityBox_Check(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a bool?, so comparing with true counts an indeterminate (null) box
                // as unchecked. The preserve box is disabled only when all three copy boxes are
                // checked. With auditing checked alone it stays enabled.
                if ((this.cbCopyAuditing.IsChecked == true) && (this.cbCopyOwnership.IsChecked == true) && (this.cbCopyPermissions.IsChecked == true))
                    this.cbPreserverSecurity.IsEnabled = false;
                else
                    this.cbPreserverSecurity.IsEnabled = true;

                // The file and folder boxes become usable once any one copy option is checked.
                // With only ownership checked they are enabled, and with none checked they are
                // disabled.
                if ((this.cbCopyAuditing.IsChecked == true) || (this.cbCopyOwnership.IsChecked == true) || (this.cbCopyPermissions.IsChecked == true))
                {
                    this.cbCopyFile.IsEnabled = true;
                    this.cbCopyFolder.IsEnabled = true;
                }
                else
                {
                    // Disabling a box leaves its checked state unchanged, so a checked file or
                    // folder box stays checked while greyed out.
                    this.cbCopyFile.IsEnabled = false;
                    this.cbCopyFolder.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

    }
}
