/*
 * Themes an alert-defaults options panel and its panelPage on the first load. The constructor
 * hooks the Loaded handler once, and any theming exception goes to DebugNotify instead of escaping
 * the event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LandaRia;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for GlobalOptionsAlertDefaultControl.xaml
    /// </summary>
    public partial class GlobalOptionsAlertDefaultControl : UserControl
    {
        /// <summary>
        /// Turned on after the first successful theming, so later Loaded events skip it. If theming
        /// throws, the flag stays false and the next load tries again.
        /// </summary>
        bool m_ControlLoaded = false;

        bool EventsSubscribed = false;

        public GlobalOptionsAlertDefaultControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;

            EventsSubscribed = true;
            Loaded += GlobalOptionsAlertDefaulControl_Loaded;
        }


        private void GlobalOptionsAlertDefaulControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_ControlLoaded == false)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
    }
}
