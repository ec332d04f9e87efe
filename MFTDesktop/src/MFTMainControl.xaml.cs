/*
 * Hosts the desktop's object tree, binds it to Globals.g_MFTDesktopRoots and keeps it in step with
 * status coming from the hub service. On first load it starts a background processor and
 * subscribes to the hub for job status and object changes. QueueObjectChanges appends each
 * StatusPackage to a locked queue and signals a ManualResetEvent. The processor takes packages off
 * that queue one at a time and hands each to StatusObjectChange on the UI dispatcher. Tree
 * selection, the context menu and the delete command all work through SelectedTreeItem on the
 * roots, and UnsubscribeFromHub sends the matching unsubscribe request.
 */
using MFTCommonLib;
using MFTConnectorLib;
using Microsoft.Win32;
using MFTDbHubLib;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIEMailLib;
using JalmeDor;
using LandaRia;
using SPIStdEnumLib;
using SPIWPFLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static SPIStdEnumLib.SPIEnums;

namespace MFTDesktop
{
	/// <summary>Settings main control</summary>
	public partial class MFTMainControl : UserControl
	{
		// Constants & Enums

		private const string ModuleName = "MFTMainControl";

		// Data Members

		private bool m_ControlLoaded = false;

		/// <summary>Main object change queue. References to change objects are added to the end and they are removed at the start. </summary>
		internal Queue<StatusPackage> m_ObjectChangeQueue = new Queue<StatusPackage>();

		/// <summary>Manual reset object change event</summary>
		internal ManualResetEvent m_ObjChangeAvailable = new ManualResetEvent(false); // Not signaled

		// Construction/destruction

		#region Construction

		/// <summary>Main window constructor</summary>
		public MFTMainControl()
		{
			InitializeComponent();
			SubscribeToEvents();
		}

		/// <summary>
		/// Guards SubscribeToEvents so the Loaded and SelectionChanged handlers are attached once,
		/// even if the method is called again.
		/// </summary>
		private bool EventsSubscribed = false;
		private void SubscribeToEvents()
		{
			if (EventsSubscribed) return;
			EventsSubscribed = true;

			this.Loaded += new RoutedEventHandler(MFTMainControl_Loaded);
			treeObjects.SelectionChanged += new SelectionChangedEventHandler(treeObjects_SelectionChanged);
		}

		#endregion
		#region Events

		/// <summary>Controll has finished loading</summary>
		private void MFTMainControl_Loaded(object sender, RoutedEventArgs e)
		{
			int MethodDepth = 0;
			// Returning here leaves m_ControlLoaded false, so a later Loaded event can still do
			// the first-pass setup once the common layer is initialized.
			if (!SPIBaseSource.IsSPICommonInitialized) return;
			try
			{
				MethodDepth = SPIBaseSource.cSPI.SPIEnter("MFTMainControl.MFTMainControl_Loaded");

				if (!m_ControlLoaded)
				{
					base.DataContext = Globals.g_MFTDesktopRoots;  // bind data		
					Globals.g_WPFThemes.SetControlToTheme(this as Control);

					// Like the binding above, the processor loop and the hub subscription
					// start only on the first pass.
					Task.Factory.StartNew(() => { ObjectChangeProcessor(); }); 
					ConnectToHubStatusService();
				}
				// WPF can raise Loaded again when the control is re-added to the visual tree; this
				// flag keeps the binding, the processor and the hub subscription from being
				// repeated.
				m_ControlLoaded = true;
			}
			catch (System.Exception SysException)
			{
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(MethodDepth);
			}

		} // MFTMainControl_Loaded

		/// <summary>Delete Commands</summary>
		private void DeleteCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			try
			{
				// Starts disabled, so the command stays off when nothing is selected or the
				// read-only check throws.
				e.CanExecute = false;
				if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null)
				{
					e.CanExecute = !Globals.g_MFTDesktopRoots.SelectedTreeItem.EntityIsReadOnly;
				}
			}
			catch (System.Exception SysException)
			{
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
		}
		private void DeleteCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			try
			{
				// Deletes whatever the roots currently hold as selected; CanExecute above has
				// already refused read-only entities.
				Globals.g_MFTDesktopRoots.DeleteEntity(Globals.g_MFTDesktopRoots.SelectedTreeItem);
			}
			catch (System.Exception SysException)
			{
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
		} // DeleteCommand_Executed


		/// <summary>Tree context menu is opened</summary>
		private void TreeContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			try
			{
				var RightClickedTreeViewItem = TreeContextMenu.GetClickedElement<Telerik.Windows.Controls.RadTreeViewItem>();
				if (RightClickedTreeViewItem != null)
				{
					// Selects the right-clicked node first so the menu below is built from that
					// node's ContextMenuItems rather than from the previous selection.
					RightClickedTreeViewItem.IsSelected = true;
					if (Globals.g_MFTDesktopRoots.SelectedTreeItem == null)
					{
						// With no selection the menu is given no items.
						TreeContextMenu.ItemsSource = null;
					}
					else
					{
						TreeContextMenu.ItemsSource = Globals.g_MFTDesktopRoots.SelectedTreeItem.ContextMenuItems;
					}
				}
			}
			catch (System.Exception SysException)
			{
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
		} // TreeContextMenu_Opened

 


		/// <summary>Selection has changed</summary>
		private void treeObjects_SelectionChanged(object sender,SelectionChangedEventArgs e)
		{
			int MethodDepth = 0;
			try
			{
				MethodDepth = SPIBaseSource.cSPI.SPIEnter("MFTMainControl.treeObjects_SelectionChanged");
				
				// SelectedItem is null when the selection is cleared; the roots then hold null and
				// ScrollTreeNodeIntoView does nothing.
				MFTTreeNode SelectedTreeObj = (MFTTreeNode)treeObjects.SelectedItem;
				// The selected node becomes the roots' selection, which opens its property sheet.
				Globals.g_MFTDesktopRoots.SelectedTreeItem = SelectedTreeObj;
				ScrollTreeNodeIntoView(SelectedTreeObj);
				// Lets the main window re-evaluate whether its create-rule, trigger-action and
				// storage-account actions apply to the new selection.
				Globals.g_MainWindow.RaisePropChangeOnCanShowCreateRule();
				Globals.g_MainWindow.RaisePropChangeOnCanShowCreateTriggerAction();
				Globals.g_MainWindow.RaisePropChangeOnCanShowStorageAccount();
			}
			catch (System.Exception SysException)
			{
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(MethodDepth);
			}
		} // treeObjects_SelectionChanged


		/// <summary>Make sure provided tree node is in the tree view</summary>
		/// <param name="TreeObj">Tree node to be in view</param>
		/// <param name="Delay">Time to wait before checking</param>
		internal void ScrollTreeNodeIntoView(MFTTreeNode TreeObj, int Delay = 10)
		{
			if (TreeObj != null)
			{
				TreeObj.IsSelected = true;
				Task.Factory.StartNew(() =>
				{
					// Waits on a worker thread (10 ms by default), then runs the viewport check on
					// the UI thread, because treeObjects can only be touched through its
					// Dispatcher.
					Thread.Sleep(Delay);
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						if (treeObjects.SelectedContainer == null || !treeObjects.SelectedContainer.IsInViewport)
						{
							treeObjects.BringPathIntoView(TreeObj.Path.Replace('\u0001', '\\'));
						}
					}));
				});
			}

		} // ScrollTreeNodeIntoView


		#endregion
		#region Methods

		/// <summary>Queue changes for processing</summary>
		public void QueueObjectChanges(StatusPackage StatusPackage)
		{
			// During shutdown the package is dropped, and the event is set only so a processor
			// blocked in WaitOne wakes, sees the flag and returns.
			if (SPIBaseSource.cSPI.SPI_TerminateProgram)
			{
				if (m_ObjChangeAvailable != null) m_ObjChangeAvailable.Set(); // Allow ObjectChangeProcessor to terminate
				return;
			}

			// Enqueue and Set happen under the same lock the processor uses for Count, Reset and
			// Dequeue, so a signal cannot be reset while an item is waiting.
			lock (m_ObjectChangeQueue)
			{ // Avoid multiple threads from messing up the queue at the same time
				m_ObjectChangeQueue.Enqueue(StatusPackage);
				m_ObjChangeAvailable.Set();
			}
		} // QueueObjectChanges

		/// <summary>
		/// Runs on a pool thread started from the first Loaded and loops until SPI_TerminateProgram
		/// is set; packages leave the queue in arrival order.
		/// </summary>
		private void ObjectChangeProcessor()
		{
			int MethodDepth = 0;
			try
			{
				MethodDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod()?.Name);

				for (;;)
				{
					m_ObjChangeAvailable.WaitOne(); // Block until something is available, or we are told to die
					if (SPIBaseSource.cSPI.SPI_TerminateProgram) return;
					// Until the desktop is initialized, packages stay in the queue untouched.
					if (Globals.g_DesktopInitialized)
					{
						StatusPackage NextObjChange = null;
						lock (m_ObjectChangeQueue)
						{
							if (m_ObjectChangeQueue.Count == 0)
							{
								// The event stays signaled while items remain, so the loop keeps
								// dequeuing; only an empty queue puts it back to waiting.
								m_ObjChangeAvailable.Reset(); // Block again
								continue;
							}

							NextObjChange = m_ObjectChangeQueue.Dequeue();
						}

						// BeginInvoke does not wait, so the processor can move on while the UI
						// thread applies this package.
						Application.Current.Dispatcher.BeginInvoke(new Action(() => StatusObjectChange(NextObjChange)));
					}
				}

			}
			catch (System.Exception SysException)
			{
				// An exception here leaves the for loop, and from then on the processor no longer
				// runs.
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(MethodDepth);
			}

		} // ObjectChangeProcessor

		/// <summary>Process a single change</summary>
		private void StatusObjectChange(StatusPackage StatusPackage)
		{
			int MethodDepth = 0;

			// This check sits outside the try, so returning here skips the trace exit and the
			// requery in finally.
			if (SPIBaseSource.cSPI.SPI_TerminateProgram) return;
			try
			{
				MethodDepth = SPIBaseSource.cSPI.SPIEnter("MFTMainControl.StatusObjectChange");

				if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(StatusPackage.ToString(), true, true);

				// Packages stamped with another database's DBGuid are logged and dropped whole.
				if (StatusPackage.DBGuid != Globals.g_cMFTDb.DBGuid)
				{
					SPIBaseSource.cSPI.cSPILog.InsertMsg($"Status not for this database ({StatusPackage.DBGuid}) and is ignored. ", true, true);
					return;
				}
				if (StatusPackage.ObjectChangeList != null)
				{
					foreach (ObjectChange ObjectChange in StatusPackage.ObjectChangeList)
					{
						// A change with a defined status first updates the object's state on the
						// tree.
						if (ObjectChange.NewStatus != JobObjectStatus.Undefined)
						{
							Globals.g_MFTDesktopRoots.UpdateObjectState(ObjectChange);
							// Skips the structural handling below when only the run status
							// changed, or when neither Restore nor NewObj is set; for example, a
							// status change flagged NewObj alone goes on to add the node, while
							// one flagged OnlyRunStatusChanged alone stops here.
							if ((int) (ObjectChange.Flags & ObjectChange.ObjChangeFlags.OnlyRunStatusChanged) != 0 || (int) (ObjectChange.Flags & (ObjectChange.ObjChangeFlags.Restore | ObjectChange.ObjChangeFlags.NewObj)) == 0) continue;
						}

						if (ObjectChange.PropertyType == PropertyPageTypes.RuleSet) // Applies to RuleSet
						{
							// Created or Restored adds the node.
							if ((int) (ObjectChange.Flags & (ObjectChange.ObjChangeFlags.NewObj | ObjectChange.ObjChangeFlags.Restore)) != 0) // Is new or restored
							{
								using (MFTEntitiesWrapper MFTEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
								{
									// Reads the rule set without change tracking; FirstOrDefault
									// gives null if the row is no longer there, and then no node
									// is added.
									RuleSet RuleSet = MFTEntitiesWrapper.MFTEntities.RuleSets.AsNoTracking().Where(Fn => Fn.RuleSetId == ObjectChange.RuleSetId).FirstOrDefault();
									if (RuleSet != null)
									{
										RuleSetObject RuleSetObj = null;
										// An existing RuleSetObject for this id is reused;
										// otherwise one is created and registered, and either one
										// is then added to the tree.
										if (Globals.g_RuleSetDictionary.TryGetValue(RuleSet.RuleSetId, out RuleSetObj) == false)
										{
											RuleSetObj = new RuleSetObject(RuleSet, RuleSet.DesktopFolderId, null);
											Globals.g_RuleSetDictionary.Add(RuleSet.RuleSetId, RuleSetObj);
										}

										Globals.g_MFTDesktopRoots.AddDesktopTreeNode(RuleSetObj, MFTTreeNode.MFTNodeType.RuleSet);
									}
								}
							}
							else
							{
								// Any other rule-set change reloads the existing node by
								// RuleSetId.
								Globals.g_MFTDesktopRoots.RefreshRuleSet(ObjectChange.RuleSetId);
							}

						}
						else if (ObjectChange.PropertyType == PropertyPageTypes.StorageAccount)
						{
							// For storage accounts the JobId field carries the id of the root to
							// refresh.
							Globals.g_MFTDesktopRoots.RefreshRoot(ObjectChange.JobId);
						}
						else if (ObjectChange.PropertyType == PropertyPageTypes.DesktopFolderGroup)
						{
							if ((int) (ObjectChange.Flags & ObjectChange.ObjChangeFlags.NewObj) != 0) // Is new or restored
							{
								using (MFTEntitiesWrapper MFTEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
								{
									// For folder groups the JobId field carries the
									// DesktopFolderId.
									DesktopFolder DesktopFolder = MFTEntitiesWrapper.MFTEntities.DesktopFolders.AsNoTracking().Where(Fn => Fn.DesktopFolderId == ObjectChange.JobId).FirstOrDefault(); ;
									if (DesktopFolder != null)
									{
										DesktopFolderObject DesktopFolderObj = new DesktopFolderObject(DesktopFolder);
										Globals.g_MFTDesktopRoots.AddDesktopTreeNode(DesktopFolderObj, MFTTreeNode.MFTNodeType.JobGroup);
									}
								}
								// This return ends the whole method, so later entries in
								// ObjectChangeList and the package's JobStatus are not processed
								// for this package.
								return;
							}
							else
							{
								Globals.g_MFTDesktopRoots.RefreshRuleSetGroups(ObjectChange.JobId);
							}
						}

					}
				}


				// If the status object has job status, we need to upddate the status of the selected job
				if (StatusPackage.JobStatus != null)
				{
					// Status for a folder group, or any package flagged GroupStatus, is turned
					// into an ObjectChange so it goes through the same UpdateObjectState path as
					// object changes.
					if ((StatusPackage.JobStatus.JobType == SyncObjectTypes.DesktopFolderGroup) || ((StatusPackage.Flags & StatusPackage.StatusPkg_Flags.GroupStatus) != 0))
					{
						ObjectChange ObjectChange = new ObjectChange();
						ObjectChange.DBGuid = StatusPackage.DBGuid;
						ObjectChange.ExecId = StatusPackage.JobStatus.MFTExecId;
						ObjectChange.Flags = 0;
						ObjectChange.JobId = StatusPackage.JobId;
						// The key used is the same value as JobId.
						ObjectChange.JobKey = ObjectChange.JobId;
						ObjectChange.JobName = StatusPackage.JobStatus.JobName;
						ObjectChange.LastStarted = StatusPackage.JobStatus.JobStartTime;
						ObjectChange.NewStatus = StatusPackage.JobStatus.Status; 
						ObjectChange.NextExecution = StatusPackage.JobStatus.NextExecution;
						// Job type maps to property type: DesktopFolderGroup and Job keep their
						// own, and every other type is treated as a RuleSet.
						if (StatusPackage.JobStatus.JobType == SyncObjectTypes.DesktopFolderGroup)
						{
							ObjectChange.PropertyType = PropertyPageTypes.DesktopFolderGroup;
						}
						else if (StatusPackage.JobStatus.JobType == SyncObjectTypes.Job)
						{
							ObjectChange.PropertyType = PropertyPageTypes.Job;
						}
						else
						{ 
							ObjectChange.PropertyType = PropertyPageTypes.RuleSet;
						}
 						ObjectChange.PublisherType = SPIBase.SPIProgramIds.MFTDBSynch;
						ObjectChange.RuleSetId = StatusPackage.RuleSetId;
						ObjectChange.ScheduleId = StatusPackage.ScheduleId;
						ObjectChange.ServerId = 0; // Just the database id. The JobId and ExecId identify the object. 
						Globals.g_MFTDesktopRoots.UpdateObjectState(ObjectChange);
					}
				}
	
			}
			catch (System.Exception SysException)
			{
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
			finally
			{
				// Runs on every path once the try is entered, including the early returns, so
				// command CanExecute handlers such as delete re-run against the updated tree.
				Globals.g_MainWindow.Dispatcher.BeginInvoke(new Action(() =>
				{
					CommandManager.InvalidateRequerySuggested();
				}));

				SPIBaseSource.cSPI.SPIExit(MethodDepth);
			}

		} // StatusObjectChange

		/// <summary>Subscribe to the hub status service to get job status and object changes</summary>
		internal void ConnectToHubStatusService()
		{
			int MethodDepth = 0;
			try
			{
				MethodDepth = SPIBaseSource.cSPI.SPIEnter("MFTMainControl.ConnectToStatusService");

				SubscribeRequest Subscription = new SubscribeRequest();
				Subscription.RequestId = Guid.NewGuid();
				Subscription.DBGuid = Globals.g_cMFTDb.DBGuid;
				// Asks for both job status and object changes for this database.
				Subscription.DetailsNeeded = SubscribeRequest.StatusDetailFlags.JobStatus | SubscribeRequest.StatusDetailFlags.ObjChanges;
				Subscription.JobId = Guid.Empty;
				Subscription.RequesterGroups = Globals.CurUserSecurityGroupsEncrypted;
				// Kept in its own try so a failed subscription is logged and the GetStatus request
				// below is still sent.
				try
				{
					Globals.HubComService.StatusSubscribe(Subscription);
				}
				catch (System.Exception SysException)
				{
					SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Err, SPIBase.EventCategory.Exception, SysException);
				}

				// Tell the service we need to get the status of any active jobs
				try
				{
					// GetStatus asks the hub to report jobs that were already running, since the
					// subscription alone only brings later changes.
					MFTHubRequest MFTHubRequest = new MFTHubRequest();
					MFTHubRequest.RequestType = MFTHubRequest.RequestTypes.GetStatus;
					Globals.HubConnector.HubRequest(MFTHubRequest);
				}
				catch (Exception SysException)
				{
					SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Err, SPIBase.EventCategory.Exception, SysException);
				}

			}
			catch (SPIException cSPIException)
			{
				// SPIException failures are shown to the user as an alert; anything else goes to
				// DebugNotify.
				Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(cSPIException), null, null, WindowStartupLocation.CenterOwner, null, 400);
			}
			catch (System.Exception SysException)
			{
				Globals.g_WPFThemes.DebugNotify(SysException, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(MethodDepth);
			}

		} // ConnectToHubStatusService

		/// <summary>Unsubscribe from Hub</summary>
		internal void UnsubscribeFromHub()
		{
			int MethodDepth = 0;
			try
			{
				MethodDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod()?.Name);

				// An unsubscribe is sent only when the service exists and its status connection is
				// up; otherwise nothing is sent.
				if (Globals.HubComService != null)
				{
					if (Globals.HubComService.StatusConnected)
					{ 
						SubscribeRequest Subscription = new SubscribeRequest();
						Subscription.RequestId = Guid.NewGuid();
						Subscription.DBGuid = Globals.g_cMFTDb.DBGuid;
						Subscription.DetailsNeeded = SubscribeRequest.StatusDetailFlags.Unsubscribe;
						Subscription.JobId = Guid.Empty;
						Subscription.RequesterGroups = Globals.CurUserSecurityGroupsEncrypted;
						try
						{
							Globals.HubComService.StatusSubscribe(Subscription);
						}
						catch (System.Exception SysException)
						{
							SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Err, SPIBase.EventCategory.Exception, SysException);
						}
					}
				}

			}
			catch(System.Exception SysException)
			{
				// Failures here are recorded through SPI_AssertErrAttach rather than shown in the
				// UI.
				SPIBaseSource.SPI_AssertErrAttach(SysException);

			} finally
			{
				SPIBaseSource.cSPI.SPIExit(MethodDepth);
			}

		} // UnsubscribeFromHub

 
		#endregion

	} // MFTMainControl

} // MFTDesktop
