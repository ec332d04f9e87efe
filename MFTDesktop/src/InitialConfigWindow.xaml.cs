/*
 * A setup window that, once loaded, applies the theme, borrows the main window's icon and fits
 * itself onto the screen. Its button repeatedly finds an unconfigured listener and opens a
 * creation wizard for it, until none remain or the user cancels. Handlers are attached once from
 * the constructor, guarded by a flag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandaRia;
using SPIStdEnumLib;
using WelreRix;
using MFTDbHubLib;
using System.Data;
using SPIWPFLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for InitialConfigWindow.xaml
    /// </summary>
    public partial class InitialConfigWindow : Window
    {
        /// <summary>
        /// Set by SubscribeToEvents so the handlers are never attached twice.
        /// </summary>
        private bool EventsSubscribed = false;
        private const string ModuleName = nameof(InitialConfigWindow);


        /// <summary>
        /// Exceptions are attached to the trace rather than rethrown. ixTrace starts at 0 so
        /// SPIExit in finally still runs if SPIEnter throws.
        /// </summary>
        private void InitialConfigWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int ixTrace = 0;
            try
            {
                ixTrace = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{nameof(InitialConfigWindow_Loaded)}");

                Globals.g_WPFThemes.SetWindowToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, guiNoProcessPanel: true, guiNoOpacity: true);
                // Relies on Globals.g_MainWindow being set; if it is null, the exception lands in
                // the catch below.
                this.Icon = Globals.g_MainWindow.Icon;

                Globals.g_WPFThemes.SetWindowToTheme(this);
                WPFScreen.FitOntoScreen(this);
            }

            catch (Exception exInternal)
            {
                SPIBaseSource.SPI_AssertErrAttach(exInternal);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(ixTrace);
            }
        }

        private void btnWizListen_Click(object sender, RoutedEventArgs e)
        {
            int ixTrace = 0;
            try
            {
                ixTrace = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{nameof(btnWizListen_Click)}");

                int l_nServerId;
                do
                {
                    // Reset on every pass so that 0 reliably means no match was found.
                    l_nServerId = 0;

                    //Get serverid of 1st listener without server id
                    using (MFTEntitiesWrapper l_cMFTEntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = l_cMFTEntitiesContext.MFTEntities;
                        // Picks the ID of the first listener with ServerID 0 and no
                        // HCDestinationForSenderId. FirstOrDefault yields 0 when none match, which
                        // ends the loop. The query reruns after each wizard, so a listener that
                        // still matches is offered again.
                        l_nServerId = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Listeners.Where(t => t.ServerID == 0 && !t.HCDestinationForSenderId.HasValue).Select(t => t.ID).FirstOrDefault(), "ServerIdToConfigure");
                    }

                    // Swaps the document viewer and button for the completion border.
                    if (l_nServerId == 0)
                    {
                        //Done, no more listeners without server ids
                        docViewer.Visibility = Visibility.Collapsed;
                        borderComplete.Visibility = Visibility.Visible;
                        btnWizListen.Visibility = Visibility.Collapsed;

                        break;
                    }

                    ListenObject l_cListen = new ListenObject(null, l_nServerId, SPIEnums.PermissionGrantedFlags.None);
                    bool l_bClickOK = l_cListen.CreateWithWizard(MFTObject.WizardOptionFlags.None);
                    // A cancelled wizard stops the loop and leaves the panel unchanged.
                    if (!l_bClickOK)
                        break;

                } while (true);
            }
            catch (Exception exInternal)
            {
                // Errors are shown to the user with this window as owner.
                Globals.g_WPFThemes.DebugNotify(exInternal, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(ixTrace);
            }
        }

        #region Event Routines

        private void SubscribeToEvents()
        {
            // Makes repeated calls harmless.
            if (EventsSubscribed) return;
            EventsSubscribed = true;


            this.Loaded += InitialConfigWindow_Loaded;
            this.btnWizListen.Click += btnWizListen_Click;

        }


        #endregion

        public InitialConfigWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because btnWizListen only exists after it.
            SubscribeToEvents();
        }
    }
}
