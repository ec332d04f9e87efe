/*
 * Themes an Amazon storage settings panel and routes its credentials button to the bound server
 * object. The constructor attaches the Click and Loaded handlers once. The first Loaded event
 * themes the control, its page panel and its options panel, and later loads skip that work.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32 ;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for AmazonStorageControl.xaml
    /// </summary>
    public partial class AmazonStorageControl : UserControl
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
                // With no bound ServerObject there is nothing to set credentials on, so the click
                // does nothing. A DataContext of the wrong type throws on the cast, and
                // DebugNotify reports it instead of letting it escape the event handler.
                if (DataContext == null)
                    return;
                ((ServerObject)DataContext).SetStorageCredentials();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void AmazonStorageControl_Loaded(object sender, RoutedEventArgs e)
        {
            if ( !m_ControlLoaded )
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme( panelPage, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelOptions, null, null, null, true, true, false);
                // The flag is set only after all three theme calls, so an exception partway leaves
                // it false and the next Loaded runs the theme calls again.
                m_ControlLoaded = true;
            }
        }

        #endregion

        #region //// <-- class constructors -------------------------------------------->

        public AmazonStorageControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            cmdCredentials.Click += new RoutedEventHandler(cmdCredentials_Click);

            this.Loaded += new RoutedEventHandler(AmazonStorageControl_Loaded);
        }

        #endregion
    }
}
