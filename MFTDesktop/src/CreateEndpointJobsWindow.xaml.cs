/*
 * Runs a modal dialog that adds jobs for client computers to one endpoint group.
 * DisplayForEndpointGroup stores the group, picks default source and destination roles from the
 * group's endpoint server flags, and shows the window. The Loaded handler then binds the window to
 * itself and fills the computer list. Each Add Job click checks the inputs and calls CreateJob,
 * which builds a ruleset, a rule and two root paths (the group's endpoint path and the client
 * path). It validates both paths, saves everything through one database wrapper, adds a tree node
 * and notifies the hub. The inputs are then cleared so another computer can be added before Close.
 */
using MFTDbHubLib;
using MFTCommonLib;
using MFTConnectorLib;
using JalmeDor;
using MFTLicenseLib;
using MFTObjSecurityLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Data;
using System.Data.Common;
using static SPIBaseSource;
using SPIEMailLib;
using WelreRix;
using LandaRia;
using SPIStdEnumLib;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for CreateEndpointJobsWindow.xaml
    /// </summary>
    public partial class CreateEndpointJobsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix for the trace names passed to cSPI.SPIEnter in every method below.
        /// </summary>
        private string ModuleName = "CreateEndpointJobsWindow";

        /// <summary>
        /// Filled by AgentSelectionItem.LoadAgentList when the window loads; AddNewComputer may
        /// append to it.
        /// </summary>
        public ObservableCollection<AgentSelectionItem> AgentList { get; } = new ObservableCollection<AgentSelectionItem>();

        public CreateEndpointJobsWindow()
        {
            InitializeComponent();

            // Subscribe to window events.
            SubscribeToEvents();
        }

        /// <summary>
        /// Guards against attaching the handlers twice, which would make a single click create two
        /// jobs.
        /// </summary>
        private Boolean EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            // Despite its name, this handler loads this window's computer list.
            this.Loaded += CloneRuleSetsWindow_Loaded;
            cmdClose.Click += cmdClose_Click;
            cmdAddJob.Click += cmdAddJob_Click;
            comboComputerNames.SelectionChanged += comboComputerNames_SelectionChanged;
        }

        /// <summary>
        /// Lets bindings to BusyTaskMessage and BusyProgressMessage pick up new values.
        /// </summary>
        void WindowPropertyChanged(String PropertyName)
        {
            if (PropertyChanged != null)
			    PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
 
        public String BusyTaskMessage
        {
            get
            {
                return _BusyTaskMessage;
            }
            set
            {
                // Assigning the current value does nothing: no log entry and no notification.
                if (value == _BusyTaskMessage)
                    return;
                // Off the UI thread, the same assignment is queued to the dispatcher and this call
                // returns, so BusyIndicator is only touched on the UI thread.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => { BusyTaskMessage = value; }), null);
                    return;
                }

                _BusyTaskMessage = value;
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg("BusyTaskMessage: " + _BusyTaskMessage);
                // A non-empty message means busy and null counts as empty, so "Creating Job..."
                // shows the indicator and "" hides it.
                Boolean IsBusy = (_BusyTaskMessage ?? "").Length > 0;
                // The progress text is reset only when the busy state flips, so progress from one
                // task does not carry into the next.
                if (IsBusy != BusyIndicator.IsBusy)
                {
                    BusyProgressMessage = "";
                    if (!IsBusy)
                        BusyProgressMessage = "";
                    BusyIndicator.IsBusy = IsBusy;
                }
                WindowPropertyChanged("BusyTaskMessage");
            }
        }
        private String _BusyTaskMessage = "";                       // Save it for async threads no need to check Dispatcher.CheckAccess()

        public String BusyProgressMessage
        {
            get
            {
                return _BusyProgressMessage;
            }
            set
            {
                // While IsSPICommonInitialized is false, assignments are ignored and the old text
                // stays.
                if ((_BusyProgressMessage != value) && IsSPICommonInitialized)
                {
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        // Empty values are not logged, so clearing the message adds no log line.
                        if ((value ?? "").Length > 0)
                            cSPI.cSPILog.InsertMsg("BusyProgressMessage=" + value);
                    }
                    _BusyProgressMessage = value;
                    // Unlike BusyTaskMessage, the field is stored at once on the calling thread;
                    // only the notification is moved to the UI thread.
                    if (Dispatcher.CheckAccess())
                        WindowPropertyChanged("BusyProgressMessage");
                    else
                        Dispatcher.InvokeAsync(new Action(() => { WindowPropertyChanged("BusyProgressMessage"); }));
                }
            }
        }
        private String _BusyProgressMessage = "";

        /// <summary>
        /// These four properties raise no change notification. Values set before ShowDialog are
        /// picked up because DataContext is assigned later, in the Loaded handler.
        /// </summary>
        public Boolean IsSource { get; set; }
        public Boolean IsDestination { get; set; }
        public AgentSelectionItem SelectedAgent { get; set; }
        public String RootPathText { get; set; }

        String m_Register1 = "";
        String m_Register2 = "";

        /// <summary>
        /// Set by DisplayForEndpointGroup and dereferenced throughout CreateJob, so the window must
        /// be opened through that method.
        /// </summary>
        DesktopFolderObject m_DestinationGroup = null;

        X509FindType m_CertFindType = X509FindType.FindByThumbprint;
        String m_CertMatchValue = "";
 
        private void CloneRuleSetsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Int32 Token = 0;
            try
            {
                // The token is handed back to SPIExit in finally, so each entry is paired with an
                // exit even when an exception is caught.
                Token = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                this.DataContext = this;

                // Copied to a local because a property cannot be passed by ref.
                AgentSelectionItem Selected = SelectedAgent;

                AgentSelectionItem.LoadAgentList(AgentList, ref Selected);

                SelectedAgent = Selected;

                // Starts with no selection; selecting index 0 later is what triggers adding a new
                // computer.
                comboComputerNames.SelectedIndex = -1;
            }
            catch ( Exception Ex )
            {
                Globals.g_WPFThemes.DebugNotify(Ex,this);
            }
            finally
            {
                cSPI.SPIExit(Token);
            }
        }
 
        #region Public Methods
        // Show the window for an endpoint group.
        public void DisplayForEndpointGroup(
            DesktopFolderObject DestinationGroup
            )
        {
            Int32 Token = 0;
            try
            {
                Token = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Defaults: an archive group makes the client a source, a destination-only group
                // makes it a source, a source-only group makes it a destination, and a group that
                // is both makes it both. A group that is neither leaves both false, so the user
                // must pick a role before adding.
                m_DestinationGroup = DestinationGroup;

                // Determine if the destination folder is a source or destination and set prefered defauls.

                if (m_DestinationGroup.EndpointServerIsArchive)
                {
                    // Archive folder
                    IsSource = true;
                }
                else if ((m_DestinationGroup.EndpointServerIsDestination) && (!m_DestinationGroup.EndpointServerIsSource))
                {
                    // client folders that are destinations should be sources
                    IsSource = true;
                }
                else if ((!m_DestinationGroup.EndpointServerIsDestination) && (m_DestinationGroup.EndpointServerIsSource))
                {
                    // client folders that are sources should be destinations
                    IsDestination = true;
                }
                else if ((m_DestinationGroup.EndpointServerIsDestination) && (m_DestinationGroup.EndpointServerIsSource))
                {
                    // client folders that are destinations and sources are both by default
                    IsSource = true;
                    IsDestination = true;
                }

                // Blocks until the window closes, so SPIExit runs only after the dialog ends.
                this.ShowDialog();
            }
            catch ( Exception Ex )
            {
                Globals.g_WPFThemes.DebugNotify(Ex,this);
            }
            finally
            {
                cSPI.SPIExit(Token);
            }
        }
        #endregion
        #region Event handlers
        #region Window controls
        private void cmdClose_Click(object sender, RoutedEventArgs e)
        {
            Int32 Token = 0;
            try
            {
                Token = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Closing ends the ShowDialog call in DisplayForEndpointGroup.
                this.Close();
            }
            catch ( Exception Ex )
            {
                Globals.g_WPFThemes.DebugNotify(Ex,this);
            }
            finally
            {
                cSPI.SPIExit(Token);
            }
        }
        #endregion

        /// <summary>
        /// Both root paths are built and validated before any database work, so an invalid path
        /// returns without opening the wrapper. The finally block clears the busy indicator on
        /// every exit, including early returns.
        /// </summary>
        private void CreateJob()
        {
            Int32 Token = 0;
            try
            {
                Token = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Create a ruleset for this computer.
                RuleSetObject RuleSetObject = new RuleSetObject(null, m_DestinationGroup.DesktopFolderEntity.DesktopFolderId, m_DestinationGroup);
                RuleSetObject.CreateRuleSet();
                // For example, group "Sales" and server "PC01" give the job name "Sales\PC01".
                RuleSetObject.ObjectName = m_DestinationGroup.ObjectName + "\\" + SelectedAgent.ServerEntity.ServerName;
                RuleSetObject.AsWizard = true;

                // The new job starts enabled only when the group is not disabled.
                RuleSetObject.RuleSetEntity.IsEnabled = !m_DestinationGroup.IsDisabled;

                // Create a rule for this ruleset.
                RuleObject RuleObject = new RuleObject(null, RuleSetObject, m_DestinationGroup.Permissions);
                RuleObject.CreateNewRule();
                RuleObject.AsWizard = true;

                List<RootPathObject> Paths = new List<RootPathObject>();

                // Create the endpoint root path to be the same path that the group has for this computer.
                RootPathObject EndpointRootPathObject = new RootPathObject(null, RuleSetObject.RuleSetEntity.RuleSetId, RuleSetObject);
                EndpointRootPathObject.CreateNewRootPath(true);
                EndpointRootPathObject.AsWizard = true;
                // endpoint group agents MUST be destinations since that is where the same file will be copied to when it is put into the group
                EndpointRootPathObject.IsDestination = m_DestinationGroup.EndpointServerIsDestination;
                // endpoint group agents CAN be a source. Sometimes a client will define an endpoint agent that is a source but not a destination in the group
                EndpointRootPathObject.IsSource = m_DestinationGroup.EndpointServerIsSource;
                EndpointRootPathObject.SelectedAgent = m_DestinationGroup.EndpointServerAgent;
                EndpointRootPathObject.CreateRoot = true;

                String RootPath = m_DestinationGroup.EndpointServerRootPath;
                // With root "D:\Drop\%ClientComputer%" and server "PC01", the path becomes
                // "D:\Drop\PC01". The match is case-sensitive, so "%clientcomputer%" is left as
                // is.
                if (RootPath.Contains("%ClientComputer%"))
                {
                    EndpointRootPathObject.Path = RootPath.Replace("%ClientComputer%", SelectedAgent.ServerEntity.ServerName);
                    EndpointRootPathObject.ClientMachineVariableSubstituted = true;
                }
                else
                {
                    EndpointRootPathObject.Path = RootPath;
                }

                // On validation errors the text from Error is shown and no job is created.
                EndpointRootPathObject.ValidatePath();
                if (EndpointRootPathObject.HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(String.Format(
                        "Following errors must be fixed before you can create a job: " + Environment.NewLine +
                            "{0}", EndpointRootPathObject.Error));
                    return;
                }
                Paths.Add(EndpointRootPathObject);
                
                // Second Root Path Object for this ruleset.
                RootPathObject RootPathObject = new RootPathObject(null, RuleSetObject.RuleSetEntity.RuleSetId, RuleSetObject);
                RootPathObject.CreateNewRootPath(true);
                RootPathObject.AsWizard = true;
                RootPathObject.SelectedAgent = SelectedAgent;
                RootPathObject.IsDestination = IsDestination;
                RootPathObject.IsSource = IsSource;
                RootPathObject.Path = RootPathText;
                RootPathObject.CreateRoot = true;
                RootPathObject.ValidatePath();
                if (RootPathObject.HasErrors)
                {
                    Globals.g_WPFThemes.DisplayAlert(String.Format(
                        "Following errors must be fixed before you can create a job: " + Environment.NewLine +
                            "{0}", RootPathObject.Error));
                    return;
                }
                Paths.Add(RootPathObject);

                // Each ApplyUpdates call below works on the same MftEntities instance, and the
                // wrapper is disposed when the block ends.
                using (MFTEntitiesWrapper Db = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities MFTData = Db.MFTEntities;

                    // If the ruleset reports errors, the method returns before the rule and paths
                    // are applied and before SaveChanges runs, and no success alert is shown.
                    RuleSetObject.ApplyUpdates(MFTData);
                    if (RuleSetObject.HasErrors)
                    {
                        return;
                    }
				
                    RuleObject.ApplyUpdates(MFTData);

                    foreach(RootPathObject Path in Paths)
                    {
                        Path.ApplyUpdates(MFTData);
                    }

				    // A single SaveChanges call follows every ApplyUpdates.
				    Globals.g_cMFTDb.SaveChanges(MFTData);

                    // Wizard mode is turned off only after the save succeeds.
                    RuleSetObject.AsWizard = false;
                    RuleObject.AsWizard = false;
                    EndpointRootPathObject.AsWizard = false;
                    RootPathObject.AsWizard = false;

				    Globals.g_MFTDesktopRoots.AddDesktopTreeNode(RuleSetObject, MFTTreeNode.MFTNodeType.RuleSet, true);

                    // Each notice gets a fresh ChangeId and is keyed by the new ruleset id;
                    // KeyLong is unused (0) for this change type.
                    Globals.SendDbUpdateToHub(new MFTDBUpdate { ChangeId = Guid.NewGuid(), 
						                                            ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet, 
						                                            Flags = MFTDBUpdate.MFTDBUpdate_Flags.ApplyUpdateToHubOnly,
						                                            KeyLong = 0, KeyGUID = RuleSetObject.RuleSetEntity.RuleSetId
					    });
                }


                // Gather current statistics for this group.
                m_DestinationGroup.UpdateTreeNodeText();

                Globals.g_WPFThemes.DisplayAlert(String.Format("Successfully created '{0}'.", RuleSetObject.ObjectName));
            }
            catch ( Exception Ex )
            {
                Globals.g_WPFThemes.DebugNotify(Ex,this);
            }
            finally
            {
                // An empty message hides the indicator shown by cmdAddJob_Click.
                BusyTaskMessage = "";
                cSPI.SPIExit(Token);
            }
        }

        private void cmdAddJob_Click(object sender, RoutedEventArgs e)
        {
            Int32 Token = 0;
            try
            {
                Token = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // At least one role is required; both may be set.
                if ((!IsSource) && (!IsDestination))
                {
                   Globals.g_WPFThemes.DisplayAlert("You must specify if the client is a source or destination. ");
                    return;
                }

                if (SelectedAgent == null)
                {
                    Globals.g_WPFThemes.DisplayAlert("You must select a computer name. ");
                    return;
                }

                // Null becomes empty, and only spaces are trimmed, so tabs count as content.
                RootPathText = (RootPathText ?? "").Trim(' ');
                if (RootPathText.Length == 0)
                {
                   Globals.g_WPFThemes.DisplayAlert("You must specify a root path for the client. ");
                    return;
                }

                // Cleared again in CreateJob's finally block.
                BusyTaskMessage = "Creating Job...";

                CreateJob();

                // Clear
             
                RootPathText = "";
                // CreateJob handles its own exceptions and failures, so these inputs are cleared
                // even when no job was created. The controls are reset directly because the bound
                // properties raise no notification.
                txtPathName.Text = "";
                SelectedAgent = null;
                comboComputerNames.SelectedIndex = -1;
            }
            catch ( Exception Ex )
            {
                Globals.g_WPFThemes.DebugNotify(Ex,this);
            }
            finally
            {
                cSPI.SPIExit(Token);
            }
        }
        
        private void comboComputerNames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Int32 Token = 0;
            try
            {
                Token = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Only index 0 goes on; an empty selection (-1) or a real computer returns at
                // once.
                if ((comboComputerNames.SelectedIndex == -1) || (comboComputerNames.SelectedIndex > 0))
                    return;
                // Returns the list index of the computer that should become selected.
                int NewIndex = AgentSelectionItem.AddNewComputer(MFTObject.WizardOptionFlags.ForEndpoint | MFTObject.WizardOptionFlags.DoNotSelectNode, AgentList, this);
                // Deferred until the current SelectionChanged finishes. Setting the index fires
                // this handler again, which returns unless NewIndex is 0.
                Dispatcher.BeginInvoke(new Action(() => { comboComputerNames.SelectedIndex = NewIndex; }));
            }
            catch ( Exception Ex )
            {
                Globals.g_WPFThemes.DebugNotify(Ex,this);
            }
            finally
            {
                cSPI.SPIExit(Token);
            }
        }

        #endregion
    }
}
