/*
 * Themes this options page once, on its first Loaded event: the control itself, then its page
 * panel and seven option panels. The constructor builds the XAML tree and then attaches the Loaded
 * handler. WPF can raise Loaded again when the control re-enters the visual tree, and
 * m_ControlLoaded makes those later events do nothing. A theming exception is passed to
 * DebugNotify with this control rather than leaving the handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MFTCommonLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for RootPathOptionsControl.xaml
    /// </summary>
    public partial class RootPathOptionsControl : UserControl
    {
        /// <summary>
        /// Set only after every panel has been themed, so a failed attempt leaves it false and the
        /// next Loaded event retries all theming.
        /// </summary>
        private bool m_ControlLoaded = false;
        /// <summary>
        /// Keeps SubscribeToEvents from adding the Loaded handler twice, which would run theming
        /// twice per event.
        /// </summary>
        private bool EventsSubscribed = false;

        public RootPathOptionsControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
                return;

            this.EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(this.RootPathOptionsControl_Loaded);
        }

        private void RootPathOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.m_ControlLoaded == true)
                    return;

                Globals.g_WPFThemes.SetControlToTheme(this);

                Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions2);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions3);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions4);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions6);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions7);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions8);

                this.m_ControlLoaded = true;
            }
            catch (Exception ex)
            {
                // The flag stays false here, so a later Loaded event starts over from the control
                // itself.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
    }
}
