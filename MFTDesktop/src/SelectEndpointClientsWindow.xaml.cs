/*
 * Provides a dialog that, once loaded, takes the application theme and main window icon and fits
 * itself onto the screen; OK and Cancel report the user's choice through DialogResult.
 */
using System;

using LandaRia;
using SPIWPFLib;
using static LandaRia.SPIBase;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Telerik.Windows.Data;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    public partial class SelectEndpointClientsWindow : Window
    {
        /// <summary>
        /// Guards SubscribeToEvents so the Loaded handler is attached only once.
        /// </summary>
        bool EventsSubscribed = false;
        public SelectEndpointClientsWindow()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += SelectEndpointClientsWindow_Loaded;
        }

        void SelectEndpointClientsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Globals.g_WPFThemes.SetWindowToTheme(this);
            Globals.g_WPFThemes.SetPanelToTheme(panelStack1, null, null, null, true);

            Icon = Globals.g_MainWindow.Icon;

            // make sure the window shows entirely on the screen
            WPFScreen.FitOntoScreen(this);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and returns false to the caller.
            DialogResult = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // WPF throws when DialogResult is set on a window not opened with ShowDialog; that
            // exception is reported rather than rethrown.
            try
            {
                DialogResult = true;
            }


            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
    }
}
