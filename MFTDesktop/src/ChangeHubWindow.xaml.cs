/*
 * A WPF dialog that moves the hub role from one server record to another. When the window loads,
 * it reads the servers from the database into two lists: hubs (non-zero HubId) and plain servers
 * (HubId 0). It then makes itself the binding source for its combos. On save, it checks the chosen
 * pair and reloads both servers and the hub's HubControl row in a fresh context. It moves the
 * HubId across and saves once. It then tells the user how to bring the agent up on the new hub.
 */
using MFTDbHubLib;
using WelreRix;
using SPIStdBaseWLib;
using SPIWPFLib;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MFTDesktop
{
	/// <summary>
	/// Interaction logic for ChangeHubWindow.xaml
	/// </summary>
	public partial class ChangeHubWindow : Window
	{
		private const string ModuleName = "ChangeHubWindow";

		/// <summary>
		/// Filled only by LoadServers when the window loads. These records come from a no-tracking
		/// query, so they are used only for display and selection.
		/// </summary>
		private ObservableCollection<Server> m_Servers = new ObservableCollection<Server>();
		private ObservableCollection<Server> m_Hubs = new ObservableCollection<Server>();
		private MFTDbHubLib.Server m_FromServer;
		private MFTDbHubLib.Server m_ToServer;
		/// <summary>
		/// Guards SubscribeToEvents so each handler is attached at most once.
		/// </summary>
		private bool EventsSubscribed;

		public ObservableCollection<Server> Servers { get => m_Servers; }
		public ObservableCollection<Server> Hubs { get => m_Hubs; }
		public MFTDbHubLib.Server FromServer { get => m_FromServer; set => m_FromServer = value; }
		public MFTDbHubLib.Server ToServer { get => m_ToServer; set => m_ToServer = value; }

		public ChangeHubWindow()
		{
			InitializeComponent();
			SubscribeToEvents();
		}
		private void SubscribeToEvents()
		{
			if (EventsSubscribed) { return; }
			EventsSubscribed = true;

			Loaded += new RoutedEventHandler(ChangeHubWindow_Loaded);
			btnCancel.Click += new RoutedEventHandler(btnCancel_Click);
			SizeChanged += new SizeChangedEventHandler(ChangeHubWindow_SizeChanged);
			btnSave.Click += new RoutedEventHandler(this.btnSave_Click);
		}
		private void ChangeHubWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Initialised before the try so the finally block always has a value to pass to
			// SPIExit, even if SPIEnter throws.
			int SPIProvidedStackCookie = 0;
			try
			{
				SPIProvidedStackCookie = SPIBaseSource.cSPI.SPIEnter("ChangeHubWindow.ChangeHubWindow_Loaded");

				Icon = Globals.g_MainWindow.Icon;

				LoadServers();

				// Makes the window's own Servers, Hubs, FromServer and ToServer properties the
				// targets of the XAML bindings.
				DataContext = this;

				// The view-level sort keeps the combos ordered by ServerName regardless of the
				// order in which items arrive.
				comboMachineName.Items.SortDescriptions.Add(new SortDescription("ServerName", ListSortDirection.Ascending));
				comboNewMachineName.Items.SortDescriptions.Add(new SortDescription("ServerName", ListSortDirection.Ascending));

				Globals.g_WPFThemes.SetWindowToTheme(this);
				Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
				comboNewMachineName.Focus();
			}
			catch (Exception x) { SPIBaseSource.SPI_AssertErrAttach(x); }
			finally { SPIBaseSource.cSPI.SPIExit(SPIProvidedStackCookie); }

		}
		/// <summary>
		/// Load the lists of Hub and non-Hub Servers we know in the configuration.
		/// </summary>
		private void LoadServers()
		{
			try
			{
				using (MFTEntitiesWrapper DbContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities eContext = DbContext.MFTEntities;
					// A hub is a row with a non-zero ServerId, StorageType 0 and a non-zero HubId.
					// The second query below takes the same rows with HubId 0, so each server
					// lands in at most one list.
					foreach (Server rec in eContext.Servers
						.AsNoTracking()
						.Where(s => s.ServerId != 0 && s.StorageType == 0 && s.HubId != 0)
						.OrderBy(s => s.ServerName)
						.ToList())
					{
						Hubs.Add(rec);
					}
					foreach (Server rec in eContext.Servers
						.AsNoTracking()
						.Where(s => s.ServerId != 0 && s.StorageType == 0 && s.HubId == 0)
						.OrderBy(s => s.ServerName)
						.ToList())
					{
						Servers.Add(rec);
					}
				}
			}
			catch (Exception x)
			{
				SPIBaseSource.SPI_AssertErrAttach(x);
				// Rethrown so the Loaded handler reports it and skips the remaining setup.
				throw;
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Help_Click(object sender, ExecutedRoutedEventArgs e)
		{
			Globals.DisplayHelpTopic("304");
		}

		private void ChangeHubWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			WPFScreen.FitOntoScreen(this, e);
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			int SPIProvidedStackCookie = 0;

			try
			{
				SPIProvidedStackCookie = SPIBaseSource.cSPI.SPIEnter("ChangeHubWindow.btnSave_Click");

				if (FromServer == null)
				{
					Globals.g_WPFThemes.DisplayAlert("Please select an existing MFT Hub. ", this, null);
					comboMachineName.Focus();
					return;
				}
				if (ToServer == null)
				{
					Globals.g_WPFThemes.DisplayAlert("Please select a new MFT Hub machine name. ", this, null);
					comboNewMachineName.Focus();
					return;
				}
				// Check our inputs.
				if (FromServer == ToServer) // Can't be the same.
				{
					Globals.g_WPFThemes.DisplayAlert("Your source and destination machines must be different. ", this, null);
					comboNewMachineName.Focus();
					return;
				}

				// The name is compared in upper case. If the new hub is this machine and its local
				// service is connected, the user must confirm the agent is stopped. Declining
				// returns before any database change.
				if (ToServer.ServerName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper && 
					Globals.ServiceSet.LocalServiceItem.StatusConnected &&
					!Globals.g_WPFThemes.DisplayConfirm("Did you stop the agent service on this machine? ")) {
					return;
				}

				using (MFTEntitiesWrapper DbContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
				{
					MftEntities eContext = DbContext.MFTEntities;

					// Get our current Hub Server record.
					Server oldHubServer = EntityHelper.ExecuteLinqQuery(()
						=> eContext.Servers.Where(s => s.ServerId == FromServer.ServerId).FirstOrDefault(),
						"OldHub");
					Server newHubServer = EntityHelper.ExecuteLinqQuery(()
						=> eContext.Servers.Where(s => s.ServerId == ToServer.ServerId).FirstOrDefault(),
						"NewHub");
					HubControl HubRecord = EntityHelper.ExecuteLinqQuery(()
						=> eContext.HubControls.Where(h => h.HubId == oldHubServer.HubId).FirstOrDefault(),
						"HubRecord");

					// Throwing here lands in the catch below. Nothing is saved, and the window
					// stays open.
					if (HubRecord == null) { throw new ApplicationException("The HubControl record is missing for the Hub. "); }
					// Move the HubId over to our new server.
					HubRecord.ServerId = newHubServer.ServerId;
					HubRecord.ServerName = newHubServer.ServerName;
					HubRecord.IsActive = false;

					// For example, if the old hub has HubId 3, the new server gets 3 and the old
					// one gets 0. On the next load, the old server appears under plain servers
					// instead.
					newHubServer.HubId = oldHubServer.HubId;
					oldHubServer.HubId = 0;

					// The HubControl row and both server rows are saved in a single call.
					Globals.g_cMFTDb.SaveChanges(eContext);

					if (newHubServer.ServerName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper)
					{
						Globals.g_WPFThemes.DisplayAlert("This machine will now be your new Hub. You need to start or restart your MFT Agent on this machine now. ");
					}
					else { Globals.g_WPFThemes.DisplayAlert($"Your new Hub machine ({newHubServer.ServerName}) cannot be used as a Hub until you open the database with the MFT Desktop program on that machine and then start or restart the MFT Agent. "); }

				}
				// Reached only on success. Validation returns and exceptions leave DialogResult
				// unset.
				DialogResult = true;
				Close();
			}
			catch (Exception x)
			{
				Globals.g_WPFThemes.DebugNotify(x, this);
			}
			finally { SPIBaseSource.cSPI.SPIExit(SPIProvidedStackCookie); }
		}
	}
}
