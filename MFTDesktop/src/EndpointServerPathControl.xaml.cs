/*
 * Drives a panel whose DataContext is a DesktopFolderObject, with handlers hooked once from the
 * constructor. Browse asks the bound object to choose a local root. Add Clients opens the
 * endpoint-job window, but only when the object has no unsaved changes. Picking the first entry in
 * the agents combo runs an add-computer step and then selects the index that step returns. The
 * add-clients and combo handlers bracket their work with SPIEnter/SPIExit, and all click and
 * selection handlers pass exceptions to DebugNotify instead of letting them escape.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SPIStdEnumLib;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for EndpointServerPathControl.xaml
    /// </summary>
    public partial class EndpointServerPathControl : UserControl
    {
        bool m_ControlLoaded = false;
        /// <summary>
        /// Joined with the running method's name to form the SPIEnter label, for example
        /// "EndpointServerPathControl.cmdAddClients_Click".
        /// </summary>
        string ModuleName = "EndpointServerPathControl";
        bool EventsSubscribed = false;

        public EndpointServerPathControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;

            EventsSubscribed = true;
            Loaded += EndpointServerPathControl_Loaded;
            cmdBrowse.Click += cmdBrowse_Click;
            cmdAddClients.Click += cmdAddClients_Click;
            comboAgents.SelectionChanged += comboAgents_SelectionChanged;
        }

        private void EndpointServerPathControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_ControlLoaded == false)
            {
                Globals.g_WPFThemes.SetControlToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                m_ControlLoaded = true;
            }
        }

        private void cmdBrowse_Click(object sender, RoutedEventArgs e)
        {
            DesktopFolderObject oGrp;

            try
            {
                // If nothing is bound there is no object to browse for, so the click does nothing.
                if (DataContext == null)
                    return;

                oGrp = (DesktopFolderObject)DataContext;
                oGrp.BrowseForRoot(SPIStdEnumLib.MFTEnums.StorageTypes.Local);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void cmdAddClients_Click(object sender, RoutedEventArgs e)
        {
            // Starts at 0, so if SPIEnter throws before assigning it, the finally block passes 0
            // to SPIExit.
            int Hnd = 0;

            try
            {
                Hnd = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{MethodBase.GetCurrentMethod().Name}");
                var oTwin = (DesktopFolderObject)DataContext;
                // Unsaved edits block job creation: the user sees an alert and the window is not
                // opened. The early return still runs the finally block and its SPIExit.
                if (oTwin.HasChanges == true)
                {
                    Globals.g_WPFThemes.DisplayAlert("You must save your changes before you can create Endpoint Jobs.", null, null, WindowStartupLocation.CenterOwner,
                        null, 400);
                    return;
                }

                // The owner is set to the main window, so WPF keeps the new window above it and
                // minimizes it along with it.
                var oWindow = new CreateEndpointJobsWindow()
                {
                    Owner = Globals.g_MainWindow
                };
                oWindow.DisplayForEndpointGroup(oTwin);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Hnd);
            }
        }

        private void comboAgents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int Hnd = 0;

            try
            {
                Hnd = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.{MethodBase.GetCurrentMethod().Name}");
                // Only index 0 gets past this check. An index of -1 (selection cleared) or any
                // index above 0 (an existing agent) returns at once, so index 0 is the one entry
                // that triggers adding a computer.
                if (comboAgents.SelectedIndex == -1 || comboAgents.SelectedIndex > 0)
                    return;

                var oTwin = (DesktopFolderObject)DataContext;

                int newIndex;
                // Gets the bound object's agent list and the hosting window, and returns the index
                // to select once the computer has been added.
                newIndex = MFTDesktop.AgentSelectionItem.AddNewComputer(MFTObject.WizardOptionFlags.DoNotSelectNode, oTwin.AgentList,
                    Window.GetWindow(this));

                // Queued on the dispatcher, so the new selection is applied after this
                // SelectionChanged event completes rather than re-entering the handler in the
                // middle of it.
                Dispatcher.BeginInvoke((Action)(() =>
                            {
                                comboAgents.SelectedIndex = newIndex;
                            }));
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Hnd);
            }
        }
    }
}
