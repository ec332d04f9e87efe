/*
 * Wires a server panel whose DataContext is a ServerObject. The Credentials button asks that
 * object to set its storage credentials, and the first load applies the theme to the control and
 * to panelPage. Both handlers catch exceptions and pass them to DebugNotify instead of propagating
 * them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SPIStdEnumLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for FileCatalystServerControl.xaml
    /// </summary>
    public partial class FileCatalystServerControl : UserControl
    {
        bool m_ControlLoaded = false;
        bool EventsSubscribed = false;

        public FileCatalystServerControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;

            EventsSubscribed = true;

            cmdCredentials.Click += cmdCredentials_Click;
            Loaded += FileCatalystServerControl_Loaded;
        }

        private void cmdCredentials_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A click made before any object is bound is ignored. A DataContext of another
                // type makes the cast throw InvalidCastException, which the catch below reports.
                if (DataContext == null)
                    return;

                ((ServerObject)DataContext).SetStorageCredentials();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void FileCatalystServerControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Theming runs only on the first Loaded; later loads leave the applied theme as it
                // is.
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
