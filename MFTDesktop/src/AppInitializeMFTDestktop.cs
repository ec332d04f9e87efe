using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Globalization;
using System.Threading.Tasks;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using System.Security;
using System.IO;
using System.ComponentModel;
using System.Data.Entity;
using System.Data.Entity.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.CompilerServices;

using SPIWPFLib;
using SPIStdBaseWLib;
using LandaRia;
using MFTDbHubLib;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdEnumLib;
using SPICryptoLib;
using WelreRix;
using MFTLicenseLib;
using MFTObjSecurityLib;
using MFTConnectorLib;



namespace MFTDesktop
{
    public class AppInitializeMFTDestktop
    {
        private const string ModuleName = "AppInitializeMFTDestktop";

        private string m_paramSQLDB = "";
        private string m_paramSQLServer = "";
        private bool m_TraceAgent = false;
        private bool m_paramTraceWrap = false;

        private bool m_NeedAgentStart = false;

        public async Task<bool> AppInitAsync()
        {
            int RoutineIdx = 0;

			try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("AppInitializeMFTDestktop.AppInitAsync");

				// ============================================================
				//
				// Step S1: Display SplashScreen (Desktop App and GUI startup occurs later)
				//
				// - Create and render SplashScreen window before much of the initialization starts.
				//
				// ============================================================
				Globals.g_SplashWindow = new Splash();
				Globals.g_SplashWindow.Show();


				// ============================================================
				//
				// Step S2: Process CommandLine
				//
				// - Set build configuration options, based on the command line.
				// 
				// ============================================================

				if ( ! ProcessCommandLine() )
				{
					// Any bad operand, including /?, stops startup here with the splash still
					// shown.
					return false;

				}


				// ============================================================
				//
				// Step S3: Open Database
				//
				// - Open Database and establish login credentials.
				//
				// ============================================================

				SPIBaseSource.SPI_MsgToken(        // "Opening database..."
					13306382653999214680, true);   

				Globals.g_SplashWindow.LoadStatus = "Opening database...";


                // Open the database.
				// - It is possible for the login credentials for database to change, so we have to give the UI
				//   the opportunity to update the databse configuration. We do that by attempting to open the
				//   database before some of the objects are constructed, so they know that we are connected.
				// 
				SPIComConfig clsSPIComConfig = new SPIComConfig(SPIBaseSource.cSPI, 0);

				// The database is opened before security, licensing and the connectors are built,
				// because they read Globals.g_cMFTDb.
				if( ! await InitializeDatabaseAsync( clsSPIComConfig ) )
				{
					return false;		
				}


				// ============================================================
				//
				// Step S4: Load Desktop Options
				//
				// - Use database connection for reading certain registry values.
				//
				// ============================================================
                LoadDesktopOptions(SPIBaseSource.cSPI.cSPILog.LogIsActive &&
                                   !SPIBaseSource.cSPI.cSPILog.LogIsOpen() &&
                                   !m_paramTraceWrap);


				// ============================================================
				//
				// Step S5: ServiceSet and ConnectorSet
				//
				// - Service set defines I/O Services.
				// - Connector set defines I/O Connectors.
				// 
				// ============================================================
				clsSPIComConfig.InitServiceConfig2( false, false );

				// ServiceSet must be built before ConnectorSet, because the connector set takes
				// ServiceSet.JobId.
				Globals.ServiceSet = new ComServiceSet(
					SPIBaseSource.cSPI,
					clsSPIComConfig );

				Globals.ServiceSet.JobDisplayId = "MFTDesktop";

			    Globals.ConnectorSet = new MFTConnectorSet(
					SPIBaseSource.cSPI, 
					clsSPIComConfig,
					Globals.ServiceSet.JobId,
					Globals.g_WPFThemes);

				// The job dialogs of MFTUIDialogsLib (enable/disable) show with this program's theme.
				new MFTUIDialogsLib.MFTUIDialogs( SPIBaseSource.cSPI, Globals.g_WPFThemes );



				// ============================================================
				//
				// Step S6: Security
				//
				// - Security needs to connect to database, so we do this after InitializeDatabase
				// 
				// ============================================================
				Globals.g_ObjSecurity = new MFTObjSecurity( 
					SPIBaseSource.cSPI,
					Globals.g_cSPIW,
					Globals.g_cMFTDb );


				// ============================================================
				//
				// Step S?: Initialize Default Secutiry Table
				//
				// ============================================================
				using ( MFTEntitiesWrapper theDataCtx = Globals.g_cMFTDb.CreateMftEntitiesWrapper( IsolationLevel.ReadCommitted ))
				{
					MftEntities EntitiesContext = theDataCtx.MFTEntities; 
					Security sDefaultSecurity;

					// Attach Array of DefaultSecurities
					foreach( int EnumValue in Enum.GetValues(typeof(MFTEnums.DesktopRootNodeTypes) ).Cast<int>() )
					{
						// Enum value 0 is skipped, so no default security row is created for it.
						if( EnumValue == 0 )
							continue;

						// A default row is one whose scope keys are all Guid.Empty or 0, except
						// for the root node type.
						sDefaultSecurity = EntityHelper.ExecuteLinqQuery( 
							() => EntitiesContext.Securities.Where(
								fn => fn.RuleSetId == Guid.Empty  &&
								fn.DesktopFolderId == Guid.Empty  &&
								fn.DesktopRootNodeType == EnumValue  &&
								fn.ServerId == 0  &&
								fn.ServerFolderId == Guid.Empty  &&
								fn.RootPathId == Guid.Empty ).FirstOrDefault(),
							"DefaultSecurity" );


						if( sDefaultSecurity == null )
						{
							List<Security> lsDefaultSecurities =Globals.g_ObjSecurity.CreateDefaultSecurity(
								(MFTEnums.DesktopRootNodeTypes)EnumValue,
								Guid.Empty,
								Guid.Empty,
								Guid.Empty,
								Guid.Empty,
								Guid.Empty,
								0 );

							if ( lsDefaultSecurities.Count > 0 )
							{
								foreach( Security s in lsDefaultSecurities )
								{
									EntitiesContext.Securities.Add( s );
								}
							}
				
							// Saving inside the loop persists each missing default before the next
							// node type is queried.
							Globals.g_cMFTDb.SaveChanges(EntitiesContext);
						}
					}


					// Attach Security Record array.
					Globals.g_SecurityTable = ( from s in EntitiesContext.Securities.AsNoTracking() select s ).ToList();
				}


				// ============================================================
				//
				// Step S7: License Source Control
				//
				// - Get License Source control (AdHoc=0 or Standard=1)
				// 
				// ============================================================
				Globals.g_cSyncLicense = new SyncLicense( 
					SPIBaseSource.cSPI,
                    Globals.g_cMFTDb,
                    Globals.ServiceSet,
                    Globals.g_WPFThemes);

                // This is attempted only after the database opened from the MRU. On failure the
                // user is told to start the service by hand.
                if ( m_NeedAgentStart == true )
				{
					if ( ! ServiceStart( "SPIMFTService" ) )
					{
						Globals.g_WPFThemes.DisplayAlert( 
							"You now have a database referenced for SureSync MFT. The SureSync MFT Communication Agent Service must now be started. "
							+ "You must do this manually since an elevated privilege is needed to perform that operation. ",
							null,
							null,
							WindowStartupLocation.CenterOwner,
							null);
					}
				}

                return true;
			}
			catch (System.Exception e)
            {
                // A trace is started before the error is attached, so the failure is recorded even
                // when tracing was off.
                SPIBaseSource.cSPI.cSPILog.LogStart( true, true, 0 );
				SPIBaseSource.SPI_AssertErrAttach( e );
                return false;
			}
			finally 
            {
                // This runs on every path, including the early false returns, so each Enter is
                // paired with an Exit.
                SPIBaseSource.cSPI.SPIExit( RoutineIdx );
            }

		}




		// ============================================================
		// Process Command Line
		//
		// - Command line options might need log or database to be created before completion.
		// 
		// ============================================================
		bool ProcessCommandLine()
        {
            bool        b = false;
			int         RoutineIdx = 0;
			String      sCommandLine;
			String      sOperand;
			String      sValue;
			String      sKeyword;
			bool		TraceSpecified = false;
			String      sBuild = "";
			StringBuilder sbMsg = new StringBuilder (512);
			
            b = false;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter( "AppInitializeMFTDestktop.ProcessCommandLine" );

				// ============================================================
				//  Establish command operands.
				//
				// - Command line, culture and traceing.
				//
				// ============================================================
            
				//  Get the command line.
				sCommandLine = Environment.CommandLine;

				//	Parse off first operand, which is the program name.
				sOperand = Convert.ToString( SPIBaseSource.cSPI.SPI_ParseDelimitedString( ref sCommandLine, " " ) ).Trim( ' ' );

				//	Process each operand.
				while (( sCommandLine ?? String.Empty ).Length != 0 )
				{
					//	Parse off an operand.
					sOperand = Convert.ToString( SPIBaseSource.cSPI.SPI_ParseDelimitedString( ref sCommandLine, " " ) ).Trim( ' ' );
					// Repeated blanks produce empty operands, which are skipped.
					if (( sOperand ?? String.Empty ).Length == 0 )
						continue;

					//	Identify the keyword.
					sKeyword = ( SPIBase.Left( sOperand, 2 ) ?? String.Empty ).ToUpper();

					//  Get value following keyword, if any.
                    String value;
					if (( sOperand ?? String.Empty ).Length > 2 )
					{
						// The value starts at the third character and is parsed again up to a
						// blank. For example, "/Pc:\logs" gives the keyword "/P" and the value
						// "c:\logs".
						value = SPIBase.Mid( sOperand, 3 );
						sValue = Convert.ToString( SPIBaseSource.cSPI.SPI_ParseDelimitedString( ref value, " " ) ).Trim( ' ' );
					}
					else
					{
						sValue = "";
					}

					//	Identify and process the operand.
					switch( sKeyword )
					{
						//	Error report or display documentation.
						case "/?" :
							// Display basic help.
							//
							sbMsg.Append( String.Format( "{0} operands", SPIBaseSource.cSPI.SPI_ProgramName ));
							sbMsg.Append( Environment.NewLine );
							sbMsg.Append( "Operands are identified by case insensitive keywords, separated by blanks. " );
							sbMsg.Append( "Values for a keyword must follow immediately with no space. " );
							sbMsg.Append( "If a value associated with a keyword contains a blank, enclose the value in double quote marks. " );
							sbMsg.Append( "Nested double quote marks must be doubled. " );
							sbMsg.Append( "Operands may appear in any sequence. " );
							sbMsg.Append( Environment.NewLine );
							sbMsg.Append( Environment.NewLine );
							
							// Display help for: "/?".
							//
							sbMsg.Append( "/?" );
							sbMsg.Append( '\t' );
							sbMsg.Append( "Display the operands allowed by this program. ");
							sbMsg.Append( Environment.NewLine );
							sbMsg.Append( '\t' );
							sbMsg.Append( "If specified, all other operands are ignored. " );
							sbMsg.Append( Environment.NewLine );

							// Set dataset name and database server name.
							//
							sbMsg.Append( "/D\"database name\" to specify a SQL Server database name. " );
							sbMsg.Append( Environment.NewLine );
							sbMsg.Append( "/I\"SQL Server Name\\Instance Name\" used only if /D is specified. " );
							sbMsg.Append( Environment.NewLine );
							sbMsg.Append( '\t' );
							sbMsg.Append( "Defaults to /I\"(local)\". " );
							sbMsg.Append( Environment.NewLine );
							sbMsg.Append( Environment.NewLine );

							// Display help for: "/T".
							//
							sbMsg.Append( "/T" );
							sbMsg.Append( '\t' );
							sbMsg.Append( "Start a trace of the user interface. " );
							sbMsg.Append( Environment.NewLine );

							// Support Communications Agent IO trace.
							//
							sbMsg.Append( "/TA" );
							sbMsg.Append( '\t' );
							sbMsg.Append( "Trace Communications Service I/O" );
							sbMsg.Append( "This also sets the /T option. " );
							sbMsg.Append( Environment.NewLine );

							// Display help for: "/TM".
							//
							sbMsg.Append( "/TM" );
							sbMsg.Append( '\t' );
							sbMsg.Append( "Trace memory usage, if any trace is active. " );
							sbMsg.Append( Environment.NewLine );

							// Display help for: "/TW".
							//
							sbMsg.Append( "/TW" );
							sbMsg.Append( '\t' );
							sbMsg.Append( "Start a wrap trace of the user interface. " );
							sbMsg.Append( Environment.NewLine );

							// Display help for: "/P".
							//
							sbMsg.Append( "/P\"Path of trace folder\" to receive any traces generated by the user interface. " );
							sbMsg.Append( "This defaults to the application folder. " );
							sbMsg.Append( "The presence of this operand does not start a trace. " );
							sbMsg.Append( Environment.NewLine );
							sbMsg.Append( Environment.NewLine );
							
								// The help text goes into sbMsg, so a non-empty message makes this
								// method return false.
								continue;

						// Set Culture.
						// - Causes new specifications for date and time formats.
						//
						case "/Z" :
							try
							{
								// An unknown culture name throws here. The failure is added to
								// sbMsg and startup is refused later.
								System.Globalization.CultureInfo cInfo = new System.Globalization.CultureInfo( sValue );
								// Only the UI culture is set. CurrentCulture is left unchanged.
								Thread.CurrentThread.CurrentUICulture = cInfo;
							}
							catch ( Exception e )
							{
								sbMsg.Append( 
									String.Format( "Unable to set culture to {0}. ", sValue ));
								sbMsg.Append( SPIException.SPI_ExceptionMessage( e ) );
							}

							continue;


						// Start trace of various types, if possible.
						//
						case "/T" :
							if (( sValue ?? String.Empty ).ToUpper() == "W" )
							{
								// A wrap request does not set TraceSpecified. The wrap branch
								// below takes precedence anyway.
								m_paramTraceWrap = true;
							}
							else if (( sValue ?? String.Empty ).ToUpper() == "A" )
							{
								m_TraceAgent = true;
								TraceSpecified = true;
							}
							else if (( sValue ?? String.Empty ).ToUpper() == "M" )
							{
								SPIBaseSource.cSPI.cSPILog.MemoryStatsStart();
							}
							else if (( sValue ?? String.Empty ).ToUpper() == "TB" )
							{
								SPIBaseSource.cSPI.cSPILog.DetailLevel = 1792;
							}
							else if (( sValue ?? String.Empty ).ToUpper() == "TH" )
							{
								SPIBaseSource.cSPI.cSPILog.DetailLevel = 1536;
							}
							else if (( sValue ?? String.Empty ).Length == 0 )
							{
								TraceSpecified = true;
							}
							else
							{
								sbMsg.Append( String.Format( 
									"{0} keyword does not recognize value specified: {1}",
									sKeyword,
									sValue ));
								sbMsg.Append( Environment.NewLine );
							}

							continue;


						// Identify the startup and completion trace path.
						//
						case "/P" :
							// An empty /P value leaves sBuild empty, so a later /P is not treated
							// as a duplicate.
							if (( sBuild ?? String.Empty ).Length > 0 )
							{
								sbMsg.Append( String.Format( "Duplicate operand specification: {0}", sKeyword ));
								sbMsg.Append( Environment.NewLine );
							}
							else
							{
								sBuild = sValue;
							}

							continue;


						// Set dataset and data server names.
						//
						case "/D" :
							// SQL Server DB name specified.
							//
							if (( sValue ?? String.Empty ).Length == 0 )
							{
								// An empty /D value switches on DebugMode instead of naming a
								// database.
								SPIBaseSource.cSPI.DebugMode=true;
							}
							else if (( m_paramSQLDB ?? String.Empty ).Length > 0 )
							{
								sbMsg.Append( String.Format( "Duplicate operand specification: {0}", sKeyword ));
								sbMsg.Append( Environment.NewLine );
							}
							else if (( sValue ?? String.Empty ).Length == 0 )
							{
								sbMsg.Append( "Your database name was omitted from your /D operand. " );
								sbMsg.Append( Environment.NewLine );
							}
							else
							{
								m_paramSQLDB = sValue;
							}

							continue;

						// Server name to connect to.
						//
						case "/I" :
							if (( m_paramSQLServer ?? String.Empty ).Length > 0 )
							{
								sbMsg.Append( String.Format( "Duplicate operand specification: {0}", sKeyword ));
								sbMsg.Append( Environment.NewLine );
							}
							else
							{
								m_paramSQLServer = sValue;
							}

							continue;

						// Start DB Repair.
						//
						case "/R" :
							Globals.g_RunDBRepair = true;

							continue;

						// Report unrecognized keywords.
						//
						default :
							sbMsg.Append( String.Format( "Keyword was not recognized: {0}", sOperand ));
							sbMsg.Append( Environment.NewLine );
							continue;
					}
				}


				// ============================================================
				//  Start trace.
				//
				// - Do this before processing any other options, since those other
				//	 processes might start traces themselves.
				//
				// ============================================================
			    SPIBaseSource.cSPI.cSPILog.LogFolder = sBuild;

				// A wrap trace wins over a plain /T or /TA when both are given.
				if ( m_paramTraceWrap == true )
				{
					SPIBaseSource.cSPI.cSPILog.LogStart( true, true, 1000 );
				}
				else if ( TraceSpecified )
				{
					SPIBaseSource.cSPI.cSPILog.LogStart( true, true, 0 );
				}

				// ============================================================
				//  Display messages about bad operands.
				//
				// ============================================================
				if ( sbMsg.Length > 0 )
				{
					// Every collected message, whether help, an unknown keyword or a duplicate, is
					// shown together and makes the result false.
					Globals.g_WPFThemes.DebugNotify( null,
						null, sbMsg.ToString(),"" );
				}
				else
				{
					//  Everything worked out.
					b = true;
				}
            }
            catch ( Exception e )
            {
				SPIBaseSource.SPI_AssertErrAttach( e );
                Globals.g_WPFThemes.DebugNotify( e, null, "" );
            }
            finally 
            {
                SPIBaseSource.cSPI.SPIExit( RoutineIdx );
            }

            return b;
		}


		// ============================================================
		//  InitializeDatabase
		//
		//
		// ============================================================

		private async Task<bool> InitializeDatabaseAsync( SPIComConfig clsSPIComConfig )
		{
			bool retVal = false;
            int RoutineIdx = 0;

			try
            {
                // ==============================================================
				// 1. Open database and detect version.
                // - Caution: This code relies on the global MRU.
                //	 It happens to be loaded first by our App Object, but this will change
                //	 when the original MFT UserInterface becomes unsupported.
                // ==============================================================

				RoutineIdx = SPIBaseSource.cSPI.SPIEnter( "AppInitializeMFTDestktop.InitializeDatabaseAsync" );

				// MftDb is constructed before validation so that its MRU list can be inspected.
				Globals.g_cMFTDb = new MFTDbHub( SPIBaseSource.cSPI, clsSPIComConfig, Globals.g_WPFThemes, "");

				// Is there a database name to open with URI runtime arguments?
				//
				SPIException exc = null;

				// Both branches start with a full validation. Only when an MRU entry exists does a
				// failure fall back to ValidateConfig, and only then can the agent-start flag be
				// set.
				if ( Globals.g_cMFTDb.DbMRUList.Count == 0 )
				{
					// Just peek. User must open a database from the file Menu.
					exc = await Globals.g_cMFTDb.ValidateDBAsync( MFTDbHub.ValidateDB_Options.FullValidation,
								null, null );
				}
				else
				{
					// Open MRU DB and connect service.
					exc = await Globals.g_cMFTDb.ValidateDBAsync( MFTDbHub.ValidateDB_Options.FullValidation,
								null, null );

					if ( exc == null )
					{
						// m_NeedAgentStart becomes true only after a successful full validation
						// with a non-empty MRU. AppInitAsync reads it after licensing to decide
						// whether to start the service.
						if ( Globals.g_cMFTDb.DbMRUList.Count > 0 )
							m_NeedAgentStart = true;
					}
					else
					{
						// Open failed! Validate service config or attempt to create DB.
						exc = await Globals.g_cMFTDb.ValidateDBAsync( MFTDbHub.ValidateDB_Options.ValidateConfig,
									null, null );
					}
				}


				if ( exc != null )
				{
					// Update failed! Report it
					if ( (int)exc.EventSeverity == 90 && (int)exc.EventCategory == 17 )
					{
						// Inconsistent DB Version found!
						string sDisplayMsg=Globals.g_cMFTDb.ControlValueGet("UpgradeStatusMsg", "") ;

						//  Display message box.
						Globals.g_SplashWindow.SizeToContent = SizeToContent.Height;
						Globals.g_SplashWindow.LoadStatus = exc.Message + Environment.NewLine + sDisplayMsg;
						// The same text goes to the splash and to the alert so it stays visible
						// behind the dialog.
						Globals.g_WPFThemes.DisplayAlert(
							exc.Message + Environment.NewLine + sDisplayMsg,
							 null,
							null,
							WindowStartupLocation.CenterOwner,
							null );
					}

					// Let the user open or create a hub database in the open-database dialog, then
					// validate the one now most recently used; a canceled dialog ends start-up.
					MFTDbUILib.MFTDbUI.OpenDatabaseResponse OpenResponse = await new MFTDbUILib.MFTDbUI( SPIBaseSource.cSPI, Globals.g_WPFThemes, Globals.g_cMFTDb )
						.DisplayOpenDatabaseDialogAsync( MFTDbUILib.MFTDbUI.OpenDatabaseOptions.UpdateMRUList, Globals.g_SplashWindow );
					if ( OpenResponse.MELRADEXEx != null || await Globals.g_cMFTDb.ValidateDBAsync( MFTDbHub.ValidateDB_Options.FullValidation, null, null ) != null )
						return false;
				}


				// ==============================================================
				// 2. Load global shared objects with data set options.
				// ==============================================================
				Globals.g_cMFTDb.BuildDBConfigDataset();

				// Obtain connect software generated HubId!
				Globals.g_DBHubId = Globals.g_cMFTDb.HubId;
				// A HubId of zero or less triggers one more full validation. If the HubId is still
				// not positive afterwards, initialization fails.
				if ( Globals.g_DBHubId <= 0 )
				{
					// Open a DB.
					exc = await Globals.g_cMFTDb.ValidateDBAsync( MFTDbHub.ValidateDB_Options.FullValidation,
								null, null );
					if ( exc != null )
					{
						// Update failed! Report it
						return false;
					}

					// Obtain connect software generated HubId!
					Globals.g_DBHubId = Globals.g_cMFTDb.HubId;
					if ( Globals.g_DBHubId <= 0 )
					{
						return false;
					}
				}

				
				using ( MFTEntitiesWrapper theDataCtx = Globals.g_cMFTDb.CreateMftEntitiesWrapper(
					IsolationLevel.ReadCommitted ) )
				{
					MftEntities EntitiesContext = theDataCtx.MFTEntities; 
					DbSet<HubControl> HubControls = EntitiesContext.HubControls; 
					DbSet<Server> Servers = EntitiesContext.Servers;
					List<int> liDBMaj;

					// ==============================================================
					// 4. Load Host Server List
					// ==============================================================
					var clskvPairs = ( from h in HubControls join s in Servers on h.HubId equals s.ServerId where h.IsHub == true orderby s.ServerName
										select new { h, s } ).Select( fn => new 
										{ HubId = fn.h.HubId, ServerName = fn.s.ServerName } ).ToList();

					Globals.g_HubList.Clear();

					foreach ( var kvhsn in clskvPairs ) 
					{
						Globals.g_HubList.Add( new Globals.HubListItem() { HubId = kvhsn.HubId, HubName = kvhsn.ServerName } );
					}

				
					// ==============================================================
					// Look for "SQL Server Express Limitation".
					// ==============================================================
					liDBMaj = Globals.g_cMFTDb.SqlQuery<int>( EntitiesContext, "select serverproperty('EngineEdition')" );

					// EngineVersion = 4, Express Edition detected.
					//
					//EngineEnum: 1=PersonalLocalDB, 2=Standard SQL Server, 3=Enterprise SQL Server, 4=Express Edition, 5=Microsoft Azure SQL Database
					//
					if ( liDBMaj.Count > 0 && liDBMaj[0] == 4 )
					{
						// Get database file allocation size "MB". May be composed of multiple files.
						List<int> liMB = Globals.g_cMFTDb.SqlQuery<int>( EntitiesContext, 
							"SELECT MB=size*8/1024 FROM sys.master_files WHERE type=0 and DB_NAME(database_id) = @dbName",
							new SqlParameter( "@dbName", EntitiesContext.Database.Connection.Database ) );

						// MS limit for express.
						if ( liMB.Count > 0 &&
							liMB[0] > 9000 )   // This is allocated size, not used size!
						{
							// >9GB - Send warning!
							Globals.g_WPFThemes.DisplayAlert(
								"SQL Express allows a maximum database size of 10GB. " + 
								string.Format( "Your MFT database is approaching that limit with a size of {0:n3}GB. ",((float)Convert.ToSingle(liMB[0])/1024)),
								 null,
								null,
								WindowStartupLocation.CenterOwner,
								null);
						}
					}
				}

				retVal = true;
			}
			catch( Exception exc )
			{
				SPIBaseSource.SPI_AssertErrAttach( exc );
                Globals.g_WPFThemes.DebugNotify( exc, null, "" );
			}
			finally
            {
                SPIBaseSource.cSPI.SPIExit( RoutineIdx );
            }

            return retVal;
		}

		
		// ------------------------------------------------------------------
		//  LoadDesktopOptions
		//
		// ------------------------------------------------------------------
		private void LoadDesktopOptions(
				bool StartupTraceActive = false )
		{
			int RoutineIdx = 0;
			RegistryKey         tRegKeyApp = null;	
                    
			try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter( "AppInitializeMFTDestktop.LoadDesktopOptions" );


				// ============================================================
				// Open registry for app.
				//
				// - Defaults to values specified in Globals object constructor.
				// ============================================================ 
				tRegKeyApp = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( 
					SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\MFTDesktop", false );
            
				// The key is missing on a first run. Creating it lets the reads below return null
				// rather than fail.
				if ( tRegKeyApp == null )
				{
					// First time they have run the app, registry key is not present!
					tRegKeyApp = Microsoft.Win32.Registry.CurrentUser.CreateSubKey( 
						SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\MFTDesktop" );

					if ( tRegKeyApp == null )
					{
						SPIBaseSource.cSPI.SPI_ErrAttach( 1010,
							"Unable to open registry key: " +
							SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + "\\Desktop", false );
						SPIBaseSource.cSPI.SPI_ErrRaise();
					}
				}


				// ============================================================
				// UI trace active by default. Since settings are now stored in DB,
				// trace data needed to determine whether go activate LogFile is
				// now available.
				// ============================================================ 
				bool traceUserInterface = false;
				// A missing or non-boolean value leaves traceUserInterface false.
				bool.TryParse( tRegKeyApp.GetValue( "TraceUserInterface" ) == null ? null : Convert.ToString( tRegKeyApp.GetValue( "TraceUserInterface" ) ), out traceUserInterface );


				// ============================================================
				// UI trace folder for - Set in app constructor, or overriden
				// by registry value here.
				// ============================================================ 
				string sLogFolder = ( tRegKeyApp.GetValue( "UITraceFolder" ) == null ? null : Convert.ToString( tRegKeyApp.GetValue( "UITraceFolder" ) ) ) ?? "";
				// A log that is already open keeps its folder. Only an unopened log takes the
				// registry folder, and an absent value makes it "".
				if ( !SPIBaseSource.cSPI.cSPILog.LogIsOpen() )
				{
					SPIBaseSource.cSPI.cSPILog.LogFolder = sLogFolder;
				}
            
				if ( traceUserInterface == true )
				{
					// Previous shutdown state restored...
					// Trace active when previously shut down.
					bool traceUserInterfaceWrap = false;
					bool.TryParse( tRegKeyApp.GetValue( "UITraceWrap" ) == null ? null : Convert.ToString( tRegKeyApp.GetValue( "UITraceWrap" ) ), out traceUserInterfaceWrap );
					if ( traceUserInterfaceWrap == true )
					{
						// Previous Wrap shutdown state restored...
						SPIBaseSource.cSPI.cSPILog.LogStart( true, true, 1000 );
					}
					else
					{
						// Previous trace shutdown state restored...
						SPIBaseSource.cSPI.cSPILog.LogStart( true, true );
					}
				}
				else
				{
					// A trace running only because of the earlier logging state is stopped when
					// the registry does not ask for UI tracing.
					if( StartupTraceActive )
					{
						// Load DB found trace active state.
						SPIBaseSource.cSPI.cSPILog.LogStop();
					}
				}

				// This reads a database control value, so it must follow InitializeDatabaseAsync.
				Globals.g_DisplayAlphaFeatures = Globals.g_cMFTDb.ControlValueGet( 
					"DisplayAlphaFeatures", 
					false );
			
            }

			catch ( Exception e )
			{
				SPIBaseSource.SPI_AssertErrAttach( e );
			}
			finally 
			{
				// The key is closed on every path, including the exception raised when it cannot
				// be created.
				if ( tRegKeyApp != null )
				{
					tRegKeyApp.Close();
					tRegKeyApp = null;
				}
				SPIBaseSource.cSPI.SPIExit( RoutineIdx );
			}
			
		}


		// ---------------------------------------------------------------------
		//  ServiceStart
		//
		// - Starts a service that is already known to be installed on this machine.
		//	 We enable and then start the service. The service is left enabled.
		//
		// - Returns true if the service starts either successfully or it is found
		//   already running, false if otherwise.
		//
		// ---------------------------------------------------------------------
		private bool ServiceStart( string ServiceName )
		{
			bool bSuccess = false;


			bSuccess = false;
			try
			{
				using ( ServiceController	sc = new ServiceController() )
				{
					sc.MachineName = MachineName.LocalMachine.ComputerName;
					sc.ServiceName = ServiceName;

					// Status is refreshed on each pass. Continue and Start only send a request,
					// and the next pass checks the result after a pause. A service not running
					// within five minutes ends the attempt with false.
					DateTime dTimeout = DateTime.UtcNow.AddMinutes( 5 );
					while( true )
					{
						if ( DateTime.UtcNow > dTimeout )
							return bSuccess;

						sc.Refresh();

						try
						{
							if ( sc.Status == ServiceControllerStatus.Paused ) 
							{
								// Just resume it after a database change.
								sc.Continue();
							}
							else if ( sc.Status == ServiceControllerStatus.Running ) 
							{
								SPIBaseSource.cSPI.cSPILog.InsertMsg( sc.ServiceName + " service successfully started. ", true, true );
								break;
							}
							else if ( sc.Status == ServiceControllerStatus.StartPending ) 
							{
								// Startup occurs out-of-process. Its useless to spin here.
								Thread.Sleep(500);
								continue;
							}
							else if ( sc.Status == ServiceControllerStatus.Stopped ) 
							{
								sc.Start();
							}
							else
							{

								Globals.g_cSPIW.SPI_LogEvent(
									String.Format(SPIBaseSource.SPI_Msg( 5045 ), sc.ServiceName), EventLogEntryType.Warning, 0);  
							}
						}
						catch ( Exception e )
						{
							if ( SPIBaseSource.cSPI.cSPILog.LogIsActive )
							{
								SPIBaseSource.cSPI.cSPILog.InsertMsg(
									string.Format("Error stopping service {0} - {1}", ServiceName, e.Message), true, true );
							}
							// Any exception from a status call or control request ends the attempt
							// with false.
							return bSuccess;
						}
						Thread.Sleep(500);
					} 
				}
				// This is reached only by the break on Running, so true means the service was seen
				// running.
				bSuccess = true;
			} 
			catch (InvalidOperationException e) 
			{
				// InvalidOperationException is attached without an assert, unlike other
				// exceptions. Both cases return false.
				SPIBaseSource.cSPI.SPI_ErrAttach( 0, "", false, -1, false, 0, 0, e );
			}
			catch ( Exception e )
			{
				SPIBaseSource.SPI_AssertErrAttach( e, 
					string.Format( "Error attempting to start service={0} on {1}", ServiceName, MachineName.LocalMachine.ComputerName ));
			}

			return bSuccess;
		}

    }
}
