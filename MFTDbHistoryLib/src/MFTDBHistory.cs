using MFTDbHistoryLib;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.IO;

using WelreRix;

using LandaRia;
using static LandaRia.SPIBase;

using SPIStdBaseWLib;
using System.ComponentModel;
using System.Data.Common;
using System.Net.Sockets;
namespace MFTDbHistoryLib
{
   /// <summary>
   ///  This class is the primary class for the MFTDBHistory library.
   /// </summary>
   public partial class MFTDBHistory
   {
      private string ModuleName = "MFTDBHistory";
      private string _EntityConnectionString;

      private string _DBProviderConnectionString = "";
      private string DBProviderName { get; set; } = "System.Data.SqlClient";

      private Guid _HubDBGuid = Guid.Empty;

      // Ensures that only one thread at a time can allocate a control number.
      private SemaphoreSlim ControlNumIncrement_LockDB = new SemaphoreSlim(1, 1);

      /// <summary>
      ///  This is the constructor for the MFTDBHistory object.
      /// </summary>
      ///
      /// <param name="clsSPI">The primary object for most SPI libraries.</param>
      ///
      /// <param name="DbId">
      ///  The value that identifies this database. In the past it was referred to as the "Group Id",
      ///  and the database was identified as "Hist@x":
      ///   - Hist@0 is the history database for the RootGroup,
      ///   - Hist@1 is the historgy database for Group1, and so on.
      /// </param>
      ///
      public MFTDBHistory(SPIBase clsSPI, short HubId, Guid HubDBGuid, int DbId)
      {
         // The SPI object is stored in a static slot, so the last instance constructed sets it for
         // every instance.
         SPIBaseSource.cSPI = clsSPI;

         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New");
            SPIBaseSource.cSPI.TraceDLLVersion();

            this.DbId = DbId;
            this.HubId = HubId;
            _HubDBGuid = HubDBGuid;

            EntityHelper.SetSPICommon(clsSPI);
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      private async Task ExecuteSQLScriptAsync(string SQLScript, MFTHistoryEntities EntitiesContext)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExecuteSQLScriptAsync");
            // Lines are split on Environment.NewLine only, so a script saved with different line
            // endings stays as one line. Tabs become spaces so that trimming and the GO test work
            // the same on tab-indented lines.
            string[] ScriptLines = SQLScript.Replace("\t", " ").Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            string lineToExecute = "";
            foreach (string ArrayLine in ScriptLines)
            {
               string trimmedLine = ArrayLine.Trim();
               if (!trimmedLine.StartsWith("/*") &&       // It's a start of a comment
                   !trimmedLine.StartsWith("--") &&       // It's a full-line comment
                   trimmedLine.Length > 0)
               {
                  // A trailing -- comment is cut off only when the line does not start with it.
                  // The cut is purely textual, so a -- inside a string literal is also cut.
                  int CommentPosn = trimmedLine.IndexOf("--");
                  if (CommentPosn > 0)
                     trimmedLine = trimmedLine.Substring(0, CommentPosn);
                  // A GO line ends a batch and is never sent itself. Lines are joined with spaces,
                  // so each batch is sent as a single line.
                  if (trimmedLine.StartsWith("GO"))
                  {
                     if (lineToExecute.Length > 0)
                     {
                        // A failing batch is logged and skipped, and the remaining batches still
                        // run. The script must therefore tolerate objects that already exist. The
                        // version 1 repair reruns this same script.
                        try
                        {
                           await ExecuteSqlCommandAsync(EntitiesContext, lineToExecute);

                        }
                        catch (Exception ex)
                        {
                           SPIBaseSource.SPI_AssertErrAttach(ex);

                        }
                        lineToExecute = "";
                     }
                     continue;
                  }

                  lineToExecute += " " + trimmedLine;
               }
            }
            // The last batch does not need a closing GO.
            if (!string.IsNullOrEmpty(lineToExecute))
            {
               try
               {
                  await ExecuteSqlCommandAsync(EntitiesContext, lineToExecute);
               }
               catch (Exception ex)
               {
                  SPIBaseSource.SPI_AssertErrAttach(ex);
               }

               lineToExecute = "";
            }
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine returns the next check-digited value greater than 
      ///  the WithCheckDigit argument.
      /// </summary>
      private long CheckDigitMod11Next(long WithCheckDigit)
      {
         long CheckDigitMod11Value = 0;

         long CheckDigitWithoutCheckDigit = WithCheckDigit / 10;
         // This strips off the existing check digit.

         // Because a user number cannot have a check digit of 0,
         // if our current computation yields 0 we need to try
         // computing for the next higher number.
         do
         {
            // The increment comes before the first computation so that the base just stripped is
            // never handed out a second time.
            CheckDigitWithoutCheckDigit++;
            CheckDigitMod11Value = CheckDigitMod11(CheckDigitWithoutCheckDigit);
         } while (CheckDigitMod11Value <= 0);

         return CheckDigitMod11Value;
      }
      /// <summary>
      ///  This routine calculates the mod 11 check digit for the WithoutCheckDigit 
      ///  argument, and returns a number that has had the check digit added. If the 
      ///  check digit is supposed to be 10 (invalid check digit), then this routine 
      ///  returns 0 (again as an invalid check digit).
      /// </summary>
      private long CheckDigitMod11(long WithoutCheckDigit)
      {
         long CheckDigitMod11Value = 0;

         int DigitMultiplier = 0;
         long WorkingValue = 0;
         long WorkingSum = 0;
         long WorkingDigit = 0;

         // 1.  "Take the number for which the check digit is to be generated and distribute
         //      those digits right to left toward higher order digits and multiply each
         //      individual digit by its corresponding distribution factor.  Begin with
         //      2 and increase each factor by 1 for each subsequent digit."

         WorkingValue = WithoutCheckDigit;
         DigitMultiplier = 2;
         WorkingSum = 0;
         // Digits are taken from the right. The weights run 2,3,...,9 and then start again at 2,
         // so a tenth digit gets weight 2 again. An input of 0 leaves the sum at 0, which gives a
         // candidate of 11 and therefore a result of 0.
         while (WorkingValue != 0)
         {
            WorkingDigit = WorkingValue % 10;
            WorkingSum = WorkingSum + (WorkingDigit * DigitMultiplier);
            DigitMultiplier++;
            if (DigitMultiplier > 9)
               DigitMultiplier = 2;
            WorkingValue = WorkingValue / 10;
         }

         // 2.  "Sum all the products that were generated to compose an intermediate number
         //      N.  Divide N by 11, calculating the remainder.  Subtract this remainder
         //      from the number 11 to produce the check digit candidate."

         WorkingDigit = 11 - (WorkingSum % 11);

         // 3.  "If the check digit candidate is a 10 at this point in the procedure,
         //      that check digit candidate is not a valid check digit.  The number for
         //      which the check digit was being computed cannot be used.  It will never
         //      make sense to give out that number, and no check digit algorithm will
         //      ever generate "10" as a valid check digit."

         if (WorkingDigit > 9)
         {
            CheckDigitMod11Value = 0;
         }

         // 4.  "Otherwise take that check digit candidate and add it to the original number,
         //      forming a candidate with an embedded check digit."

         else
         {
            CheckDigitMod11Value = (WithoutCheckDigit * 10) + WorkingDigit;
         }

         return CheckDigitMod11Value;
      }
      private bool IsSQLServer { get { return DBProviderName == "System.Data.SqlClient"; } }

      public async Task<InitializeHistoryDBResponse> InitializeHistoryDBAsync(InitializeHistoryDBOptions Options,
                                                                              string SQLInstanceName, string FailoverPartner, string DatabaseName,
                                                                              string Register1, string Register2)
      {
         int RoutineIdx = 0;
         // The saved connection string is restored in the finally block if opening fails. A failed
         // reopen therefore leaves a previously working instance pointing at its old database.
         string SaveDBProviderConnectionString = DBProviderConnectionString ?? "";
         bool SetUpgradeStartTime = false;
         InitializeHistoryDBResponse Response = new InitializeHistoryDBResponse();
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InitializeHistoryDBAsync");
            if (string.IsNullOrEmpty(DBProviderName))
               throw new ApplicationException("You cannot access the database before setting DBProviderName.");
            DateTime WantConnectionClosedTime = DateTime.UtcNow.AddMinutes(4);
            // Setting DBProviderConnectionString also clears the cached entity connection string.
            // The next context is then built from the new settings.
            _EntityConnectionString = null;
            DBProviderConnectionString = "";

            if (SPIBaseSource.cSPI.SPI_TerminateProgram)
            {
               Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, "Program is terminating.", EventSeverity.Information, EventCategory.Abort);
               return Response;
            }
            SqlConnectionStringBuilder SQLconnStrBldr = new SqlConnectionStringBuilder();
            SQLconnStrBldr.ApplicationIntent = ApplicationIntent.ReadWrite;
            SQLconnStrBldr.ApplicationName = "EntityFramework";
            SQLconnStrBldr.DataSource = SQLInstanceName;
            SQLconnStrBldr.FailoverPartner = FailoverPartner ?? "";
            SQLconnStrBldr.InitialCatalog = DatabaseName;
            SQLconnStrBldr.MultipleActiveResultSets = true;
            SQLconnStrBldr.AsynchronousProcessing = true;
            SQLconnStrBldr.ConnectRetryCount = 2;
            SQLconnStrBldr.ConnectTimeout = 30;
            if ((Options & (InitializeHistoryDBOptions.EncryptConnectionStrict |
                           InitializeHistoryDBOptions.EncryptConnectionMandatory)) != 0)
            {
               SQLconnStrBldr.Encrypt = true;
               SQLconnStrBldr.TrustServerCertificate = ((Options & InitializeHistoryDBOptions.TrustServerCertificate) != 0);
            }
            else if ((Options & InitializeHistoryDBOptions.EncryptConnectionOptional) != 0)
            {
               SQLconnStrBldr.Encrypt = false;
               SQLconnStrBldr.TrustServerCertificate = ((Options & InitializeHistoryDBOptions.TrustServerCertificate) != 0);
            }
            SQLconnStrBldr.MaxPoolSize = 1000;
            EntityHelper.DisableTransparentNetworkIPResolution(SQLconnStrBldr);

            // SQL authentication is used only when a second credential is present. Otherwise
            // Windows authentication is used, and Register1 is ignored.
            if (!string.IsNullOrEmpty(Register2))
            {
               SQLconnStrBldr.IntegratedSecurity = false;
               SQLconnStrBldr.UserID = Register1;
               SQLconnStrBldr.Password = Register2;
            }
            else
            {
               SQLconnStrBldr.IntegratedSecurity = true;
            }
            DBProviderConnectionString = SQLconnStrBldr.ConnectionString;
            // This trial open separates "cannot reach the server" from the link and version checks
            // below, and returns with a Stopping event.
            try
            {
               using (SqlConnection SQLConnection = new SqlConnection(DBProviderConnectionString))
               {
                  await SQLConnection.OpenAsync();
               }
            }
            catch (Exception ex)
            {
               Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, ex, 0,
                        string.Format("Unable to open the MFT History database {0} {1}. ",
                                      SQLInstanceName, DatabaseName),
                        EventSeverity.Stopping, EventCategory.SQLDatabaseError);
               return Response;
            }
            // A database with no HubDBGuid control reads as Guid.Empty, so it matches only a hub
            // whose GUID is also empty.
            if (await ControlValueGetAsync("HubDBGuid", Guid.Empty) != this.HubDBGuid)
            {
               Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                           string.Format("The MFT History database {0} {1} is not linked to the MFT Hub database. ",
                                         SQLInstanceName, DatabaseName),
                           EventSeverity.Stopping, EventCategory.SQLDatabaseError);
               return Response;
            }
            // The DbId check prevents one group's history database from being opened in place of
            // another's.
            if (await ControlValueGetAsync("DbId", 0) != DbId)
            {
               Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                           string.Format("The MFT History database {0} {1} does not have the correct database id. ",
                                         SQLInstanceName, DatabaseName),
                           EventSeverity.Stopping, EventCategory.SQLDatabaseError);
               return Response;
            }
            int MftDBHistoryVersion = await ControlValueGetAsync("MftDBHistoryVersion", 0);
            // Version 1 databases without the IX_RootGroupId_FileInstanceId index are repaired by
            // rerunning the full initialization script. This happens before any upgrade work.
            if (MftDBHistoryVersion == 1)
            {
               using (var HistWrapper = CreateMFTHistoryEntitiesWrapper())
               {
                  MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;
                  List<int> queryResult = SqlQuery<int>(HistContext, "SELECT COUNT(*) as index_count FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.FileStates') AND name='IX_RootGroupId_FileInstanceId' ");
                  if (queryResult.Count == 0 || queryResult[0] == 0)
                  {
                     if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Repairing DB by adding scripts. ", true, true);

                     string SQLScript = File.ReadAllText(SPIBaseSource.cSPI.SPI_GetAppPath() + "InitializeHistoryDB.sql");
                     await ExecuteSQLScriptAsync(SQLScript, HistContext);
                  }
               }
            }

            if (MftDBHistoryVersion != CurrentMFTDBHistoryVersion)
            {
               DateTime UpgradeStartTime = SPIBase.DBDateZero;
               UpgradeStartTime = await ControlValueGetAsync("HistUpgradeStartTime", UpgradeStartTime);
               // HistUpgradeStartTime acts as a cross-process upgrade lock that expires after one
               // day. A stamp younger than a day blocks other programs, unless debug mode is on.
               // With AcceptPriorVersion set, this lock is neither checked nor taken, but the
               // conversion still runs.
               if ((Options & InitializeHistoryDBOptions.AcceptPriorVersion) == 0)
               {
                  if (UpgradeStartTime > DateTime.UtcNow.AddDays(-1) &&
                           !SPIBaseSource.cSPI.DebugMode)
                  {
                     throw new SPIException(SPIBaseSource.cSPI, null, 0,
                                 string.Format("The database ({0}, {1}) is being upgraded by another program and cannot be opened at this time. ",
                                               SQLInstanceName, DatabaseName) +
                                 string.Format("The upgrade started {0:yyyy-MM-dd HH:mm:ss}. ",
                                               UpgradeStartTime.ToLocalTime()),
                                 EventSeverity.Stopping, EventCategory.SQLDatabaseBusy);
                  }
                  UpgradeStartTime = DateTime.UtcNow;
                  await ControlValueSetAsync("HistUpgradeStartTime", UpgradeStartTime);
                  SetUpgradeStartTime = true;
               }
               // Each conversion step moves the version up by one. If a step fails, the version
               // stays behind, and the check below rejects the database.
               if (MftDBHistoryVersion == 1)
               {
                  if (await ConvertDatabase01to02Async())
                  {
                     MftDBHistoryVersion = 2;
                     Response.DBUpgraded = true;
                  }
               }
               if (MftDBHistoryVersion != CurrentMFTDBHistoryVersion)
               {
                  throw new SPIException(SPIBaseSource.cSPI, null, 0,
                              string.Format("The database ({0}, {1}) is not at a compatible version level. ",
                                            SQLInstanceName, DatabaseName),
                              EventSeverity.Stopping, EventCategory.SQLDatabaseError);
               }
            }
         }
         catch (SPIException ex)
         {
            Response.MELRADEXEx = ex;
         }
         catch (Exception ex)
         {
            Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, true, ex, 0,
                                              "Unable to open the MFT History database. ",
                                              EventSeverity.Error, EventCategory.SQLDatabaseException);
         }
         finally
         {
            // The lock is cleared only by the caller that set it, even when the upgrade throws.
            // Another program's lock is never cleared here.
            if (SetUpgradeStartTime)
               await ControlValueSetAsync("HistUpgradeStartTime", SPIBase.DBDateZero);
            // SPIException failures keep their own severity. Any other exception is wrapped as an
            // Error. Either way it is written to the event log, and the response is returned
            // rather than thrown.
            if (Response.MELRADEXEx != null)
            {
               DBProviderConnectionString = SaveDBProviderConnectionString;
               using (SPIBaseW clsSPIW = new SPIBaseW(SPIBaseSource.cSPI))
               {
                  clsSPIW.SPI_LogEvent(Response.MELRADEXEx.ToString(), EventLogEntryType.Error, 0);
               }
            }
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
         return Response;
      }
      /// <summary>
      ///  This routine creates the history database if needed, and then creates its schema.
      /// </summary>
      public async Task<CreateHistoryDatabaseResponse> CreateHistoryDatabaseAsync(InitializeHistoryDBOptions Options,
                                                                                  string SQLInstanceName, string DatabaseName, string DatabasePath,
                                                                                  string Register1, string Register2, string FailoverServer)
      {
         CreateHistoryDatabaseResponse Response = new CreateHistoryDatabaseResponse();
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateHistoryDatabaseAsync");
            SqlConnectionStringBuilder SQLconnStrBldr = new SqlConnectionStringBuilder();
            SQLconnStrBldr.ApplicationName = "EntityFramework";
            SQLconnStrBldr.DataSource = SQLInstanceName;
            SQLconnStrBldr.FailoverPartner = FailoverServer;
            SQLconnStrBldr.InitialCatalog = DatabaseName;
            SQLconnStrBldr.MultipleActiveResultSets = true;
            SQLconnStrBldr.AsynchronousProcessing = true;
            SQLconnStrBldr.ConnectRetryCount = 2;
            SQLconnStrBldr.ConnectTimeout = 30;
            if ((Options & (InitializeHistoryDBOptions.EncryptConnectionStrict |
                           InitializeHistoryDBOptions.EncryptConnectionMandatory)) != 0)
            {
               SQLconnStrBldr.Encrypt = true;
               SQLconnStrBldr.TrustServerCertificate = ((Options & InitializeHistoryDBOptions.TrustServerCertificate) != 0);
            }
            else if ((Options & InitializeHistoryDBOptions.EncryptConnectionOptional) != 0)
            {
               SQLconnStrBldr.Encrypt = false;
               SQLconnStrBldr.TrustServerCertificate = ((Options & InitializeHistoryDBOptions.TrustServerCertificate) != 0);
            }
            SQLconnStrBldr.MaxPoolSize = 1000;
            EntityHelper.DisableTransparentNetworkIPResolution(SQLconnStrBldr);

            if (!string.IsNullOrEmpty(Register2))
            {
               SQLconnStrBldr.IntegratedSecurity = false;
               SQLconnStrBldr.UserID = Register1;
               SQLconnStrBldr.Password = Register2;
            }
            else
            {
               SQLconnStrBldr.IntegratedSecurity = true;
            }
            DBProviderConnectionString = SQLconnStrBldr.ConnectionString;

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               // A new database is created only when a data file path is given and the database is
               // missing. With no path, an existing database is required, and it goes through the
               // emptiness checks below.
               if ((DatabasePath ?? "").Length > 0 &&
                   !HistContext.Database.Exists())
               {
                  // Create the databse. Note that when we create, we don't specify a failover database.

                  SqlConnectionStringBuilder SQLconnStrBldr2 = new SqlConnectionStringBuilder();
                  SQLconnStrBldr2.ApplicationName = "EntityFramework";
                  SQLconnStrBldr2.DataSource = SQLInstanceName;
                  SQLconnStrBldr2.AsynchronousProcessing = true;
                  SQLconnStrBldr2.ConnectRetryCount = 2;
                  SQLconnStrBldr2.ConnectTimeout = 30;
                  SQLconnStrBldr2.Encrypt = SQLconnStrBldr.Encrypt;
                  SQLconnStrBldr2.TrustServerCertificate = SQLconnStrBldr.TrustServerCertificate;
                  SQLconnStrBldr2.MaxPoolSize = 1000;
                  EntityHelper.DisableTransparentNetworkIPResolution(SQLconnStrBldr2);

                  if ((Register2 ?? "").Length > 0)
                  {
                     SQLconnStrBldr2.IntegratedSecurity = false;
                     SQLconnStrBldr2.UserID = Register1;
                     SQLconnStrBldr2.Password = Register2;
                  }
                  else
                  {
                     SQLconnStrBldr2.IntegratedSecurity = true;
                  }
                  SqlConnection SQLconn = new SqlConnection(SQLconnStrBldr2.ConnectionString);
                  try
                  {
                     await SQLconn.OpenAsync();
                     // The name is escaped twice: ] doubled for the bracketed identifier and '
                     // doubled for the logical file names in quotes.
                     string BracketedName = (DatabaseName ?? "").Replace("]", "]]");
                     string QuotedName = (DatabaseName ?? "").Replace("'", "''");
                     // This connects to the server without an InitialCatalog, because the target
                     // database does not exist yet.
                     SqlCommand SQLCmd = new SqlCommand(string.Format("CREATE DATABASE [{0}] ON PRIMARY (" +
                                                                      "NAME = '{3}', " +
                                                                      "FILENAME='{1}', " +
                                                                      "FILEGROWTH = 50MB" +
                                                                  ") LOG ON (" +
                                                                      "NAME = '{3}_Log', " +
                                                                      "FILENAME = '{2}', " +
                                                                      "SIZE = 20, " +
                                                                      "FILEGROWTH = 20%" +
                                                                  ") COLLATE Latin1_General_CI_AS_KS_WS ",
                                                      BracketedName,
                                                      DatabasePath.Replace("'", "''"),
                                                      (DatabasePath.Substring(0, DatabasePath.Length - 4) + "_log" + ".ldf").Replace("'", "''"),
                                                      QuotedName),
                                                      SQLconn);
                     try
                     {
                        await SQLCmd.ExecuteNonQueryAsync();
                     }
                     finally
                     {
                        SQLCmd?.Dispose();
                     }

                     // AUTO_CLOSE and AUTO_SHRINK are set explicitly, so the new database behaves
                     // the same whatever the model database's defaults are.
                     SQLCmd = new SqlCommand(string.Format("ALTER DATABASE [{0}] SET AUTO_CLOSE OFF WITH ROLLBACK AFTER 30 SECONDS",
                                                      BracketedName),
                                        SQLconn);
                     try
                     {
                        await SQLCmd.ExecuteNonQueryAsync();
                     }
                     finally
                     {
                        SQLCmd?.Dispose();
                     }
                     SQLCmd = new SqlCommand(string.Format("ALTER DATABASE [{0}] SET AUTO_SHRINK OFF WITH ROLLBACK AFTER 30 SECONDS",
                                                      BracketedName),
                                        SQLconn);
                     try
                     {
                        await SQLCmd.ExecuteNonQueryAsync();
                     }
                     finally
                     {
                        SQLCmd?.Dispose();
                     }
                  }
                  finally
                  {
                     SQLconn?.Dispose();
                     SQLconn = null;
                  }
               }
               else
               {
                  // The database already existed. Make sure that it doesn't contain any tables - if it does,
                  // we can't initialize this.

                  SqlConnection SQLconn = new SqlConnection(DBProviderConnectionString);
                  try
                  {
                     await SQLconn.OpenAsync();
                     int NumTableExist = 0;
                     SqlCommand SQLCmd = new SqlCommand("select count(*) from sys.Tables where type='U' and name not like 'sys%'", SQLconn);
                     try
                     {
                        NumTableExist = Convert.ToInt32(await SQLCmd.ExecuteScalarAsync());
                     }
                     finally
                     {
                        SQLCmd?.Dispose();
                     }
                     // An empty database is accepted. One that already has FileIdDefinitions is
                     // refused as already initialized. Otherwise a RuleSets table must be present
                     // for user tables to be tolerated; any other set of tables is refused.
                     if (NumTableExist > 0)
                     {
                        SQLCmd = new SqlCommand("select count(*) from sys.Tables where type='U' and name='FileIdDefinitions'", SQLconn);
                        try
                        {
                           NumTableExist = Convert.ToInt32(await SQLCmd.ExecuteScalarAsync());
                        }
                        finally
                        {
                           SQLCmd?.Dispose();
                        }
                        if (NumTableExist == 1)
                        {
                           Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                                                             string.Format("The database ({0}, {1}) already contains MFT History tables. ",
                                                                           SQLInstanceName, DatabaseName),
                                                             EventSeverity.Error, EventCategory.Abort);
                           return Response;
                        }
                        SQLCmd = new SqlCommand("select count(*) from sys.Tables where type='U' and name='RuleSets'", SQLconn);
                        try
                        {
                           NumTableExist = Convert.ToInt32(await SQLCmd.ExecuteScalarAsync());
                        }
                        finally
                        {
                           SQLCmd?.Dispose();
                        }
                        if (NumTableExist != 1)
                        {
                           Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0,
                                                             string.Format("The database ({0}, {1}) contains user tables and cannot be used. ",
                                                                           SQLInstanceName, DatabaseName),
                                                             EventSeverity.Error, EventCategory.Abort);
                           return Response;
                        }
                     }
                  }
                  finally
                  {
                     SQLconn?.Dispose();
                  }

               }

               // Create the schema. We do it this way versus through the EF "GenerateDatabaseScript"
               // because we need the script available to run at any time if need be.

               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                  SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables and schema for connection: " + DisplayableConnectionString(DBProviderConnectionString), true, true);

               {
                  // Initialize(true) runs before the script is generated, so the model is loaded.
                  // CreateDatabaseScript emits only the tables and keys from the EF model; it does
                  // not create the database.
                  HistContext.Database.Initialize(true);

                  // This uses the builder that includes InitialCatalog, so the tables are created
                  // inside the target database.
                  SqlConnection SQLconn = new SqlConnection(SQLconnStrBldr.ConnectionString);
                  {
                     try
                     {

                        ObjectContext context = ((IObjectContextAdapter)HistContext).ObjectContext;
                        string CreateTableScript = context.CreateDatabaseScript();
                        await SQLconn.OpenAsync();
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                           SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables:" + Environment.NewLine + CreateTableScript, true, true);
                        SqlCommand SQLCmdXX = new SqlCommand(CreateTableScript, SQLconn);
                        {
                           try
                           {
                              await SQLCmdXX.ExecuteNonQueryAsync();
                           }
                           finally
                           {
                              SQLCmdXX?.Dispose();
                           }
                        }
                     }
                     finally
                     {
                        SQLconn?.Dispose();
                     }
                  }
                  // Adjust the schema to use case-sensitive values for the UPPER path column:

                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE FileIdDefinitions ALTER COLUMN [FullPath] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE FileIdDefinitions ALTER COLUMN [FullPathUpper] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE FileIdDefinitions ALTER COLUMN [FullPathKey] [nvarchar](400) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE FileStates ALTER COLUMN [FileNameKey] [nvarchar](255) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE FileStates ALTER COLUMN [FileName] [nvarchar](255) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE QueuedFolderScans ALTER COLUMN [VolScanPath] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE QueuedFolderScans ALTER COLUMN [VolScanPathKey] [nvarchar](400) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE QueuedStateScans ALTER COLUMN [Subfolder] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );
                  await ExecuteSqlCommandAsync(HistContext,
                                          "ALTER TABLE QueuedStateScans ALTER COLUMN [SubfolderKey] [nvarchar](400) COLLATE Latin1_General_BIN2 NOT NULL "
                                         );


                  // Load the script objects into the SQL Server database.  These objects
                  //  are not really tables so much as they are programming objects.

                  string SQLScript = File.ReadAllText(SPIBaseSource.cSPI.SPI_GetAppPath() + "InitializeHistoryDB.sql");
                  await ExecuteSQLScriptAsync(SQLScript, HistContext);
               }
               // The identity controls are written last. A failure part-way through therefore
               // leaves a database that InitializeHistoryDBAsync will reject as unlinked. Each
               // control is saved in its own context.
               await ControlValueSetAsync("MftDBHistoryVersion", CurrentMFTDBHistoryVersion);
               await ControlValueSetAsync("HubDBGuid", HubDBGuid);
               // A new GUID is generated on every successful create and returned to the caller.
               Response.HistoryDBGuid = Guid.NewGuid();
               await ControlValueSetAsync("HistoryDBGuid", Response.HistoryDBGuid);
               await ControlValueSetAsync("DbId", DbId);
               await ControlValueSetAsync("ProductName", SPIBaseSource.cSPI.ProductName);
            }
         }
         catch (Exception ex)
         {
            Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, ex, 0, "",
                                              EventSeverity.Error, EventCategory.SQLDatabaseException);
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
         return Response;
      }
      /// <summary>
      ///  This routine saves all changes detected in the current entity connection.
      /// </summary>
      public int SaveChanges(MFTHistoryEntities EntitiesContext)
      {
         // The stack frame is captured here, in the public entry point, so that the trace names
         // the calling routine rather than this wrapper.
         string TraceInfo = SPIBase.StackFrame(true, 2);

         return EntityHelper.SaveChanges(EntitiesContext, DBProviderConnectionString, TraceInfo);
      }
      /// <summary>
      ///  This routine asyncronously saves all the changes in the context to the database.
      /// </summary>
      /// <returns>
      ///  The number of items saved.
      /// </returns>
      public async Task<int> SaveChangesAsync(MFTHistoryEntities EntitiesContext)
      {
         string TraceInfo = SPIBase.StackFrame(true, 2);

         return await EntityHelper.SaveChangesAsync(EntitiesContext, DBProviderConnectionString, TraceInfo);
      }
      /// <summary>
      ///  This routine will execute a SQL command, with the indicated parameters, and return
      ///  the result just as the EntityContext.Database.ExecuteSqlCommand() routines do.
      /// </summary>
      public int ExecuteSqlCommand(MFTHistoryEntities EntitiesContext, string sql, params object[] parameters)
      {
         string TraceInfo = SPIBase.StackFrame(true, 2);

         return EntityHelper.ExecuteSqlCommand(EntitiesContext, sql, DBProviderConnectionString, TraceInfo, parameters);
      }
      /// <summary>
      ///  This routine will execute a SQL command, with the indicated parameters, and return
      ///  the result just as the EntityContext.Database.ExecuteSqlCommand() routines do.
      /// </summary>
      public async Task<int> ExecuteSqlCommandAsync(MFTHistoryEntities EntitiesContext, string sql, params object[] parameters)
      {
         string TraceInfo = SPIBase.StackFrame(true, 2);

         return await EntityHelper.ExecuteSqlCommandAsync(EntitiesContext, sql, DBProviderConnectionString, TraceInfo, parameters);
      }
      public List<T> SqlQuery<T>(DbContext HistContext, string sql, params object[] parameters)
      {
         return EntityHelper.SqlQuery<T>(HistContext, sql, DBProviderConnectionString, parameters);
      }
      public async Task<List<T>> SqlQueryAsync<T>(DbContext HistContext, string sql, params object[] parameters)
      {
         return await EntityHelper.SqlQueryAsync<T>(HistContext, sql, DBProviderConnectionString, parameters);
      }
      /// <summary>
      ///  This routine logs the Msg argument to the SPI Log.  The purpose is mostly to provide
      ///  a logging capability for log trace messages that we'd like to see, but can't 
      ///  because the newer versions of the EF library generate delegates that dont' tell us 
      ///  anything.
      /// </summary>
      private void TraceDBLog(string Msg)
      {
         SPIBaseSource.cSPI.cSPILog.InsertMsg(Msg, true, true);
      }

      /// <summary>
      /// The entity connection string is cached until DBProviderConnectionString changes. Both
      /// this and the wrapper variant use the MFTHistoryModel metadata names.
      /// </summary>
      public MFTHistoryEntities CreateMFTHistoryEntitiesContext(IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted, bool SuspendExecutionStrategy = false)
      {
         MFTHistoryEntities EntitiesContext = null;

         // The cache test uses IsNullOrEmpty, so the empty string left by the connection-string
         // setter also causes a rebuild.
         if (string.IsNullOrEmpty(_EntityConnectionString))
         {
            if (string.IsNullOrEmpty(DBProviderConnectionString))
               throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");
            if (string.IsNullOrEmpty(DBProviderName))
               throw new ApplicationException("You cannot access the database before setting DBProviderName.");
            // Build the entity framework connection string.

            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder();
            entityBuilder.Metadata = @"res://*/MFTHistoryModel.csdl|res://*/MFTHistoryModel.ssdl|res://*/MFTHistoryModel.msl";
            entityBuilder.Provider = DBProviderName;
            entityBuilder.ProviderConnectionString = DBProviderConnectionString;

            _EntityConnectionString = entityBuilder.ConnectionString;
         }
         EntitiesContext = new MFTHistoryEntities(_EntityConnectionString);

         if (SPIBaseSource.cSPI.cSPILog.LogIsActive && (SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIStdEnumLib.SPIEnums.LogDetailLevels.LogDBCmds) != 0)
            EntitiesContext.Database.Log = TraceDBLog;
         EntitiesContext.Database.CommandTimeout = DefaultTimeout;
         // ReadCommitted is the session default, so a SET statement is issued only for other
         // levels.
         if (IsolationLevel != IsolationLevel.ReadCommitted)
            SetIsolationLevel(IsolationLevel, EntitiesContext);

         // SuspendExecutionStrategy is set on a static configuration, not on this context. The
         // most recent call applies to every context.
         MELRADEXEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;
         if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Created MFTEntitiesContext. DbId={0:n0}, DefaultTimeout={1:n0}, " +
                                                               "SuspendExecutionStrategy={2}, IsolationLevel={3}",
                                                               DbId, DefaultTimeout, SuspendExecutionStrategy, IsolationLevel), true, true);
         return EntitiesContext;
      }
      /// <summary>
      /// The wrapper is disposed by the caller's using block. It reports NumActiveContexts in the
      /// log, which makes leaked contexts visible.
      /// </summary>
      public MFTHistoryEntitiesWrapper CreateMFTHistoryEntitiesWrapper(IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted, bool SuspendExecutionStrategy = false)
      {
         MFTHistoryEntitiesWrapper EntitiesContext = null;

         if (string.IsNullOrEmpty(_EntityConnectionString))
         {
            if (string.IsNullOrEmpty(DBProviderConnectionString))
               throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");
            if (string.IsNullOrEmpty(DBProviderName))
               throw new ApplicationException("You cannot access the database before setting DBProviderName.");
            // Build the entity framework connection string.

            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder();
            entityBuilder.Metadata = @"res://*/MFTHistoryModel.csdl|res://*/MFTHistoryModel.ssdl|res://*/MFTHistoryModel.msl";
            entityBuilder.Provider = DBProviderName;
            entityBuilder.ProviderConnectionString = DBProviderConnectionString;

            _EntityConnectionString = entityBuilder.ConnectionString;
         }
         EntitiesContext = new MFTHistoryEntitiesWrapper(_EntityConnectionString);

         if (SPIBaseSource.cSPI.cSPILog.LogIsActive && (SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIStdEnumLib.SPIEnums.LogDetailLevels.LogDBCmds) != 0)
            EntitiesContext.MFTHistoryEntities.Database.Log = TraceDBLog;
         EntitiesContext.MFTHistoryEntities.Database.CommandTimeout = DefaultTimeout;
         if (IsolationLevel != IsolationLevel.ReadCommitted)
            SetIsolationLevel(IsolationLevel, EntitiesContext.MFTHistoryEntities);

         MELRADEXEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;
         if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("DbId={0:n0}, NumActiveContexts={1:n0}, DefaultTimeout={2:n0}, " +
                                                               "SuspendExecutionStrategy={3}, IsolationLevel={4}",
                                                               DbId, MFTHistoryEntitiesWrapper.NumActiveContexts, DefaultTimeout, SuspendExecutionStrategy, IsolationLevel), true, true);
         return EntitiesContext;
      }
      /// <summary>
      /// The version a database must reach before InitializeHistoryDBAsync accepts it.
      /// CreateHistoryDatabaseAsync stamps new databases with this value.
      /// </summary>
      public static int CurrentMFTDBHistoryVersion { get; } = 2;
      internal short HubId { get; set; }
      public Guid HubDBGuid { get { return _HubDBGuid; } }
      public int DbId { get; }
      /// <summary>
      /// Applied to every context created afterwards. Changing it does not affect contexts already
      /// open.
      /// </summary>
      public static int DefaultTimeout = 300;
      public string DBProviderConnectionString
      {
         get { return _DBProviderConnectionString; }
         private set
         {
            // Any new provider string invalidates the cached entity string. Both are always
            // rebuilt together.
            _EntityConnectionString = "";
            _DBProviderConnectionString = value;
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg("DBProviderConnectionString: " + DisplayableConnectionString(DBProviderConnectionString), true, true);
         }
      }
      /// <summary>
      /// The credential text is masked before logging. The segment holding User ID or UID is
      /// replaced, along with the segment right after it, on the assumption that the password
      /// follows. Example: "Data Source=S;User ID=u;Password=p;Initial Catalog=H" becomes "Data
      /// Source=S;(SQL credentials);Initial Catalog=H". A string with no user id is returned
      /// unchanged. A null string becomes an empty one.
      /// </summary>
      internal static string DisplayableConnectionString(string ConnectionString)
      {

         string StrippedEntityConnectionString = null;
         ConnectionString = ConnectionString ?? "";
         int CredentialsPosition = ConnectionString.ToUpperInvariant().IndexOf("USER ID=");
         if (CredentialsPosition < 0)
         {
            CredentialsPosition = ConnectionString.ToUpperInvariant().IndexOf("UID=");
            if (CredentialsPosition < 0)
            {
               return ConnectionString;
            }
         }
         if (CredentialsPosition > 0)
            StrippedEntityConnectionString = ConnectionString.Substring(0, CredentialsPosition);
         else
            StrippedEntityConnectionString = "";
         StrippedEntityConnectionString += "(SQL credentials);";

         CredentialsPosition = ConnectionString.IndexOf(";", CredentialsPosition); ;
         if (CredentialsPosition > 0)
         {
            CredentialsPosition++;
            if (CredentialsPosition >= ConnectionString.Length)
            {
               return StrippedEntityConnectionString;
            }
            CredentialsPosition = ConnectionString.IndexOf(";", CredentialsPosition);
            if (CredentialsPosition > 0)
            {
               CredentialsPosition++;
               if (CredentialsPosition >= ConnectionString.Length)
               {
                  return StrippedEntityConnectionString;
               }
               StrippedEntityConnectionString += ConnectionString.Substring(CredentialsPosition);
            }
         }
         return StrippedEntityConnectionString;
      }
      /// <summary>
      /// Only the five listed levels send a SET statement. Any other level is logged and ignored,
      /// and the session keeps its current level.
      /// </summary>
      public void SetIsolationLevel(IsolationLevel IsolationLevel, MFTHistoryEntities HistContext)
      {
         switch (IsolationLevel)
         {
            case IsolationLevel.ReadCommitted:
               ExecuteSqlCommand(HistContext, "SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
               break;
            case IsolationLevel.ReadUncommitted:
               ExecuteSqlCommand(HistContext, "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
               break;
            case IsolationLevel.RepeatableRead:
               ExecuteSqlCommand(HistContext, "SET TRANSACTION ISOLATION LEVEL REPEATABLE READ");
               break;
            case IsolationLevel.Serializable:
               ExecuteSqlCommand(HistContext, "SET TRANSACTION ISOLATION LEVEL SERIALIZABLE");
               break;
            case IsolationLevel.Snapshot:
               ExecuteSqlCommand(HistContext, "SET TRANSACTION ISOLATION LEVEL SNAPSHOT");
               break;
            default:
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                  SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("IsolationLevel={0} is unsupported. ", IsolationLevel), true, true);
               break;
         }
      }

      // ******************************************************************************

      /// <summary>
      ///  This routine returns the value of the ItemName argument from the value stored in 
      ///  the Controls table. If the item is not located in the Controls table, or its
      ///  value is empty, DefaultValue is returned.
      /// </summary>
      /// <param name="ItemName"> The control item being searched.</param>
      public async Task<string> ControlValueGetAsync(string ItemName, string DefaultValue)
      {
         int RoutineIdx = 0;
         string tempControlValueGet = DefaultValue;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync");
            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;
               tempControlValueGet = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName)
                                                                                                   .Select(i => i.StringValue)
                                                                                                   .FirstOrDefaultAsync(),
                                                                 "ControlValueGet");
               if ((tempControlValueGet ?? "").Length == 0)
               {
                  tempControlValueGet = DefaultValue;
               }
            }
            return tempControlValueGet;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}",
                                                   ItemName, tempControlValueGet),
                                                   true, true);
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine finds the ItemName and either sets its value to the new 
      ///  value specified or creates the row with the value specified. It's just
      ///  too much effort to replicate the same find, create if needed, set and
      ///  save operation everywhere you need to use it.
      /// </summary>
      /// <param name="ItemName">
      ///  The item to be set.
      /// </param>
      /// <param name="NewValue">
      ///  The value to set it with.
      /// </param>
      /// <returns>
      ///  True is returned if the save is successful.
      /// </returns>
      public async Task<bool> ControlValueSetAsync(string ItemName, string NewValue)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync");
            HistoryControl HistControl;
            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls
                                                                             .Where(i => i.ItemName == ItemName)
                                                                             .FirstOrDefaultAsync(),
                                                       "ControlItem");
               if (HistControl == null)
               {
                  HistControl = new HistoryControl();
                  HistControl.ItemName = ItemName;
                  HistContext.HistoryControls.Add(HistControl);
               }
               HistControl.AlterHubId = HubId;
               HistControl.StringValue = NewValue ?? "";
               HistControl.AlterDate = DateTime.UtcNow;
               HistControl.AlterUser = SPIBaseW.UserAndMachineNames;

               await SaveChangesAsync(HistContext);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}",
                                                            ItemName, NewValue ?? ""),
                                                      true, true);
            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      // ******************************************************************************

      /// <summary>
      ///  This routine returns the value of the ItemName argument from the value stored in 
      ///  the Controls table. If the item is not located in the Controls table,
      ///  DefaultValue is returned.
      /// </summary>
      /// <param name="ItemName"> The control item being searched.</param>
      public async Task<int> ControlValueGetAsync(string ItemName, int DefaultValue)
      {
         int RoutineIdx = 0;
         int tempControlValueGet = DefaultValue;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync");

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistoryControl ControlItem = null;

               ControlItem = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls
                                                                            .AsNoTracking()
                                                                            .Where(i => i.ItemName == ItemName)
                                                                            .FirstOrDefaultAsync(),
                                                         "DBValue");

               if (ControlItem == null)
               {
                  tempControlValueGet = DefaultValue;
               }
               else
               {
                  tempControlValueGet = Convert.ToInt32(ControlItem.BigIntValue);
               }
            }
            return tempControlValueGet;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1:n0}",
                                                   ItemName, tempControlValueGet),
                                                   true, true);
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine returns the value of the ItemName argument from the value stored in 
      ///  the Controls table. If the item is not located in the Controls table,
      ///  DefaultValue is returned.
      /// </summary>
      /// <param name="ItemName"> The control item being searched.</param>
      public async Task<bool> ControlValueGetAsync(string ItemName, bool DefaultValue)
      {
         int RoutineIdx = 0;
         bool tempControlValueGet = DefaultValue;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync");

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistoryControl ControlItem = null;

               ControlItem = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls
                                                                            .AsNoTracking()
                                                                            .Where(i => i.ItemName == ItemName)
                                                                            .FirstOrDefaultAsync(),
                                                         "DBValue");

               if (ControlItem == null)
               {
                  tempControlValueGet = DefaultValue;
               }
               else
               {
                  tempControlValueGet = Convert.ToBoolean(ControlItem.BigIntValue);
               }
            }
            return tempControlValueGet;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}",
                                                               ItemName, tempControlValueGet),
                                                               true, true);

            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine finds the ItemName and either sets its value to the new 
      ///  value specified or creates the row with the value specified. It's just
      ///  too much effort to replicate the same find, create if needed, set and
      ///  save operation everywhere you need to use it.
      /// </summary>
      public async Task<bool> ControlValueSetAsync(string ItemName, int NewValue)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync");
            HistoryControl HistControl;
            // Open a new database context to set the control value(s).

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;
               HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(),
                                                         "ControlItem");

               if (HistControl == null)
               {
                  HistControl = new HistoryControl();
                  HistControl.ItemName = ItemName;
                  HistContext.HistoryControls.Add(HistControl);
               }
               HistControl.AlterHubId = HubId;
               HistControl.BigIntValue = NewValue;
               HistControl.AlterDate = DateTime.UtcNow;
               HistControl.AlterUser = SPIBaseW.UserAndMachineNames;
               // Save all of it.
               await SaveChangesAsync(HistContext);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}",
                                                                  ItemName, NewValue),
                                                                  true, true);
            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      /// This routine finds the ItemName and either sets its value to the new
      ///  value specified or creates the row with the value specified. It's just
      ///  too much effort to replicate the same find, create if needed, set and
      ///  save operation everywhere you need to use it.
      /// </summary>
      /// 
      /// <param name="ItemName">
      ///  The item to be set.
      /// </param>
      /// 
      /// <param name="NewValue">
      ///  The value to set it with.
      /// </param>
      /// 
      /// <returns>
      ///  True is returned if the save is successful.
      /// </returns>
      public async Task<bool> ControlValueSetAsync(string ItemName, bool NewValue)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync");
            HistoryControl HistControl;
            // Open a new database context to set the control value(s).

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(),
                                                         "ControlItem");

               if (HistControl == null)
               {
                  HistControl = new HistoryControl();
                  HistControl.ItemName = ItemName;
                  HistContext.HistoryControls.Add(HistControl);
               }
               HistControl.AlterHubId = HubId;
               // Booleans are stored as 1 or 0 so that the boolean getter can read them back.
               if (NewValue)
                  HistControl.BigIntValue = 1;
               else
                  HistControl.BigIntValue = 0;
               HistControl.AlterDate = DateTime.UtcNow;
               HistControl.AlterUser = SPIBaseW.UserAndMachineNames;
               // Save all of it.
               await SaveChangesAsync(HistContext);
            }
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}",
                                                            ItemName, NewValue),
                                                            true, true);
            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }

      // ******************************************************************************

      /// <summary>
      ///  This routine returns the value of the ItemName argument from the value stored in 
      ///  the Controls table. If the item is not located in the Controls table,
      ///  DefaultValue is returned.
      /// </summary>
      /// <param name="ItemName"> The control item being searched.</param>
      public async Task<long> ControlValueGetAsync(string ItemName, long DefaultValue)
      {
         int RoutineIdx = 0;
         long tempControlValueGet = DefaultValue;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync");
            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistoryControl ControlItem = null;

               ControlItem = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls
                                                                         .AsNoTracking()
                                                                         .Where(i => i.ItemName == ItemName)
                                                                         .FirstOrDefaultAsync(),
                                                   "DBValue");


               if (ControlItem == null)
               {
                  tempControlValueGet = DefaultValue;
               }
               else
               {
                  tempControlValueGet = Convert.ToInt64(ControlItem.BigIntValue);
               }
            }
            return tempControlValueGet;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1:n0}",
                                                   ItemName, tempControlValueGet),
                                                   true, true);
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine finds the ItemName and either sets its value to the new 
      ///  value specified or creates the row with the value specified. It's just
      ///  too much effort to replicate the same find, create if needed, set and
      ///  save operation everywhere you need to use it.
      /// </summary>
      public async Task<bool> ControlValueSetAsync(string ItemName, long NewValue)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync");
            HistoryControl HistControl;

            // Open a new database context to set the control value(s).

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(),
                                                     "ControlItem");

               if (HistControl == null)
               {
                  HistControl = new HistoryControl();
                  HistControl.ItemName = ItemName;
                  HistContext.HistoryControls.Add(HistControl);
               }
               HistControl.AlterHubId = HubId;
               HistControl.BigIntValue = NewValue;
               HistControl.AlterDate = DateTime.UtcNow;
               HistControl.AlterUser = SPIBaseW.UserAndMachineNames;

               await SaveChangesAsync(HistContext);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}",
                                                      ItemName, NewValue), true, true);

            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      // ******************************************************************************

      /// <summary>
      ///  This routine returns the value of the ItemName argument from the value stored in 
      ///  the Controls table. If the item is not located in the Controls table,
      ///  DefaultValue is returned.
      /// </summary>
      /// <param name="ItemName"> The control item being searched.</param>
      public async Task<double> ControlValueGetAsync(string ItemName, double DefaultValue)
      {
         int RoutineIdx = 0;
         double tempControlValueGet = DefaultValue;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync");
            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistoryControl ControlItem = null;

               ControlItem = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls
                                                                        .AsNoTracking()
                                                                        .Where(i => i.ItemName == ItemName)
                                                                        .FirstOrDefaultAsync(),
                                                   "DBValue");

               if (ControlItem == null)
               {
                  tempControlValueGet = DefaultValue;
               }
               else
               {
                  tempControlValueGet = Convert.ToDouble(ControlItem.FloatValue);
               }
            }
            return tempControlValueGet;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}",
                                                   ItemName, tempControlValueGet),
                                                   true, true);

            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine finds the ItemName and either sets its value to the new 
      ///  value specified or creates the row with the value specified. It's just
      ///  too much effort to replicate the same find, create if needed, set and
      ///  save operation everywhere you need to use it.
      /// </summary>
      public async Task<bool> ControlValueSetAsync(string ItemName, double NewValue)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync");
            HistoryControl HistControl;

            // Open a new database context to set the control value(s).
            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(),
                                                         "ControlItem");

               if (HistControl == null)
               {
                  HistControl = new HistoryControl();
                  HistControl.ItemName = ItemName;
                  HistContext.HistoryControls.Add(HistControl);
               }
               HistControl.AlterHubId = HubId;
               HistControl.FloatValue = NewValue;
               HistControl.AlterDate = DateTime.UtcNow;
               HistControl.AlterUser = SPIBaseW.UserAndMachineNames;

               await SaveChangesAsync(HistContext);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}",
                                                               ItemName, NewValue), true, true);
            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      // ******************************************************************************

      /// <summary>
      ///  This routine returns the value of the ItemName argument from the value stored in 
      ///  the Controls table. If the item is not located in the Controls table,
      ///  DefaultValue is returned.
      /// </summary>
      /// <param name="ItemName"> The control item being searched.</param>
      public async Task<DateTime> ControlValueGetAsync(string ItemName, DateTime DefaultValue)
      {
         int RoutineIdx = 0;
         DateTime tempControlValueGet = DefaultValue;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync");
            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistoryControl ControlItem = null;

               ControlItem = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls
                                                                            .AsNoTracking()
                                                                            .Where(i => i.ItemName == ItemName)
                                                                            .FirstOrDefaultAsync(),
                                                         "DBValue");
               if (ControlItem == null)
               {
                  tempControlValueGet = DefaultValue;
               }
               else
               {
                  tempControlValueGet = Convert.ToDateTime(ControlItem.DateValue);
               }
            }
            return tempControlValueGet;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}",
                                                   ItemName, tempControlValueGet),
                                                   true, true);
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine returns the value of the ItemName argument from the value stored in 
      ///  the Controls table. If the item is not located in the Controls table, or its
      ///  value is empty, DefaultValue is returned.
      /// </summary>
      /// <param name="ItemName"> The control item being searched.</param>
      public async Task<Guid> ControlValueGetAsync(string ItemName, Guid DefaultValue)
      {
         int RoutineIdx = 0;
         Guid tempControlValueGet = DefaultValue;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGetAsync");
            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               string ControlItem = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls
                                                                                 .AsNoTracking()
                                                                                 .Where(i => i.ItemName == ItemName)
                                                                                 .Select(i => i.StringValue)
                                                                                 .FirstOrDefaultAsync(),
                                                                      "DBValue");
               if ((ControlItem ?? "").Length == 0)
               {
                  tempControlValueGet = DefaultValue;
               }
               else
               {
                  tempControlValueGet = new Guid(ControlItem);
               }
            }
            return tempControlValueGet;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}",
                                                   ItemName, tempControlValueGet),
                                                   true, true);
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine finds the ItemName and either sets its value to the new 
      ///  value specified or creates the row with the value specified. It's just
      ///  too much effort to replicate the same find, create if needed, set and
      ///  save operation everywhere you need to use it.
      /// </summary>
      public async Task<bool> ControlValueSetAsync(string ItemName, DateTime NewValue)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync");
            HistoryControl HistControl;

            // Open a new database context to set the control value(s).

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(),
                                                         "ControlItem");

               if (HistControl == null)
               {
                  HistControl = new HistoryControl();
                  HistControl.ItemName = ItemName;
                  HistContext.HistoryControls.Add(HistControl);
               }
               HistControl.AlterHubId = HubId;
               HistControl.DateValue = NewValue;
               HistControl.AlterDate = DateTime.UtcNow;
               HistControl.AlterUser = SPIBaseW.UserAndMachineNames;
               // Save all of it.
               await SaveChangesAsync(HistContext);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}",
                                                               ItemName, NewValue), true, true);

            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      ///  This routine finds the ItemName and either sets its value to the new 
      ///  value specified or creates the row with the value specified. It's just
      ///  too much effort to replicate the same find, create if needed, set and
      ///  save operation everywhere you need to use it.
      /// </summary>
      public async Task<bool> ControlValueSetAsync(string ItemName, Guid NewValue)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSetAsync");
            HistoryControl HistControl;

            // Open a new database context to set the control value(s).

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

               HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(),
                                                         "ControlItem");

               if (HistControl == null)
               {
                  HistControl = new HistoryControl();
                  HistControl.ItemName = ItemName;
                  HistContext.HistoryControls.Add(HistControl);
               }
               HistControl.AlterHubId = HubId;
               // The GUID is written with ToString(), which the Guid getter parses back.
               HistControl.StringValue = NewValue.ToString();
               HistControl.AlterDate = DateTime.UtcNow;
               HistControl.AlterUser = SPIBaseW.UserAndMachineNames;

               await SaveChangesAsync(HistContext);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}",
                                                               ItemName, NewValue),
                                                               true, true);

            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }

      // ******************************************************************************
      /// <summary>
      ///  This routine incorporates its own multi-thread locking mechanisms to ensure
      ///  that only one Control Number assignment is made through this routine at one
      ///  time.
      /// </summary>
      public async Task<long> ControlNumIncrementAsync(string ItemName, int Increment = 1, bool Mod11 = false)
      {
         // Convenience overload that always goes to the database. It returns only the first number
         // of a block of Increment numbers; the rest of the block is reserved but not reported.
         ControlNumIncrementResponse Response = await ControlNumIncrementAsync(ItemName, Increment, Mod11, 0, 0);
         return Response.NewValue;
      }
      /// <summary>
      ///  The result of a control number allocation.
      /// </summary>
      public class ControlNumIncrementResponse
      {
         public long NewValue { get; set; }
         public long EndOfRange { get; set; }
      }
      /// <summary>
      ///  This routine incorporates its own multi-thread locking mechanisms to ensure that two
      ///  Control Numbers are assigned in a uniqe and sequential manner from this routine.
      ///  
      ///  If the LastNumAllocated argument is not 0 and the EndOfRange argument if not 0 
      ///  then the NewValue returned in the ControlNumIncrementResponse is the next value in 
      ///  the range of numbers from LastNumAllocated up to the EndOfRange argument. If no values 
      ///  remain in this range, this routine allocates another range and returns the first value
      ///  from this range in NewValue.
      ///  
      ///  Setting the LastNumAllocated and EndOfRange arguments in this way allows you to call
      ///  this routine rarely, saving your program from constantly executing this routine directly.
      /// </summary>
      /// 
      /// <param name="LastNumAllocated">
      ///  The previously allocated ID; used in conjution with the EndOfRange argument by the
      ///  calling application to reduce the number of times that it must be called to again
      ///  go to the database.
      /// </param>
      /// 
      /// <param name="EndOfRange">
      ///  The highest value for which LastNumAllocated is valid. Once LastNumAllocated exceeds this
      ///  value, this routine allocates a new range.
      /// </param>
      public async Task<ControlNumIncrementResponse> ControlNumIncrementAsync(string ItemName, int Increment, bool Mod11, long LastNumAllocated, long EndOfRange)
      {
         ControlNumIncrementResponse Response = new ControlNumIncrementResponse();
         int RoutineIdx = 0;
         try
         {
            // Ensure that no other thread is conducting a control number
            // allocation at the same time.

            await ControlNumIncrement_LockDB.WaitAsync();
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlNumIncrementAsync");

            // Fast path. A caller that holds a block from an earlier call gets its next number
            // without a database round trip. The value must be strictly below EndOfRange to be
            // served here. When the next value equals or passes EndOfRange, a new block is taken
            // from the database, and that last value is never returned from the local block.
            if (LastNumAllocated != 0 && EndOfRange != 0)
            {
               if (Mod11)
                  Response.NewValue = CheckDigitMod11Next(LastNumAllocated);
               else
                  Response.NewValue = LastNumAllocated + 1;
               if (Response.NewValue < EndOfRange)
               {
                  // This method conserves effort, by allowing us to address locally already-
                  // allocated numbers.

                  return Response;
               }
            }

            while (true)
            {
               HistoryControl HistControl;

               using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
               {
                  MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;

                  HistControl = await EntityHelper.ExecuteLinqQueryAsync(() => HistContext.HistoryControls.Where(i => i.ItemName == ItemName).FirstOrDefaultAsync(),
                                                            "ControlItem");

                  if (HistControl == null)
                  {
                     // Not Found - Create and add it.

                     HistControl = new HistoryControl()
                     {
                        ItemName = ItemName,
                        BigIntValue = 0,
                        AlterUser = "",
                        ItemDescription = "",
                        StringValue = "",
                     };
                     HistContext.HistoryControls.Add(HistControl);
                     decimal? AddedBigIntValue = HistControl.BigIntValue;

                     // Prevent the increment from resulting in a number that exceeds
                     // the 32 bit signed value limit.

                     if (AddedBigIntValue >= (int.MaxValue - Increment))
                     {
                        HistControl.BigIntValue = 1;
                     }
                     // Perform the increment.

                     if (Mod11)
                     {
                        HistControl.BigIntValue = CheckDigitMod11Next(Convert.ToInt32(HistControl.BigIntValue));
                     }
                     else
                     {
                        HistControl.BigIntValue += 1;
                     }
                     // Convert.ToInt32 is safe here because the wrap check above keeps the value
                     // within int range.
                     Response.NewValue = Convert.ToInt32(HistControl.BigIntValue);
                     // Example: stored value 100, Increment 10, no Mod11. NewValue is 101 and
                     // EndOfRange is 110, and 110 is written back as the new high-water mark. An
                     // Increment of 0 or less makes EndOfRange smaller than NewValue, so it is
                     // raised to NewValue, which reserves a single number.
                     Response.EndOfRange = Response.NewValue + Increment - 1;
                     if (Response.EndOfRange < Response.NewValue)
                        Response.EndOfRange = Response.NewValue;

                     HistControl.BigIntValue = Response.EndOfRange;
                     HistControl.AlterDate = DateTime.UtcNow;
                     HistControl.AlterUser = SPIBaseW.UserAndMachineNames;
                     // This does a Add Save operation rather than an Update,
                     // so it doesn't stand the chance of being overcome by
                     // another client trying to do the same thing with the
                     // same ItemName value. This added entry either works,
                     // or it doesn't.

                     await SaveChangesAsync(HistContext);
                     break;
                  }
                  // This item was already existent in the HistoryControl table, so we'll
                  // do an "update", to ensure that no clash occurs.  By using the 
                  // ExecuteSqlCommand, we can specify a WHERE clause in the update
                  // that contains the original value we found.  If that value isn't the
                  // current value, then our update didn't come off, and we need to
                  // repeat the loop until we succeed in performing the update.

                  decimal? OriginalBigIntValue = HistControl.BigIntValue;
                  decimal? DecimalBigIntValue = HistControl.BigIntValue;

                  // Prevent the increment from resulting in a number that exceeds
                  // the 32 bit signed value limit.

                  if (DecimalBigIntValue >= (int.MaxValue - Increment))
                  {
                     HistControl.BigIntValue = 1;
                  }
                  // Perform the increment.

                  if (Mod11)
                  {
                     HistControl.BigIntValue = CheckDigitMod11Next(HistControl.BigIntValue.Value);
                  }
                  else
                  {
                     HistControl.BigIntValue += 1;
                  }
                  // With Mod11, NewValue is the next check-digited value. EndOfRange is still
                  // NewValue plus Increment minus 1, so the block can contain values without valid
                  // check digits. The fast path steps through the block with CheckDigitMod11Next,
                  // which skips those values.
                  Response.NewValue = HistControl.BigIntValue.Value;
                  Response.EndOfRange = Response.NewValue + Increment - 1;
                  if (Response.EndOfRange < Response.NewValue)
                     Response.EndOfRange = Response.NewValue;

                  HistControl.BigIntValue = Response.EndOfRange;
                  HistControl.AlterDate = DateTime.UtcNow;
                  HistControl.AlterUser = SPIBaseW.UserAndMachineNames;
                  // Here is where we perform the update. If we performed the
                  // update correctly, we can break out of the loop. Otherwise
                  // we re-do the loop again.
                  if (await ExecuteSqlCommandAsync(HistContext,
                                         "Update HistoryControls " +
                                         "Set BigIntValue=@P0, AlterDate=@P1, AlterUser=@P2 " +
                                         "Where ItemName=@P3 and BigIntValue=@P4 ",
                                         new object[] { HistControl.BigIntValue,
                                                      HistControl.AlterDate,
                                                      HistControl.AlterUser,
                                                      ItemName ,
                                                      OriginalBigIntValue }
                                        ) > 0)
                     // We performed the save and the update, so we exit the loop.
                     break;
               }
            }
            return Response;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
         }
         finally
         {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Returning ItemName={0}, NewValue={1:n0}, EndOfRange={2:n0}",
                                                    ItemName,
                                                    Response.NewValue,
                                                    Response.EndOfRange),
                                                    true, true);
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            ControlNumIncrement_LockDB.Release();
         }
      }

      // ******************************************************************************

      /// <summary>
      ///  This routine rebuilds the unique FileIdDefinitions index on RootGroupId and
      ///  FullPathKey, and then marks the database as version 2.
      /// </summary>
      private async Task<bool> ConvertDatabase01to02Async()
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

            using (MFTHistoryEntitiesWrapper HistWrapper = CreateMFTHistoryEntitiesWrapper())
            {
               MFTHistoryEntities HistContext = HistWrapper.MFTHistoryEntities;
               // Rebuilding a unique index on a large table can take longer than the default
               // 300-second timeout.
               HistContext.Database.CommandTimeout = 600;         // 10 minutes
               // The DROP fails when the index does not exist. That error is ignored, so the step
               // can be rerun.
               try
               {
                  await ExecuteSqlCommandAsync(HistContext, "DROP INDEX IX_RootGroupId_FullPathKey ON dbo.FileIdDefinitions ");
               }
               catch
               { }
               // Creation fails if duplicate (RootGroupId, FullPathKey) pairs already exist, and
               // the version then stays at 1.
               await ExecuteSqlCommandAsync(HistContext, "CREATE UNIQUE NONCLUSTERED INDEX IX_RootGroupId_FullPathKey ON dbo.FileIdDefinitions " +
                                                    "(RootGroupId, FullPathKey) " +
                                                    "WITH (STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY] ");
            }
            await ControlValueSetAsync("MftDBHistoryVersion", 2);
            return true;
         }
         catch (Exception ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            return false;
         }
         finally
         {
            SPIBaseSource.cSPI.SPIExit(RoutineIdx);
         }
      }
      // ******************************************************************************
      public class CreateHistoryDatabaseResponse
      {
         public SPIException MELRADEXEx { get; set; }
         public Guid HistoryDBGuid { get; set; }
      }
      /// <summary>
      /// Flag values combine. Strict or Mandatory turns encryption on. Optional turns it off. If
      /// none of the three is set, the builder's own defaults for Encrypt and
      /// TrustServerCertificate stay in force. TrustServerCertificate is only applied when one of
      /// the encryption flags is also present.
      /// </summary>
      [Flags]
      public enum InitializeHistoryDBOptions
      {
         None = 0x00,
         AcceptPriorVersion = 0x01,
         TrustServerCertificate = 0x02,
         EncryptConnectionOptional = 0x04,
         EncryptConnectionMandatory = 0x08,
         EncryptConnectionStrict = 0x10
      }
      /// <summary>
      /// Second argument of SPICrypto.Symmetric.TranslateTo/TranslateFrom for the history database's
      /// stored account (DBReg1) and password (DBReg2).
      /// </summary>
      public enum EncryptKey
      {
         Private = 1,
         PrivatePwd = 2
      }
      public class InitializeHistoryDBResponse
      {
         public SPIException MELRADEXEx { get; set; }
         public bool DBUpgraded { get; set; }
      }
   }
   // End of file.
}
