/*
 * Lets the user pick an alert filter definition. On first load the control themes itself and its
 * page panel, and its new-profile button asks the bound AlertDefnObj to show its options as a
 * dialog. The constructor attaches both handlers once, guarded by EventsSubscribed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32 ;

using WelreRix;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for AlertFilterSelectDefnControl.xaml
    /// </summary>
    public partial class AlertFilterSelectDefnControl : UserControl
    {

        #region //// <-- Members On/Off ReadOnly - Class Access Only --------------------->

        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #endregion

        #region //// <-- Form/Dialog events --------------------------------------------->

        private void AlertFilterSelectDefn_Loaded(object sender, RoutedEventArgs e)
        {
            if ( !m_ControlLoaded )
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme( panelPage, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
        }

        private void cmdNewAlertProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no DataContext bound yet the click is ignored. A DataContext of another
                // type makes the cast throw, and the catch handles that.
                if (DataContext == null)
                    return;
                ((AlertDefnObj)DataContext).ShowOptionsAsDialog();
            }
            catch (Exception ex)
            {
                // Passes null as the second argument, where the handlers in the other controls
                // pass the control itself.
                Globals.g_WPFThemes.DebugNotify(ex, null);
            }
        }

        #endregion

        #region //// <-- class constructors -------------------------------------------->

        public AlertFilterSelectDefnControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            // Guards against a second call attaching the Loaded and Click handlers again, which
            // would make each one run twice per event.
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(AlertFilterSelectDefn_Loaded);
            cmdNewAlertProfile.Click += new RoutedEventHandler(cmdNewAlertProfile_Click);
        }

        #endregion
    }
}
