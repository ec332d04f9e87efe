/*
 * Themes the priority page once, on its first Loaded event. The constructor attaches the handler,
 * and the handler themes the control and then panelPage. A flag makes later Loaded events return
 * early, and a theming exception is reported through DebugNotify instead of propagating.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MFTCommonLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RootPathPriorityControl.xaml
    /// </summary>
    public partial class RootPathPriorityControl : UserControl
    {
        /// <summary>
        /// Becomes true only when both theming calls have succeeded, so an exception leaves the
        /// control eligible for another attempt.
        /// </summary>
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        public RootPathPriorityControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RootPathPriorityControl_Loaded);
        }

        private void RootPathPriorityControl_Loaded(object sender, RoutedEventArgs e)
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
                // Catching here stops the exception from escaping the Loaded event.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
    }
}
