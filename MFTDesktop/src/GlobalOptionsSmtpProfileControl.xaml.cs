/*
 * Code-behind for a WPF user control that edits SMTP profiles held in an AlertOptions object
 * supplied as the DataContext. The constructor builds the XAML tree and wires the Loaded and
 * credentials-button handlers once. On the first load, the control and its panelPage are styled
 * through the shared Globals.g_WPFThemes helper. Each button handler does no work of its own: it
 * casts the DataContext and forwards to an AlertOptions method. Any exception, including a failed
 * cast, is handed to DebugNotify rather than propagated.
 */
using System;


using System.Windows;
using System.Windows.Controls;

using System.Timers;
using System.Windows.Media.Animation;

namespace MFTDesktop
{
    public partial class GlobalOptionsSmtpProfileControl : global::System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set after the first successful theming, so that later Loaded events, which WPF raises
        /// again whenever the control re-enters a visual tree, do not restyle it.
        /// </summary>
        private bool m_ControlLoaded;
        /// <summary>
        /// Guards SubscribeToEvents so the handlers are attached only once; a second attachment
        /// would run each handler twice per event.
        /// </summary>
        private bool EventsSubscribed;

        public GlobalOptionsSmtpProfileControl()
        {
            this.InitializeComponent();
            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            this.Loaded += new global::System.Windows.RoutedEventHandler(this.GlobalOptionsSmtpProfileControl_Loaded);
            this.cmdSMTPServerCredentials.Click += new System.Windows.RoutedEventHandler(this.cmdSMTPServerCredentials_Click);

        }

        private void GlobalOptionsSmtpProfileControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    global::MFTDesktop.Globals.g_WPFThemes.SetControlToTheme(this as Control, null, null, null, true);
                    global::MFTDesktop.Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            return;
        }
        private void AddDefinition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no DataContext there is no profile set to act on, so the click is silently
                // ignored.
                if (this.DataContext == null)
                    return;
                AlertOptions options = (AlertOptions)this.DataContext;
                options.CreateSMTPProfile();
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }
        private void RemoveDefinition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                    return;
                AlertOptions options = (AlertOptions)this.DataContext;
                options.DeleteSMTPProfile();
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }
        private void cmdSMTPServerCredentials_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext == null)
                    return;
                AlertOptions options = (AlertOptions)this.DataContext;
                options.SetSMTPServerCredentials();
            }
            catch (Exception ex)
            {
                global::MFTDesktop.Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            return;
        }


    }
}
