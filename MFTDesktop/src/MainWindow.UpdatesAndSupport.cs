/*
 * Handles main-window commands for checking updates, opening support links, removing a database
 * from the recently used list and offering a database upgrade, and attaches these handlers to
 * window, ribbon and button events. Each handler brackets its work with SPIEnter and SPIExit,
 * handing the ID from one to the other in a finally block. Update checking is split in two: the
 * click handler tests the network, sets a busy message and starts a background task, and
 * CheckForUpdates then queries the license object and reports the result. None of the click
 * handlers here fire until SubscribeToEvents has run.
 */
using System;
using System.Windows;
using Telerik.Windows.Controls;
using System.Windows.Markup;
using Telerik.Windows;
using System.Windows.Forms;

using System.ComponentModel;

using System.Timers;
using System.Threading.Tasks;

using Telerik.Windows.Controls.GridView;



using System.Windows.Diagnostics;


using System.Windows.Input;

using LandaRia;
using SPIStdEnumLib;
using MFTCommonLib;
using MFTLicenseLib;
using System.Windows.Controls;
using Telerik.Windows.Data;
using MFTDbHubLib;

namespace MFTDesktop
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : RadRibbonWindow, INotifyPropertyChanged
	{
		#region ================ EventHandlers ========================
		#region Main Window specific handlers
		private void btnCkUpdates_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Starts at 0 so the finally block still passes a value to SPIExit if SPIEnter itself
			// throws.
			int methodID = 0;
			try
			{
				methodID = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnCkUpdates_Click", LandaRia.SPIBase.EnterExitTraceLevels.Standard);
				// With no network, only the alert is shown, and no busy message or background task
				// is started.
				if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
				{
					Globals.g_WPFThemes.DisplayAlert("You are not currently connected to a network. ", null, null, WindowStartupLocation.CenterOwner, null, 400);
				}
				else
				{
					BusyTaskMessage = "Checking for updates...";
					// Runs the query off the UI thread, so this handler returns at once.
					// CheckForUpdates shows the outcome and clears BusyTaskMessage itself.
					Task.Factory.StartNew(() =>
					{
						CheckForUpdates();
					});
				}
			}
			catch (Exception exGen)
			{
				SPIBaseSource.SPI_AssertErrAttach(exGen);
				// Covers failures in this handler only. Errors raised while querying inside the
				// task are caught and reported by CheckForUpdates.
				Globals.g_WPFThemes.DisplayAlert("Unable to connect to the BravaDor servers to determine the latest product versions. " +
					System.Environment.NewLine + LandaRia.SPIException.SPI_ExceptionMessage(exGen) , null, null, WindowStartupLocation.CenterOwner, null, 400);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(methodID);
			}
		}

		private void CheckForUpdates()
		{
			int methodID = 0;
			string strMsg = "";
			try
			{
				bool blFreeVersion = false;
				methodID = SPIBaseSource.cSPI.SPIEnter("MainWindow.CheckForUpdates", LandaRia.SPIBase.EnterExitTraceLevels.Standard);
				// blFreeVersion is passed by ref and filled by the call, but only the returned
				// message is used here.
				strMsg = Globals.g_cSyncLicense.cSPILicense.ReportOnLatestVersion(ref blFreeVersion, SPIBaseSource.SPI_ProductVersion(), false);
			}
			catch (Exception exGen)
			{
				SPIBaseSource.SPI_AssertErrAttach(exGen);
				strMsg = "Unable to connect to the BravaDor servers to determine the latest product versions. " +
					System.Environment.NewLine + LandaRia.SPIException.SPI_ExceptionMessage(exGen);

			}
			finally
			{
				// Done in finally, so each run shows exactly one alert, either the version report
				// or the error text, and clears the busy message that the click handler set.
				Globals.g_WPFThemes.DisplayAlert(strMsg, null, null, WindowStartupLocation.CenterOwner, null, 400);
				BusyTaskMessage = "";
				SPIBaseSource.cSPI.SPIExit(methodID);
			}
		}


		private void linkSupportMail_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			int methodID = 0;
			try
			{
				methodID = SPIBaseSource.cSPI.SPIEnter("MainWindow."
					+ System.Reflection.MethodInfo.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Standard);
				// Used by all four hyperlinks, so the target comes from the clicked Hyperlink's
				// NavigateUri. If the sender is not a Hyperlink, the cast throws and DebugNotify
				// receives the exception.
				System.Diagnostics.Process.Start(((System.Windows.Documents.Hyperlink)sender).NavigateUri.AbsoluteUri);
			}
			catch (Exception exGen)
			{
				Globals.g_WPFThemes.DebugNotify(exGen, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(methodID);
			}
		}
		private void SubscribeToEvents()
		{
			// The flag keeps repeated calls from adding each handler again, which would make every
			// event run its handler more than once.
			if (!EventsSubscribed)
			{
				EventsSubscribed = true;

				this.Closed += new System.EventHandler(MainWindow_Closed);
				this.ContentRendered += new System.EventHandler(this.MainWindow_ContentRendered);

				this.Loaded += new System.Windows.RoutedEventHandler(this.MainWindow_Loaded);
				ribbonBar.SelectionChanged += new Telerik.Windows.Controls.RadSelectionChangedEventHandler(this.ribbonBar_SelectionChanged);
				btnVideoLink.Click += new System.Windows.RoutedEventHandler(btnVideoLink_Click);
				btnVideoLink2.Click += new System.Windows.RoutedEventHandler(btnVideoLink_Click);
				this.Activated += new System.EventHandler(this.MainWindow_Activated);
				this.ribbonBar.HelpRequested += ribbonBar_HelpRequested;
				btnCkUpdates.Click += new RoutedEventHandler(btnCkUpdates_Click);
				linkSupportMail.Click += new RoutedEventHandler(linkSupportMail_Click);
				linkSalesMail.Click += new RoutedEventHandler(linkSupportMail_Click);
				linkSPIWebsite.Click += new RoutedEventHandler(linkSupportMail_Click);
				linkGetUpdates.Click += new RoutedEventHandler(linkSupportMail_Click);
			}
		}

		private void MRUDeleteDb_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			int methodID = 0;
			try
			{
				methodID = SPIBaseSource.cSPI.SPIEnter("MainWindow.MRUDeleteDb_Executed", LandaRia.SPIBase.EnterExitTraceLevels.Standard);

				// With no selection the method returns early, and the finally block still calls
				// SPIExit.
				if (lbMRUList.SelectedItem == null)
					return;
				DbMRUItem item = (DbMRUItem)lbMRUList.SelectedItem;
				Globals.g_cMFTDb.RemoveDbMRU(item);

			}
			catch (Exception exGen)
			{
				Globals.g_WPFThemes.DebugNotify(exGen, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(methodID);
			}
		}

		private void btnSupportLink_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			int methodID = 0;
			try
			{
				methodID = SPIBaseSource.cSPI.SPIEnter("MainWindow.btnSupportLink_Click", LandaRia.SPIBase.EnterExitTraceLevels.Standard);
				System.Diagnostics.Process.Start("https://support.bravador.example/");
			}
			catch (Exception exGen)
			{
				Globals.g_WPFThemes.DebugNotify(exGen, this);
			}
			finally
			{
				SPIBaseSource.cSPI.SPIExit(methodID);
			}
		}
		private void CheckDBUpgrade()
		{
			int iDBVersion = 65;
			// The prompt appears only when the stored control value equals iDBVersion exactly.
			if ( Globals.g_cMFTDb.ControlValueGet ("MftDBVersion", 0) == iDBVersion)
			{
				if (Globals.g_WPFThemes.DisplayConfirm("A database update is required that must be done with a special utility. The upgrade may take hours and your Hub service must be stopped while the upgrade is running. You can perform the update later, but it must be completed before the next MFT update. " +
					System.Environment.NewLine + System.Environment.NewLine + "Would you like to start the database update now? ",
					null, null, WindowStartupLocation.CenterOwner, null, 400) == true)
				{
					// Disposing the Process object after Start releases its handle but does not
					// stop the launched utility.
					using (System.Diagnostics.Process Process = new System.Diagnostics.Process())
					{
						// Builds the executable name from the version, so 65 gives
						// MFTDbUpgrade65.exe in the application folder.
						Process.StartInfo.FileName = SPIBaseSource.cSPI.SPI_GetAppPath() + "MFTDbUpgrade" + iDBVersion.ToString() + ".exe";
						Process.Start();
					}
					// Reached only when the user confirms, right after the utility is started.
					// Declining leaves the window open.
					this.Close();
				}
			}
		}


		#endregion
		#endregion
		private class QueryFileState
		{
			public long FileId { get; set; }
			public long FileInstanceId { get; set; }
			public DateTime EventDate { get; set; }
			public int ArchiveNumber { get; set; }
			public MFTEnums.FileState_Flags Flags { get; set; }
		}
	}
}
