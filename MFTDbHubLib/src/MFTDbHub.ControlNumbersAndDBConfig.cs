/*
 * Allocates control numbers from the SPI_Control table, runs GO-separated SQL scripts, opens the
 * hub and per-record history databases, and loads and saves the XML database configuration.
 * ControlNumIncrement and ControlNumIncrementAsync share the ControlNumIncrement_LockDB semaphore.
 * They read a row by ItemName, reserve a block of numbers and write it back with a conditional
 * UPDATE, retrying when another writer changed the row first; CheckDigitMod11Next and
 * CheckDigitMod11 supply the check-digit variant. OpenAllHistoryDatabasesAsync fills
 * MFTDbHistoryDictionary with key 0 for the hub and one entry per HistoryDatabases row.
 * LoadMFTDbConfig and SaveMFTDbConfig read and write MftDBDataSet at the path from
 * MftDBConfigPath, and a save first moves the old file to a .bak copy.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MFTDbHistoryLib;
using SPICryptoLib;
using IxlaLia;
using WelreRix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using static SPICryptoLib.SPICrypto;

namespace MFTDbHubLib
{
  public partial class MFTDbHub
  {
    /// <summary>
    /// Runs a script made of batches separated by lines starting with GO, sending each batch as one
    /// command through ExecuteSqlCommandAsync. A failing batch is attached to the error log and
    /// skipped, so later batches still run; only failures outside a batch send, such as a null
    /// SQLScript, are rethrown. Example: the three lines "CREATE TABLE T (A int)", "GO", "INSERT T
    /// VALUES (1)" give two commands, the second sent after the loop because no GO follows it.
    /// </summary>
    private async Task ExecuteSQLScriptAsync ( string SQLScript ,
        MftEntities EntitiesContext )
    {
      int RoutineIdx = 0;

      try
      {
        RoutineIdx =
            SPIBaseSource.cSPI.SPIEnter ( ModuleName +
                                          ".ExecuteSQLScriptAsync" ) ;

        // Tabs become spaces and the text is split on Environment.NewLine with empty pieces
        // dropped, so each element is one source line.
        string[] SQLSections = SQLScript.Replace ( "\t" , " " )
                                        .Split ( new[] {Environment.NewLine} ,
                                                 StringSplitOptions
                                                     .RemoveEmptyEntries ) ;

        string SQLSection = "" ;

        foreach ( var RawSQLString in SQLSections )
        {
          var SQLString = RawSQLString.Trim() ;

          // Lines that begin with a comment marker, and blank lines, are dropped before any other
          // test.
          if ( SQLString.StartsWith ( "/*" ) ||
               SQLString.StartsWith ( "--" ) ||
               SQLString.Length == 0 )
          {
            continue ;
          }

          // A trailing -- comment is cut off; Pos 0 cannot occur here because such lines were
          // skipped above. For "SELECT 1 -- note" the text becomes "SELECT 1 ".
          var Pos = SQLString.IndexOf ( "--" ) ;

          if ( Pos > 0 )
          {
            SQLString = SQLString.Substring ( 0 , Pos ) ;
          }

          // A GO line ends the current batch: any text gathered so far is sent and the buffer
          // reset, and the GO line itself is never sent. A second GO in a row sends nothing
          // because the buffer is then empty.
          if ( SQLString.StartsWith ( "GO" ) )
          {
            if ( (SQLSection ?? "").Length > 0 )
            {
              try
              {
                await ExecuteSqlCommandAsync ( EntitiesContext , SQLSection ) ;
              }
              catch ( Exception ex )
              {
                SPIBaseSource.SPI_AssertErrAttach ( ex , "" , "" ) ;
              }

              SQLSection = "" ;
            }

            continue ;
          }

          // Lines are joined with single spaces, so line breaks inside a batch are lost; that is
          // why trailing -- comments are removed first, or they would comment out every later line
          // of the batch.
          SQLSection = SQLSection + " " + SQLString ;
        }

        // The last batch has no closing GO, so whatever remains is sent here with the same
        // log-and-continue handling.
        if ( !string.IsNullOrEmpty ( SQLSection ) )
        {
          try
          {
            await ExecuteSqlCommandAsync ( EntitiesContext , SQLSection ) ;
          }
          catch ( Exception ex )
          {
            SPIBaseSource.SPI_AssertErrAttach ( ex , "" , "" ) ;
          }

          SQLSection = "" ;
        }
      }
      catch ( Exception EX )
      {
        SPIBaseSource.SPI_AssertErrAttach ( EX , "" , "" ) ;
        throw ;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit ( RoutineIdx ) ;
      }
    }

    /// <summary>
    /// Convenience overload that always goes to the database for a fresh block and returns only its
    /// first number; passing zeros turns off the cached-range shortcut of the full overload.
    /// </summary>
    public async Task<long> ControlNumIncrementAsync
    (
        string ItemName ,
        int Increment = 1 ,
        bool Mod11 = false
    )
    {
      var CtrlNumResponse = await ControlNumIncrementAsync ( ItemName ,
                                                                 Increment ,
                                                                 Mod11 ,
                                                                 0 ,
                                                                 0 ) ;

      return CtrlNumResponse.NewValue ;
    }

    /// <summary>
    /// Allocates the next number for ItemName. When the caller still holds a block
    /// (LastNumAllocated and EndOfRange both non-zero) the next number is computed locally;
    /// otherwise a block of Increment numbers is reserved in SPI_Control. NewValue is the first
    /// number of the block and EndOfRange the last, which is also the value left in the row for the
    /// next caller. Example: row value 100, Increment 10, no Mod11 gives NewValue 101, EndOfRange
    /// 110, row set to 110.
    /// </summary>
    public async Task<ControlNumIncrementResponse> ControlNumIncrementAsync
    (
        string ItemName ,
        int Increment ,
        bool Mod11 ,
        long LastNumAllocated ,
        long EndOfRange
    )
    {
      var Response = new ControlNumIncrementResponse() ;

      int RoutineIdx = 0 ;

      try
      {
        // The semaphore serializes allocation inside this process and is released in finally on every
        // path, including the early return. Across processes the conditional update below does the
        // guarding.
        await ControlNumIncrement_LockDB.WaitAsync() ;

        RoutineIdx =
            SPIBaseSource.cSPI.SPIEnter ( ModuleName +
                                          ".ControlNumIncrementAsync" ) ;

        // Cached-range shortcut: with LastNumAllocated 105 and EndOfRange 110 the result is 106
        // without touching the database, and EndOfRange is not set in this response. Once the next
        // number reaches EndOfRange (109 gives 110) the code falls through and reserves a new
        // block.
        if ( LastNumAllocated != 0 && EndOfRange != 0 )
        {
          if ( Mod11 )
          {
            Response.NewValue = CheckDigitMod11Next ( LastNumAllocated ) ;
          }
          else
          {
            Response.NewValue = checked ( LastNumAllocated + 1 ) ;
          }

          if ( Response.NewValue < EndOfRange )
          {
            return Response ;
          }
        }

        // Each pass uses a fresh context and reads the row again, so a retry after a lost race
        // starts from the value the other writer stored.
        while ( true )
        {
          long CurrentValue ;
          SPI_Control Control ;

          using var EntitiesWrapper =
              CreateMftEntitiesWrapper ( IsolationLevel.ReadCommitted ) ;

          var EntitiesContext = EntitiesWrapper.MFTEntities ;

          Control = await EntityHelper.ExecuteLinqQueryAsync ( async () => await EntitiesContext
                                                                 .SPI_Controls
                                                                 .Where ( i =>
                                                                     i.ItemName ==
                                                                     ItemName )
                                                                 .FirstOrDefaultAsync () ,
                                                             "ControlItem" ) ;

          // First use of ItemName: a row starting at 0 is created and inserted through
          // SaveChangesAsync instead of the conditional update, and the loop ends after that save.
          if ( Control == null )
          {
            Control = new SPI_Control
                      {
                          ItemName          = ItemName ,
                          BigIntValue       = 0 ,
                          AlterUser         = "" ,
                          ItemDescription   = "" ,
                          StringValue       = ""
                      } ;

            EntitiesContext.SPI_Controls.Add ( Control ) ;

            // With BigIntValue just set to 0, this reset fires only when Increment equals
            // int.MaxValue.
            if ( ( decimal? ) Control.BigIntValue >=
                 ( int.MaxValue - ( decimal ) Increment ) )
            {
              Control.BigIntValue = 1 ;
            }

            // Starting from 0 the first number is 1, or 19 with Mod11, because
            // CheckDigitMod11Next(0) tries base 1 whose check digit is 9.
            if ( Mod11 )
            {
              Control.BigIntValue =
                  CheckDigitMod11Next ( Convert.ToInt32 ( Control
                                                              .BigIntValue ) ) ;
            }
            else
            {
              Control.BigIntValue = checked ( Control.BigIntValue + 1 ) ;
            }

            Response.NewValue =
                Convert.ToInt32 ( Control.BigIntValue ) ;

            // The block spans Increment numbers including NewValue; an Increment of 0 or less
            // would put the end below NewValue, so it is clamped to NewValue and a block of one is
            // reserved.
            Response.EndOfRange = checked ( Response.NewValue +
                                            Increment -
                                            1 ) ;

            if ( Response.EndOfRange < Response.NewValue )
            {
              Response.EndOfRange = Response.NewValue ;
            }

            // The row stores the block end, not the first number, so the next caller starts after
            // the whole block.
            Control.BigIntValue = Response.EndOfRange ;
            Control.AlterDate   = DateTime.UtcNow ;
            Control.AlterUser   = SPIBaseW.UserAndMachineNames ;

            await SaveChangesAsync ( EntitiesContext ) ;

            break ;
          }

          // The value read is kept so the UPDATE below can require that the row still holds it.
          CurrentValue = Control.BigIntValue.Value ;

          // Near the top of the int range the counter restarts: with Increment 10, a stored value
          // of int.MaxValue - 10 or more is reset to 1, so the next number is 2, or 19 with Mod11.
          if ( ( decimal ) Control.BigIntValue.Value >= int.MaxValue - ( decimal ) Increment )
          {
            Control.BigIntValue = 1 ;
          }

          // With Mod11 the stored value is treated as a number ending in its check digit: 124
          // becomes 132 (base 12 moves to 13, whose check digit is 2).
          if ( Mod11 )
          {
            Control.BigIntValue = CheckDigitMod11Next ( Control
                                                            .BigIntValue
                                                            .Value ) ;
          }
          else
          {
            Control.BigIntValue = checked ( Control.BigIntValue + 1 ) ;
          }

          Response.NewValue = Control.BigIntValue.Value ;

          Response.EndOfRange = checked ( Response.NewValue + Increment - 1 ) ;
          if ( Response.EndOfRange < Response.NewValue )
          {
            Response.EndOfRange = Response.NewValue ;
          }

          Control.BigIntValue = Response.EndOfRange ;
          Control.AlterDate   = DateTime.UtcNow ;
          Control.AlterUser   = SPIBaseW.UserAndMachineNames ;

          // The UPDATE matches only if BigIntValue still equals CurrentValue. A row count of 0
          // means another process moved the counter after the read, so this block is discarded and
          // the loop tries again from the new value. The entity changes above are not saved
          // through the context; only this statement writes them.
          if ( await ExecuteSqlCommandAsync ( EntitiesContext ,
                                              "Update SPI_Control Set BigIntValue=@P0, AlterDate=@P1, AlterUser=@P2 Where ItemName=@P3 and BigIntValue=@P4 " ,
                                              Control.BigIntValue ,
                                              Control.AlterDate ,
                                              Control.AlterUser ,
                                              ItemName ,
                                              CurrentValue ) > 0 )
          {
            break ;
          }
        }
      }
      catch ( Exception EX )
      {
        SPIBaseSource.SPI_AssertErrAttach ( EX , "" , "" ) ;
        throw ;
      }
      finally
      {
        // Logging runs in finally, so it also covers the shortcut return and failures, where the
        // values may be only partly filled.
        if ( SPIBaseSource.cSPI.cSPILog.LogIsActive )
        {
          SPIBaseSource.cSPI.cSPILog.InsertMsg
          (
              string.Format
              (
                  "Returning ItemName={0}, NewValue={1:n0}, EndOfRange={2:n0}" ,
                  ItemName ,
                  Response.NewValue ,
                  Response.EndOfRange )
          ) ;
        }

        SPIBaseSource.cSPI.SPIExit ( RoutineIdx ) ;
        ControlNumIncrement_LockDB.Release() ;
      }

      return Response ;
    }

    // 
    // -------------------------------------------------------------
    //
    public long ControlNumIncrement
    (
        string ItemName ,
        int Increment = 1 ,
        bool Mod11 = false
    )
    {
      // Blocking counterpart of the short async overload: zeros skip the cached-range shortcut and
      // only the first number is returned.
      var CtrlNumResponse = ControlNumIncrement ( ItemName ,
                                                  Increment ,
                                                  Mod11 ,
                                                  0 ,
                                                  0 ) ;

      return CtrlNumResponse.NewValue ;
    }

    /// <summary>
    /// Blocking twin of ControlNumIncrementAsync with the same shortcut, block reservation and
    /// conditional update. It waits on the same ControlNumIncrement_LockDB semaphore, so
    /// synchronous and asynchronous callers in this process are serialized against each other, and
    /// the calling thread blocks while it waits.
    /// </summary>
    public ControlNumIncrementResponse ControlNumIncrement
    (
        string ItemName ,
        int Increment ,
        bool Mod11 ,
        long LastNumAllocated ,
        long EndOfRange
    )
    {
      var Response = new ControlNumIncrementResponse() ;

      int RoutineIdx = 0 ;

      try
      {
        ControlNumIncrement_LockDB.Wait() ;

        RoutineIdx =
            SPIBaseSource.cSPI
                         .SPIEnter ( ModuleName + ".ControlNumIncrement" ) ;

        if ( LastNumAllocated != 0 && EndOfRange != 0 )
        {
          if ( Mod11 )
          {
            Response.NewValue = CheckDigitMod11Next ( LastNumAllocated ) ;
          }
          else
          {
            Response.NewValue = checked ( LastNumAllocated + 1 ) ;
          }

          if ( Response.NewValue < EndOfRange )
          {
            return Response ;
          }
        }

        while ( true )
        {
          long CurrentValue ;
          SPI_Control Control ;

          using var EntitiesWrapper =
              CreateMftEntitiesWrapper ( IsolationLevel.ReadCommitted ) ;

          var EntitiesContext = EntitiesWrapper.MFTEntities ;

          Control = EntityHelper.ExecuteLinqQuery ( () => EntitiesContext
                                                          .SPI_Controls
                                                          .Where ( i => i
                                                                   .ItemName ==
                                                               ItemName )
                                                          .FirstOrDefault () ,
                                                    "ControlItem" ) ;

          // New row path, as in the async version: created at 0 and saved with SaveChanges, giving
          // a first number of 1, or 19 with Mod11.
          if ( Control == null )
          {
            Control = new SPI_Control
                      {
                          ItemName          = ItemName ,
                          BigIntValue       = 0 ,
                          AlterUser         = "" ,
                          ItemDescription   = "" ,
                          StringValue       = ""
                      } ;

            EntitiesContext.SPI_Controls.Add ( Control ) ;

            if ( ( decimal? ) Control.BigIntValue >=
                 ( int.MaxValue - ( decimal ) Increment ) )
            {
              Control.BigIntValue = 1 ;
            }

            if ( Mod11 )
            {
              Control.BigIntValue =
                  CheckDigitMod11Next ( Convert.ToInt32 ( Control
                                                              .BigIntValue ) ) ;
            }
            else
            {
              Control.BigIntValue = checked ( Control.BigIntValue + 1 ) ;
            }

            Response.NewValue =
                Convert.ToInt32 ( Control.BigIntValue ) ;

            Response.EndOfRange = checked ( Response.NewValue +
                                            Increment -
                                            1 ) ;
            if ( Response.EndOfRange < Response.NewValue )
              Response.EndOfRange = Response.NewValue ;

            Control.BigIntValue = Response.EndOfRange ;
            Control.AlterDate   = DateTime.UtcNow ;
            Control.AlterUser   = SPIBaseW.UserAndMachineNames ;

            SaveChanges ( EntitiesContext ) ;

            break ;
          }

          // Kept for the WHERE clause of the UPDATE below; a mismatch there means another writer
          // changed the row and the loop runs again.
          CurrentValue = Control.BigIntValue.Value ;

          // Same restart rule as the async version: a stored value within Increment of
          // int.MaxValue restarts from 1.
          if ( ( decimal? ) Control.BigIntValue >= int.MaxValue - ( decimal ) Increment )
          {
            Control.BigIntValue = 1 ;
          }

          if ( Mod11 )
          {
            Control.BigIntValue =
                CheckDigitMod11Next ( Control.BigIntValue.Value ) ;
          }
          else
          {
            Control.BigIntValue = checked ( Control.BigIntValue + 1 ) ;
          }

          Response.NewValue = Control.BigIntValue.Value ;

          Response.EndOfRange = checked ( Response.NewValue +
                                          Increment -
                                          1 ) ;
          if ( Response.EndOfRange < Response.NewValue )
            Response.EndOfRange = Response.NewValue ;

          Control.BigIntValue = Response.EndOfRange ;
          Control.AlterDate   = DateTime.UtcNow ;
          Control.AlterUser   = SPIBaseW.UserAndMachineNames ;

          // Returns the affected row count; only a count above 0 ends the loop, otherwise the row
          // is read again in a new context.
          if ( ExecuteSqlCommand ( EntitiesContext ,
                                   "Update SPI_Control Set BigIntValue=@P0, AlterDate=@P1, AlterUser=@P2 Where ItemName=@P3 and BigIntValue=@P4 " ,
                                   Control.BigIntValue ,
                                   Control.AlterDate ,
                                   Control.AlterUser ,
                                   ItemName ,
                                   CurrentValue ) > 0 )
          {
            break ;
          }
        }
      }
      catch ( Exception EX )
      {
        SPIBaseSource.SPI_AssertErrAttach ( EX , "" , "" ) ;
        throw ;
      }
      finally
      {
        if ( SPIBaseSource.cSPI.cSPILog.LogIsActive )
        {
          SPIBaseSource.cSPI.cSPILog.InsertMsg
          (
              string.Format
              (
                  "Returning ItemName={0}, NewValue={1:n0}, EndOfRange={2:n0}" ,
                  ItemName ,
                  Response.NewValue ,
                  Response.EndOfRange )
          ) ;
        }

        SPIBaseSource.cSPI.SPIExit ( RoutineIdx ) ;
        ControlNumIncrement_LockDB.Release() ;
      }

      return Response ;
    }

    // 
    // -------------------------------------------------------------
    //
    private long CheckDigitMod11Next
    (
        long WithCheckDigit
    )
    {
      // Returns the next number after WithCheckDigit that has a valid Mod11 check digit. The last
      // digit is dropped and the remaining base is raised by one until CheckDigitMod11 gives a
      // non-zero result. Example: 51 gives base 5; base 6 is rejected because its check digit
      // would be 10, and base 7 gives 78.
      long Result = 0 ;
      var WCD = ( WithCheckDigit / 10 ) ;

      do
      {
        checked
        {
          WCD += 1 ;
        }

        // Zero means this base has no single-digit check digit, so the loop moves on to the next
        // base.
        Result = CheckDigitMod11 ( WCD ) ;
      }
      while ( Result <= 0 ) ;

      return Result ;
    }

    private long CheckDigitMod11
    (
        long WithoutCheckDigit
    )
    {
      // Appends a Mod11 check digit: digits are weighted from the right with 2, 3 and so on up to
      // 9 and then back to 2, summed, and the check digit is 11 minus the sum modulo 11. Example:
      // 12 gives 2*2 + 1*3 = 7 and 11 - 7 = 4, so the result is 124. When the check digit would be
      // 10 or 11 the result is 0, which CheckDigitMod11Next treats as invalid.
      long Result = 0 ;
      int Weight = 0 ;
      long Sum = 0 ;
      long RemainingNum = 0 ;
      long Remainder = 0 ;

      RemainingNum = WithoutCheckDigit ;
      Weight = 2 ;
      Sum = 0 ;

      while ( RemainingNum != 0 )
      {
        Remainder = RemainingNum % 10 ;

        checked
        {
          Sum += Remainder * Weight ;
          Weight += 1 ;

          if ( Weight > 9 )
          {
            Weight = 2 ;
          }
        }

        RemainingNum /= 10 ;
      }

      checked
      {
        // Sum % 11 lies between 0 and 10, so Remainder lies between 1 and 11; an input of 0 gives
        // Sum 0, Remainder 11 and a result of 0.
        Remainder = 11 - Sum % 11 ;
      }

      if ( Remainder > 9 )
      {
        Result = 0 ;
      }
      else
      {
        checked
        {
          // Shifts the base one decimal place left and puts the check digit in the units position.
          Result = WithoutCheckDigit * 10 + Remainder ;
        }
      }

      return Result ;
    }

    /// <summary>
    /// Opens every history database and records each in MFTDbHistoryDictionary by DbId. Any
    /// exception, including a failed hub open, a failed list read or a decryption error, is wrapped
    /// in an SPIException on Response.MELRADEXEx and false is returned. Other history databases may
    /// fail one by one; each failure stores a null entry and an entry in Response.HistoryErrors
    /// while the method still returns true, so callers must check for null entries.
    /// </summary>
    private async Task<bool> OpenAllHistoryDatabasesAsync
    (
        InitializeHubDBResponse Response ,
        InitializeHubDBOptions Options ,
        MftDBConfig.DBConfigRow
            ConfigToOpen ,
        string PrivateKey ,
        string Register1 ,
        string Register2
    )
    {
      int RoutineIdx = 0 ;

      try
      {
        RoutineIdx =
            SPIBaseSource.cSPI
                         .SPIEnter ( ModuleName +
                                     ".OpenAllHistoryDatabasesAsync" ) ;

        // Cleared first so entries from an earlier call do not survive; if an exception stops the
        // method, the dictionary is left partly filled.
        MFTDbHistoryDictionary.Clear() ;

        // Create the hub database history instance (which is always zero).
        var cHubHist = new MFTDbHistoryLib.MFTDBHistory ( SPIBaseSource.cSPI ,
                                                          HubId ,
                                                          HubDBGuid ,
                                                          0 ) ;

        // Only the flags tested below are carried over from InitializeHubDBOptions to the history
        // databases.
        MFTDbHistoryLib.MFTDBHistory.InitializeHistoryDBOptions
            HistOptions = 0 ;

        if ( ( Options &
                 InitializeHubDBOptions.AcceptPriorVersion ) !=
               0 )
        {
          HistOptions |= MFTDbHistoryLib.MFTDBHistory
                                        .InitializeHistoryDBOptions
              .AcceptPriorVersion ;
        }

        if ( ( Options &
                 InitializeHubDBOptions.EncryptConnectionOptional ) !=
               0 )
        {
          HistOptions |= MFTDbHistoryLib.MFTDBHistory
                                        .InitializeHistoryDBOptions
                                        .EncryptConnectionOptional ;
        }

        if ( ( Options &
                 InitializeHubDBOptions.EncryptConnectionMandatory ) !=
               0 )
        {
          HistOptions |= MFTDbHistoryLib.MFTDBHistory
                                        .InitializeHistoryDBOptions
                                        .EncryptConnectionMandatory ;
        }

        if ( ( Options &
                 InitializeHubDBOptions.EncryptConnectionStrict ) !=
               0 )
        {
          HistOptions |= MFTDbHistoryLib.MFTDBHistory
                                        .InitializeHistoryDBOptions
                                        .EncryptConnectionStrict ;
        }

        // The hub history uses the configuration row's server and database names and the Register1
        // and Register2 passed in, not values from the HistoryDatabases table.
        var Response1 = await cHubHist.InitializeHistoryDBAsync
                                 ( HistOptions ,
                                   ConfigToOpen.SQLInstanceName ,
                                   ConfigToOpen.FailoverPartner ,
                                   ConfigToOpen.DatabaseName ,
                                   Register1 ,
                                   Register2 ) ;

        // A returned exception is thrown so the catch below turns it into the method's failure
        // result.
        if ( Response1.MELRADEXEx != null )
        {
          throw Response1.MELRADEXEx ;
        }

        MFTDbHistoryDictionary.Add ( 0 , cHubHist ) ;

        using var EntitiesWrapper =
            CreateMftEntitiesWrapper ( IsolationLevel.ReadCommitted ) ;

        var EntitiesContext = EntitiesWrapper.MFTEntities ;

        // AsNoTracking because the rows are only read; the whole table is loaded before any
        // history database is opened.
        var HistDBList = await EntityHelper.ExecuteLinqQueryAsync
                             ( async () => await EntitiesContext
                                                .HistoryDatabases
                                                .AsNoTracking()
                                                .Select ( s => s )
                                                .ToListAsync() ,
                               "HistDBList" ) ;

        foreach ( HistoryDatabase HistRecord in HistDBList )
        {
          var cHist = new MFTDbHistoryLib.MFTDBHistory ( SPIBaseSource.cSPI ,
                                                         HubId , HubDBGuid ,
                                                         HistRecord.DbId ) ;

          string Reg1 ;
          string Reg2 ;

          Reg1 = "" ;
          Reg2 = "" ;

          // Register values with the "*7" prefix are decrypted with the asymmetric private key
          // after the two-character prefix is removed; other values go through
          // Symmetric.TranslateFrom. DBReg2 takes the same route as DBReg1, chosen by the DBReg1
          // prefix alone.
          if ( HistRecord.DBReg1.StartsWith ( "*7" ) )
          {
            using var Asym = new Asymmetric() ;

            Reg1 = Asym.Decrypt ( new Data
                                 {
                                     Base64 = HistRecord.DBReg1.Substring ( 2 )
                                 } ,
                                 PrivateKey ).Text ;

            Reg2 = Asym.Decrypt ( new Data
                                 {
                                     Base64 = HistRecord.DBReg2.Substring ( 2 )
                                 } ,
                                 PrivateKey ).Text ;
          }
          else
          {
            Reg1 = Symmetric.TranslateFrom ( HistRecord.DBReg1 , 1 ) ;
            Reg2 = Symmetric.TranslateFrom ( HistRecord.DBReg2 , 2 ) ;
          }

          var Response2 =
              await cHist.InitializeHistoryDBAsync
              (
                  HistOptions ,
                  HistRecord.DBServer ,
                  HistRecord.DBFailoverServer ,
                  HistRecord.DBDatabase ,
                  Reg1 ,
                  Reg2
              ) ;

          // A failed open still adds its key with a null value, so the dictionary holds the hub
          // plus one entry per HistoryDatabases row.
          if ( Response2.MELRADEXEx == null )
          {
            MFTDbHistoryDictionary.Add ( HistRecord.DbId , cHist ) ;
          }
          else
          {
            MFTDbHistoryDictionary.Add ( HistRecord.DbId , null ) ;
            Response.HistoryErrors.Add ( HistRecord.DbId , Response2.MELRADEXEx ) ;
          }
        }

        // Set only when Response.HistoryErrors is empty after the loop.
        if ( Response.HistoryErrors.Count == 0 )
        {
          Response.AllHistoryDatabasesInitialized = true ;
        }

        return true ;
      }
      catch ( Exception Ex )
      {
        Response.MELRADEXEx = new SPIException
                         (
                             SPIBaseSource.cSPI ,
                             Ex ,
                             0 ,
                             "Unexpected error while opening History databases. " ,
                             SPIBase.EventSeverity.Critical ,
                             SPIBase.EventCategory
                                    .InternalError ,
                             ""
                         ) ;

        return false ;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit ( RoutineIdx ) ;
      }
    }

    //@################################################################################
    //# 
    //| THIS SECTION DEALS WITH THE DBCONFIG XML FILE
    //#                 
    //@################################################################################



    private void LoadMFTDbConfig()
    {
      // Loads the XML configuration into MftDBDataSet, creating the dataset on first use. A
      // missing file is not an error: the method returns and the dataset keeps whatever rows it
      // already held. After reading, null columns get defaults and AcceptChanges is called, so
      // those defaults are not reported as changes to SaveMFTDbConfig.
      int RoutineIdx = 0;

      try
      {

        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadMFTDbConfig");

        // Creates the shared data folder if needed, so a later save has somewhere to write.
        SPIBaseSource.cSPI.SharedDataFolderForProductVersionCreate();



        if (MftDBDataSet == null)
        {

          MftDBDataSet = new MftDBConfig();
        }

        string DBConfigPath = MftDBConfigPath;



        if (!File.Exists(DBConfigPath))
        {

          return;
        }



        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
        {

          SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Reading database configuration from {0}", DBConfigPath));
        }


        // Do not use the SPIAdoNet.ReadXml routine because it will

        // not read the file.  The existing database configuration file

        // has constraints or inline schema.

        MftDBDataSet.EnforceConstraints = false;
        // Constraints stay off while the rows are cleared and reread and are turned back on at the
        // end; turning them on throws if the file's data breaks a constraint, and that exception
        // is logged and rethrown.
        MftDBDataSet.Clear();
        // Auto lets the reader pick its mode from the file's content, such as an inline schema.
        MftDBDataSet.ReadXml(DBConfigPath, XmlReadMode.Auto);





        foreach (MftDBConfig.DBConfigRow Row in MftDBDataSet.DBConfig.Rows)
        {

          // Null columns get defaults: SqlOnlyForHub true, Flags and HubId 0, HubName empty.
          if (Row.IsSqlOnlyForHubNull())
          {

            Row.SqlOnlyForHub = true;
          }



          if (Row.IsFlagsNull())
          {

            Row.Flags = 0;
          }



          if (Row.IsHubNameNull())
          {

            Row.HubName = "";
          }



          if (Row.IsHubIdNull())
          {

            Row.HubId = 0;
          }
        }

        MftDBDataSet.AcceptChanges();
        MftDBDataSet.EnforceConstraints = true;
      }
      catch (Exception EX)
      {

        SPIBaseSource.SPI_AssertErrAttach(EX);

        throw;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      }
    }

    private string MftDBConfigFolder
    {

      get
      {

        // Looked up once and cached in _MftDBConfigFolder. MftDBConfigPath appends the file name
        // by plain concatenation, so this value has to end with a directory separator.
        if (_MftDBConfigFolder == null)
        {

          _MftDBConfigFolder = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;
        }



        return _MftDBConfigFolder;
      }
    }



    public string MftDBConfigPath
    {

      get
      {

        string DBCongig = "MFTDbConfig.xml";



        // The MFTDBAPI program uses its own file name in the same folder, so it does not share a
        // configuration file with the other programs.
        if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MFTDBAPI)
        {

          DBCongig = "MFTDbAPIConfig.xml";
        }



        return MftDBConfigFolder + DBCongig;
      }
    }


    // 
    // ---------------------------------------------------------------
    //
    public void SaveMFTDbConfig()
    {
      // Writes MftDBDataSet back to MftDBConfigPath after two checks. Nothing is written when
      // there are no pending changes, or when any added or modified row has an empty Register1;
      // the second case only logs, leaves the changes pending and gives the caller no signal.
      // Otherwise the existing file is moved to a .bak copy, changes are accepted, times are
      // forced to UTC and the data is written without its schema.
      int RoutineIdx = 0;

      try
      {

        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SaveMFTDbConfig");



        // First, check to see if there were any changes



        if (!MftDBDataSet.HasChanges())
        {

          if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
          {

            SPIBaseSource.cSPI.cSPILog.InsertMsg("The configuration dataset has no changes. ");
          }



          return;
        }



        // Second, look for unsupplied Register fields



        foreach (MftDBConfig.DBConfigRow Row in MftDBDataSet.DBConfig)
        {

          // Deleted and unchanged rows are ignored; Register1 is read from the current version of
          // each remaining row.
          if ((Row.RowState != DataRowState.Unchanged) && (Row.RowState != DataRowState.Deleted) && (string.IsNullOrEmpty(Row.Register1)))
          {

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {

              SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Missing Register1 for {0} {1}, DBConfigId={2}", Row.SQLInstanceName, Row.DatabaseName,
                                                           Row.DBConfigId));
            }



            return;
          }
        }



        // Third, save the new/revised file.



        SPIBaseSource.cSPI.SharedDataFolderForProductVersionCreate();



        string DBConfigPath = MftDBConfigPath;

        if (File.Exists(DBConfigPath))
        {

          // Rename the configuration file in case an insidious error occurred above that

          // destroyed it.  The programmer can recover from the failure and restore the

          // original file quite easily.



          if (File.Exists(DBConfigPath + ".bak"))
          {

            // File.Move throws when the destination exists, so an older backup is deleted first
            // and only one .bak is kept.
            File.Delete(DBConfigPath + ".bak");
          }



          File.Move(DBConfigPath, DBConfigPath + ".bak");
        }



        // AcceptChanges runs before writing, so deleted rows are dropped from the output and
        // HasChanges is false afterwards; if WriteXml then fails, the dataset no longer reports
        // the changes and the previous file remains only as the .bak copy.
        MftDBDataSet.AcceptChanges();

        MELRADEXAdoNet.ForceAllUTCTimes(MftDBDataSet);
        // IgnoreSchema writes the data only; LoadMFTDbConfig reads it back with XmlReadMode.Auto.
        MftDBDataSet.WriteXml(DBConfigPath, XmlWriteMode.IgnoreSchema);
      }
      catch (Exception EX)
      {

        SPIBaseSource.SPI_AssertErrAttach(EX);

        throw;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
      }
    }
  }
}
