/*
 * Imports Communications Agent settings from up to three tab-separated text files in a chosen
 * folder: per-computer settings, listening configurations and outbound connections. The Import
 * button runs ImportAgents, which validates the folder and asks before skipping any missing file.
 * It then calls the three importers in a fixed order, because listening rows need computers
 * already in the Servers table and outbound rows need a matching listening config on the
 * destination in AgentConfigs. Each importer maps header names to column indexes, handles rows one
 * at a time, collects problems in a StringBuilder shown when it ends, and reports success through
 * a ref flag that stops the chain. Computers marked for verification then get a live connection
 * test, and VerifyAgents runs on every exit to list agents still lacking credentials. BusyMessage
 * and ProgressMessage raise PropertyChanged, and Loaded sets the window as its own DataContext.
 */
using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;
using MELRADEXCloudServices;
using SPIComServiceSetLib;
using SPICryptoLib;
using JalmeDor;
using VelvaTec;
using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using WelreRix;

namespace MFTDesktop
{
	/// <summary>
	/// Interaction logic for ImportAgentsForm
	/// </summary>
	public partial class ImportAgentsWindow : Window, INotifyPropertyChanged
	{
		const string ModuleName = "ImportAgentsForm";

		/// <summary>
		/// Set on the first SubscribeToEvents call so a second call cannot attach every handler
		/// again, which would make each click run its handler twice.
		/// </summary>
		bool EventsSubscribed;
		/// <summary>
		/// Backing field for BusyMessage; ImportAgents replaces this initial text before it turns
		/// the busy indicator on.
		/// </summary>
		private string m_BusyMessage = "Loading ...";
		/// <summary>
		/// Backing field for ProgressMessage; the importers overwrite it once per processed row.
		/// </summary>
		private string m_ProgressMessage = "";

		/// <summary>
		/// InitializeComponent must run first, because SubscribeToEvents attaches handlers to named
		/// controls such as btnImport that exist only after the XAML tree is built.
		/// </summary>
		public ImportAgentsWindow()
		{
			InitializeComponent();
			SubscribeToEvents();
		}

		private void SubscribeToEvents()
		{
			if (EventsSubscribed)
				return;
			EventsSubscribed = true;
			btnBrowse.Click += btnBrowse_Click;
			btnCancel.Click += btnCancel_Click;
			btnImport.Click += btnImport_Click;
			this.Loaded += ImportAgentsForm_Loaded;
			this.SizeChanged += ImportAgentsForm_SizeChanged;
			btnHelpComputers.Click += btnHelpComputers_Click;
			btnHelpListening.Click += btnHelpListening_Click;
			btnHelpOutbound.Click += btnHelpOutbound_Click;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Text for the busy indicator. The setter may be called from any thread: off the UI thread
		/// it blocks in Dispatcher.Invoke until SetBusyMessage has run on the dispatcher thread, so
		/// the change notification is always raised on the window's own thread.
		/// </summary>
		public string BusyMessage
		{
			set
			{
				// Comparing against Dispatcher.Thread avoids queuing work when already on the UI
				// thread; ImportAgents runs from a click handler, so its updates take this direct
				// branch.
				if (System.Threading.Thread.CurrentThread == this.Dispatcher.Thread)
					SetBusyMessage(value);
				else
					Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate() { SetBusyMessage(value); });
			}
			get { return m_BusyMessage; }
		}

		/// <summary>
		/// Per-row status text, with the same thread marshalling as BusyMessage; each importer sets
		/// it to the row number and computer name before looking that computer up.
		/// </summary>
		public string ProgressMessage
		{
			set
			{
				if (System.Threading.Thread.CurrentThread == this.Dispatcher.Thread)
					SetProgressMessage(value);
				else
					Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate() { SetProgressMessage(value); });
			}
			get { return m_ProgressMessage; }
		}

		/// <summary>
		/// Turns null into an empty string so the property never returns null, then raises
		/// PropertyChanged with the property's exact name; a different string would leave anything
		/// bound to ProgressMessage showing stale text.
		/// </summary>
		private void SetProgressMessage(string msg)
		{
			if ((msg ?? "").Length == 0)
				m_ProgressMessage = "";
			else m_ProgressMessage = msg;
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("ProgressMessage"));
		}

		/// <summary>
		/// Unlike SetProgressMessage this stores null as given; the notification name must match
		/// the BusyMessage property for a binding to refresh.
		/// </summary>
		private void SetBusyMessage(string msg)
		{
			m_BusyMessage = msg;
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("BusyMessage"));
		}

		/// <summary>
		/// Lets the user pick the import folder with the Windows Forms folder dialog, starting from
		/// the path already typed. The chosen path is written back only when the dialog returns OK,
		/// so Cancel leaves the text box unchanged.
		/// </summary>
		private void btnBrowse_Click(object sender, RoutedEventArgs e)
		{
			// Starts at 0 so the SPIExit call in finally has a value even if SPIEnter throws;
			// every traced method in this window uses the same enter-in-try, exit-in-finally
			// pattern.
			int TmpLevel = 0;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.cmdBrowse_Click", SPIBase.EnterExitTraceLevels.DetailedTracing);
				using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
				{
					dlg.RootFolder = Environment.SpecialFolder.MyComputer;
					dlg.SelectedPath = txtImportFolder.Text;
					dlg.Description = "Select a folder with your import files. ";
					dlg.ShowNewFolderButton = true;
					if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						txtImportFolder.Text = dlg.SelectedPath;
						txtImportFolder.Focus();
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are reported with this window as owner instead of being rethrown, so a
				// dialog failure does not escape the click handler.
				Globals.g_WPFThemes.DebugNotify(ex, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
		}

		/// <summary>
		/// Validates the folder, imports the files that are present in a fixed order and returns
		/// true only when every importer reached its end and the verify pass ran. Any early return
		/// leaves the result false, and btnImport_Click closes the window only on true. There is no
		/// catch here, so an exception reaches btnImport_Click after the finally block has reset
		/// the UI.
		/// </summary>
		private bool ImportAgents()
		{
			bool ImportSuccess = false;
			int TmpLevel = 0;
			ImportSuccess = false;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.ImportAgents", SPIBase.EnterExitTraceLevels.DetailedTracing);
				btnImport.Focus();
				// Only spaces are trimmed, not tabs; the file names below are appended straight
				// onto this result with no separator of their own.
				var FolerPath = SPIBaseSource.cSPI.SPI_BackslashAtEnd((txtImportFolder.Text ?? "").Trim(' '), "\\");
				// Anything shorter than three characters, such as an empty box, is rejected before
				// the disk is touched.
				if (FolerPath.Length < 3)
				{
					Globals.g_WPFThemes.DisplayAlert("Please specify your folder with your import files. ");
					btnImport.Focus();
					return ImportSuccess;
				}
				// Checked before Directory.Exists so invalid characters get their own message
				// instead of a plain not-found.
				if (FolerPath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
				{
					Globals.g_WPFThemes.DisplayAlert("Your folder path contains invalid characters. ");
					txtImportFolder.Focus();
					return ImportSuccess;
				}
				if (!Directory.Exists(FolerPath))
				{
					Globals.g_WPFThemes.DisplayAlert("Your import folder does not exist. ");
					txtImportFolder.Focus();
					return ImportSuccess;
				}
				// Writes the normalized path back so the box shows the exact folder that was used.
				txtImportFolder.Text = FolerPath;
				// A missing file only prompts: Yes skips that part of the import, while No to any
				// of the three prompts ends the import with false before anything is read.
				if (!File.Exists(FolerPath + "AgentComputers.txt"))
				{
					if (!Globals.g_WPFThemes.DisplayConfirm("AgentComputers.txt does not exist in your import folder. Do you want to continue without importing any computer configurations? "))
						return ImportSuccess;
				}
				if (!File.Exists(FolerPath + "AgentListening.txt"))
				{
					if (!Globals.g_WPFThemes.DisplayConfirm("AgentListening.txt does not exist in your import folder. Do you want to continue without importing any listen configurations? "))
						return ImportSuccess;
				}
				if (!File.Exists(FolerPath + "AgentOutbound.txt"))
				{
					if (!Globals.g_WPFThemes.DisplayConfirm("AgentOutbound.txt does not exist in your import folder. Do you want to continue without importing any outbound configurations? "))
						return ImportSuccess;
				}
				// The wait cursor, busy text and indicator are set before any file is opened; the
				// finally block resets the indicator and cursor on every exit path.
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
				BusyMessage = "Importing your Communications Agent configurations...";
				ProgressMessage = "";
				BusyIndicator.IsBusy = true;
				// Filled by ImportAgentComputers with the names from rows whose Verify cell is
				// yes, and tested only after all three files are done.
				var ComputersToVerify = new List<string>();
				// Passed by ref to each importer, which sets it false on entry and true only on
				// reaching its end, so after each call it describes that call alone.
				bool NoError = false;
				string Results = "";
				// Computers go first because the two later importers look each computer up in the
				// Servers table and skip any row whose name is not found there.
				if (File.Exists(FolerPath + "AgentComputers.txt"))
				{
					Results += "\r\n" + ImportAgentComputers(FolerPath, ComputersToVerify, ref NoError);
					// On failure the computers importer has already shown its own error alert, so
					// the summary is dropped and the later files are not read.
					if (!NoError)
						return ImportSuccess;
				}
				// Listening comes before outbound because each outbound row needs a listening
				// config with the same port, encryption and host binding on its destination.
				if (File.Exists(FolerPath + "AgentListening.txt"))
				{
					Results += "\r\n" + ImportAgentListening(FolerPath, ref NoError);
					if (!NoError)
					{
						// Summaries from the steps that already ran are shown before giving up,
						// since their rows were written one at a time and are not reverted here.
						if ((Results ?? "").Length > 0)
							Globals.g_WPFThemes.DisplayAlert(Results);
						return ImportSuccess;
					}
				}
				if (File.Exists(FolerPath + "AgentOutbound.txt"))
				{
					Results += "\r\n" + ImportAgentOutbound(FolerPath, ref NoError);
					if (!NoError)
					{
						if ((Results ?? "").Length > 0)
							Globals.g_WPFThemes.DisplayAlert(Results);
						return ImportSuccess;
					}
				}
				// Connection tests run last so they see the settings written by all three
				// importers; with an empty list VerifyComputers returns an empty string.
				Results += "\r\n" + VerifyComputers(ComputersToVerify);
				Globals.g_WPFThemes.DisplayAlert(Results);
				ImportSuccess = true;
			}
			finally
			{
				// Runs on every exit, including the early validation returns and refused prompts,
				// so the credentials check and the UI reset happen even when nothing was imported.
				VerifyAgents();
				BusyIndicator.IsBusy = false;
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
				// Closes the main window's ribbon backstage as part of the same reset.
				Globals.g_MainWindow.ribbonBar.IsBackstageOpen = false;
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
			return ImportSuccess;
		}

		/// <summary>
		/// Marks servers as Communications Agents when an enabled volume with a working root path
		/// refers to them, then lists every agent that lacks either stored credential value.
		/// Exceptions are reported through DebugNotify rather than passed back to ImportAgents.
		/// </summary>
		private void VerifyAgents()
		{
			int TmpLevel = 0;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.VerifyAgents", SPIBase.EnterExitTraceLevels.DetailedTracing);
				int ServerCt = 0;
				var sb = new StringBuilder(1024);
				using(var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					var EntitiesContext = wrapper.MFTEntities;
					// Collects the AgentId of each volume that has a non-zero agent, is not
					// disabled and is reached by a root path without the connection-error flag;
					// Distinct makes a volume reached by several root paths count once.
					var RootVolIds = EntityHelper.ExecuteLinqQuery(() => (from rp in EntitiesContext.RootPaths.AsNoTracking()
																												  join vol in EntitiesContext.Volumes.AsNoTracking() on rp.VolumeId equals vol.VolumeId
																												  where vol.AgentId != 0 && (vol.Flags & (int)VolumeFlags.VolumeDisabled) == 0 && (rp.Flags & (int)RootPath_Flags.RootConnectionError) == 0
																												  select vol).Distinct().Select(v => v.AgentId).ToList(), "NeedToSetAgentRunning");
					// Only Windows-system servers with non-zero ServerId and HubId that are not
					// flagged AgentNotUsedInFilesTab are examined.
					foreach (Server servItem in EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking().Where(s => s.StorageType == (int)StorageTypes.WindowsSystem && s.ServerId != 0 && s.HubId != 0 && (s.ServiceConfigFlags & (int)AgentConfig_Flags.AgentNotUsedInFilesTab) == 0).ToList(), "ServerList"))
					{
						// A server whose id is among those agent ids gets the
						// HasCommunicationsAgent bit, so the next test also checks it for
						// credentials.
						if (RootVolIds.Contains(servItem.ServerId) && (servItem.ProductUse & (int)ProductFlags.HasCommunicationsAgent) == 0)
							servItem.ProductUse |= (byte)ProductFlags.HasCommunicationsAgent;
						if ((servItem.ProductUse & (int)ProductFlags.HasCommunicationsAgent) != 0)
						{
							++ServerCt;
							// Both AgentReg1 and AgentReg2 must be non-empty to pass, with null
							// counting as empty; each failing server adds one line holding its
							// name.
							if ((servItem.AgentReg1 ?? "").Length != 0 && (servItem.AgentReg2 ?? "").Length != 0) continue;
							sb.Append("\r\n");
							sb.Append(servItem.ServerName);
						}
					}
					Globals.g_cMFTDb.SaveChanges(EntitiesContext);
				}
				// One alert lists every agent missing credentials; nothing is shown when all
				// agents have both values.
				if (sb.Length > 0)
					Globals.g_WPFThemes.DisplayAlert("The Communications Agents listed below do not have a user name or password specified. You must use the Computers tree items to configure the credentials for each agent before you run a job or try to reference the machine. \r\n" + sb.ToString());
			}
			catch (Exception ex)
			{
				Globals.g_WPFThemes.DebugNotify(ex);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Closes the window only when ImportAgents returns true, so after a validation failure or
		/// a refused prompt the user can correct the folder and retry; exceptions from the import
		/// end up in this catch.
		/// </summary>
		private void btnImport_Click(object sender, RoutedEventArgs e)
		{
			int TmpLevel = 0;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.btnImport_Click", SPIBase.EnterExitTraceLevels.DetailedTracing);
				if (ImportAgents())
					this.Close();
			}
			catch (Exception ex)
			{
				Globals.g_WPFThemes.DebugNotify(ex, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
		}

		/// <summary>
		/// Copies the main window's icon and theme, then makes the window its own DataContext so
		/// bindings that rely on the inherited DataContext resolve against BusyMessage and
		/// ProgressMessage.
		/// </summary>
		private void ImportAgentsForm_Loaded(object sender, RoutedEventArgs e)
		{
			int TmpLevel = 0;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.ImportAgentsForm_Loaded", SPIBase.EnterExitTraceLevels.DetailedTracing);
				this.Icon = Globals.g_MainWindow.Icon;
				Globals.g_WPFThemes.SetWindowToTheme(this);
				Globals.g_WPFThemes.SetPanelToTheme(this.panelPage, null, null, null);
				this.DataContext = this;
				WPFScreen.FitOntoScreen(this);
			}
			catch (Exception ex)
			{
				Globals.g_WPFThemes.DebugNotify(ex);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
		}

		/// <summary>
		/// Tries to reach the agent on ServerItem through the service set and read its server
		/// information. On success it copies server type, flags and service version onto ServerItem
		/// and returns true; otherwise it writes a user-facing reason into MessageText and returns
		/// false. MessageText is cleared on entry, so a caller reusing one builder sees only this
		/// call's message.
		/// </summary>
		private bool TestAgentConnection(Server ServerItem, System.Text.StringBuilder MessageText)
		{
			bool Connected = false;
			ServerInfo UsefulServerInfo = null;
			int TmpLevel = 0;
			ComServiceItem SvcGeneric = null;
			Connected = false;
			MessageText.Clear();
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.TestAgentConnection", SPIBase.EnterExitTraceLevels.DetailedTracing);
				// When no service item comes back, the connect call is skipped and control falls
				// to the else branch below.
				SvcGeneric = Globals.ServiceSet.FindOrCreateServiceItem(ServerItem.ServerName, "", AgentConfig_Flags.AgentNotUsedInFilesTab);
				SPIException PassedErr = null;
				if(SvcGeneric != null)
					SvcGeneric.FileIOConnectToService(ref PassedErr);
				// The connection counts only when there is no error object, a service item exists
				// and FileIOConnected is true.
				if (PassedErr == null && SvcGeneric != null && SvcGeneric.FileIOConnected)
				{
					SPIException OurErr1 = null;
					UsefulServerInfo = SvcGeneric.GetServerInfo(ServerItem.ServerName, "", "", SPIStdEnumLib.SPIEnums.TokenPrivileges.None, ref OurErr1);
					// A null reply is replaced by an empty ServerInfo so its fields can be read,
					// and any error object from GetServerInfo forces ERROR_CONNECTION_UNAVAIL into
					// ErrorCode.
					if (UsefulServerInfo == null)
					{
						UsefulServerInfo = new ServerInfo();
					}
					if (OurErr1 != null)
					{
						UsefulServerInfo.ErrorCode = (int)SPIStdEnumLib.WinAPIs.SystemError.ERROR_CONNECTION_UNAVAIL;
					}
					// An error code is dropped when the reply still carries a server type and a
					// major version above zero, treating the reply as usable; the dropped code is
					// logged in decimal and hex.
					if (UsefulServerInfo.ErrorCode != 0 && UsefulServerInfo.SV_Type != SPIStdEnumLib.WinAPIs.SV_101_TYPES.None && UsefulServerInfo.VersionMajor > 0)
					{
						if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
							SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Ignoring error={0} 0x{0:x} from GetServerInfo", UsefulServerInfo.ErrorCode));
						UsefulServerInfo.ErrorCode = 0;
					}
					// Success needs no error object, a zero code and a known server type, so an
					// error from GetServerInfo still fails here even when the step above cleared
					// the code.
					if (OurErr1 == null && UsefulServerInfo.ErrorCode == 0 && UsefulServerInfo.SV_Type != SPIStdEnumLib.WinAPIs.SV_101_TYPES.None)
					{
						ServerItem.SV_Flags = (int)UsefulServerInfo.Flags;
						ServerItem.SV_Type = (int)UsefulServerInfo.SV_Type;
						// The reply's high-cost flag and HighCostChanges are inverse: a reply with
						// SV_TYPE_SERVER_HIGHCOST clears the bit on ServerItem, and a reply
						// without it sets the bit.
						if (((int)UsefulServerInfo.Flags & (int)SPIStdEnumLib.WinAPIs.ServerInfoFlags.SV_TYPE_SERVER_HIGHCOST) != 0)
							ServerItem.Flags = (short)(ServerItem.Flags & ~((int)ServerFlags.HighCostChanges));
						else ServerItem.Flags |= (short)(ServerFlags.HighCostChanges);
						ServerItem.ServiceVersion = SvcGeneric.FileSvcDLLVersion;
						Connected = true;
					}
					else
					{
						// With no exception object, one is built from the negated ErrorCode so
						// SPI_ExceptionMessage can format it; a code of 5, for example, is passed
						// as -5.
						if (OurErr1 == null)
							OurErr1 = new LandaRia.SPIException(SPIBaseSource.cSPI, null, -UsefulServerInfo.ErrorCode, "", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Network, "");
						MessageText.Append(string.Format("Unable to access '{0}'. ", ServerItem.ServerName) + "You may lack permissions, the service may not be running, or the computer might be disconnected or unreachable from your network. ");
						MessageText.Append("\r\n");
						MessageText.Append(SPIException.SPI_ExceptionMessage(OurErr1));
						MessageText.Append("\r\n");
						MessageText.Append("\r\n");
					}
				}
				else
				{
					// When connecting failed without an error object, nothing is appended and
					// MessageText stays empty for the caller.
					if (PassedErr != null)
					{
						MessageText.AppendFormat("The SureSync Communications Service may not be running on '{0}', your credentials may be invalid, or communications may be blocked. ", ServerItem.ServerName);
						MessageText.Append("\r\n");
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception gets the same user message as a failed server-info call, so the
				// method returns false instead of throwing.
				SPIBaseSource.SPI_AssertErrAttach(ex);
				MessageText.Append(string.Format("Unable to access '{0}'. ", ServerItem.ServerName) + "You may lack permissions, the service may not be running, or the computer might be disconnected or unreachable from your network. ");
				MessageText.Append("\r\n");
				MessageText.Append(SPIException.SPI_ExceptionMessage(ex));
				MessageText.Append("\r\n");
				MessageText.Append("\r\n");
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
			return Connected;
		}

		private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Globals.DisplayHelpTopic("125");
		}

		/// <summary>
		/// Runs the same screen fitting that Loaded applies, this time with the size-change
		/// arguments.
		/// </summary>
		private void ImportAgentsForm_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			WPFScreen.FitOntoScreen(this, e);
		}

		/// <summary>
		/// Reads AgentComputers.txt: the first non-blank line is the header and each later
		/// non-blank row names one computer whose cells are applied to a cached or newly built
		/// ServerObject. Problems are collected in sb and shown once in finally. ImportSuccess
		/// becomes true only when the loop reaches the end of the file, so an empty file, a bad
		/// header, too many errors or an exception makes ImportAgents stop. Names from rows with
		/// Verify yes are added to ComputersToVerify.
		/// </summary>
		private string ImportAgentComputers(string ImportFolder, List<string> ComputersToVerify, ref bool ImportSuccess)
		{
			string Results = null;
			int TmpLevel = 0;
			var sb = new StringBuilder(256);
			// Counts physical lines, blank ones included, so messages point at the real line; it
			// still holds the failing row when the catch block reports an exception.
			int RowNumber = 1;
			Results = "";
			ImportSuccess = false;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.ImportAgentComputers", SPIBase.EnterExitTraceLevels.DetailedTracing);
				string RowData = null;
				string[] Fields = null;
				int RowsAdded = 0;
				int RowsUpdated = 0;
				int ComputerColumn = -1;
				int LoginNameColumn = -1;
				int PasswordColumn = -1;
				int DiscoverColumn = -1;
				int HubIdColumn = -1;
				int HubCreatesConnectionColumn = -1;
				int AltLockColumn = -1;
				int HistRetentionColumn = -1;
				int MaxDataRateToMachineColumn = -1;
				int MaxDataRateFromMachineColumn = -1;
				int MaxDynLoadColumn = -1;
				int MaxCopiesColumn = -1;
				int MaxDiskBusyColumn = -1;
				int BlockSizeColumn = -1;
				int PriorityColumn = -1;
				int TimeoutColumn = -1;
				int CompressColumn = -1;
				int ValidateIPColumn = -1;
				int TraceIOColumn = -1;
				int TraceIOJobsColumn = -1;
				int TraceIOWrapColumn = -1;
				int TraceJrnlColumn = -1;
				int TraceJrnlJobsColumn = -1;
				int TraceJrnlWrapColumn = -1;
				int TraceStatusColumn = -1;
				int TraceStatusWrapColumn = -1;
				int TraceFolderColumn = -1;
				int VerifyColumn = -1;
				// Without an encoding argument StreamReader reads UTF-8 and detects a byte order
				// mark.
				using (StreamReader Reader = new StreamReader(ImportFolder + "AgentComputers.txt"))
				{
					// An existing but empty file is an error because a header is required; the
					// early return leaves ImportSuccess false.
					if (Reader.EndOfStream)
					{
						sb.Append("The AgentComputers.txt file is empty. ");
						return Results;
					}
					RowData = Reader.ReadLine();
					RowNumber = 1;
					// Leading lines holding only tabs or spaces are skipped until a header is
					// found; a file with nothing else is reported as empty.
					while (RowData.Replace("\t", "").Trim().Length == 0)
					{
						if (Reader.EndOfStream)
						{
							sb.Append("The AgentComputers.txt file is empty. ");
							return Results;
						}
						RowData = Reader.ReadLine();
						++RowNumber;
					}
					// ColumnCount comes from the header and sets the minimum width every data row
					// is padded to.
					Fields = RowData.Split(new char[] { '\t' });
					int ColumnCount = Fields.Length;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg("Header: " + string.Join(", ", Fields));
					// Each header cell is trimmed, lowercased and stripped of matching outer
					// quotes before matching; a cell holding Computer Name in double quotes
					// becomes computer name and sets ComputerColumn. When a name appears twice,
					// the later column wins.
					for (int co = 0; co < Fields.Length; ++co)
					{
						string FieldName = Fields[co].Trim().ToLower();
						// Trim removes every leading and trailing double quote, not just one pair.
						if (FieldName.StartsWith("\"") && FieldName.EndsWith("\"")) FieldName = FieldName.Trim('"');
						if (FieldName.StartsWith("'") && FieldName.EndsWith("'")) FieldName = FieldName.Trim('\'');
						switch (FieldName)
						{
							case "agentversion":
							case "agent version":
							// Blank header cells and the agent version column are accepted and
							// ignored, so their data is never read.
							case "":
								break;
							case "computername":
							case "computer name":
							case "computer":
							case "server":
								ComputerColumn = co;
								break;
							case "loginname":
							case "logonname":
							case "login name":
							case "logon name":
							case "login":
							case "logon":
								LoginNameColumn = co;
								break;
							case "password":
								PasswordColumn = co;
								break;
							case "discover":
								DiscoverColumn = co;
								break;
							case "hubid":
								HubIdColumn = co;
								break;
							case "hubcreatesconnection":
							case "hub creates connection":
								HubCreatesConnectionColumn = co;
								break;
							case "altlock":
								AltLockColumn = co;
								break;
							case "history retention":
								HistRetentionColumn = co;
								break;
							case "maxdestdatarate":
							case "max data rate to machine":
								MaxDataRateToMachineColumn = co;
								break;
							case "maxdatarate":
							case "max data rate from machine":
								MaxDataRateFromMachineColumn = co;
								break;
							case "max dyn load":
							case "max dyn rate":
							case "maxdynload":
							case "maxdynrate":
								MaxDynLoadColumn = co;
								break;
							case "maxcopies":
							case "max copies":
								MaxCopiesColumn = co;
								break;
							case "max disk busy":
							case "maxdiskbusy":
								MaxDiskBusyColumn = co;
								break;
							case "blocksizek":
							case "block size":
								BlockSizeColumn = co;
								break;
							case "priority adj":
							case "priorityadj":
								PriorityColumn = co;
								break;
							case "timeout":
								TimeoutColumn = co;
								break;
							case "compress":
								CompressColumn = co;
								break;
							case "validateip":
							case "validate ip":
							case "validate ip addresses":
								ValidateIPColumn = co;
								break;
							case "traceio":
								TraceIOColumn = co;
								break;
							case "traceiojobs":
								TraceIOJobsColumn = co;
								break;
							case "traceiowrap":
								TraceIOWrapColumn = co;
								break;
							case "tracejrnl":
								TraceJrnlColumn = co;
								break;
							case "tracejrnljobs":
								TraceJrnlJobsColumn = co;
								break;
							case "tracejrnlwrap":
								TraceJrnlWrapColumn = co;
								break;
							case "tracestatus":
								TraceStatusColumn = co;
								break;
							case "tracestatuswrap":
								TraceStatusWrapColumn = co;
								break;
							case "trace folder":
							case "tracefolder":
								TraceFolderColumn = co;
								break;
							case "verify":
								VerifyColumn = co;
								break;
							// An unrecognized header is recorded as an error, and because any text
							// in sb stops the import after the required-column checks, one unknown
							// column rejects the whole file.
							default:
								sb.AppendLine(string.Format("Column name '{0}' was not recognized. ", Fields[co]));
								break;
						}
					}
					// Computer, login and password columns are required; each missing one adds its
					// own line before the shared early return.
					if (ComputerColumn == -1)
						sb.AppendLine("The AgentComputer.txt import file does not define a 'Computer Name' column. ");
					if (LoginNameColumn == -1)
						sb.AppendLine("The AgentComputer.txt import file does not define a 'Login Name' column. ");
					if (PasswordColumn == -1)
						sb.AppendLine("The AgentComputer.txt import file does not define a 'Password' column. ");
					if (sb.Length > 0)
						return Results;
					while (!Reader.EndOfStream)
					{
						// Checked before each row: once the error text passes 1000 characters the
						// import stops with ImportSuccess false, and rows already handled are not
						// reverted by this method.
						if (sb.Length > 1000)
						{
							sb.AppendLine("Too many errors have occurred. ");
							return Results;
						}
						RowData = Reader.ReadLine();
						++RowNumber;
						// Blank rows, including rows of only tabs, are skipped without a message.
						if ((RowData.Trim() ?? "").Length != 0)
						{
							Fields = RowData.Split(new char[] { '\t' });
							// Short rows are padded to the header width with nulls, which the loop
							// below turns into empty strings, so missing trailing cells read as
							// empty instead of throwing; cells beyond the header width are kept
							// but no column index reaches them.
							if (Fields.Length < ColumnCount)
								Array.Resize(ref Fields, ColumnCount);
							// Data cells get the same trim and outer-quote stripping as header
							// names but keep their case.
							for (int i = 0; i <= Fields.GetUpperBound(0); ++i)
							{
								if (Fields[i] == null)
									Fields[i] = "";
								else
								{
									Fields[i] = Fields[i].Trim();
									if (Fields[i].StartsWith("\"") && Fields[i].EndsWith("\"")) Fields[i] = Fields[i].Trim('"');
									if (Fields[i].StartsWith("'") && Fields[i].EndsWith("'")) Fields[i] = Fields[i].Trim('\'');
								}
							}
							// When logging is active each row is logged with a non-empty password
							// replaced by eight asterisks.
							if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
								SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Row={0:n0}: ", RowNumber) + string.Join(", ", Fields.Select((f, i) => i == PasswordColumn && (f ?? "").Length > 0 ? "********" : f)));

							// A row whose computer, login and password cells are all empty is
							// skipped silently, even if other cells hold values.
							if ((Fields[ComputerColumn] ?? "").Length == 0 && (Fields[LoginNameColumn] ?? "").Length == 0 && (Fields[PasswordColumn] ?? "").Length == 0)
								continue;
							// A row with a login or password but no computer name is reported and
							// skipped.
							if (ComputerColumn < 0 || (Fields[ComputerColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0:n0} is missing the required '{1}' value. ", RowNumber, "Computer Name"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							ProgressMessage = string.Format("Processing row {0} for computer '{1}'. ", RowNumber, Fields[ComputerColumn]);
							string ComputerName = Fields[ComputerColumn];
							bool ItIsNew = false;
							ServerObject ServerItem = null;

							// Each row opens its own short-lived context just for the lookup; the
							// name match is done by the database query.
							using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
							{
								var EntitiesContext = wrapper.MFTEntities;
								var ServerEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking().Where(s => s.ServerName == ComputerName).FirstOrDefault(), "ServerEntity");
								if(ServerEntity != null)
								{
									// Rows for a computer that belongs to this database's hub id
									// are rejected; the continue leaves the using block, which
									// disposes the context first.
									if (ServerEntity.HubId == Globals.g_DBHubId)
									{
										sb.Append(string.Format("Row number {0} is for the Hub Server '{1}'. ", RowNumber, ServerEntity.ServerName) + "This row has been ignored. \r\n");
										continue;
									}
									// Reuses the ServerObject cached in Globals.g_ServerDictionary
									// for this ServerId when there is one, so the settings land on
									// the same object the rest of the program holds; otherwise one
									// is built from the entity and cached.
									if (!Globals.g_ServerDictionary.TryGetValue(ServerEntity.ServerId, out ServerItem))
									{
										ServerItem = new ServerObject(ServerEntity, EntitiesContext);
										Globals.g_ServerDictionary.Add(ServerEntity.ServerId, ServerItem);
									}
								}
								else
								{
									// An unknown name creates a new Windows-system ServerObject
									// that starts disabled with AsWizard set; it is not added to
									// the dictionary here.
									ServerItem = new ServerObject(Fields[ComputerColumn], SPIStdEnumLib.MFTEnums.StorageTypes.WindowsSystem);
									ServerItem.IsEnabled = false;
									ServerItem.AsWizard = true;
									ItIsNew = true;
								}
							}

							// A non-empty login also marks the computer as having a Communications
							// Agent. Both credential values pass through
							// SPICrypto.Symmetric.TranslateTo, the login with argument 1 and the
							// password with argument 2, and an empty cell leaves the existing
							// value unchanged.
							if (LoginNameColumn >= 0)
							{
								if ((Fields[LoginNameColumn] ?? "").Length > 0)
								{
									ServerItem.ProductUse |= SPIStdEnumLib.MFTEnums.ProductFlags.HasCommunicationsAgent;
									ServerItem.AgentReg1 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(Fields[LoginNameColumn], 1);
								}
							}
							if (PasswordColumn >= 0)
							{
								if ((Fields[PasswordColumn] ?? "").Length > 0)
									ServerItem.AgentReg2 = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(Fields[PasswordColumn], 2);
							}
							// Yes/no cells accept yes, true, t, y and no, false, f, n in any case;
							// other text is reported and the setting is left as it was. Every flag
							// column below uses the same rule.
							if (DiscoverColumn >= 0)
							{
								if ((Fields[DiscoverColumn] ?? "").Length > 0)
								{
									switch (Fields[DiscoverColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.DiscoverOtherServices = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.DiscoverOtherServices = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Discover", Fields[DiscoverColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							// In the hub column, yes takes effect only on a computer added by this
							// row, while no clears IsHubServer on new and existing computers
							// alike.
							if (HubIdColumn >= 0)
							{
								if ((Fields[HubIdColumn] ?? "").Length > 0)
								{
									switch (Fields[HubIdColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											if(ItIsNew)
												ServerItem.IsHubServer = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.IsHubServer = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "IsHub", Fields[HubIdColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (HubCreatesConnectionColumn >= 0)
							{
								if ((Fields[HubCreatesConnectionColumn] ?? "").Length > 0)
								{
									switch (Fields[HubCreatesConnectionColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.HubCanInitiate = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.HubCanInitiate = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "HubCreatesConnection", Fields[HubCreatesConnectionColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (AltLockColumn >= 0)
							{
								if ((Fields[AltLockColumn] ?? "").Length > 0)
								{
									switch (Fields[AltLockColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.OpenHandlesOnLockedReplicaFiles = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.OpenHandlesOnLockedReplicaFiles = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "AltLock", Fields[AltLockColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							// Numeric cells must parse and be zero or more, otherwise they are
							// reported and the old setting kept; history retention must also fit a
							// short, so 40000 is rejected.
							if (HistRetentionColumn >= 0)
							{
								if ((Fields[HistRetentionColumn] ?? "").Length > 0)
								{
									short NewHist = 0;
									if (short.TryParse(Fields[HistRetentionColumn], out NewHist) && NewHist >= 0)
										ServerItem.HistoryRetention = NewHist;
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "History Retention", Fields[HistRetentionColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							if (MaxDataRateToMachineColumn >= 0)
							{
								if ((Fields[MaxDataRateToMachineColumn] ?? "").Length > 0)
								{
									double NewValue = 0;
									if (double.TryParse(Fields[MaxDataRateToMachineColumn], out NewValue) && NewValue >= 0)
										ServerItem.DestLimitMegabitsPerSecond = (float)NewValue;
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Max Data Rate To Machine", Fields[MaxDataRateToMachineColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							if (MaxDataRateFromMachineColumn >= 0)
							{
								if ((Fields[MaxDataRateFromMachineColumn] ?? "").Length > 0)
								{
									double NewValue = 0;
									if (double.TryParse(Fields[MaxDataRateFromMachineColumn], out NewValue) && NewValue >= 0)
										ServerItem.SystemLimitMegabitsPerSecond = (float)NewValue;
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Max Data Rate From Machine", Fields[MaxDataRateFromMachineColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							// The dynamic load is clamped at 100 but otherwise stored as written,
							// so 150 stores 100 and 35 stores 35; unlike the outbound file, values
							// below 1 are not scaled.
							if (MaxDynLoadColumn >= 0)
							{
								if ((Fields[MaxDynLoadColumn] ?? "").Length > 0)
								{
									double NewValue = 0;
									if (double.TryParse(Fields[MaxDynLoadColumn], out NewValue) && NewValue >= 0)
									{
										if (NewValue > 100)
											ServerItem.SystemLimitPercent = 100f;
										else ServerItem.SystemLimitPercent = (float)NewValue;
									}
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "MaxDynLoad", Fields[MaxDynLoadColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							if (MaxCopiesColumn >= 0)
							{
								if ((Fields[MaxCopiesColumn] ?? "").Length > 0)
								{
									short NewValue = 0;
									if (short.TryParse(Fields[MaxCopiesColumn], out NewValue) && NewValue >= 0)
										ServerItem.MaxFileCopies = NewValue;
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "MaxCopies", Fields[MaxCopiesColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							// Disk busy is stored as a fraction: values up to 1 are kept, values
							// above 1 up to 100 are divided by 100, larger values become 1.0. So
							// 0.3 stays 0.3, 50 becomes 0.5, 1 stays 1.0 and 250 becomes 1.0.
							if (MaxDiskBusyColumn >= 0)
							{
								if ((Fields[MaxDiskBusyColumn] ?? "").Length > 0)
								{
									float NewValue = 0;
									if (float.TryParse(Fields[MaxDiskBusyColumn], out NewValue) && NewValue >= 0)
									{
										if (NewValue > 100)
											ServerItem.MaxDiskBusy = (float)1.0;
										else if (NewValue <= 1)
											ServerItem.MaxDiskBusy = NewValue;
										else ServerItem.MaxDiskBusy = (float)(NewValue / 100.0);
									}
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "MaxDiskBusy", Fields[MaxDiskBusyColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							if (BlockSizeColumn >= 0)
							{
								if ((Fields[BlockSizeColumn] ?? "").Length > 0)
								{
									int NewValue = 0;
									if (int.TryParse(Fields[BlockSizeColumn], out NewValue) && NewValue >= 0)
										ServerItem.MaxBlockSizeK = NewValue;
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "BlockSizeK", Fields[BlockSizeColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							// The priority adjustment must lie between -100 and 100 inclusive; 101
							// or -101 is reported and ignored.
							if (PriorityColumn >= 0)
							{
								if ((Fields[PriorityColumn] ?? "").Length > 0)
								{
									short NewPriorityAdjust = 0;
									if (short.TryParse(Fields[PriorityColumn], out NewPriorityAdjust) && NewPriorityAdjust >= -100 && NewPriorityAdjust <= 100)
										ServerItem.PriorityAdjust = NewPriorityAdjust;
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Priority Adj", Fields[PriorityColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							// The timeout must be 0 to 300 seconds; a non-zero value below 15 is
							// raised to 15, so 5 is stored as 15 while 0 stays 0.
							if (TimeoutColumn >= 0)
							{
								if ((Fields[TimeoutColumn] ?? "").Length > 0)
								{
									short TimeoutSeconds = 0;
									if (short.TryParse(Fields[TimeoutColumn], out TimeoutSeconds) && TimeoutSeconds >= 0 && TimeoutSeconds <= 300)
									{
										if (TimeoutSeconds < 15 && TimeoutSeconds != 0)
											TimeoutSeconds = 15;
										ServerItem.TimeoutSeconds = Convert.ToInt16(TimeoutSeconds);
									}
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Timeout", Fields[TimeoutColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							if (CompressColumn >= 0)
							{
								if ((Fields[CompressColumn] ?? "").Length > 0)
								{
									switch (Fields[CompressColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.CompressTransmissions = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.CompressTransmissions = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Compress", Fields[CompressColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							// A single asterisk clears SendIPAddresses; any other text is stored
							// as given with no further checks.
							if (ValidateIPColumn >= 0)
							{
								if ((Fields[ValidateIPColumn] ?? "").Length > 0)
								{
									if(Fields[ValidateIPColumn] == "*")
										ServerItem.SendIPAddresses = "";
									else ServerItem.SendIPAddresses = Fields[ValidateIPColumn];
								}
							}
							if (TraceIOColumn >= 0)
							{
								if ((Fields[TraceIOColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceIOColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceIOService = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceIOService = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceIO", Fields[TraceIOColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (TraceIOJobsColumn >= 0)
							{
								if ((Fields[TraceIOJobsColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceIOJobsColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceIOForAllRuleSets = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceIOForAllRuleSets = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceIOJobs", Fields[TraceIOJobsColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (TraceIOWrapColumn >= 0)
							{
								if ((Fields[TraceIOWrapColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceIOWrapColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceIOServiceWrap = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceIOServiceWrap = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceIOWrap", Fields[TraceIOWrapColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (TraceJrnlColumn >= 0)
							{
								if ((Fields[TraceJrnlColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceJrnlColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceJrnlService = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceJrnlService = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceJrnl", Fields[TraceJrnlColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (TraceJrnlJobsColumn >= 0)
							{
								if ((Fields[TraceJrnlJobsColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceJrnlJobsColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceJournalForAllRuleSets = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceJournalForAllRuleSets = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceJrnlJobs", Fields[TraceJrnlJobsColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (TraceJrnlWrapColumn >= 0)
							{
								if ((Fields[TraceJrnlWrapColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceJrnlWrapColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceJrnlServiceWrap = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceJrnlServiceWrap = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceJrnlWrap", Fields[TraceJrnlWrapColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (TraceStatusColumn >= 0)
							{
								if ((Fields[TraceStatusColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceStatusColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceStatusService = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceStatusService = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceStatus", Fields[TraceStatusColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							if (TraceStatusWrapColumn >= 0)
							{
								if ((Fields[TraceStatusWrapColumn] ?? "").Length > 0)
								{
									switch (Fields[TraceStatusWrapColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ServerItem.TraceStatusServiceWrap = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ServerItem.TraceStatusServiceWrap = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceStatusWrap", Fields[TraceStatusWrapColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							// A trace folder must be longer than three characters and free of
							// invalid path characters; whether the folder exists is not checked.
							if (TraceFolderColumn >= 0)
							{
								if ((Fields[TraceFolderColumn] ?? "").Length > 0)
								{
									if ((Fields[TraceFolderColumn] ?? "").Length > 3 && Fields[TraceFolderColumn].IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0)
										ServerItem.AgentTracePath = Fields[TraceFolderColumn];
									else
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "TraceFolder", Fields[TraceFolderColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
									}
								}
							}
							// Yes queues the computer's ObjectName for the connection test run
							// after all imports; no adds nothing.
							if (VerifyColumn >= 0)
							{
								if ((Fields[VerifyColumn] ?? "").Length > 0)
								{
									switch (Fields[VerifyColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ComputersToVerify.Add(ServerItem.ObjectName);
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Verify", Fields[VerifyColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}

							// A row counts as added only when its name was not found in the
							// Servers table at lookup time.
							if (ItIsNew)
								++RowsAdded;
							else ++RowsUpdated;
							// Called once per row, after every cell of that row has been read and
							// checked.
							ServerItem.ApplyUpdates();
						}
					}
				}
				// The summary is built only after the whole file was read, so every early return
				// leaves Results empty.
				Results = string.Format("{0:n0} computers added and {1:n0} computer configurations were updated.", RowsAdded, RowsUpdated);
				ImportSuccess = true;
			}
			catch (Exception ex)
			{
				// Any exception ends the file: the message gets the current row number and
				// ImportSuccess stays false.
				sb.Append(string.Format("An unexpected error occurred on Row number {0}. ", RowNumber) + SPIException.SPI_ExceptionMessage(ex));
				sb.Append("\r\nProcessing terminated. ");
			}
			finally
			{
				// All collected messages, including warnings from a run that otherwise succeeded,
				// go into one alert owned by this window; returns inside the try also pass through
				// here.
				if(sb.Length > 0)
				{
					sb.Insert(0, "The following errors occurred in AgentComputers.txt: \r\n");
					sb.Append("\r\n");
					sb.Append("Please correct your import file and try again. ");
					Globals.g_WPFThemes.DisplayAlert(sb.ToString(), this);
				}
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
			return Results;
		}

		/// <summary>
		/// Reads AgentListening.txt and replaces the listening configurations of each listed agent
		/// in AgentConfigs with the rows given. Unlike the computers file, every row must name a
		/// computer that already exists, and a bad port or encryption drops the row instead of
		/// keeping a default. ImportSuccess, the error cap and the error alert work as in
		/// ImportAgentComputers.
		/// </summary>
		private string ImportAgentListening(string ImportFolder, ref bool ImportSuccess)
		{
			string Results = null;
			int TmpLevel = 0;
			var sb = new StringBuilder(256);
			int RowNumber = 1;
			Results = "";
			ImportSuccess = false;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.ImportAgentListening", SPIBase.EnterExitTraceLevels.DetailedTracing);
				string RowData = null;
				string[] Fields = null;
				int RowsAdded = 0;
				int RowsUpdated = 0;
				int ComputerColumn = -1;
				int ListenPortColumn = -1;
				int EncryptionColumn = -1;
				int ForDefaultColumn = -1;
				int NotDefaultColumn = -1;
				int AnounceColumn = -1;
				int AccessNameColumn = -1;
				using (StreamReader Reader = new StreamReader(ImportFolder + "AgentListening.txt"))
				{
					if (Reader.EndOfStream)
					{
						sb.Append("The AgentListening.txt file is empty. ");
						return Results;
					}
					RowData = Reader.ReadLine();
					RowNumber = 1;
					while (RowData.Replace("\t", "").Trim().Length == 0)
					{
						if (Reader.EndOfStream)
						{
							sb.Append("The AgentListening.txt file is empty. ");
							return Results;
						}
						RowData = Reader.ReadLine();
						++RowNumber;
					}
					Fields = RowData.Split(new char[] { '\t' });
					int ColumnCount = Fields.Length;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg("Header: " + string.Join(", ", Fields));
					// Header cells are normalized as in the computers file; only blank names are
					// ignored here, so any other unknown column rejects the file.
					for (int co = 0; co < Fields.Length; ++co)
					{
						string FieldName = Fields[co].Trim().ToLower();
						if (FieldName.StartsWith("\"") && FieldName.EndsWith("\"")) FieldName = FieldName.Trim('"');
						if (FieldName.StartsWith("'") && FieldName.EndsWith("'")) FieldName = FieldName.Trim('\'');
						switch (FieldName)
						{
							case "":
								break;
							case "computername":
							case "computer name":
							case "server":
							case "computer":
								ComputerColumn = co;
								break;
							case "listenport":
							case "listen port":
							case "port":
								ListenPortColumn = co;
								break;
							case "encryption":
							case "encrypt":
								EncryptionColumn = co;
								break;
							case "forconfig":
							case "for config":
								ForDefaultColumn = co;
								break;
							case "notdefault":
							case "not default":
								NotDefaultColumn = co;
								break;
							case "announce":
								AnounceColumn = co;
								break;
							case "accessname":
							case "access name":
							case "default access name":
								AccessNameColumn = co;
								break;
							default:
								sb.AppendLine(string.Format("Column name '{0}' was not recognized. ", Fields[co]));
								break;
						}
					}
					// Computer, listen port and encryption columns are required.
					if (ComputerColumn == -1)
						sb.AppendLine("The AgentListening.txt import file does not define a 'Computer Name' column. ");
					if (ListenPortColumn == -1)
						sb.AppendLine("The AgentListening.txt import file does not define a 'Listen Port' column. ");
					if (EncryptionColumn == -1)
						sb.AppendLine("The AgentListening.txt import file does not define a 'Encryption' column. ");
					if (sb.Length > 0)
						return Results;
					// Holds the last agent whose configs were deleted, so the delete runs once per
					// run of adjacent rows for the same computer.
					ServerObject PriorParent = null;
					while (!Reader.EndOfStream)
					{
						if (sb.Length > 1000)
						{
							sb.AppendLine("Too many errors have occurred. ");
							return Results;
						}
						RowData = Reader.ReadLine();
						++RowNumber;
						if ((RowData.Trim() ?? "").Length != 0)
						{
							Fields = RowData.Split(new char[] { '\t' });
							if (Fields.Length < ColumnCount)
								Array.Resize(ref Fields, ColumnCount);
							for (int i = 0; i <= Fields.GetUpperBound(0); ++i)
							{
								if (Fields[i] == null)
									Fields[i] = "";
								else
								{
									Fields[i] = Fields[i].Trim();
									if (Fields[i].StartsWith("\"") && Fields[i].EndsWith("\"")) Fields[i] = Fields[i].Trim('"');
									if (Fields[i].StartsWith("'") && Fields[i].EndsWith("'")) Fields[i] = Fields[i].Trim('\'');
								}
							}
							if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
								SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Row={0:n0}: ", RowNumber) + string.Join(", ", Fields));

							// A row with computer, port and encryption all empty is skipped
							// without a message.
							if ((Fields[ComputerColumn] ?? "").Length == 0 && (Fields[ListenPortColumn] ?? "").Length == 0 && (Fields[EncryptionColumn] ?? "").Length == 0)
								continue;
							// The three required values are checked in turn, and the first missing
							// one reports the row and skips it.
							if (ComputerColumn < 0 || (Fields[ComputerColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0} is missing the required '{1}' value. ", RowNumber, "Computer Name"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							if (ListenPortColumn < 0 || (Fields[ListenPortColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0} is missing the required '{1}' value. ", RowNumber, "Listen Port"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							if (EncryptionColumn < 0 || (Fields[EncryptionColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0} is missing the required '{1}' value. ", RowNumber, "Encryption"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							ProgressMessage = string.Format("Processing row {0} for computer '{1}'. ", RowNumber, Fields[ComputerColumn]);
							string ComputerName = Fields[ComputerColumn];
							ServerObject ServerItem = null;

							using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
							{
								var EntitiesContext = wrapper.MFTEntities;
								var ServerEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking().Where(s => s.ServerName == ComputerName).FirstOrDefault(), "ServerEntity");
								if(ServerEntity != null)
								{
									if(ServerEntity.HubId == Globals.g_DBHubId)
									{
										sb.Append(string.Format("Row number {0} is for the Hub Server '{1}'. ", RowNumber, ServerEntity.ServerName) + "This row has been ignored. \r\n");
										continue;
									}
									if (!Globals.g_ServerDictionary.TryGetValue(ServerEntity.ServerId, out ServerItem))
									{
										ServerItem = new ServerObject(ServerEntity, EntitiesContext);
										Globals.g_ServerDictionary.Add(ServerEntity.ServerId, ServerItem);
									}
								}
								else
								{
									// Unknown computers are only reported here, never created.
									sb.Append(string.Format("Row number {0:n0} specified the Computer Name '{1}' that does not exist. ", RowNumber, Fields[ComputerColumn]));
									sb.Append("This row has been ignored. \r\n");
									continue;
								}
							}
							// The port must parse as an int from 0 to 65536; anything else drops
							// the whole row instead of falling back to a default.
							int ListenPort = 0;
							if (ListenPortColumn >= 0)
							{
								if ((Fields[ListenPortColumn] ?? "").Length > 0)
								{
									if (!int.TryParse(Fields[ListenPortColumn], out ListenPort))
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Listen Port", Fields[ListenPortColumn]));
										sb.Append("This row is being ignored. \r\n");
										continue;
									}
									if (ListenPort < 0 || ListenPort > 65536)
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Listen Port", Fields[ListenPortColumn]));
										sb.Append("This row is being ignored. \r\n");
										continue;
									}
								}
							}

							// For Config and Not Default are separate yes/no values; both may be
							// set on one row, each adding its own flag bit.
							bool ForDefault = false;
							if (ForDefaultColumn >= 0)
							{
								if ((Fields[ForDefaultColumn] ?? "").Length > 0)
								{
									switch (Fields[ForDefaultColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											ForDefault = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											ForDefault = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "For Config", Fields[ForDefaultColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}

							// Starts as Unknown; For Config yes switches it to the
							// connection-config default, and a parsed Encryption cell then
							// replaces that value.
							SPIStdEnumLib.MFTEnums.EncryptionTypes TypeOfEncryption = SPIStdEnumLib.MFTEnums.EncryptionTypes.Unknown;
							if (ForDefault)
								TypeOfEncryption = SPIComConfigLib.ConnectionConfig.DefaultConfigEncryptionType;
							if (EncryptionColumn >= 0)
							{
								// Enum.TryParse without an ignore-case argument matches member
								// names case-sensitively and also accepts numeric text; a value
								// that does not parse drops the row.
								if ((Fields[EncryptionColumn] ?? "").Length > 0 && !Enum.TryParse<SPIStdEnumLib.MFTEnums.EncryptionTypes>(Fields[EncryptionColumn], out TypeOfEncryption))
								{
									sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Encryption", Fields[EncryptionColumn]));
									sb.Append("This row is being ignored. \r\n");
									continue;
								}
							}

							bool NotDefault = false;
							if (NotDefaultColumn >= 0)
							{
								if ((Fields[NotDefaultColumn] ?? "").Length > 0)
								{
									switch (Fields[NotDefaultColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											NotDefault = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											NotDefault = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "For Default", Fields[NotDefaultColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							bool Announce = false;
							if (AnounceColumn >= 0)
							{
								if ((Fields[AnounceColumn] ?? "").Length > 0)
								{
									switch (Fields[AnounceColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											Announce = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											Announce = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Announce", Fields[AnounceColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}

							// Falls back to the computer's ObjectName when the access-name column
							// is absent or its cell is empty.
							string AccessName = ServerItem.ObjectName;
							if (AccessNameColumn >= 0)
							{
								if ((Fields[AccessNameColumn] ?? "").Length > 0)
									AccessName = Fields[AccessNameColumn];
							}

							// With rows for A, A, B, A, A's configs are deleted at the first row,
							// B's at the third and A's again at the fourth, leaving only the last
							// A row, so rows for one computer belong together.
							if (PriorParent == null || ServerItem.ServerId != PriorParent.ServerId)
							{
								PriorParent = ServerItem;

								using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
								{
									var EntitiesContext = wrapper.MFTEntities;
									// The delete's affected-row count is added to RowsAdded, which
									// the summary reports as removed or replaced; RowsUpdated
									// counts the configs inserted.
									RowsAdded += Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Delete from AgentConfigs Where AgentId={0}", ServerItem.ServerId);
								}
							}

							// Each row becomes a new config with a fresh GUID, host binding, the
							// parsed port and encryption, and audit fields stamped with UTC time,
							// this hub and the current user and machine.
							var NewConfig = new AgentConfig();
							NewConfig.AgentConfigId = Guid.NewGuid();
							NewConfig.AgentId = ServerItem.ServerId;
							NewConfig.BindingType = (int)BindingTypes.Host;
							NewConfig.EncryptionType = (int)TypeOfEncryption;
							NewConfig.Flags = 0;
							NewConfig.PortNumber = ListenPort;
							NewConfig.ListenAccessName = AccessName;
							NewConfig.AlterDate = DateTime.UtcNow;
							NewConfig.AlterHubId = Globals.g_DBHubId;
							NewConfig.AlterUser = SPIBaseW.UserAndMachineNames;
							if (ForDefault)
								NewConfig.Flags |= (int)ConfigFlags.DefaultForConfigs;
							if (NotDefault)
								NewConfig.Flags |= (int)ConfigFlags.NotUsedAsDefaultForConfigs;
							if (Announce)
								NewConfig.Flags |= (int)ConfigFlags.Announce;
							// Each config is saved in its own context, so rows written before a
							// later exception stay saved.
							using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
							{
								var EntitiesContext = wrapper.MFTEntities;
								EntitiesContext.AgentConfigs.Add(NewConfig);
								Globals.g_cMFTDb.SaveChanges(EntitiesContext);
							}
							++RowsUpdated;
						}
					}
				}
				// RowsUpdated fills the added slot and RowsAdded the removed slot, matching how
				// the two counters were used above.
				Results = string.Format("{0:n0} Listen Connections added and {1:n0} connections removed or replaced.", RowsUpdated, RowsAdded);
				ImportSuccess = true;
			}
			catch (Exception ex)
			{
				sb.Append(string.Format("An unexpected error occurred on Row number {0}. ", RowNumber) + SPIException.SPI_ExceptionMessage(ex));
				sb.Append("\r\nProcessing terminated. ");
			}
			finally
			{
				if(sb.Length > 0)
				{
					sb.Insert(0, "The following errors occurred in AgentListening.txt: \r\n");
					sb.Append("\r\n");
					sb.Append("Please correct your import file and try again. ");
					Globals.g_WPFThemes.DisplayAlert(sb.ToString(), this);
				}
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
			return Results;
		}

		/// <summary>
		/// Reads AgentOutbound.txt and, for each row, creates an AgentConnection from a source
		/// agent to an existing listening config on the destination agent. Both computers must
		/// exist, and the destination must already have an AgentConfig with the row's port,
		/// encryption and host binding, otherwise the row is dropped. ImportSuccess, the error cap
		/// and the error alert work as in the other importers.
		/// </summary>
		private string ImportAgentOutbound(string ImportFolder, ref bool ImportSuccess)
		{
			string Results = null;
			int TmpLevel = 0;
			var sb = new StringBuilder(256);
			int RowNumber = 1;
			Results = "";
			ImportSuccess = false;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.ImportAgentOutbound", SPIBase.EnterExitTraceLevels.DetailedTracing);
				string RowData = null;
				string[] Fields = null;
				int RowsAdded = 0;
				int RowsUpdated = 0;
				int ComputerColumn = -1;
				int DestNameColumn = -1;
				int DestPortColumn = -1;
				int EncryptionColumn = -1;
				int AccessNameColumn = -1;
				int MaxDataRateColumn = -1;
				int MaxDynLoadColumn = -1;
				int TimeoutSecondsColumn = -1;
				int PriorityColumn = -1;
				int CompressColumn = -1;
				using (StreamReader Reader = new StreamReader(ImportFolder + "AgentOutbound.txt"))
				{
					if (Reader.EndOfStream)
					{
						sb.Append("The AgentOutbound.txt file is empty. ");
						return Results;
					}
					RowData = Reader.ReadLine();
					RowNumber = 1;
					while (RowData.Replace("\t", "").Trim().Length == 0)
					{
						if (Reader.EndOfStream)
						{
							sb.Append("The AgentOutbound.txt file is empty. ");
							return Results;
						}
						RowData = Reader.ReadLine();
						++RowNumber;
					}
					Fields = RowData.Split(new char[] { '\t' });
					int ColumnCount = Fields.Length;
					if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
						SPIBaseSource.cSPI.cSPILog.InsertMsg("Header: " + string.Join(", ", Fields));
					// Only these spellings are accepted; here a bare port header means the
					// destination's port.
					for (int co = 0; co < Fields.Length; ++co)
					{
						string FieldName = Fields[co].Trim().ToLower();
						if (FieldName.StartsWith("\"") && FieldName.EndsWith("\"")) FieldName = FieldName.Trim('"');
						if (FieldName.StartsWith("'") && FieldName.EndsWith("'")) FieldName = FieldName.Trim('\'');
						switch (FieldName)
						{
							case "":
								break;
							case "computername":
							case "computer name":
							case "server":
							case "computer":
								ComputerColumn = co;
								break;
							case "destination computername":
							case "destination computer name":
								DestNameColumn = co;
								break;
							case "port":
							case "destination port":
							case "dest port":
								DestPortColumn = co;
								break;
							case "encryption":
							case "encrypt":
							case "destination encryption":
								EncryptionColumn = co;
								break;
							case "accessname":
							case "access name":
								AccessNameColumn = co;
								break;
							case "maxdatarate":
								MaxDataRateColumn = co;
								break;
							case "maxdynload":
								MaxDynLoadColumn = co;
								break;
							case "timeoutseconds":
							case "timeout seconds":
								TimeoutSecondsColumn = co;
								break;
							case "priority":
								PriorityColumn = co;
								break;
							case "compress":
								CompressColumn = co;
								break;

							default:
								sb.AppendLine(string.Format("Column name '{0}' was not recognized. ", Fields[co]));
								break;
						}
					}
					// Source computer, destination computer, destination port and encryption are
					// required columns.
					if (ComputerColumn == -1)
						sb.AppendLine("The AgentOutbound.txt import file does not define a 'Computer Name' column. ");
					if (DestNameColumn == -1)
						sb.AppendLine("The AgentOutbound.txt import file does not define a 'Destination Computer Name' column. ");
					if (DestPortColumn == -1)
						sb.AppendLine("The AgentOutbound.txt import file does not define a 'Destination Port' column. ");
					if (EncryptionColumn == -1)
						sb.AppendLine("The AgentOutbound.txt import file does not define a 'Destination Encryption' column. ");
					if (sb.Length > 0)
						return Results;
					// Holds the last source agent whose outbound connections were deleted.
					ServerObject PriorParent = null;
					while (!Reader.EndOfStream)
					{
						if (sb.Length > 1000)
						{
							sb.AppendLine("Too many errors have occurred. ");
							return Results;
						}
						RowData = Reader.ReadLine();
						++RowNumber;
						if ((RowData.Trim() ?? "").Length != 0)
						{
							Fields = RowData.Split(new char[] { '\t' });
							if (Fields.Length < ColumnCount)
								Array.Resize(ref Fields, ColumnCount);
							for (int i = 0; i <= Fields.GetUpperBound(0); ++i)
							{
								if (Fields[i] == null)
									Fields[i] = "";
								else
								{
									Fields[i] = Fields[i].Trim();
									if (Fields[i].StartsWith("\"") && Fields[i].EndsWith("\"")) Fields[i] = Fields[i].Trim('"');
									if (Fields[i].StartsWith("'") && Fields[i].EndsWith("'")) Fields[i] = Fields[i].Trim('\'');
								}
							}
							if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
								SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Row={0:n0}: ", RowNumber) + string.Join(", ", Fields));

							// Skipped silently when all four key cells are empty.
							if ((Fields[ComputerColumn] ?? "").Length == 0 && (Fields[DestNameColumn] ?? "").Length == 0 && (Fields[DestPortColumn] ?? "").Length == 0 && (Fields[EncryptionColumn] ?? "").Length == 0)
								continue;
							if (ComputerColumn < 0 || (Fields[ComputerColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0} is missing the required '{1}' value. ", RowNumber, "Computer Name"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							if (DestNameColumn < 0 || (Fields[DestNameColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0} is missing the required '{1}' value. ", RowNumber, "Destination Computer Name"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							if (DestPortColumn < 0 || (Fields[DestPortColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0} is missing the required '{1}' value. ", RowNumber, "Destination Port"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							if (EncryptionColumn < 0 || (Fields[EncryptionColumn] ?? "").Length == 0)
							{
								sb.Append(string.Format("Row number {0} is missing the required '{1}' value. ", RowNumber, "Destination Encryption"));
								sb.Append("This row has been ignored. \r\n");
								continue;
							}
							ProgressMessage = string.Format("Processing row {0} for computer '{1}'. ", RowNumber, Fields[ComputerColumn]);
							string ComputerName = Fields[ComputerColumn];
							ServerObject ServerItem = null;
							string DestComptuerName = "";
							Server DestServerItem = null;

							// Source and destination lookups share one context; a missing source
							// or destination reports the row and moves on.
							using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
							{
								var EntitiesContext = wrapper.MFTEntities;
								var ServerEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking().Where(s => s.ServerName == ComputerName).FirstOrDefault(), "ServerEntity");
								if(ServerEntity != null)
								{
									if(ServerEntity.HubId == Globals.g_DBHubId)
									{
										sb.Append(string.Format("Row number {0} is for the Hub Server '{1}'. ", RowNumber, ServerEntity.ServerName) + "This row has been ignored. \r\n");
										continue;
									}
									if (!Globals.g_ServerDictionary.TryGetValue(ServerEntity.ServerId, out ServerItem))
									{
										ServerItem = new ServerObject(ServerEntity, EntitiesContext);
										Globals.g_ServerDictionary.Add(ServerEntity.ServerId, ServerItem);
									}
								}
								else
								{
									sb.Append(string.Format("Row number {0:n0} specified the Computer Name '{1}' that does not exist. ", RowNumber, Fields[ComputerColumn]));
									sb.Append("This row has been ignored. \r\n");
									continue;
								}
								DestComptuerName = Fields[DestNameColumn];
								// Only the source is checked against this hub's id; the
								// destination may be any server in the table.
								DestServerItem = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking().Where(s => s.ServerName == DestComptuerName).FirstOrDefault(), "DestServerItem");
								if(DestServerItem == null)
								{
									sb.Append(string.Format("Row number {0:n0} specified the Computer Name '{1}' that does not exist. ", RowNumber, Fields[DestNameColumn]));
									sb.Append("This row has been ignored. \r\n");
									continue;
								}
							}
							// Same port rule as the listening file; the value must also match a
							// listening config on the destination to be usable.
							int DestPort = 0;
							if (DestPortColumn >= 0)
							{
								if ((Fields[DestPortColumn] ?? "").Length > 0)
								{
									if (!int.TryParse(Fields[DestPortColumn], out DestPort))
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Destination Port", Fields[DestPortColumn]));
										sb.Append("This row is being ignored. \r\n");
										continue;
									}
									if (DestPort < 0 || DestPort > 65536)
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Destination Port", Fields[DestPortColumn]));
										sb.Append("This row is being ignored. \r\n");
										continue;
									}
								}
							}
							SPIStdEnumLib.MFTEnums.EncryptionTypes DestEncryptionType = SPIStdEnumLib.MFTEnums.EncryptionTypes.Unknown;
							// Same case-sensitive enum parse as the listening file; a value that
							// does not parse drops the row.
							if (EncryptionColumn >= 0)
							{
								if ((Fields[EncryptionColumn] ?? "").Length > 0 && !Enum.TryParse<SPIStdEnumLib.MFTEnums.EncryptionTypes>(Fields[EncryptionColumn], out DestEncryptionType))
								{
									sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Encryption", Fields[EncryptionColumn]));
									sb.Append("This row is being ignored. \r\n");
									continue;
								}
							}
							// Falls back to the source computer's ObjectName when no access name
							// is given.
							string AccessName = ServerItem.ObjectName;
							if (AccessNameColumn >= 0)
							{
								if ((Fields[AccessNameColumn] ?? "").Length > 0)
									AccessName = Fields[AccessNameColumn];
							}
							// An absent or empty rate leaves 0 in the connection's rate limit.
							double MaxDataRate = 0;
							if (MaxDataRateColumn >= 0)
							{
								if ((Fields[MaxDataRateColumn] ?? "").Length > 0)
								{
									if (!double.TryParse(Fields[MaxDataRateColumn], out MaxDataRate) || MaxDataRate < 0)
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "MaxDataRate", Fields[MaxDataRateColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
										Fields[MaxDataRateColumn] = "";
									}
								}
							}
							double MaxDynLoad = 0;
							if (MaxDynLoadColumn >= 0)
							{
								if ((Fields[MaxDynLoadColumn] ?? "").Length > 0)
								{
									if (!double.TryParse(Fields[MaxDynLoadColumn], out MaxDynLoad) || MaxDynLoad < 0)
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "MaxDynLoad", Fields[MaxDynLoadColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
										Fields[MaxDynLoadColumn] = "";
									}
									else
									{
										// A load below 1 is read as a fraction and scaled to
										// percent, then capped: 0.25 becomes 25, 40 stays 40, 150
										// becomes 100.
										if (MaxDynLoad < 1)
											MaxDynLoad = MaxDynLoad * 100;
										if (MaxDynLoad > 100)
											MaxDynLoad = 100;
									}
								}
							}
							// The timeout must be 0 to 300 and falls back to 0 when invalid; no
							// 15-second minimum is applied here, unlike the computers file.
							short TimeoutSeconds = 0;
							if (TimeoutSecondsColumn >= 0)
							{
								if ((Fields[TimeoutSecondsColumn] ?? "").Length > 0)
								{
									if (!short.TryParse(Fields[TimeoutSecondsColumn], out TimeoutSeconds) || TimeoutSeconds < 0 || TimeoutSeconds > 300)
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Timeout Seconds", Fields[TimeoutSecondsColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
										TimeoutSeconds = 0;
										Fields[TimeoutSecondsColumn] = "";
									}
								}
							}
							// Defaults to 100 and must lie between 1 and 255 to fit the byte
							// stored on the connection.
							short Priority = 100;
							if (PriorityColumn >= 0)
							{
								if ((Fields[PriorityColumn] ?? "").Length > 0)
								{
									if (!short.TryParse(Fields[PriorityColumn], out Priority) || Priority < 1 || Priority > 255)
									{
										sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Priority", Fields[PriorityColumn]));
										sb.Append("This value has been ignored and the default is being used. \r\n");
										Priority = 100;
									}
								}
							}
							bool Compression = false;
							if (CompressColumn >= 0)
							{
								if ((Fields[CompressColumn] ?? "").Length > 0)
								{
									switch (Fields[CompressColumn].ToLower())
									{
										case "yes":
										case "true":
										case "t":
										case "y":
											Compression = true;
											break;
										case "no":
										case "false":
										case "f":
										case "n":
											Compression = false;
											break;
										default:
											sb.Append(string.Format("Row number {0} contains an invalid '{1}' value of '{2}'. ", RowNumber, "Compress", Fields[CompressColumn]));
											sb.Append("This value has been ignored and the default is being used. \r\n");
											break;
									}
								}
							}
							AgentConfig DestConfig = null;
							using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
							{
								var EntitiesContext = wrapper.MFTEntities;
								// Ties the connection to the destination's listening config with
								// the same port, encryption and host binding; when several match,
								// the first one returned is used.
								DestConfig = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.AgentConfigs.Where(c => c.PortNumber == DestPort && c.AgentId == DestServerItem.ServerId && c.BindingType == (int)BindingTypes.Host && c.EncryptionType == (int)DestEncryptionType).FirstOrDefault(), "DestConfig");
								if(DestConfig == null)
								{
									sb.Append(string.Format("Row number {0} cannot locate the destination port and encryption for '{1}'. ", RowNumber, DestServerItem.ServerName));
									sb.Append("This row is being ignored. \r\n");
									continue;
								}
							}
							// The delete runs only after the row has passed every check, so a
							// rejected first row does not clear that source's connections, while
							// the next valid row for the same source does.
							if(PriorParent == null || ServerItem.ServerId != PriorParent.ServerId)
							{
								PriorParent = ServerItem;

								using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
								{
									var EntitiesContext = wrapper.MFTEntities;
									// Deletes every connection in which this server is the
									// source, the first time it appears in consecutive rows. Rows
									// for one source computer must be adjacent, or a later group
									// wipes the earlier one.
									RowsAdded += Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext, "Delete from AgentConnections Where SourceAgentId={0}", ServerItem.ServerId);
								}
							}
							// Measured values start empty: BestBytesPerMS and Latency are 0,
							// RoutingAgentId is 0 and the performance test date is
							// SPIBase.DBDateZero.
							var NewConnection = new AgentConnection();
							NewConnection.AccessName = AccessName;
							NewConnection.AgentConfigId = DestConfig.AgentConfigId;
							NewConnection.BestBytesPerMS = 0f;
							NewConnection.Compression = 0;
							// Compression is stored as 5 when enabled and 0 otherwise.
							if (Compression)
								NewConnection.Compression = (byte)5;
							NewConnection.ConnectionId = Guid.NewGuid();
							NewConnection.DestAgentId = DestServerItem.ServerId;
							NewConnection.Flags = 0;
							NewConnection.Latency = 0f;
							// The rate is multiplied by 1000 and divided by 8, so a MaxDataRate of
							// 8 gives 1000 and 100 gives 12500.
							NewConnection.LimitBytesPerMS = (float)(MaxDataRate * 1000 / 8);
							// The percentage is stored as a fraction, so 25 becomes 0.25 and 100
							// becomes 1.0.
							NewConnection.LimitPercentOfNet = (float)(MaxDynLoad / 100.0);
							NewConnection.PerformanceTestDate = SPIBase.DBDateZero;
							NewConnection.Priority = Convert.ToByte(Priority);
							NewConnection.RoutingAgentId = 0;
							NewConnection.SourceAgentId = ServerItem.ServerId;
							NewConnection.TimeoutSeconds = TimeoutSeconds;
							NewConnection.SendIPAddress = "";
							NewConnection.AlterDate = DateTime.UtcNow;
							NewConnection.AlterHubId = Globals.g_DBHubId;
							NewConnection.AlterUser = SPIBaseW.UserAndMachineNames;
							// A separate context per connection, as in the listening importer, so
							// each row is saved on its own.
							using (var wrapper2 = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
							{
								var EntitiesContext2 = wrapper2.MFTEntities;
								EntitiesContext2.AgentConnections.Add(NewConnection);
								Globals.g_cMFTDb.SaveChanges(EntitiesContext2);
							}
							++RowsUpdated;
						}
					}
				}
				// As in the listening summary, RowsUpdated counts inserted connections and
				// RowsAdded counts deleted ones.
				Results = string.Format("{0:n0} Outbound Connections added and {1:n0} outbound connections removed or replaced.", RowsUpdated, RowsAdded);
				ImportSuccess = true;
			}
			catch (Exception ex)
			{
				sb.Append(string.Format("An unexpected error occurred on Row number {0}. ", RowNumber) + SPIException.SPI_ExceptionMessage(ex));
				sb.Append("\r\nProcessing terminated. ");
			}
			finally
			{
				if(sb.Length > 0)
				{
					sb.Insert(0, "The following errors occurred in AgentOutbound.txt: \r\n");
					sb.Append("\r\n");
					sb.Append("Please correct your import file and try again. ");
					Globals.g_WPFThemes.DisplayAlert(sb.ToString(), this);
				}
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
			return Results;
		}

		/// <summary>
		/// Runs TestAgentConnection for each listed name found in the Servers table and returns a
		/// count of attempts and successes. After each failure the user sees the reason and can
		/// stop; names not in the table are skipped without counting.
		/// </summary>
		private string VerifyComputers(List<string> ComputersToVerify)
		{

			string Results = null;
			int TmpLevel = 0;
			Results = "";
			// An empty list returns an empty string before tracing starts.
			if (ComputersToVerify.Count == 0) return Results;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.VerifyComputers", SPIBase.EnterExitTraceLevels.DetailedTracing);
				var sb = new System.Text.StringBuilder(4096);
				int ServerCt = 0;
				int SuccessCt = 0;
				using (var wrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					var EntitiesContext = wrapper.MFTEntities;
					foreach (string ComputerName in ComputersToVerify)
					{
						var ServerItem = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.Servers.AsNoTracking().Where(s => s.ServerName == ComputerName).FirstOrDefault(), "ServerEntity");
						if (ServerItem != null)
						{
							++ServerCt;
							// The shared builder is cleared by each TestAgentConnection call, so
							// the prompt shows only the latest failure; it can be blank when
							// connecting failed without an error object.
							if (TestAgentConnection(ServerItem, sb))
								++SuccessCt;
							else
							{
								// Answering No stops the loop; the summary still counts the
								// computers tested so far.
								if (!Globals.g_WPFThemes.DisplayConfirm(sb.ToString() + "\r\n\r\nDo you want to continue testing connections? "))
									break;
							}
						}
					}
				}
				Results = string.Format("{0:n0} computer connections tested with {1:n0} successful connections. ", ServerCt, SuccessCt);
			}
			catch (Exception ex)
			{
				// On an exception Results stays empty and the error is reported instead.
				Globals.g_WPFThemes.DebugNotify(ex, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
			return Results;
		}

		/// <summary>
		/// Opens the computers-file help window modally with this window as owner, so it stays
		/// above this window and blocks input here until closed.
		/// </summary>
		private void btnHelpComputers_Click(object sender, RoutedEventArgs e)
		{

			int TmpLevel = 0;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.btnHelpComputers_Click", SPIBase.EnterExitTraceLevels.DetailedTracing);
				new HelpImportFormatAgentsWindow() { Owner = this }.ShowDialog();
			}
			catch (Exception ex)
			{
				Globals.g_WPFThemes.DebugNotify(ex, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
		}

		/// <summary>
		/// Opens the listening-file help window modally with this window as owner.
		/// </summary>
		private void btnHelpListening_Click(object sender, RoutedEventArgs e)
		{

			int TmpLevel = 0;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.btnHelpListening_Click", SPIBase.EnterExitTraceLevels.DetailedTracing);
				new HelpFormatListeningWindow() { Owner = this }.ShowDialog();
			}
			catch (Exception ex)
			{
				Globals.g_WPFThemes.DebugNotify(ex, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
		}

		/// <summary>
		/// Opens the outbound-file help window modally with this window as owner.
		/// </summary>
		private void btnHelpOutbound_Click(object sender, RoutedEventArgs e)
		{

			int TmpLevel = 0;
			try
			{
				TmpLevel = SPIBaseSource.cSPI.SPIEnter("ImportAgentsForm.btnHelpOutbound_Click", SPIBase.EnterExitTraceLevels.DetailedTracing);
				new HelpFormatOutboundWindow() { Owner = this }.ShowDialog();
			}
			catch (Exception ex)
			{
				Globals.g_WPFThemes.DebugNotify(ex, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(TmpLevel);
			}
		}
	}
}
