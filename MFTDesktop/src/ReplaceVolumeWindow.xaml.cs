/*
 * Provides a dialog that moves volume references from one chosen server to another. On load it
 * fills Servers from the database and makes the window its own data context, so bindings resolve
 * against Servers, FromServer and ToServer. Saving checks the two choices and gathers the volumes
 * whose host or agent is the old server, along with the jobs whose root paths use them. It stops
 * if any of those jobs is enabled. Otherwise it retargets or replaces each volume, moves its root
 * paths, saves everything in one call and tells the hub that both servers changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Windows;

using MFTDbHubLib;
using MFTConnectorLib;
using JalmeDor;
using WelreRix;
using SPIWPFLib;
using SPIStdBaseWLib;

namespace MFTDesktop
{
	/// <summary>
	/// Interaction logic for ReplaceServerWindow.xaml
	/// </summary>
	public partial class ReplaceServerWindow : Window
	{
		private const string ModuleName = "ReplaceServerWindow";

		/// <summary>
		/// Filled by LoadServers during Loaded and never cleared, so a second load would append the
		/// same rows again.
		/// </summary>
		private ObservableCollection<Server> m_Servers = new ObservableCollection<Server>();

		/// <summary>
		/// btnSave_Click treats null as nothing chosen and rejects the pair when both fields hold
		/// the same object.
		/// </summary>
		private Server m_FromServer = null;
		private Server m_ToServer = null;

		public ObservableCollection<Server> Servers
		{
			get { return m_Servers; }
		}

		public Server FromServer
		{
			get
			{
				return m_FromServer;
			}
			set
			{
				m_FromServer = value;
			}
		}

		public Server ToServer
		{
			get
			{
				return m_ToServer;
			}
			set
			{
				m_ToServer = value;
			}
		}

		public ReplaceServerWindow()
		{
			InitializeComponent();
			SubscribeToEvents();
		}

		/// <summary>
		/// Guards SubscribeToEvents so a repeated call returns early instead of attaching every
		/// handler a second time.
		/// </summary>
		bool EventsSubscribed = false;

		void SubscribeToEvents()
		{
			if (EventsSubscribed)
			{
				return;
			}
			EventsSubscribed = true;
			//std events
			Loaded += new RoutedEventHandler(ReplaceServerWindow_Loaded);
			btnCancel.Click += new RoutedEventHandler(btnCancel_Click);
			this.SizeChanged += new SizeChangedEventHandler(ReplaceServerForm_SizeChanged);
			btnSave.Click += new RoutedEventHandler(btnSave_Click);
		}


		private void ReplaceServerWindow_Loaded(object sender, RoutedEventArgs e)
		{
			int enterExceptionCount = 0;
			try
			{
				// The count returned here is passed back to SPIExit in the finally block, so entry
				// and exit stay paired even when an exception is caught.
				enterExceptionCount = SPIBaseSource.cSPI.SPIEnter($"{nameof(ReplaceServerWindow)}.MainWindow_Loaded");

				this.Icon = Globals.g_MainWindow.Icon;

				LoadServers();

				this.DataContext = this;

				// Sorts each combo's item view by ServerName, on top of the ordering already
				// applied by the query in LoadServers.
				comboMachineName.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("ServerName", ListSortDirection.Ascending));
				comboNewMachineName.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("ServerName", ListSortDirection.Ascending));


				Globals.g_WPFThemes.SetWindowToTheme(this);

				Globals.g_WPFThemes.SetPanelToTheme(
					panelPage
					, null, null, null
					, isTaskFolder: true
					, isDefaultPanel: true
					, isTransparent: false
				);

				comboMachineName.Focus();
			}
			catch (Exception exc)
			{
				SPIBaseSource.SPI_AssertErrAttach(exc);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(enterExceptionCount);
			}
		}

		private void LoadServers()
		{
			try
			{
				// load up server list
				using (MFTDbHubLib.MFTEntitiesWrapper wEntities = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					// ServerId 0 is left out of the list. ToList runs the query before the wrapper
					// is disposed. Any exception is swallowed, leaving the list empty or partly
					// filled.
					foreach (var datarow in wEntities.MFTEntities.Servers.Where(s => s.ServerId != 0).OrderBy(s => s.ServerName).ToList())
					{
						m_Servers.Add(datarow);
					}
				}

			}
			catch (Exception)
			{ }

		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}


		private void Help_Click(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			Globals.DisplayHelpTopic("304");
		}

		private void ReplaceServerForm_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Refits the window to the screen after every resize.
			WPFScreen.FitOntoScreen(this, e);
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			int enterExceptionCount = 0;

			try
			{
				enterExceptionCount = SPIBaseSource.cSPI.SPIEnter($"{nameof(ReplaceServerWindow)}.btnSave_Click");

				// Each check shows a message, focuses the combo that needs changing and returns
				// before any database work starts.
				if (FromServer == null)
				{
					Globals.g_WPFThemes.DisplayAlert("Please select a machine name to convert. ", this);
					comboMachineName.Focus();
					return;
				}

				if (ToServer == null)
				{
					Globals.g_WPFThemes.DisplayAlert("Please select a new machine name. ", this);
					comboNewMachineName.Focus();
					return;
				}

				// Compares object references, not ServerId values.
				if (FromServer == ToServer)
				{
					Globals.g_WPFThemes.DisplayAlert("Your source and destination machines must be different. ", this);
					comboNewMachineName.Focus();
					return;
				}

				StringBuilder sb = new StringBuilder(4096);

				int volumesAltered = 0;
				List<string> movedSourceRootPaths = new List<string>();
				using (MFTEntitiesWrapper wEntities = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					// Keyed by VolumeId so that the job query below can test membership with
					// Keys.Contains. Volumes with the 256 bit set are skipped.
					var VolumesToAlter = EntityHelper.ExecuteLinqQuery(() =>
						wEntities.MFTEntities.Volumes
						.Where(v => (v.ServerId == this.FromServer.ServerId || v.AgentId == this.FromServer.ServerId) && (v.Flags & 256) == 0)
						.ToDictionary(fn => fn.VolumeId)
					, "VolumesToAlter");

					if (VolumesToAlter.Count == 0)
					{
						Globals.g_WPFThemes.DisplayAlert($"No volumes were found that reference the old Server {FromServer.ServerName}");
						return;
					}

					// Loaded once, before the loop. The loop searches this list to reuse a volume
					// with the target server, agent and path instead of creating one.
					var VolumesOnDest = EntityHelper.ExecuteLinqQuery(() =>
						wEntities.MFTEntities.Volumes
						.Where(a => a.ServerId == ToServer.ServerId || a.AgentId == ToServer.ServerId).ToList()
					, "VolumesOnDest");


					// Because of the join, a job with several matching root paths appears once per
					// path in this list.
					var AffectedRuleSets = EntityHelper.ExecuteLinqQuery(() =>
						(from rs in wEntities.MFTEntities.RuleSets
						 join rp in wEntities.MFTEntities.RootPaths
						 on rs.RuleSetId equals rp.RuleSetId
						 where VolumesToAlter.Keys.Contains(rp.VolumeId) && (rp.Flags & 4194304) == 0
						 select rs).ToList()
					, "AffectedRuleSets");

					if (AffectedRuleSets.Count == 0)
					{
						Globals.g_WPFThemes.DisplayAlert($"No jobs were found with root paths that reference the old Server {FromServer.ServerName}");
						return;
					}

					// check for enabled jobs
					StringBuilder sbEnabled = new StringBuilder();
					// Builds a comma-separated list, so enabled jobs A and B give "A, B". Any
					// enabled job stops the conversion before anything is modified.
					foreach (var ruleset in AffectedRuleSets.Where(fn => fn.IsEnabled))
					{
						if (sbEnabled.Length == 0)
						{
							sbEnabled.Append(ruleset.RuleSetName);
						}
						else
						{
							sbEnabled.Append(", " + ruleset.RuleSetName);
						}
					}

					if (sbEnabled.Length != 0)
					{
						Globals.g_WPFThemes.DisplayAlert($"The following Jobs must be disabled: {sbEnabled}");
						return;
					}

					// One job name per line, appended to the summary shown at the end.
					foreach (var ruleset in AffectedRuleSets)
					{
						sb.Append(Environment.NewLine);
						sb.Append(ruleset.RuleSetName);
					}

					int newHistoryId = 0;
					foreach (var Volume in VolumesToAlter.Values)
					{

						// if Volume host is the old machine name - update the agent id
						if (FromServer.ServerId != Volume.ServerId
							&& FromServer.ServerId == Volume.AgentId)
						{
							Volume.AgentId = ToServer.ServerId;
							Volume.AlterDate = DateTime.UtcNow;
							Volume.AlterHubId = Globals.g_DBHubId;
							Volume.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
							++volumesAltered;
						}
						else
						{
							// The old server is the host here, and may also be the agent. The
							// target ids and path are worked out first, then a matching volume is
							// reused or created, and finally the root paths are moved to it.
							int NewAgentId = Volume.AgentId;
							int NewServerId = Volume.ServerId;
							string NewVolPath = Volume.VolumePath;

							if (FromServer.ServerId == Volume.AgentId)
							{
								NewAgentId = ToServer.ServerId;
							}


							// if Volume volume host the old server - update the host and volpath
							if (FromServer.ServerId == Volume.ServerId)
							{
								NewServerId = ToServer.ServerId;
								// target server is a UNC path

								if (Volume.VolumePath.StartsWith(@"\\"))
								{
									// Swaps the machine name in a UNC path. For \\OLD\share\dir
									// the first backslash at or after index 2 is at 5, so the
									// result is \\NEW\share\dir. Non-UNC paths keep their text.
									int dexSep = Volume.VolumePath.IndexOf('\\', 2);
									NewVolPath = @"\\" + ToServer.ServerName + Volume.VolumePath.Substring(dexSep);
								}
							}

							// find or create a new Volume
							var foundvol = VolumesOnDest.Where(fn => fn.ServerId == NewServerId && fn.AgentId == NewAgentId && fn.VolumePath.ToUpperInvariant() == NewVolPath.ToUpperInvariant()).FirstOrDefault();
							if (foundvol == null)
							{
								Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
								if (!Globals.HubConnector.HubConnected)
								{
									Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can define or update a machine. ");
									return;
								}
								// The new VolumeId comes from the hub's range (RangeNext), not
								// from the database, so the hub must be reachable before any
								// insert. Nothing in the loop has been saved yet when this
								// returns.
								MFTHubRequest req = new MFTHubRequest() { RequestType = MFTHubRequest.RequestTypes.HistoryChanged };
								MFTHubResponse res = Globals.HubConnector.HubRequest(req);
								if (res.IsWarning)
								{
									Globals.g_WPFThemes.DisplayAlert($"Unable to allocate new volume id - {res.Message}");
									return;
								}
								// RangeNext becomes the new VolumeId. newHistoryId carries the
								// target id to the root-path update below, whether the volume was
								// found or created.
								newHistoryId = (int)res.RangeNext;

								// The new volume gets empty or zero values for name, serial, flags
								// and file copies, 1.0 for MaxDiskBusy, and the local hub as its
								// primary.
								Volume newvol = new Volume();
								newvol.VolumeId = newHistoryId;
								newvol.AgentId = NewAgentId;
								newvol.ServerId = NewServerId;
								newvol.VolumeName = "";
								newvol.VolumePath = NewVolPath;
								newvol.VolumeSerial = 0;
								newvol.Flags = 0;
								newvol.MaxDiskBusy = 1.0F;
								newvol.MaxFileCopies = 0;
								newvol.PrimaryHubId = Globals.g_DBHubId;
								newvol.Flags = 0;
								newvol.AlterDate = DateTime.UtcNow;
								newvol.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
								newvol.AlterHubId = Globals.g_DBHubId;
								wEntities.MFTEntities.Volumes.Add(newvol);
							}
							else
							{
								newHistoryId = foundvol.VolumeId;
							}

							// need all of the old Roots to get updated to the new volid
							var Roots = EntityHelper.ExecuteLinqQuery(() =>
								wEntities.MFTEntities.RootPaths
								.Where(rp => rp.VolumeId == Volume.VolumeId && (rp.Flags & 4194304) == 0).ToList()
							, "RootsToAlter");

							if (Roots.Count > 0)
							{
								foreach (var Root in Roots)
								{
									// Each moved root gets FileId -1 and is pointed at the reused
									// or new volume id.
									Root.FileId = -1;
									Root.VolumeId = newHistoryId;
									//don't actually delete the entries in the db
									Root.Flags |= 256;
									Root.AlterDate = DateTime.UtcNow;
									Root.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
									Root.AlterHubId = Globals.g_DBHubId;
									if (Root.IsSource)
									{
										// Records the full new location, which is the converted
										// volume path followed by the root's own path.
										movedSourceRootPaths.Add(NewVolPath + Root.Path);
									}
								}
								// Counts only volumes that had roots to move. A newly added volume
								// with no roots is still saved after the loop.
								++volumesAltered;
							}

						}
					}
					// Saves once after every volume is converted, so a return or exception
					// partway through leaves nothing committed.
					Globals.g_cMFTDb.SaveChanges(wEntities.MFTEntities);
				}

				// Shown only when at least one source root moved, because its files now need
				// checking at the new location.
				if (movedSourceRootPaths.Count != 0)
				{
					Globals.g_WPFThemes.DisplayAlert("Following Source root paths have been moved: \r\n" + string.Join("\r\n", movedSourceRootPaths) + "\r\nPlease verify the root path contains the correct files before enabling the jobs. ");
				}

				// Sent after the save for both the old and the new server, even when
				// volumesAltered stays 0.
				var update = new MFTDBUpdate()
				{
					ChangeId = Guid.NewGuid()
					,
					ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Server
					,
					Flags = MFTDBUpdate.MFTDBUpdate_Flags.None
					,
					KeyLong = this.FromServer.ServerId
				};

				Globals.SendDbUpdateToHub(update);

				update = new MFTDBUpdate()
				{
					ChangeId = Guid.NewGuid()
					,
					ChangeType = MFTDBUpdate.MFTDBUpdate_Types.Server
					,
					Flags = MFTDBUpdate.MFTDBUpdate_Flags.None
					,
					KeyLong = this.ToServer.ServerId
				};

				Globals.SendDbUpdateToHub(update);

				if (volumesAltered == 0)
				{
					Globals.g_WPFThemes.DisplayAlert("No Volumes referenced your old machine specification. ", this);
					return;
				}

				// Reports the count and the job names collected in sb, then closes the window. The
				// alerts from the earlier returns leave the window open instead.
				Globals.g_WPFThemes.DisplayAlert($"{volumesAltered:n0} Volumes were altered in the Jobs named below: " + sb.ToString(), this);
				Globals.g_WPFThemes.DisplayAlert($"Restart the MFT Desktop to ensure your changes are properly reflected in the display. ", this);
				Close();
			}
			catch (Exception exc)
			{
				// Exceptions are reported without closing the window, so the user can adjust the
				// choices and try again.
				Globals.g_WPFThemes.DebugNotify(exc, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(enterExceptionCount);
			}
		}

	}
}
