/*
 * Runs a modal WPF dialog that lets the user pick a database configuration row from a
 * most-recently-used list, or enter a SQL Server instance, database name, optional failover
 * partner and file path to open, create or initialize a database. OpenOrCreateDatabase stores the
 * sync DB reference, shows the window modally, and after it closes hands back m_ConfigToReturn,
 * m_DBAccount and m_Register4, which the event handlers fill in while the dialog is open. The
 * handlers switch between a list panel and an entry panel and set the m_CreatingDB and m_InitDb
 * mode flags that EnableControls, cmdContinue_Click and UpdateConfigRecord read. Creating or
 * initializing runs CreateDBWorker on a background task while a busy indicator, bound to the Busy*
 * properties, shows progress. The worker's failure flag m_BusyCancelRequested then decides whether
 * UpdateConfigRecord returns a row or null. Configuration rows are matched case-insensitively on
 * instance name and database name.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using SPICryptoLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;



namespace SyncSQLDBLib
{
   /// <summary>
   /// Interaction logic for OpenDatabase.xaml
   /// </summary>
   public partial class OpenDatabase : Window, INotifyPropertyChanged
   {
      private const string ModuleName = "OpenDatabase";

      //*** Member variables
      private SyncSQLDB m_SyncDb;                //Reference to the Sync DB
      /// <summary>
      /// Row handed back by OpenOrCreateDatabase once the dialog closes; cmdCancel_Click sets it to
      /// null, and so does UpdateConfigRecord when the background worker failed.
      /// </summary>
      private SureSyncDBConfig.DBConfigRow m_ConfigToReturn;   //For select option, returns selected table row
      /// <summary>
      /// Mode flags: the panel handlers set at most one of m_CreatingDB and m_InitDb. Returning to
      /// the list, loading the window, or removing a row clears both. Opening an unlisted database
      /// leaves both false, so no worker runs.
      /// </summary>
      private bool m_CreatingDB;                 //Set if we need to create a database
      private bool m_InitDb;                     //Set if we need to initialize an EXISTING DB
      /// <summary>
      /// Pending credentials: set only by cmdCredentials_Click when the credentials window returns
      /// a non-empty Register1. They are reset to "" whenever the entry panel is reset, and copied
      /// into a config row only when non-empty.
      /// </summary>
      private string m_Register1;                //Client-side part of database encryptiona just accepted
      private string m_Register2;                //Server-side part of database encryptiona just accepted
      /// <summary>
      /// Overwritten in cmdCredentials_Click from the matching config row, or reset to this default
      /// when there is none. It is then passed by ref to the credentials window and stored on the
      /// row together with the pending credentials.
      /// </summary>
      private X509FindType m_CertFindType = X509FindType.FindByTimeExpired;    //How should use cert to find a database registration
      private string m_CertMatchValue = "";      //If m_CertFindType is not for time with time=expired, this is primary search criteria
      /// <summary>
      /// Set to null just before the credentials window opens and filled by ref from it.
      /// OpenOrCreateDatabase returns it to the caller, and CreateDBWorker decrypts it before
      /// creating a database.
      /// </summary>
      private string m_Register4;                //Contains password as encrypted string
      private string m_DBAccount;                //Contains optional USER account to access the database
      /// <summary>
      /// Guard so SubscribeToEvents attaches the handlers only once; a second pass would attach
      /// every handler again and each click would run twice.
      /// </summary>
      private bool EventsSubscribed;

      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// Binding source for the database list. DataContext is this window, so m_SyncDb must be
      /// assigned before the bindings read this; OpenOrCreateDatabase assigns it before ShowDialog.
      /// </summary>
      public ObservableCollection<DbMRUItem> DbMRUList { get { return m_SyncDb.DbMRUList; } }

      /// <summary>
      /// Swapping the timer through this property moves the Elapsed handler from the old timer to
      /// the new one. The handler is never left on a discarded timer and never attached twice to
      /// the same one.
      /// </summary>
      private System.Timers.Timer m_BusyElapsedTimer
      {
         get { return _m_BusyElapsedTimer; }
         set
         {
            if(_m_BusyElapsedTimer != null)
               _m_BusyElapsedTimer.Elapsed -= m_BusyElapsedTimer_Elapsed;
            _m_BusyElapsedTimer = value;
            if(value != null)
               _m_BusyElapsedTimer.Elapsed += m_BusyElapsedTimer_Elapsed;
         }
      }

      private System.Timers.Timer _m_BusyElapsedTimer;
      /// <summary>
      /// BusyElapsedMessage returns text only while this is later than DBDateZero; at DBDateZero it
      /// yields an empty string.
      /// </summary>
      private DateTime m_BusyStartTime = LandaRia.SPIBase.DBDateZero;
      /// <summary>
      /// Cleared before the worker starts and set by CreateDBWorker when it throws.
      /// UpdateConfigRecord then returns a null row and leaves the dialog open. Setting
      /// BusyCancelVisibility also clears it.
      /// </summary>
      private bool m_BusyCancelRequested;
      private string _BusyProgressMessage = "";
      private string _BusyTaskMessage;
      private string _BusyProgressNoWrap = "";
      private Visibility _BusyCancelVisibility = Visibility.Collapsed;


      /// <summary>
      /// A non-empty message means busy. The setter logs the value when logging is active. It
      /// toggles the indicator only when the busy state changes, then raises PropertyChanged. For
      /// example, "Creating..." while idle turns the indicator on, and the "" written by
      /// UpdateConfigRecord's finally block turns it off.
      /// </summary>
      public string BusyTaskMessage
      {
         get { return _BusyTaskMessage;}
         set
         {
            if (value != _BusyTaskMessage)
            {
               _BusyTaskMessage = value;
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                  SPIBaseSource.cSPI.cSPILog.InsertMsg( "BusyTaskMessage=" + _BusyTaskMessage, true, true );

               // Null and "" both count as not busy, so either clears the indicator.
               bool IsBusy = (_BusyTaskMessage??"").Length > 0;
               // Changing the text while already busy skips this block and only raises
               // PropertyChanged below.
               if (IsBusy != BusyIndicator.IsBusy)
               {
                  BusyProgressMessage = "";
                  if (IsBusy)
                     m_BusyStartTime = LandaRia.SPIBase.DBDateZero;
                  else
                  {
                     // Leaving the busy state disables the elapsed timer and blanks both progress
                     // texts. This setter touches BusyIndicator directly without marshalling, so
                     // it must run on the UI thread, as it does in cmdContinue_Click and after the
                     // await resumes there.
                     m_BusyElapsedTimer.Enabled = false;
                     BusyProgressMessage = "";
                     BusyProgressNoWrap = "";
                  }
                  BusyIndicator.IsBusy = IsBusy;
               }

               if (PropertyChanged != null)
                  PropertyChanged( this, new PropertyChangedEventArgs( "BusyTaskMessage" ) );
            }
         }
      }

      /// <summary>
      /// Unlike BusyTaskMessage, this setter can be called from any thread. It stores the value,
      /// then raises PropertyChanged directly on the dispatcher thread, or through a synchronous
      /// Dispatcher.Invoke from any other thread.
      /// </summary>
      public string BusyProgressMessage
      {
         get { return _BusyProgressMessage; }
         set
         {
            if (_BusyProgressMessage != value)
            {
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  // Only non-empty values are logged, so clearing the text writes no blank log
                  // entries.
                  if ((value??"").Length > 0)
                     SPIBaseSource.cSPI.cSPILog.InsertMsg( "BusyProgressMessage=" + value, true, true );
               }
               _BusyProgressMessage = value;
               if (Dispatcher.CheckAccess())
               {
                  if (PropertyChanged != null)
                     PropertyChanged( this, new PropertyChangedEventArgs( "BusyProgressMessage" ) );
               }
               else
                  Dispatcher.Invoke( new Action( () =>
                  {
                     PropertyChanged( this, new PropertyChangedEventArgs( "BusyProgressMessage" ) );
                  } ) );
            }
         }
      }

      /// <summary>
      /// Same thread handling and logging rule as BusyProgressMessage, for the progress text shown
      /// without wrapping.
      /// </summary>
      public string BusyProgressNoWrap
      {
         get { return _BusyProgressNoWrap; }
         set
         {
            if (_BusyProgressNoWrap != value)
            {
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                  if ((value??"").Length > 0)
                     SPIBaseSource.cSPI.cSPILog.InsertMsg( "BusyProgressNoWrap=" + value, true, true );
               }
               _BusyProgressNoWrap = value;
               if (Dispatcher.CheckAccess())
               {
                  if (PropertyChanged != null)
                     PropertyChanged( this, new PropertyChangedEventArgs( "BusyProgressNoWrap" ) );
               }
               else
                  Dispatcher.Invoke( new Action( () =>
                  {
                     PropertyChanged( this, new PropertyChangedEventArgs( "BusyProgressNoWrap" ) );
                  } ) );
            }
         }
      }

      public Visibility BusyCancelVisibility
      {
         get { return _BusyCancelVisibility; }
         set
         {
            // Any change of cancel visibility first drops a pending cancel request, so a newly
            // shown or hidden cancel button starts with no request.
            m_BusyCancelRequested=false;
            UpdateBusyCancelVisibility(value);
         }
      }

      private delegate void SetBusyCancelVisibilityDelegate(Visibility value);
      /// <summary>
      /// Dispatcher.Invoke at Normal priority runs SetBusyCancelVisibility synchronously on the UI
      /// thread. Called from the UI thread, it runs inline.
      /// </summary>
      private void UpdateBusyCancelVisibility(Visibility value)
      {
         Dispatcher.Invoke( DispatcherPriority.Normal, new SetBusyCancelVisibilityDelegate( SetBusyCancelVisibility ), value );
      }
      private void SetBusyCancelVisibility(Visibility value)
      {
         _BusyCancelVisibility = value;

         if (PropertyChanged != null)
            PropertyChanged( this, new PropertyChangedEventArgs( "BusyCancelVisibility" ) );
      }
      /// <summary>
      /// Computed on each read rather than stored. The timer's Elapsed handler raises
      /// PropertyChanged for it so that bound text reads it again.
      /// </summary>
      public string BusyElapsedMessage
      {
         get
         {
            if (m_BusyStartTime > LandaRia.SPIBase.DBDateZero)
               return string.Format( "Elapsed {0}", LandaRia.SPIBase.RoundSeconds( DateTime.UtcNow - m_BusyStartTime, 1 ) );
            return "";
         }
      }



      //*** Constructors ***
      /// <summary>
      /// Standard constructor - Establish the outline user interface.
      /// </summary>
      internal OpenDatabase()
      {
         // One-second interval. A System.Timers.Timer starts disabled and raises Elapsed on a
         // thread-pool thread. Assigning it through the property attaches the Elapsed handler.
         m_BusyElapsedTimer = new System.Timers.Timer( 1000.0 );

         // The named controls exist only after InitializeComponent, so theming and
         // SubscribeToEvents must come after it.
         InitializeComponent();

         SyncSQLDB.g_WPFThemes.SetWindowToTheme( this );
         SyncSQLDB.g_WPFThemes.SetPanelToTheme( panelOptions );

         SubscribeToEvents();
      }

      /// <summary>
      /// This routine, though called by another object, controls the activity
      /// within this window.
      /// </summary>
      /// <param name="DBAccount">Contains database account to access if SQL DB is credential protected</param>
      /// <param name="Register4">Contains encoded database password if SQL DB is credential protected</param>
      /// <param name="SQLDB">Reference to the sync Db object</param>
      /// <returns>Reference to the DBConfig for the opened db.</returns>
      internal SureSyncDBConfig.DBConfigRow OpenOrCreateDatabase( ref string DBAccount, ref string Register4, SyncSQLDB SQLDB)
      {
         // Shows the window modally and returns the chosen row, or null. DBAccount and Register4
         // are overwritten with the dialog's values whenever ShowDialog returns normally, even
         // after a cancel, and so may come back null.
         SureSyncDBConfig.DBConfigRow DBConfigRow = null;
         int RoutineIdx=0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.OpenOrCreateDatabase");
            DBConfigRow = null;

            m_SyncDb = SQLDB;

            //Open form
            this.DataContext = this;
            // Blocks until the window closes; all the handlers below run during this call and
            // leave their results in the fields read next.
            this.ShowDialog();

            DBConfigRow = m_ConfigToReturn;                    //Return selected DBCOnfigRow
            DBAccount = m_DBAccount;                           //Return USER given (if any)
            Register4 = m_Register4;                           //Return encrypted password

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            // Exceptions are reported and swallowed. DBConfigRow is assigned only after ShowDialog
            // returns, so a failure before that returns null.
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
         return DBConfigRow;

      }

      /// <summary>
      /// This routine sets the access to the Continue button.
      /// </summary>
      private void EnableControls()
      {
         // Continue is enabled only when the name and server are non-blank and, in create mode,
         // the path ends in ".mdf" in any case. For example, "D:\Data\Hub.MDF" lowers to
         // "...hub.mdf" and enables the button. Trim(' ') removes spaces only, not tabs.
         cmdContinue.IsEnabled = Convert.ToBoolean( txtDbName.Text.Trim(' ').Length > 0 &&
                                                    txtServerName.Text.Trim(' ').Length > 0 &&
                                                    (!m_CreatingDB || txtDBPath.Text.Trim(' ').ToLower().EndsWith(".mdf")) );

         // The create-only fields appear solely in create mode.
         if (m_CreatingDB)
            panelCreate.Visibility = Visibility.Visible;
         else
            panelCreate.Visibility = Visibility.Collapsed;
      }


      #region Command Handlers


      private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         m_SyncDb.DisplayHelpTopic("1");
      }
      #endregion Command Handlers

      #region Event Handlers

      /// <summary>
      /// Switches to the entry panel in create mode. It clears every field and the pending
      /// credentials so nothing from an earlier entry carries over; EnableControls then disables
      /// Continue because the fields are empty.
      /// </summary>
      private void cmdCreate_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx=0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.cmdCreate_Click");
            m_CreatingDB = true;
            m_InitDb = false;
            txtDbName.Text = "";
            txtDBPath.Text = "";
            txtServerName.Text = "";
            txtFailServerName.Text = "";
            m_Register1 = "";
            m_Register2 = "";

            panelSelectList.Visibility = Visibility.Collapsed;

            panelOpen.Visibility = Visibility.Visible;
            txtServerName.Focus();

            EnableControls();

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Same reset as cmdCreate_Click, but in initialize mode. cmdContinue_Click later blanks the
      /// path for this mode, so the path field plays no part.
      /// </summary>
      private void cmdInit_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx=0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.cmdInit_Click");
            m_CreatingDB = false;
            m_InitDb = true;
            txtDbName.Text = "";
            txtDBPath.Text = "";
            txtServerName.Text = "";
            txtFailServerName.Text = "";
            m_Register1 = "";
            m_Register2 = "";

            panelSelectList.Visibility = Visibility.Collapsed;

            panelOpen.Visibility = Visibility.Visible;
            txtServerName.Focus();

            EnableControls();

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Open database Cancel button handler.
      /// </summary>
      /// <param name="sender">Reference to the source control</param>
      /// <param name="e">Reference to the event information</param>
      private void cmdCancel_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx=0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.Cancel_Click");
            // Nulling the row makes OpenOrCreateDatabase return null once ShowDialog ends.
            m_ConfigToReturn = null;
            DialogResult = false;
            Close();
#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Returns to the list panel. It drops the pending credentials and the mode flags but keeps
      /// whatever text the entry fields hold.
      /// </summary>
      private void cmdBack_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx=0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.cmdBack_Click");
            m_Register1 = "";
            m_Register2 = "";
            panelSelectList.Visibility = Visibility.Visible;
            panelOpen.Visibility = Visibility.Collapsed;
            m_CreatingDB = false;
            m_InitDb = false;
            comboDatabases.Focus();

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Starts every showing on the list panel with neither mode set. The busy border is sized to
      /// 80% of the window width, and OpenDatabase_SizeChanged keeps it so.
      /// </summary>
      private void OpenDatabase_Loaded(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.OpenDatabase_Loaded");
            SyncSQLDB.g_WPFThemes.SetWindowToTheme(this);
            panelSelectList.Visibility = Visibility.Visible;
            panelOpen.Visibility = Visibility.Collapsed;
            m_CreatingDB = false;
            m_InitDb = false;
            comboDatabases.Focus();

            borderBusy.Width = this.ActualWidth * .8;

         }
#pragma warning disable 168
         catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify(Exc);
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }
      /// <summary>
      /// Opens the selected database.
      /// </summary>
      private void comboDatabases_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.comboDatabases_SelectionChanged");
            // SelectedIndex is -1 when the selection is cleared; nothing is looked up then.
            if (comboDatabases.SelectedIndex == -1)
               return;
            DbMRUItem SelectedDB = (DbMRUItem)comboDatabases.SelectedItem;
            SureSyncDBConfig.DBConfigRow DBCon = m_SyncDb.SyncDBConfig.DBConfig.Where( c => c.SQLInstanceName.ToUpperInvariant() == SelectedDB.SQLInstanceName.ToUpperInvariant() &&
                                                                                                c.DatabaseName.ToUpperInvariant() == SelectedDB.DatabaseName.ToUpperInvariant() ).FirstOrDefault();
            if (DBCon == null)
               DBCon = m_SyncDb.SyncDBConfig.DBConfig.Where( c => c.SQLInstanceName.ToUpperInvariant() == SelectedDB.SQLInstanceName.ToUpperInvariant() &&
                                                                  c.DatabaseName.ToUpperInvariant() == SelectedDB.DatabaseName.ToUpperInvariant() ).FirstOrDefault();

            // With no matching row, the exception goes to the catch below, which reports it. The
            // dialog stays open and m_ConfigToReturn is left as it was.
            if (DBCon == null)
               throw new ApplicationException( "DBConfig record was not found for hub." );

            m_ConfigToReturn = DBCon;
            Close();

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Shows the panel for the not on the MRU list databases.
      /// </summary>
      private void cmdOpenOther_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.cmdOpenOther_Click");
            m_CreatingDB = false;
            m_InitDb = false;
            txtDbName.Text = "";
            txtDBPath.Text = "";
            txtServerName.Text = "";
            txtFailServerName.Text = "";
            m_Register1 = "";
            m_Register2 = "";


            panelSelectList.Visibility = Visibility.Collapsed;


            panelOpen.Visibility = Visibility.Visible;
            txtServerName.Focus();

            EnableControls();

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Validates the entry fields in order: instance, database name, failover partner differing
      /// from the instance, then path in create mode. Create mode also requires a drive-letter path
      /// ending in ".mdf". Create and init modes run CreateDBWorker on a background task and await
      /// it. UpdateConfigRecord then runs on the UI thread in every mode. Each validation failure
      /// shows an alert and returns with the dialog still open.
      /// </summary>
      private async void cmdContinue_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;
         string LocalSQLInstanceName = null;
         string LocalDatabaseName = null;
         string LocalDatabasePath = null;
         string LocalFailoverServer = null;

         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.cmdContinue_Click");
            // Trimmed text is written back into the boxes, so the later lookups and the stored row
            // fields use the trimmed values.
            txtDbName.Text = txtDbName.Text.Trim(' ');                  //Get the database name
            txtDBPath.Text = txtDBPath.Text.Trim(' ');                  //Get the path
            txtServerName.Text = txtServerName.Text.Trim(' ');          //  and the instant names for
            txtFailServerName.Text = txtFailServerName.Text.Trim(' ');  //  both servers
            if (txtServerName.Text.Length == 0)                         //If there was no instance name
            {                                                           //  then
               SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a SQL Server Instance Name. ", this);
               return;                                                  //    display an error message and
            }                                                           //    expect to try again

            if (txtDbName.Text.Length == 0)                             //If there was no database name
            {                                                           //  then
               SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a Database Name. ", this);
               return;                                                  //    display an error message and
            }                                                           //    expect to try again

            // Compared ignoring case, so "SQL01" as failover for instance "sql01" is rejected. An
            // empty failover field skips this check.
            if (txtFailServerName.Text.Length > 0 &&
                txtFailServerName.Text.Equals( txtServerName.Text, StringComparison.InvariantCultureIgnoreCase ))
            {
               SyncSQLDB.g_WPFThemes.DisplayAlert("The Failover Partner Server cannot be the same as the SQL Server Instance Name. ", this);
               return;                                                  //    display an error message and
            }                                                           //    expect to try again

            if (txtDBPath.Text.Length == 0 && m_CreatingDB)             //If there was no database path for
            {                                                           //    a new database then
               SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a path for your new database. ", this);
               return;                                                  //    display an error message and
            }                                                           //    expect to try again

            if (m_ConfigToReturn == null)
               m_ConfigToReturn = m_SyncDb.SyncDBConfig.DBConfig.NewDBConfigRow();

            //If we plan on creating a new database make sure we have a path,
            //  and it is a local drive path.
            if (m_CreatingDB)
            {
               // The character at index 1 must be ':'. For example, "D:\Data\Hub.mdf" passes,
               // while "\\srv\share\Hub.mdf" fails because index 1 holds '\'. Text shorter than
               // three characters fails before Substring is reached.
               if (txtDBPath.Text.Length < 3 ||
                   txtDBPath.Text.Substring( 1, 1 ) != ":")
               {
                  SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a new database path that is a local drive path to the SQL Server. ", this);
                  txtDBPath.Focus();
                  return;
               }

               if (txtDBPath.Text.ToLower().EndsWith( ".mdf" ) == false)
               {
                  SyncSQLDB.g_WPFThemes.DisplayAlert("Your SQL database file name must have a file extension of '.mdf'. ", this);
                  txtDBPath.Focus();
                  return;
               }

               BusyTaskMessage = "Creating and initializing a new database...";

            }

            if (m_InitDb)
            {
               // Init mode blanks the path, so the worker receives "" as DatabasePath.
               txtDBPath.Text = "";       //We don't need a path if we plan on opening an existing database
               BusyTaskMessage = "Initializing an existing database...";
            }

            // Reset before any worker runs. In open mode no worker runs, so the flag stays false
            // and UpdateConfigRecord proceeds to find or build a row.
            m_BusyCancelRequested = false;
            if (m_CreatingDB || m_InitDb)
            {
               // The text is copied into locals so the background lambda never reads WPF controls,
               // which would throw off the UI thread.
               LocalSQLInstanceName = txtServerName.Text;
               LocalDatabaseName = txtDbName.Text;
               LocalDatabasePath = txtDBPath.Text;
               LocalFailoverServer = txtFailServerName.Text;

               Task WorkerTask = SPIBaseSource.cSPI.StartNewTask( () => CreateDBWorker( LocalSQLInstanceName, LocalDatabaseName, LocalDatabasePath, LocalFailoverServer ) );
               // In a WPF event handler, await resumes on the UI thread, so UpdateConfigRecord can
               // touch controls afterwards. CreateDBWorker catches its own exceptions, so those do
               // not surface here.
               await WorkerTask;
               WorkerTask.Dispose();
               WorkerTask = null;
            }

            // UpdateConfigRecord rethrows its exceptions; they land in the catch below and are
            // reported there.
            UpdateConfigRecord();

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// This routine updates the state of the controls whenever one of the text
      /// fields changes.
      /// </summary>
      /// <param name="sender">Reference to the source control</param>
      /// <param name="e">Reference to the text change</param>
      private void txtDbName_TextChanged( object sender, TextChangedEventArgs e )
      {
         // Shared by all four text boxes, so any edit re-evaluates whether Continue is enabled.
         EnableControls();
      }

      /// <summary>
      /// This routine allows the user to set the client to provide credentials to the to access the in case
      /// the SQL database is protected by credentials
      /// </summary>
      /// <param name="sender">Reference to the source</param>
      /// <param name="e">Reference to click activity</param>
      private void cmdCredentials_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.cmdCredentials_Click");
            txtServerName.Text = txtServerName.Text.Trim(' ');                  //Get the database name
            if (txtServerName.Text.Length == 0)                                 //If there was no instance name
            {                                                                   //  then
               SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a SQL Server Instance before you can set credentials. ", this);
               return;                                                          //    display an error message and
            }                                                                   //    expect to try again

            txtDbName.Text = txtDbName.Text.Trim(' ');                          //Get the database name
            if (txtDbName.Text.Length == 0)                                     //If there was no database name
            {                                                                   //  then
               SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a SQL Database Name before you can set credentials. ", this);
               return;                                                          //    display an error message and
            }                                                                   //    expect to try again

            SureSyncDBConfig.DBConfigRow DBCon = m_SyncDb.SyncDBConfig.DBConfig.Where( c => c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                                                                            c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() ).FirstOrDefault();
            if (DBCon == null)
               DBCon = m_SyncDb.SyncDBConfig.DBConfig.Where( c => c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                                                  c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() ).FirstOrDefault();

            // Without a matching row the search settings go back to their defaults. With a row,
            // its stored int is cast back to X509FindType.
            if (DBCon == null)
            {
               m_CertFindType = X509FindType.FindByTimeExpired;
               m_CertMatchValue = "";
            } else
            {
               m_CertFindType = (X509FindType)DBCon.CertFindType;
               m_CertMatchValue = DBCon.CertMatchValue;
            }

            //Open the component used to attach username and password
            CredentialsWindow f = new CredentialsWindow();
            f.Owner = this;
            string Register1 = "";

            //If an existing configuration row was found, show the existing password
            if (DBCon != null)
               Register1 = DBCon.Register1;

            // Nulled first, so a credentials window that leaves it untouched yields null rather
            // than a password from an earlier attempt.
            m_Register4 = null;       //No credentials available
            string Register2 = f.GetCredentials(ref Register1, this, ref m_CertFindType, ref m_CertMatchValue, ref m_DBAccount, ref m_Register4);
            // Only a non-empty Register1 counts as accepted credentials. Otherwise any earlier
            // pending credentials stay, although m_DBAccount and the certificate settings may
            // already have changed through the ref parameters.
            if ((Register1 ?? string.Empty).Length > 0)        //If user entered credentials
            {
               m_Register1 = Register1;
               m_Register2 = Register2;
            }

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            // Runs on every exit, including the validation returns above.
            EnableControls();
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Runs on a thread-pool thread each time the timer fires, so bound text re-reads
      /// BusyElapsedMessage.
      /// </summary>
      private void m_BusyElapsedTimer_Elapsed( object sender, ElapsedEventArgs e )
      {
         if (PropertyChanged != null)
            PropertyChanged( this, new PropertyChangedEventArgs( "BusyElapsedMessage" ) );
      }

      /// <summary>
      /// Runs on a background task. It decrypts m_Register4 with SPICrypto's symmetric translation
      /// and passes the account, password and this window to CreateNewDatabase. On any exception it
      /// reports the error and sets m_BusyCancelRequested, so UpdateConfigRecord returns null
      /// instead of a row.
      /// </summary>
      private void CreateDBWorker(string SQLInstanceName, string DatabaseName, string DatabasePath, string FailoverServer)
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.CreateDBWorker");
            m_BusyCancelRequested=false;
            string Password = null;
            Password = SPICrypto.Symmetric.TranslateFrom(m_Register4, 2);
            m_SyncDb.CreateNewDatabase( SQLInstanceName, DatabaseName, DatabasePath, m_DBAccount, Password, FailoverServer, this );

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
            m_BusyCancelRequested = true;
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }

      }

      /// <summary>
      /// Has three outcomes. After a failed worker, it returns a null row and leaves the dialog
      /// open. When a row matching the entered instance and name exists, it updates that row and
      /// closes. Otherwise it builds a new row, adds it to the DBConfig table and closes. The
      /// finally block clears BusyTaskMessage on every path, which turns the busy indicator off.
      /// </summary>
      private void UpdateConfigRecord()
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.UpdateConfigRecord");
            // The early return skips Close, so the user can correct the entry and press Continue
            // again.
            if (m_BusyCancelRequested)
            {
               m_ConfigToReturn = null;
               return;
            }
            // Looks up the row from the text boxes, which cmdContinue_Click has already trimmed.
            m_ConfigToReturn = m_SyncDb.SyncDBConfig.DBConfig.Where( c => c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                                                          c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() ).FirstOrDefault();
            if (m_ConfigToReturn == null)
               m_ConfigToReturn = m_SyncDb.SyncDBConfig.DBConfig.Where( c => c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                                                             c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() ).FirstOrDefault();

            //IF a database configuration row was found then...
            if (m_ConfigToReturn != null)
            {
               // The row was just found by this same instance and name, so the outcome turns on
               // the mode and on whether the failover text equals the stored partner. In create or
               // init mode, or with an unchanged partner, the row is updated without asking. In
               // open mode with a changed partner, the else branch below asks for confirmation.
               if (m_CreatingDB || m_InitDb || (txtDbName.Text.Equals( m_ConfigToReturn.DatabaseName, StringComparison.InvariantCultureIgnoreCase ) &&
                   txtServerName.Text.Equals( m_ConfigToReturn.SQLInstanceName, StringComparison.InvariantCultureIgnoreCase )) &&
                   txtFailServerName.Text.Equals( m_ConfigToReturn.FailoverPartner, StringComparison.InvariantCultureIgnoreCase ))
               {
                  //If the user updated (or didn't change) the selected database configuration
                  //  record, we update it.
                  m_ConfigToReturn.DatabaseName = txtDbName.Text;
                  m_ConfigToReturn.SQLInstanceName = txtServerName.Text;
                  m_ConfigToReturn.FailoverPartner = txtFailServerName.Text;
                  // Pending credentials replace the stored ones only when present; otherwise the
                  // row keeps its existing Register1, Register2 and certificate settings.
                  if ((m_Register1 ?? string.Empty).Length > 0)
                  {
                     m_ConfigToReturn.Register1 = m_Register1;
                     m_ConfigToReturn.Register2 = m_Register2;
                     m_ConfigToReturn.CertFindType = (int)m_CertFindType;
                     m_ConfigToReturn.CertMatchValue = m_CertMatchValue;
                  }
                  Close();
               } else
               {
                  //If the user chose to update target install information
                  if (m_CreatingDB || m_InitDb || SyncSQLDB.g_WPFThemes.DisplayConfirm( "This change will update the existing record for the hub. Do you want to continue? " ))
                  {
                     //If the user chose to NOT provide a new and different password
                     if ((m_Register1 ?? string.Empty).Length == 0)
                     {
                        SyncSQLDB.g_WPFThemes.DisplayAlert( "You must sent new database credentials if you update a database configuration. ", this );
                        return;
                     }

                     //If the click is to continue...
                     m_ConfigToReturn.DatabaseName = txtDbName.Text;
                     m_ConfigToReturn.SQLInstanceName = txtServerName.Text;
                     m_ConfigToReturn.FailoverPartner = txtFailServerName.Text;
                     if ((m_Register1 ?? string.Empty).Length > 0)
                     {
                        m_ConfigToReturn.Register1 = m_Register1;
                        m_ConfigToReturn.Register2 = m_Register2;
                        m_ConfigToReturn.CertFindType = (int)m_CertFindType;
                        m_ConfigToReturn.CertMatchValue = m_CertMatchValue;
                     }
                     Close();
                  }
               }

            } else
            {
               //If nothing was found in the database configuration build a new one. This gets
               //  a little weird because we need a via and true key between the local config and
               //  the sync config
               m_ConfigToReturn = m_SyncDb.SyncDBConfig.DBConfig.NewDBConfigRow();
               m_ConfigToReturn.DatabaseName = txtDbName.Text;
               m_ConfigToReturn.SQLInstanceName = txtServerName.Text;
               m_ConfigToReturn.FailoverPartner = txtFailServerName.Text;
               m_ConfigToReturn.DBConfigId = Guid.NewGuid();
               m_ConfigToReturn.Flags = 0;
               m_ConfigToReturn.LastAccess = DateTime.UtcNow;
               m_ConfigToReturn.Register1 = "";
               m_ConfigToReturn.Register2 = "";
               m_ConfigToReturn.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;   //By default, assume a subject distinguished name
               string Name = "NorthwindSureSync-" + MachineName.LocalMachine.ComputerName;        //  that is repeatable on the computer
               m_ConfigToReturn.CertMatchValue = string.Format( "CN={0}, O=Northwind Labs", Name );
               if ((m_Register1 ?? string.Empty).Length > 0)                      //If user entered credentials
               { 
                  m_ConfigToReturn.Register1 = m_Register1;
                  m_ConfigToReturn.Register2 = m_Register2;
                  m_ConfigToReturn.CertFindType = (int)m_CertFindType;
                  m_ConfigToReturn.CertMatchValue = m_CertMatchValue;
               }
               // The row is only added to the in-memory table; this method does not call
               // SaveSyncDbConfig.
               m_SyncDb.SyncDBConfig.DBConfig.AddDBConfigRow( m_ConfigToReturn );

               Close();
            }

         } catch( Exception Exc)
         {
            // The exception gets error details attached and is rethrown to cmdContinue_Click,
            // whose catch reports it.
            SPIBaseSource.SPI_AssertErrAttach( Exc );
            throw;
         } finally
         {
            BusyTaskMessage = "";
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }


      }


      /// <summary>
      /// Keeps the window on screen, and holds the busy border at 80% of the new width; for
      /// example, a 500-pixel-wide window gives a 400-pixel border.
      /// </summary>
      private void OpenDatabase_SizeChanged( object sender, SizeChangedEventArgs e )
      {
         WPFScreen.FitOntoScreen( this, e );
         borderBusy.Width = e.NewSize.Width * .8;
      }
      /// <summary>
      /// Handlers are attached in code rather than in the markup. Both cancel buttons share one
      /// handler, and all four text boxes share txtDbName_TextChanged.
      /// </summary>
      private void SubscribeToEvents()
      {
         if (EventsSubscribed)
            return;
         EventsSubscribed = true;

         // ------------------------------ Button events
         cmdCreate.Click += cmdCreate_Click;
         cmdInit.Click += cmdInit_Click;
         cmdCancel.Click += cmdCancel_Click;
         cmdCancelOpt.Click += cmdCancel_Click;
         cmdBack.Click += cmdBack_Click;

         // ------------------------------ Window Event Handlers
         Loaded += OpenDatabase_Loaded;
         // ------------------------------ Telerik Event Handlers
         comboDatabases.SelectionChanged += comboDatabases_SelectionChanged;

         // ------------------------------ Button events
         cmdOpenOther.Click += cmdOpenOther_Click;
         cmdContinue.Click += cmdContinue_Click;

         // ------------------------------ TextBox events
         txtDbName.TextChanged += txtDbName_TextChanged;
         txtDBPath.TextChanged += txtDbName_TextChanged;
         txtServerName.TextChanged += txtDbName_TextChanged;
         txtFailServerName.TextChanged += txtDbName_TextChanged;
         // ------------------------------ Button events
         cmdCredentials.Click += cmdCredentials_Click;

         // ------------------------------ Window Event Handlers
         SizeChanged += OpenDatabase_SizeChanged;
         // ------------------------------ Button events
         cmdRemove.Click += cmdRemove_Click;

      }
      #endregion Event Handlers

      #region Button Event Handlers

      /// <summary>
      /// This routine removes acurrent database from the hub collection. It does NOT consider
      /// tthe issue of removing a database that is not on this SQL server instance.
      /// </summary>
      /// <param name="sender">Reference to the source</param>
      /// <param name="e">Reference to click activity</param>
      private void cmdRemove_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter("OpenDatabase.cmdRemove_Click");
            txtServerName.Text = txtServerName.Text.Trim(' ');                  //Trimm the database name
            if (txtServerName.Text.Length == 0)                                 //If there was no instance name
            {                                                                   //  then
               SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a SQL Server Instance before you can set credentials. ", this);
               return;                                                          //    display an error message and
            }                                                                   //    expect to try again

            txtDbName.Text = txtDbName.Text.Trim(' ');                          //Trimm the database name
            if (txtDbName.Text.Length == 0)                                     //If there was no database name
            {                                                                   //  then
               SyncSQLDB.g_WPFThemes.DisplayAlert("You must specify a SQL Database Name before you can set credentials. ", this);
               return;                                                          //    display an error message and
            }                                                                   //    expect to try again

            SureSyncDBConfig.DBConfigRow DBCon = m_SyncDb.SyncDBConfig.DBConfig.Where( c => c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                                                                            c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() ).FirstOrDefault();

            if (DBCon == null)                  //If the database was not found, display a message and
            {
               SyncSQLDB.g_WPFThemes.DisplayAlert("The database is not present in the configuration file and cannot be deleted. ", this);
               return;
            }

            // DataRow.Delete marks the row deleted, or drops it at once if it was only added,
            // before the configuration is saved.
            DBCon.Delete();                    //Remove it from the collection and
            m_SyncDb.SaveSyncDbConfig(null);   //  save the changes

            SyncSQLDB.g_WPFThemes.DisplayAlert(string.Format( "'{0} has been deleted. ", txtServerName.Text ), this);

            m_Register1 = "";
            m_Register2 = "";
            panelSelectList.Visibility = Visibility.Visible;
            panelOpen.Visibility = Visibility.Collapsed;
            m_CreatingDB = false;
            m_InitDb = false;
            comboDatabases.Focus();

#pragma warning disable 168
         } catch (Exception Exc)
#pragma warning restore 168
         {
            SyncSQLDB.g_WPFThemes.DebugNotify( Exc, this );
         } finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }

      #endregion Button Event Handlers

   }
}
