/*
 * Code-behind for a WPF user control that shows storage options for a ServerObject bound as its
 * DataContext. Construction wires the Loaded and credentials-button handlers once. The first
 * Loaded themes the control, panelPage and panelOptions, and the credentials button forwards to
 * ServerObject.SetStorageCredentials.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using System.Timers;
using System.Windows.Media.Animation;

namespace MFTDesktop
{
    public partial class GoogleStorageControl : global::System.Windows.Controls.UserControl
    {
        private bool m_ControlLoaded;
        private bool EventsSubscribed;

        public GoogleStorageControl()
        {
            this.InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            this.Loaded += new global::System.Windows.RoutedEventHandler(this.GoogleStorageControl_Loaded);
            this.cmdCredentials.Click += new System.Windows.RoutedEventHandler(this.cmdCredentials_Click);
        }

        private void GoogleStorageControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the first Loaded applies themes; WPF can raise Loaded again when the control is
            // re-parented, and m_ControlLoaded keeps that from restyling.
            if (!m_ControlLoaded)
            {
                global::MFTDesktop.Globals.g_WPFThemes.SetControlToTheme(this as Control, null, null, null, true);
                global::MFTDesktop.Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                global::MFTDesktop.Globals.g_WPFThemes.SetPanelToTheme(panelOptions, null, null, null, true, true, false);
                m_ControlLoaded = true;
            }
            return;
        }


        private void cmdCredentials_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                    return;
                // A DataContext of any other type throws here, and the catch below passes that to
                // DebugNotify instead of letting it reach the dispatcher.
                ServerObject server = (ServerObject)this.DataContext;
                server.SetStorageCredentials();
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }


    }
}
