/*
 * Themes an Azure storage settings panel and forwards its credentials button to
 * SetStorageCredentials on the bound ServerObject. SubscribeToEvents, called from the constructor,
 * attaches the Click and Loaded handlers. The Loaded handler themes the control, page panel and
 * options panel on the first load only.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32 ;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for AzureStorageControl.xaml
    /// </summary>
    public partial class AzureStorageControl : UserControl
    {

        #region //// <-- Members On/Off ReadOnly - Class Access Only --------------------->

        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #endregion

        #region //// <-- Form/Dialog events --------------------------------------------->

        private void cmdCredentials_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An unbound control ignores the click. A DataContext that is not a ServerObject
                // throws on the cast, and the catch reports it through DebugNotify.
                if (DataContext == null)
                    return;
                ((ServerObject)DataContext).SetStorageCredentials();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void AzureStorageControl_Loaded(object sender, RoutedEventArgs e)
        {
            if ( !m_ControlLoaded )
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme( panelPage, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelOptions, null, null, null, true, true, false);
                // Later Loaded events see this flag and skip all three theme calls.
                m_ControlLoaded = true;
            }
        }

        #endregion

        #region //// <-- class constructors -------------------------------------------->

        public AzureStorageControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            // Set before attaching, so any further call returns early and each event keeps a
            // single handler.
            EventsSubscribed = true;

            cmdCredentials.Click += new RoutedEventHandler(cmdCredentials_Click);

            this.Loaded += new RoutedEventHandler(AzureStorageControl_Loaded);
        }

        #endregion
    }
}
