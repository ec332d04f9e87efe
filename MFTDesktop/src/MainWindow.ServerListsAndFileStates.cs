using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;

using MFTDbHubLib;
using MFTCommonLib;
using MFTConnectorLib;
using LandaRia;
using SPIEMailLib;
using SPIComConfigLib;
using WelreRix;
using MFTLicenseLib;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using VelvaTec;
using System.Data;
using SPIWPFLib;
using NorriVik;
using SPIStdEnumLib;
using MELRADEXCloudServices;
using System.Data.Entity;
using Telerik.Windows.Data;
using Telerik.Windows.Controls.RibbonView;

using static SPIStdEnumLib.MFTEnums;
using static SPIStdEnumLib.MFTEnums;
using static SPIStdEnumLib.MFTEnums.User_AccessType;
using static VelvaTec.Copy;


namespace MFTDesktop
{
  /// <summary>
  /// This class provides the code-behind for the XAML specifying the primary user interface.
  /// That interface allows end users to manage all the execution of the MFT Client as well
  /// as manage its configuration.
  /// </summary>
  /// <remarks>
  /// This class makes heavy use of data binding between the controls in the XAML and the
  /// properties defined in this class to both display data and drive field validation. It
  /// also uses command binding to various command delegates defined in this class to
  /// implement keyboard shortcuts.
  /// </remarks>
  public partial class MainWindow : RadRibbonWindow, INotifyPropertyChanged
  {
    /// <summary>
    /// These enum values define the different tabs contained in the XAML. Each tab defines
    /// a different view into the system.
    /// </summary>
    public enum SelectedTabType : int
    {
      Desktop = 1, GlobalOptions = 2, Status = 3
    }

    /// <summary>
    /// This class is used to contain a particular instance of a file returned by a catalog
    /// query which will have either a different path or be in a different archive
    /// (MFT Server) from the current instance stored in the FileState class.
    /// </summary>
    public class QueryFileState
    {
      public DateTime EventDate { get; set; }
      public int ArchiveNumber { get; set; }
      public FileState_Flags Flags { get; set; }
      public long FileInstanceId { get; set; }
    }

    /// <summary>
    /// Loads the list of available servers in parallel to improve responsiveness of the
    /// connection dialog when this code-behind is first loaded after the main database
    /// has been selected.
    /// </summary>
    /// <param name="information">Hidden parameter which is not used.</param>
    private void LoadGlobalServerList( String information )
    {
      List<String> serverNames;
      try
      {
        using ( MftLog log = new MftLog() )
        {
          MftEntities entitiesContext = null;
          try
          {
            entitiesContext = MftEntities.CreateMftEntities( log );
            // Only rows with a nonzero HubId are listed; names are upper-cased so later
            // comparisons are case-insensitive.
            serverNames = entitiesContext.Servers
              .Where( s => s.HubId != 0 ).Select( s => s.ServerName.ToUpper() ).ToList();
            foreach ( String serverName in serverNames )
            {
              log.LogMessage( LogLevel.Detail,
                String.Format( "Other server: {0}", serverName ) );
            }
          }
          catch ( Exception e )
          {
            log.LogException( "Error checking if server exists.", e );
            // On a query failure the list is filled with an empty set, so the fill step below
            // always runs with a non-null list.
            serverNames = new List<String>();
          }
          finally
          {
            // CreateMftEntities may throw before assigning, so the release is guarded against a
            // null context.
            if ( entitiesContext != null )
            {
              MftEntities.ReleaseMftEntities( entitiesContext, log );
            }
          }
          // Runs after the context is released but still inside the log's using block, so the fill
          // can use the log while it is open.
          FillGlobleServerNameList( serverNames );
        }
      }
      catch( Exception )
      {
      }
    }

    /// <summary>
    /// Loads the list of available servers in parallel to improve responsiveness of the
    /// client when files are being uploaded or downloaded on the main desktop of the
    /// GUI.
    /// </summary>
    /// <param name="information">Hidden parameter which is not used.</param>
    private void LoadGlobalServerIdList( String information )
    {
      List<Int32> serverIds;
      try
      {
        using ( MftLog log = new MftLog() )
        {
          MftEntities entitiesContext = null;
          try
          {
            entitiesContext = MftEntities.CreateMftEntities( log );
            // Uses the same nonzero HubId filter as the name list, so both lists describe the same
            // set of servers.
            serverIds = entitiesContext.Servers
              .Where( s => s.HubId != 0 ).Select( s => s.ServerId ).ToList();
          }
          catch ( Exception e )
          {
            log.LogException( "Error checking if server exists.", e );
            // A failure yields an empty id list instead of leaving the previous one untouched.
            serverIds = new List<Int32>();
          }
          finally
          {
            if ( entitiesContext != null )
            {
              MftEntities.ReleaseMftEntities( entitiesContext, log );
            }
          }
          FillGlobaleServersIdList( serverIds );
        }
      }
      catch( Exception )
      {
      }
    }

    /// <summary>
    /// Opens and releases its own entities context, so it can be called from any thread that
    /// supplies a log.
    /// </summary>
    public static List<QueryFileState> LoadFileState( long fileId, DateTime lastEventDate,
      MftLog log )
    {
      QueryFileState[] queryFileState = null;
      MftEntities entitiesContext = null;

      try
      {
        entitiesContext = MftEntities.CreateMftEntities( log );
        // Returns at most 1000 rows at or before lastEventDate, newest first; rows sharing an
        // EventDate are ordered by ArchiveNumber and then FileInstanceId, both descending, so the
        // order is stable.
        queryFileState = entitiesContext.FileStates
          .Where( fs => fs.FileId == fileId && fs.EventDate <= lastEventDate )
          .OrderByDescending( fs => fs.EventDate )
          .ThenByDescending( fs => fs.ArchiveNumber ).ThenByDescending( fs => fs.FileInstanceId ).Select(
          fs => new QueryFileState
          {
            EventDate = fs.EventDate,
            ArchiveNumber = fs.ArchiveNumber,
            Flags = (FileState_Flags) fs.Flags,
            FileInstanceId = fs.FileInstanceId,
          }).Take( 1000 ).ToArray();
      }
      catch ( Exception e )
      {
        log.LogException( "Error getting file states.", e );
      }
      finally
      {
        if( entitiesContext != null )
        {
          MftEntities.ReleaseMftEntities( entitiesContext, log );
        }
      }

      // A failed query leaves queryFileState null, so the caller gets an empty list rather than
      // null and cannot tell an error from a file with no history.
      if ( queryFileState != null && queryFileState.Length > 0 )
      {
        return queryFileState.ToList();
      }
      return new List<QueryFileState>();
    }

    /// <summary>
    /// Begins a Notification transaction to the local instance of the MFT Server (either
    /// local on the same system or remote across the network) in a new thread so as not to
    /// delay the main thread on the GUI.
    /// </summary>
    /// <param name="information">Hidden parameter which is not used.</param>
    private void BeginRequestNotify( String information )
    {
      // Built before the try block so the same text is used for both error log entries below.
      String description =
        String.Format( "Notifying {0} to check for outstanding transactions.",
          GlobalProperties.AccessToken.AccessName );
      using ( MftLog log = new MftLog() )
      {
        try
        {
          RequestNotify requestNotify =
            RequestNotify.CreateRequestNotify( log, GlobalProperties.AccessToken.AccessName );
          // Blocks this worker thread until the notify transaction completes, so the poll below
          // only starts after the server has been asked to check its transactions.
          requestNotify.BeginExecute().WaitOne();
          // Skipped when the request throws; the catch only logs.
          StartPollMftHostTimerNow();
        }
        catch( Exception e )
        {
          // The failure is written both to the endpoint message log and, with the exception
          // detail, to the local log.
          LogEndpointMessage( LogLevel.Basic, String.Format( "Error {0}.", description ) );
          log.LogException(
            String.Format( "Error {0}.", description ), e );
        }
      }
    }
  }
}
