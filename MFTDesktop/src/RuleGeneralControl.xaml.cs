/*
 * Themes the general rule page on its first Loaded event and lets rbGetSubfolder ask the bound
 * RuleObject to browse for subfolders. The constructor attaches both handlers through
 * SubscribeToEvents, whose flag stops a second call from attaching them twice. Clicking
 * rbGetSubfolder does nothing until a DataContext is set.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;


namespace MFTDesktop {
    /// <summary>
    /// Interaction logic for RuleGeneralControl.xaml
    /// </summary>
    public partial class RuleGeneralControl : UserControl {

        private bool m_ControlLoaded = false;

        private bool EventsSubscribed = false;

        public RuleGeneralControl() {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents() {
            if (this.EventsSubscribed == true) return;
            this.EventsSubscribed = true;


            this.Loaded += this.RuleGeneralControl_Loaded;
            rbGetSubfolder.Click += rbGetSubfolder_Click;
        }



        private void RuleGeneralControl_Loaded(object sender, RoutedEventArgs e) {

            if (this.m_ControlLoaded == false) {
                Globals.g_WPFThemes.SetControlToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                this.m_ControlLoaded = true;
            }

        }
        #region ui events

        private void rbGetSubfolder_Click(object sender, RoutedEventArgs e) {
            try {

                // A DataContext that is not a RuleObject makes the cast below throw, and the catch
                // passes that exception to DebugNotify.
                if (this.DataContext == null) return;
                ((RuleObject)this.DataContext).BrowseForSubdirs();

            }
            catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

        }


        #endregion
    }

}
