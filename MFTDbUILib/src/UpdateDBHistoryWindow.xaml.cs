/*
 * Lets the user pick a history database and update its stored connection credentials. On load the
 * window fills the combo box from the shared history database list. Choosing an entry immediately
 * reads that database's record, asks for new credentials, saves them and closes with a true dialog
 * result. Cancel closes with false. Each handler brackets its work with SPIEnter and SPIExit and
 * passes any exception to DebugNotify instead of letting it escape.
 */
using MFTDbHubLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MFTDbUILib
{
	internal partial class UpdateDBHistoryWindow : Window, INotifyPropertyChanged
	{
		// Windows properties.  
		private HistoryDBListItem _SelectedHistoryDB;

		/// <summary>
		/// Window_Loaded makes this window its own DataContext, so bindings can read and set this
		/// property; the event is raised only when a different item is assigned.
		/// </summary>
		public HistoryDBListItem SelectedHistoryDB
		{
			get { return _SelectedHistoryDB; }
			set
			{
				if (value != _SelectedHistoryDB)
				{
					_SelectedHistoryDB = value;
					OnWindowPropertyChanged("SelectedHistoryDB");
				}
			}
		}

		private void OnWindowPropertyChanged(string PropertyName)
		{
			// With no subscribers the event is null, so it is checked before raising.
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Prefix for the routine names given to SPIEnter, producing names such as
		/// "UpdateDBHistoryWindow.Window_Loaded".
		/// </summary>
		private string ModuleName = "UpdateDBHistoryWindow";

		public UpdateDBHistoryWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Making a selection starts the whole update, with no separate confirm step; being async
		/// void, it must catch its own exceptions.
		/// </summary>
		private async void comboDatabases_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Starts at 0 so the finally block still has a value to pass to SPIExit if SPIEnter
			// throws.
			int RoutineIdx = 0;
			try
			{
				// Initialize  
				RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".comboDatabases_SelectionChanged");

				// Sanity check.  
				if (SelectedHistoryDB == null) return;

				// Get the history database entity.  
				HistoryDatabase HistoryDefn;
				// The context stays open across the dialog and the save, because the changes below
				// are tracked on the entity it loaded.
				using (MFTEntitiesWrapper EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
				{
					// Copy reference for legibility below.  
					MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

					// Find it.  
					HistoryDefn = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(() =>
					  EntitiesContext.HistoryDatabases.Where(h => h.DbId == SelectedHistoryDB.DbId).FirstOrDefaultAsync(), "HistoryDefn");

					// Sanity check.  
					if (HistoryDefn == null)
					{ throw new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, "History database definition was not found. "); }

					// Prompt for the updated credentials.  
					CredentialsWindow credentialsWindow = new CredentialsWindow
					{
						Owner = this
					};

					// The stored DBReg1 and failover server are passed in, and a null response
					// means the user cancelled, leaving the record unchanged.
					CredentialsWindow.GetCredentialsResponse Response = credentialsWindow.GetCredentials(HistoryDefn.DBReg1, X509FindType.FindByTimeExpired, "", false, true, false, false, HistoryDefn.DBFailoverServer);

					// Check for cancel.  
					if (Response == null) return;

					// Update the database entities.  
					HistoryDefn.AlterDate = DateTime.UtcNow;
					// The audit fields are stamped before the credential fields are copied from
					// the response, and all of them are written by the same save.
					HistoryDefn.AlterUser = SPIStdBaseWLib.SPIBaseW.UserAndMachineNames;
					HistoryDefn.DBFailoverServer = Response.FailOverServer;
					HistoryDefn.DBReg1 = Response.DBReg1;
					HistoryDefn.DBReg2 = Response.DBReg2;

					// Save the entity.  
					await MFTDbUI.g_MFTDBHub.SaveChangesAsync(EntitiesContext);

					// Notify the user.  
					MFTDbUI.g_WPFThemes.DisplayAlert("Your update was successful. ", null);

					// Close the form and let the caller know it was updated.  
					DialogResult = true;
					// Only reached after a successful save, so the caller sees true only when the
					// record actually changed.
					Close();
				}
			}
			catch (Exception ex)
			{ MFTDbUI.g_WPFThemes.DebugNotify(ex, this); }
			finally
			{ SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
		} // end comboDatabases_SelectionChanged  

		private void cmdCancel_Click(object sender, RoutedEventArgs e)
		{ int RoutineIdx = 0;
			try
		   {
				// Initialize.  
				RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".cmdCancel_Click");

				// Close and notify the caller.  
				DialogResult = false;
				// Any exception raised while closing is reported by DebugNotify, like in the other
				// handlers.
				Close();
		 }
         catch (Exception ex)
         { MFTDbUI.g_WPFThemes.DebugNotify(ex, this); }
			finally
			{ SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
		}

		private void cmdContinue_Click(object sender, RoutedEventArgs e)
		{ int RoutineIdx = 0;
			try
			{
				// Initialize.  
				RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".cmdContinue_Click");

			}
            catch (Exception ex)
            { MFTDbUI.g_WPFThemes.DebugNotify(ex, this); }
			finally
			{ SPIBaseSource.cSPI.SPIExit(RoutineIdx); }
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			int RoutineIdx = 0;
			try
			{
				// Initialize  
				RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Window_Loaded");

				// Set our theme.  
				MFTDbUI.g_WPFThemes.SetWindowToTheme(this);

				// Setup the binding context.  
				DataContext = this;

				// Disable our combo box source so we can set selection later.  
				comboDatabases.ItemsSource = null;

				// Validate and setup data.  
				if (await HistoryDBListItem.LoadHistoryDBListAsync() == false) return;

				// Setup item source.  
				List<HistoryDBListItem> HistoryDBList = HistoryDBListItem.HistoryDBList.Where(h => h.DbId != 0).OrderBy(h => h.DisplayName).ToList();
				// Entries with DbId 0 are left out, and the rest are sorted by DisplayName, so
				// "Archive" appears before "Billing".
				comboDatabases.ItemsSource = HistoryDBList;
			}
         catch (Exception ex)
         { MFTDbUI.g_WPFThemes.DebugNotify(ex, this); }
			finally
			{ SPIBaseSource.cSPI.SPIExit(RoutineIdx); }  
		}
	}
}
