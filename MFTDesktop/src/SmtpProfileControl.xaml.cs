/*
 * Themes the control on its first Loaded event and passes clicks on the SMTP credentials button to
 * the SmtpProfileObject in DataContext, reporting any exception through DebugNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;

using MFTDbHubLib;
using Telerik.Windows.Controls.GridView;
using SPIEMailLib;

namespace MFTDesktop {
    public partial class SmtpProfileControl: UserControl
    {
        bool       m_ControlLoaded      ;

        private void SmtpProfileControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can repeat, so the theme is applied only on the first pass.
            if (!m_ControlLoaded) {
                Globals.g_WPFThemes.SetControlToTheme(this);
                // The flag is set only after theming succeeds, so a throw leaves it false and the
                // next Loaded tries again.
                m_ControlLoaded = true;
            }
        }

        bool         EventsSubscribed    ;

        public SmtpProfileControl()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because cmdSMTPServerCredentials is null until
            // the XAML is loaded.
            SubscribeToEvents();
        }

        void SubscribeToEvents()
        {
            // The guard keeps repeated calls from adding a duplicate Loaded handler.
            if (EventsSubscribed) {
                return;
            }

            EventsSubscribed = true;

            Loaded += SmtpProfileControl_Loaded;
            cmdSMTPServerCredentials.Click += cmdSMTPServerCredentials_Click;
        }

        private void cmdSMTPServerCredentials_Click(object sender, RoutedEventArgs e)
        {
            try {
                // With no DataContext yet, the click does nothing instead of throwing on the
                // method call.
                if (DataContext == null) {
                    return;
                }
                ((SmtpProfileObject)DataContext).SetSMTPServerCredentials();
            }
            catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
    }

}
