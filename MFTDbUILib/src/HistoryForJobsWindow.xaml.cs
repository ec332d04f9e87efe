/*
 * Backs a WPF window that lists history databases with their jobs, moves selected jobs' history to
 * another history database, and removes hub references to empty history databases. Window_Loaded
 * starts TimerTask, loads HistoryDBListItem.HistoryDBList and runs ValidateRootPathGroups, which
 * walks file parent chains and replaces conflicting root paths in the hub. cmdMoveHistory_Click
 * widens the selection to whole rule-set and root-group closures and passes each closure to
 * MoveJobAsync. MoveJobAsync copies rows table by table, repoints the hub's RuleSets and
 * RootGroups, then deletes the source rows. Progress and cancellation travel through shared
 * fields: the counters, m_BusyAction and m_BusyCancelRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MFTDbUILib
{
   using static SPIBaseSource;

   /// <summary>
   /// Interaction logic for HistoryForJobsWindow.xaml
   /// </summary>
   internal partial class HistoryForJobsWindow : Window, INotifyPropertyChanged
   {
      /// <summary>
      /// Prefix for the routine names passed to cSPI.SPIEnter, so each entry reads like
      /// HistoryForJobsWindow.Window_Loaded.
      /// </summary>
      private string ModuleName = "HistoryForJobsWindow";

      /// <summary>
      /// Returns the list held statically by HistoryDBListItem, not a copy, so clearing it here
      /// empties the shared list itself; the grid reaches it through DataContext = this.
      /// </summary>
      public ObservableCollection<HistoryDBListItem> HistoryDBList
      {
         get
         {
            return HistoryDBListItem.HistoryDBList;
         }
      }


      /// <summary>
      /// Background loop started in Window_Loaded that refreshes BusyElapsedMessage; Window_Closing
      /// waits for it to end and then sets this back to null.
      /// </summary>
      private Task m_TimerTask = null;
      /// <summary>
      /// Measures how long the current busy period has lasted; BusyTaskMessage starts it from zero
      /// when the window turns busy and stops it when the message is cleared.
      /// </summary>
      Stopwatch m_BusyTimer = new Stopwatch();
      /// <summary>
      /// Lets TimerTask sleep up to one second between refreshes; Window_Closing sets it so the
      /// current sleep ends at once instead of running out the full second.
      /// </summary>
      private ManualResetEvent m_TimerWait = new ManualResetEvent(false);
      /// <summary>
      /// Set by Window_Closing; TimerTask checks it to leave its loop.
      /// </summary>
      private bool m_FormIsClosing = false;
      public Visibility CancelVisibility { get; set; } = Visibility.Collapsed;
      /// <summary>
      /// Job counts for the whole move click: m_NumJobsToMove is summed from the expanded
      /// selections before copying starts, m_NumJobsMoved grows after each successful MoveJobAsync
      /// call, and both feed the first progress line.
      /// </summary>
      private int m_NumJobsToMove = 0;
      private int m_NumJobsMoved = 0;
      private string _BusyElapsedMessage = "";
      /// <summary>
      /// Duration text shown under the busy indicator; TimerTask writes it from its background
      /// thread once a busy period passes two seconds, and BusyTaskMessage blanks it when a new
      /// busy period starts.
      /// </summary>
      public string BusyElapsedMessage
      {
         get
         {
            return _BusyElapsedMessage;
         }
         set
         {
            _BusyElapsedMessage = value;
            RaisePropertyChanged("BusyElapsedMessage");
         }
      }
      private string _BusyTaskMessage = "Loading...";
      /// <summary>
      /// Title of the busy overlay and also its switch: a non-empty value turns BusyIndicator on,
      /// an empty or null one turns it off. Only a change between busy and not busy restarts or
      /// stops m_BusyTimer and clears the progress text; going from one non-empty title to another
      /// keeps the running duration. Assigning the current value again does nothing, not even
      /// PropertyChanged.
      /// </summary>
      public string BusyTaskMessage
      {
         get { return _BusyTaskMessage; }
         set
         {
            if (value != _BusyTaskMessage)
            {
               _BusyTaskMessage = value;
               if (cSPI.cSPILog.LogIsActive)
               {
                  cSPI.cSPILog.InsertMsg("BusyTaskMessage=" + _BusyTaskMessage, true, true);
               }
               // Busy means a non-empty title; it is compared with BusyIndicator.IsBusy, so this
               // setter reads and writes the indicator control directly and has to run on the UI
               // thread.
               bool BusyState = !string.IsNullOrEmpty(_BusyTaskMessage);
               if (BusyState != BusyIndicator.IsBusy)
               {
                  BusyProgressMessage = "";
                  if (BusyState)
                  {
                     // Stop, clear and Reset come before Start so the duration counts from this
                     // busy period and not from earlier ones; after a 30-second load, a later move
                     // still shows its own time from zero.
                     m_BusyTimer.Stop();
                     BusyElapsedMessage = "";
                     m_BusyTimer.Reset();
                     m_BusyTimer.Start();
                  }
                  else
                  {
                     m_BusyTimer.Stop();
                     BusyProgressMessage = "";
                  }
                  BusyIndicator.IsBusy = BusyState;
               }
               RaisePropertyChanged("BusyTaskMessage");
            }
         }
      }
      private string _BusyProgressMessage = "";
      /// <summary>
      /// Per-table totals for one MoveJobAsync call: each Source count is read from the source
      /// database before copying starts, and each Copied count grows as rows reach the destination,
      /// giving the "Copied X of Y" lines in UpdateProgressMessage.
      /// </summary>
      private long m_TotalSourceFileIdDefinitions = 0, m_TotalCopiedFileIdDefinitions = 0;
      private long m_TotalSourceFileStates = 0, m_TotalCopiedFileStates = 0;
      private long m_TotalSourceQueuedFolderScans = 0, m_TotalCopiedQueuedFolderScans = 0;
      private long m_TotalSourceCompletedActions = 0, m_TotalCopiedCompletedActions = 0;
      private long m_TotalSourceJobStatistics = 0, m_TotalCopiedJobStatistics = 0;
      private long m_TotalSourceQueuedActions = 0, m_TotalCopiedQueuedActions = 0;
      private long m_TotalSourceQueuedStateScans = 0, m_TotalCopiedQueuedStateScans = 0;
      private long m_TotalSourceQueuedArchiveThins = 0, m_TotalCopiedQueuedArchiveThins = 0;

      /// <summary>
      /// Narrower counters for the same tables: the first three pairs are reset and counted for
      /// each root group, the other five for each job, and UpdateProgressMessage shows a narrow
      /// line only while its Copied value is above zero and differs from Source.
      /// </summary>
      private long m_GroupSourceFileIdDefinitions = 0, m_GroupCopiedFileIdDefinitions = 0;
      private long m_GroupSourceFileStates = 0, m_GroupCopiedFileStates = 0;
      private long m_GroupSourceQueuedFolderScans = 0, m_GroupCopiedQueuedFolderScans = 0;
      private long m_GroupSourceCompletedActions = 0, m_GroupCopiedCompletedActions = 0;
      private long m_GroupSourceJobStatistics = 0, m_GroupCopiedJobStatistics = 0;
      private long m_GroupSourceQueuedActions = 0, m_GroupCopiedQueuedActions = 0;
      private long m_GroupSourceQueuedStateScans = 0, m_GroupCopiedQueuedStateScans = 0;
      private long m_GroupSourceQueuedArchiveThins = 0, m_GroupCopiedQueuedArchiveThins = 0;
      /// <summary>
      /// First part of the progress text, naming the step under way; UpdateProgressMessage puts it
      /// above the counters, and BusyProgressMessage empties it whenever the progress text is
      /// cleared.
      /// </summary>
      private string m_BusyAction = "";
      /// <summary>
      /// Multi-line counter text shown in the busy overlay, rebuilt by UpdateProgressMessage.
      /// Setting it to null or empty also clears m_BusyAction, so the next step names itself again.
      /// PropertyChanged is raised on the window's dispatcher thread, through a synchronous Invoke
      /// when the setter runs elsewhere; non-empty values are logged while the log is active.
      /// </summary>
      public string BusyProgressMessage
      {
         get
         {
            return _BusyProgressMessage;
         }
         set
         {
            if (_BusyProgressMessage != value)
            {
               if (cSPI.cSPILog.LogIsActive)
               {
                  if ((value ?? "").Length > 0)
                  {
                     cSPI.cSPILog.InsertMsg("BusyProgressMessage=" + value, true, true);
                  }
               }
               _BusyProgressMessage = value;
               if (string.IsNullOrEmpty(value))
               { m_BusyAction = ""; }
               if (Dispatcher.CheckAccess())
               {
                  RaisePropertyChanged("BusyProgressMessage");
               }
               else
               {
                  Dispatcher.Invoke(() =>
                  {
                     RaisePropertyChanged("BusyProgressMessage");
                  });
               }
            }
         }
      }
      private Visibility _BusyCancelVisibility = Visibility.Collapsed;
      /// <summary>
      /// Assigning this property, with any value, also clears m_BusyCancelRequested, so a cancel
      /// request does not carry into the next busy period that sets it. The setter raises no
      /// PropertyChanged.
      /// </summary>
      public Visibility BusyCancelVisibility
      {
         get { return _BusyCancelVisibility; }
         set
         {
            m_BusyCancelRequested = false;
            _BusyCancelVisibility = value;
         }
      }
      #region "INotifyPropertyChanged Members"
      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// Raises PropertyChanged on the calling thread and does nothing when no handler is attached.
      /// </summary>
      public void RaisePropertyChanged(string name)
      {
         if (PropertyChanged != null)
         {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
         }
      }
      #endregion

      public HistoryForJobsWindow()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Makes the window its own binding source, starts the duration loop, then loads the database
      /// list and validates root groups while the busy overlay shows. If validation fails, the list
      /// is emptied and nothing is left to select or move. The finally block clears BusyTaskMessage
      /// on every path, which also stops the busy timer.
      /// </summary>
      private async void Window_Loaded(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".Window_Loaded");
            DataContext = this;
            // The timer loop is started before any awaited work so the duration line updates
            // during the long initial load; LongRunning is passed because TimerTask blocks in
            // WaitOne for the window's lifetime.
            m_TimerTask = cSPI.StartNewTask(() =>
            {
               TimerTask();
            }, TaskCreationOptions.LongRunning);
            BusyTaskMessage = "Loading jobs and preparing databases...";
            await HistoryDBListItem.LoadHistoryDBListAsync();
            // ValidateRootPathGroups returns false both for a failed parent check and for any
            // exception it catches, so both cases end in the alert below.
            bool ValidResult = await ValidateRootPathGroups();
            if (ValidResult == false)
            {
               MFTDbUI.g_WPFThemes.DisplayAlert("Failed to initialize for move. ");
               HistoryDBList.Clear();
               return;
            }
         }
         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
         }
         finally
         {
            BusyTaskMessage = "";
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Closes with DialogResult false, telling the caller that no move or removal took place.
      /// </summary>
      private void cmdCancel_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".cmdCancel_Click");
            DialogResult = false;
            Close();
         }
         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Runs a move in two passes over the ticked jobs. The first pass expands each selection into
      /// the closure of rule sets that share root groups and counts the jobs involved. The second
      /// pass repeats the closure per job, skips jobs already covered, and calls MoveJobAsync once
      /// per closure. Cancellation or a failed move stops with an alert, and success closes the
      /// window with DialogResult true. The destination's FileIdDefinitions self-reference is
      /// dropped before copying and re-added in finally.
      /// </summary>
      private async void cmdMoveHistory_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;
         HistoryDBListItem DestinationDatabase = null;

         try
         {
            // On entry, HistoryDBListItem.JobsList contains the candidates for movement to other databases,
            // it is not possible to move a job to the same database.  On exit from this process, all
            // jobs in HistoryDBListItem.JobsList will have been moved to the destination database.
            // The IsSelected attribute in the JobHistoryItem indicates jobs selected for movement.
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".cmdMoveHistory_Click");

            // SelectedJobs is reset to null on every listed database first, so selections captured
            // by an earlier click do not carry into this one; only databases with at least one
            // ticked job become sources.
            List<HistoryDBListItem> SourceDatabases = new List<HistoryDBListItem>();
            foreach (HistoryDBListItem s in HistoryDBListItem.HistoryDBList)
            {
               s.SelectedJobs = null;
               var Jobs = s.JobsList.Where(j => j.IsSelected).ToList();
               if (Jobs.Count > 0)
               {
                  s.SelectedJobs = new List<JobHistoryItem>(Jobs);
                  SourceDatabases.Add(s);
               }
            }
            if (SourceDatabases.Count == 0)
            {
               MFTDbUI.g_WPFThemes.DisplayAlert("No jobs have been selected. ");
               return;
            }
            // A destination has to hold none of the ticked jobs. Example: with databases A, B and
            // C and jobs ticked in A and B, only C is offered; ticking a job in all three produces
            // the alert below.
            List<HistoryDBListItem> DstDatabases = new List<HistoryDBListItem>();
            foreach (HistoryDBListItem d in HistoryDBListItem.HistoryDBList)
            {
               if (SourceDatabases.Contains(d) == false)
               {
                  DstDatabases.Add(d);
               }
            }
            if (DstDatabases.Count == 0)
            {
               MFTDbUI.g_WPFThemes.DisplayAlert("There are no possible destination databases. Destination databases cannot have any of the jobs selected. ");
               return;
            }
            HistoryDestinationWindow SelectWin = new HistoryDestinationWindow();
            SelectWin.Owner = this;
            // A null return means the chooser was closed without a pick, so the click ends before
            // anything is changed.
            DestinationDatabase = SelectWin.GetDestinationHistoryDB(DstDatabases);
            if (DestinationDatabase == null)
            { return; }
            BusyTaskMessage = "Preparing for move...";
            try
            {
               // The self-referencing key (ParentFolderId to FileId, as re-created in the finally
               // block) is dropped on the destination so copied rows can be inserted before the
               // parent rows they point to. A failure here is handed to SPI_AssertErrAttach, and
               // the move goes on.
               using (var HistWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var HistContext = HistWrapper.MFTHistoryEntities;
                  await DestinationDatabase.cHistDB.ExecuteSqlCommandAsync(HistContext, "ALTER TABLE dbo.FileIdDefinitions DROP CONSTRAINT FK_FileIdDefinitions_FileIdDefinitions");
               }
            }
            catch (Exception Ex)
            {
               SPIBaseSource.SPI_AssertErrAttach(Ex);
            }
            // The first pass only computes m_NumJobsToMove; nothing is copied until the second
            // pass below.
            m_NumJobsToMove = 0;
            m_NumJobsMoved = 0;
            foreach (HistoryDBListItem d in SourceDatabases)
            {
               List<JobHistoryItem> FilteredJobs = new List<JobHistoryItem>();
               foreach (JobHistoryItem SelectedJob in d.SelectedJobs)
               {
                  // The cancel flag is checked before each job's closure lookup; at this stage
                  // m_NumJobsMoved is still zero, so the alert reports no moved jobs.
                  if (m_BusyCancelRequested)
                  {
                     MFTDbUI.g_WPFThemes.DisplayAlert("Your history moves have been canceled. " +
                        string.Format("{0:n0} jobs have been moved. ", m_NumJobsMoved));
                     return;
                  }
                  // Closure search: start from the job's rule set, find the root groups its root
                  // paths use, then find every rule set with a root path in those groups, and
                  // repeat until the group set stops growing. Example: a job in R1, R1 uses group
                  // 7, and group 7 is also used by R2; round one gives groups {7} and rule sets
                  // {R1,R2}; round two finds only group 7 again and stops.
                  var RootGroupIdsToProcess = new HashSet<int>();
                  var RuleSetIdsToProcess = new List<Guid>();
                  RuleSetIdsToProcess.Add(SelectedJob.RuleSetId);
                  while (true)
                  {
                     // A new hub context is opened for each round and disposed before the next.
                     using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var EntitiesContext = EntitiesWrapper.MFTEntities;
                        var GroupIdsForJobs = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from rp in EntitiesContext.RootPaths
                                         where RuleSetIdsToProcess.Contains(rp.RuleSetId)
                                         select rp.RootGroupId).ToListAsync();
                        }, "GroupIdsForJobs");
                        var GroupIdCount = RootGroupIdsToProcess.Count;
                        foreach (var GroupId in GroupIdsForJobs)
                        { RootGroupIdsToProcess.Add(GroupId); }
                        // No new group ids means the closure is complete, and RuleSetIdsToProcess
                        // already holds the rule sets of the final group set. A rule set with no
                        // root paths also stops here in the first round, keeping only itself and
                        // an empty group set.
                        if (RootGroupIdsToProcess.Count == GroupIdCount)
                        { break; }
                        RuleSetIdsToProcess = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from rp in EntitiesContext.RootPaths
                                         where RootGroupIdsToProcess.Contains(rp.RootGroupId)
                                         select rp.RuleSetId).Distinct().ToListAsync();

                        }, "RuleSetIdsToProcess");
                     }
                  }
                  // Every job of this database inside the closure joins FilteredJobs once, even
                  // when several ticked jobs lead to the same closure, so the count below holds no
                  // duplicates.
                  foreach (var v in d.JobsList.Where(j => RuleSetIdsToProcess.Contains(j.RuleSetId) == true).ToList())
                  {
                     if (FilteredJobs.Contains(v) == false)
                     { FilteredJobs.Add(v); }
                  }
               }
               // SelectedJobs now holds the expanded list, which the second pass walks.
               d.SelectedJobs = FilteredJobs;
               m_NumJobsToMove += FilteredJobs.Count;
            }
            // Update SelectedJobs for all source databases so it contains all jobs belonging to any rulesets
            // referenced by rootgroups containing the originally selected jobs.
            var JobsProcessed = new HashSet<JobHistoryItem>();
            // Second pass: JobsProcessed holds each job already handed to MoveJobAsync, so a job
            // pulled into an earlier job's closure is skipped instead of being moved twice.
            foreach (HistoryDBListItem d in SourceDatabases)
            {
               foreach (JobHistoryItem SelectedJob in d.SelectedJobs)
               {
                  if (m_BusyCancelRequested)
                  {
                     MFTDbUI.g_WPFThemes.DisplayAlert("Your history moves have been canceled. " +
                        string.Format("{0:n0} jobs have been moved. ", m_NumJobsMoved));
                     return;
                  }
                  if (JobsProcessed.Contains(SelectedJob))
                  { continue; }
                  // The closure is worked out again from scratch for each unprocessed job, which
                  // gives MoveJobAsync the exact rule sets and root groups to carry.
                  var RootGroupIdsToProcess = new HashSet<int>();
                  var RuleSetIdsToProcess = new List<Guid>();
                  RuleSetIdsToProcess.Add(SelectedJob.RuleSetId);
                  while (true)
                  {
                     using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var EntitiesContext = EntitiesWrapper.MFTEntities;
                        var GroupIdsForJobs = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from rp in EntitiesContext.RootPaths
                                         where RuleSetIdsToProcess.Contains(rp.RuleSetId)
                                         select rp.RootGroupId).ToListAsync();
                        }, "GroupIdsForJobs");
                        var GroupIdCount = RootGroupIdsToProcess.Count;
                        foreach (var GroupId in GroupIdsForJobs)
                        { RootGroupIdsToProcess.Add(GroupId); }
                        if (RootGroupIdsToProcess.Count == GroupIdCount)
                        { break; }
                        RuleSetIdsToProcess = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from rp in EntitiesContext.RootPaths
                                         where RootGroupIdsToProcess.Contains(rp.RootGroupId)
                                         select rp.RuleSetId).Distinct().ToListAsync();

                        }, "RuleSetIdsToProcess");
                     }
                  }
                  // These jobs are marked as processed before the move is attempted, so a later
                  // job in the loop does not try them again.
                  var FilteredList = d.JobsList.Where(j => RuleSetIdsToProcess.Contains(j.RuleSetId) == true).ToList();
                  foreach (var v in FilteredList)
                  { JobsProcessed.Add(v); }
                  bool Result;
                  Result = await MoveJobAsync(d, DestinationDatabase, FilteredList, RuleSetIdsToProcess, RootGroupIdsToProcess);
                  // A false result (cancel, program termination or a stopped destination cleanup)
                  // sets the cancel flag, so the next iteration shows the cancel alert and
                  // returns. If this was the last closure, the loops simply end and the completion
                  // alert below is shown.
                  if (Result == false)
                  {
                     m_BusyCancelRequested = true;
                  }
                  else
                  {
                     // m_NumJobsMoved counts every job of the closure, not just the ticked ones.
                     m_NumJobsMoved += FilteredList.Count;
                  }
               }
            }
            // The timer is stopped before the modal alert, so the shown duration stops growing
            // while the alert is open.
            m_BusyTimer.Stop();
            MFTDbUI.g_WPFThemes.DisplayAlert("Your history moves completed. " +
               string.Format("{0:n0} jobs have been moved. ", m_NumJobsMoved));
            DialogResult = true;
            Close();
         }

         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
         }
         finally
         {
            // Runs on every exit after a destination was chosen, including cancel and exceptions,
            // to put the destination's self-referencing key back; errors here go to
            // SPI_AssertErrAttach and do not stop the busy state from being cleared.
            if (DestinationDatabase != null)
            {
               try
               {
                  using (var HistWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var HistContext = HistWrapper.MFTHistoryEntities;
                     await DestinationDatabase.cHistDB.ExecuteSqlCommandAsync(HistContext, "ALTER TABLE dbo.FileIdDefinitions ADD CONSTRAINT [FK_FileIdDefinitions_FileIdDefinitions] FOREIGN KEY([ParentFolderId]) REFERENCES [dbo].[FileIdDefinitions] ([FileId]) ");
                  }
               }
               catch (Exception Ex)
               {
                  SPIBaseSource.SPI_AssertErrAttach(Ex);
               }
            }
            BusyTaskMessage = "";
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Wraps a database or column name in square brackets for SQL Server and doubles any closing
      /// bracket inside it. Example: the name My]Db becomes [My]]Db], and null becomes [].
      /// </summary>
      private static string QuoteSqlName(string Name)
      {
         return "[" + (Name ?? "").Replace("]", "]]") + "]";
      }

      /// <summary>
      /// Copies one closure of jobs from SourceDatabase to DestinationDatabase. It works first per
      /// root group (FileIdDefinitions, FileStates, QueuedFolderScans, RootCheckpoints), then per
      /// job (CompletedActions, JobStatistics, QueuedActions, QueuedStateScans, DelayedStateScans,
      /// QueuedArchiveThins). Only after all copies does it point the hub's RuleSets and RootGroups
      /// at the destination DbId and delete the source rows. Returns false on cancel, on
      /// termination or when destination cleanup stops; exceptions are passed to
      /// SPI_AssertErrAttach and rethrown.
      /// </summary>
      private async Task<bool> MoveJobAsync(HistoryDBListItem SourceDatabase, HistoryDBListItem DestinationDatabase,
         List<JobHistoryItem> JobsToMove, List<Guid> RuleSetsIdsToMove, HashSet<int> RootGroupIdsToMove)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".MoveJobAsync");
            // Job names are joined one per line under the title, for example "Moving jobs:"
            // followed by one line for each job.
            StringBuilder sb = new StringBuilder(4096);
            foreach (JobHistoryItem j in JobsToMove)
            {
               sb.Append(Environment.NewLine);
               sb.Append(j.JobName);
            }
            BusyTaskMessage = string.Format("Moving jobs: {0}", sb.ToString());

            // All totals and narrow counters are reset so the progress lines describe only this
            // closure, while m_NumJobsMoved and m_NumJobsToMove keep counting across the whole
            // click.
            BusyProgressMessage = "Computing volume of data to copy...";
            m_TotalSourceFileIdDefinitions = 0;
            m_TotalCopiedFileIdDefinitions = 0;
            m_TotalSourceFileStates = 0;
            m_TotalCopiedFileStates = 0;
            m_TotalSourceQueuedFolderScans = 0;
            m_TotalCopiedQueuedFolderScans = 0;
            m_TotalSourceCompletedActions = 0;
            m_TotalCopiedCompletedActions = 0;
            m_TotalSourceJobStatistics = 0;
            m_TotalCopiedJobStatistics = 0;
            m_TotalSourceQueuedActions = 0;
            m_TotalCopiedQueuedActions = 0;
            m_TotalSourceQueuedStateScans = 0;
            m_TotalCopiedQueuedStateScans = 0;
            m_TotalSourceQueuedArchiveThins = 0;
            m_TotalCopiedQueuedArchiveThins = 0;
            m_GroupSourceFileIdDefinitions = 0;
            m_GroupCopiedFileIdDefinitions = 0;
            m_GroupSourceFileStates = 0;
            m_GroupCopiedFileStates = 0;
            m_GroupSourceQueuedFolderScans = 0;
            m_GroupCopiedQueuedFolderScans = 0;
            m_GroupSourceCompletedActions = 0;
            m_GroupCopiedCompletedActions = 0;
            m_GroupSourceJobStatistics = 0;
            m_GroupCopiedJobStatistics = 0;
            m_GroupSourceQueuedActions = 0;
            m_GroupCopiedQueuedActions = 0;
            m_GroupSourceQueuedStateScans = 0;
            m_GroupCopiedQueuedStateScans = 0;
            m_GroupSourceQueuedArchiveThins = 0;
            m_GroupCopiedQueuedArchiveThins = 0;
            List<Guid> RootPathIdsForJobs;
            // QueuedArchiveThins rows are keyed by root path, not by rule set or root group, so
            // the root path ids of all the closure's rule sets are needed for their total.
            using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
            {
               var EntitiesContext = EntitiesWrapper.MFTEntities;
               RootPathIdsForJobs = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from rp in EntitiesContext.RootPaths
                                where RuleSetsIdsToMove.Contains(rp.RuleSetId)
                                select rp.RootPathId).ToListAsync();
               }, "RootPathIdsForJobs");
            }
            // Totals are counted up front under a 1200-second command timeout; they serve as the
            // "of Y" figures while rows are copied.
            using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
            {
               var SourceContext = SourceWrapper.MFTHistoryEntities;
               SourceContext.Database.CommandTimeout = 1200;
               m_TotalSourceFileIdDefinitions = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from fd in SourceContext.FileIdDefinitions where RootGroupIdsToMove.Contains(fd.RootGroupId) select fd).AsNoTracking().LongCountAsync();
               }, "m_TotalSourceFileIdDefinitions");
               m_TotalSourceFileStates = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from fd in SourceContext.FileStates where RootGroupIdsToMove.Contains(fd.RootGroupId) select fd).AsNoTracking().LongCountAsync();
               }, "m_TotalSourceFileStates");
               m_TotalSourceQueuedFolderScans = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                {
                   return await (from fd in SourceContext.QueuedFolderScans where RootGroupIdsToMove.Contains(fd.RootGroupId) select fd).AsNoTracking().LongCountAsync();
                }, "m_TotalSourceQueuedFolderScans");
               m_TotalSourceCompletedActions = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                {
                   return await (from a in SourceContext.CompletedActions where RuleSetsIdsToMove.Contains(a.RuleSetId) select a).AsNoTracking().LongCountAsync();
                }, "m_TotalSourceCompletedActions");
               m_TotalSourceJobStatistics = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from a in SourceContext.JobStatistics where RuleSetsIdsToMove.Contains(a.RuleSetId) select a).AsNoTracking().LongCountAsync();
               }, "m_TotalSourceJobStatistics");
               m_TotalSourceQueuedActions = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from a in SourceContext.QueuedActions where RuleSetsIdsToMove.Contains(a.RuleSetId) select a).AsNoTracking().LongCountAsync();
               }, "m_TotalSourceQueuedActions");
               m_TotalSourceQueuedStateScans = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from a in SourceContext.QueuedStateScans where RuleSetsIdsToMove.Contains(a.RuleSetId) select a).AsNoTracking().LongCountAsync();
               }, "m_TotalSourceQueuedStateScans");
               m_TotalSourceQueuedArchiveThins = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from a in SourceContext.QueuedArchiveThins where RootPathIdsForJobs.Contains(a.RootPathId) select a).AsNoTracking().LongCountAsync();
               }, "m_TotalSourceQueuedArchiveThins");
            }
            // SQL instance names are compared ignoring case. When they match, each table is copied
            // with one INSERT ... SELECT, run on the source connection into the destination
            // database by name, instead of paging rows through this process.
            bool DestOnSourceServer = DestinationDatabase.SQLInstance.ToUpperInvariant() == SourceDatabase.SQLInstance.ToUpperInvariant();
            // TakeValue is the number of rows read per page and WriteBatch the number of rows per
            // destination SaveChanges for the first two tables: 5000 and 500, so a full page is
            // written in 10 batches.
            int TakeValue = 5000;
            int WriteBatch = TakeValue / 10;
            // Root groups are taken in HashSet enumeration order; each one is cleaned on the
            // destination and then has its file rows copied.
            foreach (int RootGroupIdToMove in RootGroupIdsToMove)
            {
               if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
               {
                  return false;
               }
               if (cSPI.cSPILog.LogIsActive)
               {
                  cSPI.cSPILog.InsertMsg(string.Format("Processing RootGroupId={0:n0}", RootGroupIdToMove));
               }
               #region "Cleanup old destination"
               // Rows the destination already holds for this group are deleted first, so copied
               // rows do not collide with leftovers from an earlier partial move; false here means
               // cancel or termination.
               if (await CleanupRootGroupAsync(RootGroupIdToMove, DestinationDatabase.cHistDB, "Destination") == false)
               {
                  return false;
               }
               #endregion
               #region "Copy FileIdDefinition records"
               // Progress is refreshed with RootGroupId 0, so no per-group lines appear before the
               // counts are known.
               m_BusyAction = "Computing volume of data to copy...";
               UpdateProgressMessage(0, Guid.Empty);
               m_GroupSourceFileIdDefinitions = 0;
               m_GroupCopiedFileIdDefinitions = 0;
               m_GroupSourceFileStates = 0;
               m_GroupCopiedFileStates = 0;
               m_GroupSourceQueuedFolderScans = 0;
               m_GroupCopiedQueuedFolderScans = 0;
               m_GroupSourceCompletedActions = 0;
               m_GroupCopiedCompletedActions = 0;
               m_GroupSourceJobStatistics = 0;
               m_GroupCopiedJobStatistics = 0;
               m_GroupSourceQueuedActions = 0;
               m_GroupCopiedQueuedActions = 0;
               m_GroupSourceQueuedStateScans = 0;
               m_GroupCopiedQueuedStateScans = 0;
               m_GroupSourceQueuedArchiveThins = 0;
               m_GroupCopiedQueuedArchiveThins = 0;
               int GroupVolumeId = 0;
               long LastFileId = 0;
               long LastFileInstanceId = 0;
               List<MFTDbHistoryLib.FileIdDefinition> SourceGroupZeroFileIdDefinitions;
               List<MFTDbHistoryLib.FileState> SourceGroupZeroFileStates;

               using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var SourceContext = SourceWrapper.MFTHistoryEntities;
                  SourceContext.Database.CommandTimeout = 1200;
                  m_GroupSourceFileIdDefinitions = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in SourceContext.FileIdDefinitions where fd.RootGroupId == RootGroupIdToMove select fd).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceFileIdDefinitions");
                  m_GroupSourceFileStates = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in SourceContext.FileStates where fd.RootGroupId == RootGroupIdToMove select fd).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceFileStates");
                  m_GroupSourceQueuedFolderScans = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in SourceContext.QueuedFolderScans where fd.RootGroupId == RootGroupIdToMove select fd).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceQueuedFolderScans");
                  // The group's volume is taken from its first FileIdDefinition; if the group has
                  // none, FirstOrDefault yields 0 and the group-zero lookups below use VolumeId 0.
                  GroupVolumeId = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in SourceContext.FileIdDefinitions.AsNoTracking() where fd.RootGroupId == RootGroupIdToMove select fd.VolumeId).FirstOrDefaultAsync();
                  }, "GroupVolumeId");
                  // Rows with RootGroupId 0 on the same volume are read fully into memory; they
                  // are shared between groups and are copied below before the group's own rows.
                  SourceGroupZeroFileIdDefinitions = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in SourceContext.FileIdDefinitions where fd.RootGroupId == 0 && fd.VolumeId == GroupVolumeId select fd).AsNoTracking().ToListAsync();
                  }, "SourceGroupZeroFileIdDefinitions");
                  SourceGroupZeroFileStates = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in SourceContext.FileStates where fd.RootGroupId == 0 && fd.VolumeId == GroupVolumeId select fd).AsNoTracking().ToListAsync();
                  }, "SourceGroupZeroFileStates");
               }
               m_BusyAction = string.Format("Copying FileIdDefinitions records for RootGroupId={0:n0}...", RootGroupIdToMove);

               using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var DestContext = DestWrapper.MFTHistoryEntities;
                  DestContext.Database.CommandTimeout = 1200;
                  // A group-zero definition is added only when its FileId is not yet on the
                  // destination for that volume, so several groups on one volume add it just once.
                  var ExistingDestDefnFileIds = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in DestContext.FileIdDefinitions.AsNoTracking() where fd.RootGroupId == 0 && fd.VolumeId == GroupVolumeId select fd.FileId).ToListAsync();
                  }, "ExistingDestDefnFileIds");
                  foreach (var v in SourceGroupZeroFileIdDefinitions)
                  {
                     if (ExistingDestDefnFileIds.Contains(v.FileId) == false)
                     {
                        DestContext.FileIdDefinitions.Add(v);
                     }
                  }
                  await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                  // FileStates are matched by FileId alone: if the destination has any state for a
                  // FileId, all source states for it are skipped. Example: the destination holds
                  // FileId 12 instance 1 and the source holds instances 1 and 2; neither is added.
                  var ExistingDestFileStateIds = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in DestContext.FileStates.AsNoTracking() where fd.RootGroupId == 0 && fd.VolumeId == GroupVolumeId select fd.FileId).Distinct().ToListAsync();
                  }, "ExistingDestFileStateIds");
                  foreach (var v in SourceGroupZeroFileStates)
                  {
                     if (ExistingDestFileStateIds.Contains(v.FileId) == false)
                     {
                        DestContext.FileStates.Add(v);
                     }
                  }
                  await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
               }
               // FileIdDefinitions copy loop; it ends after the single same-server statement,
               // after an empty page, or after a page shorter than TakeValue.
               while (true)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var SourceContext = SourceWrapper.MFTHistoryEntities;
                     SourceContext.Database.CommandTimeout = 1200;
                     UpdateProgressMessage(RootGroupIdToMove, Guid.Empty);
                     // Same-server path: one statement copies all of the group's rows, so the
                     // counters advance by the affected-row count and the loop ends without
                     // paging.
                     if (DestOnSourceServer == true)
                     {
                        // The column names come from the source database's own dbo table and are
                        // bracket-quoted by QuoteSqlName; the INSERT lists them while the SELECT
                        // uses *, so the two are paired by position.
                        var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'FileIdDefinitions' AND TABLE_SCHEMA='dbo' ");
                        int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                           string.Format("insert into {0}..FileIdDefinitions ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                           + "select * from FileIdDefinitions as fd where fd.RootGroupId=@P0 ",
                           RootGroupIdToMove);
                        m_GroupCopiedFileIdDefinitions += InsertCount;
                        m_TotalCopiedFileIdDefinitions += InsertCount;
                        break;
                     }
                     // Keyset paging: each page takes the next TakeValue rows with FileId above
                     // the last one read, ordered by FileId. Example: a page ending at FileId
                     // 90412 makes the next query start above 90412, so no row is read twice and
                     // no offset is scanned.
                     var IdDefnRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                     {
                        return await (from fd in SourceContext.FileIdDefinitions
                                      where fd.FileId > LastFileId && fd.RootGroupId == RootGroupIdToMove
                                      orderby fd.FileId
                                      select fd).AsNoTracking().Take(TakeValue).ToListAsync();
                     }, "IdDefnRecords");
                     if (IdDefnRecords.Count == 0)
                     {
                        break;
                     }
                     LastFileId = IdDefnRecords.Last().FileId;
                     int SourceIdx = 0;
                     // The page is written in slices of WriteBatch rows. Example: 1234 rows give
                     // slices of 500, 500 and 234; SourceIdx advances by each slice's size until
                     // it reaches Count.
                     while (SourceIdx < IdDefnRecords.Count)
                     {
                        var RecordsToWrite = new List<MFTDbHistoryLib.FileIdDefinition>();
                        if ((IdDefnRecords.Count - SourceIdx) > WriteBatch)
                        {
                           RecordsToWrite.AddRange(IdDefnRecords.GetRange(SourceIdx, WriteBatch));
                        }
                        else
                        {
                           RecordsToWrite.AddRange(IdDefnRecords.GetRange(SourceIdx, IdDefnRecords.Count - SourceIdx));
                        }
                        SourceIdx += RecordsToWrite.Count;
                        UpdateProgressMessage(RootGroupIdToMove, Guid.Empty);

                        // A fresh destination context per slice keeps each SaveChanges to at most
                        // WriteBatch added entities and releases them when the context is
                        // disposed.
                        using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                        {
                           var DestContext = DestWrapper.MFTHistoryEntities;
                           DestContext.Database.CommandTimeout = 1200;
                           DestContext.FileIdDefinitions.AddRange(RecordsToWrite);
                           await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                           m_GroupCopiedFileIdDefinitions += RecordsToWrite.Count;
                           m_TotalCopiedFileIdDefinitions += RecordsToWrite.Count;
                        }
                     }
                     // A short page means the group has no more rows, which saves one empty query.
                     if (IdDefnRecords.Count < TakeValue)
                     {
                        break;
                     }
                  }
               }
               // The copied rows have to equal the count taken before copying; otherwise an
               // SPIException leaves MoveJobAsync, so the hub is not repointed and no source rows
               // are deleted for this closure.
               if (m_GroupCopiedFileIdDefinitions != m_GroupSourceFileIdDefinitions)
               {
                  throw new LandaRia.SPIException(cSPI, null, 0, string.Format("Failed to copy all FileIdDefinitions for RootGroup={0:n0}", RootGroupIdToMove),
                     LandaRia.SPIBase.EventSeverity.Error, LandaRia.SPIBase.EventCategory.Database, "");
               }
               #endregion
               #region "Move FileState records"
               m_BusyAction = string.Format("Copying FileState records for RootGroupId={0:n0}...", RootGroupIdToMove);
               // The keys are reset because the FileIdDefinitions loop left its own last FileId in
               // LastFileId.
               LastFileId = 0;
               LastFileInstanceId = 0;

               while (true)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var SourceContext = SourceWrapper.MFTHistoryEntities;
                     SourceContext.Database.CommandTimeout = 1200;
                     UpdateProgressMessage(RootGroupIdToMove, Guid.Empty);
                     if (DestOnSourceServer == true)
                     {
                        var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'FileStates' AND TABLE_SCHEMA='dbo' ");
                        int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                           string.Format("insert into {0}..FileStates ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                           + "select * from FileStates as a where a.RootGroupId=@P0 ",
                           RootGroupIdToMove);
                        m_GroupCopiedFileStates += InsertCount;
                        m_TotalCopiedFileStates += InsertCount;
                        break;
                     }
                     // Paging over the composite key (FileId, FileInstanceId). Example: a page
                     // ending at FileId 42, instance 3 makes the next one start at FileId 42,
                     // instance 4, or at any FileId above 42.
                     var StateRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                     {
                        return await (from fd in SourceContext.FileStates
                                      where (fd.FileId > LastFileId || (fd.FileId == LastFileId && fd.FileInstanceId > LastFileInstanceId)) && fd.RootGroupId == RootGroupIdToMove
                                      orderby fd.FileId, fd.FileInstanceId
                                      select fd).AsNoTracking().Take(TakeValue).ToListAsync();
                     }, "StateRecords");
                     if (StateRecords.Count == 0)
                     {
                        break;
                     }
                     LastFileId = StateRecords.Last().FileId;
                     LastFileInstanceId = StateRecords.Last().FileInstanceId;
                     int SourceIdx = 0;
                     while (SourceIdx < StateRecords.Count)
                     {
                        var RecordsToWrite = new List<MFTDbHistoryLib.FileState>();
                        if ((StateRecords.Count - SourceIdx) > WriteBatch)
                        {
                           RecordsToWrite.AddRange(StateRecords.GetRange(SourceIdx, WriteBatch));
                        }
                        else
                        {
                           RecordsToWrite.AddRange(StateRecords.GetRange(SourceIdx, StateRecords.Count - SourceIdx));
                        }
                        SourceIdx += RecordsToWrite.Count;
                        UpdateProgressMessage(RootGroupIdToMove, Guid.Empty);

                        using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                        {
                           var DestContext = DestWrapper.MFTHistoryEntities;
                           DestContext.Database.CommandTimeout = 1200;
                           DestContext.FileStates.AddRange(RecordsToWrite);
                           await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                           m_GroupCopiedFileStates += RecordsToWrite.Count;
                           m_TotalCopiedFileStates += RecordsToWrite.Count;
                        }
                     }
                     if (StateRecords.Count < TakeValue)
                     {
                        break;
                     }
                  }
               }
               #endregion
               #region "Move QueuedFolderScans records"
               m_BusyAction = string.Format("Copying QueuedFolderScans records for RootGroupId={0:n0}...", RootGroupIdToMove);
               // TakeValue drops to 1000 here for the remaining tables and is not set back, so
               // later root groups in the same call page FileIdDefinitions and FileStates by 1000
               // while WriteBatch stays 500.
               TakeValue = 1000;
               Guid LastFolderScanId = Guid.Empty;
               while (true)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var SourceContext = SourceWrapper.MFTHistoryEntities;
                     SourceContext.Database.CommandTimeout = 1200;
                     using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var DestContext = DestWrapper.MFTHistoryEntities;
                        DestContext.Database.CommandTimeout = 1200;
                        UpdateProgressMessage(RootGroupIdToMove, Guid.Empty);
                        if (DestOnSourceServer == true)
                        {
                           var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'QueuedFolderScans' AND TABLE_SCHEMA='dbo' ");
                           int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                              string.Format("insert into {0}..QueuedFolderScans ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                              + "select * from QueuedFolderScans as a where a.RootGroupId=@P0 ",
                              RootGroupIdToMove);
                           m_GroupCopiedQueuedFolderScans += InsertCount;
                           m_TotalCopiedQueuedFolderScans += InsertCount;
                           break;
                        }
                        // Paged by FolderScanId; each page goes to the destination in one
                        // SaveChanges, with no WriteBatch split.
                        var FolderScanRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from a in SourceContext.QueuedFolderScans
                                         where a.FolderScanId.CompareTo(LastFolderScanId) > 0 && a.RootGroupId == RootGroupIdToMove
                                         orderby a.FolderScanId
                                         select a).AsNoTracking().Take(TakeValue).ToListAsync();
                        }, "FolderScanRecords");
                        if (FolderScanRecords.Count == 0)
                        {
                           break;
                        }
                        LastFolderScanId = FolderScanRecords.Last().FolderScanId;
                        DestContext.QueuedFolderScans.AddRange(FolderScanRecords);
                        await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                        m_GroupCopiedQueuedFolderScans += FolderScanRecords.Count;
                        m_TotalCopiedQueuedFolderScans += FolderScanRecords.Count;
                        if (FolderScanRecords.Count < TakeValue)
                        {
                           break;
                        }
                     }
                  }
               }
               #endregion
               #region "Move RootCheckpoints records"
               m_BusyAction = string.Format("Copying RootCheckpoints records for RootGroupId={0:n0}...", RootGroupIdToMove);
               using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var SourceContext = SourceWrapper.MFTHistoryEntities;
                  SourceContext.Database.CommandTimeout = 1200;
                  using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var DestContext = DestWrapper.MFTHistoryEntities;
                     DestContext.Database.CommandTimeout = 1200;
                     // Same-server copy; the continue moves on to the next root group, which is
                     // also where this iteration would end anyway. The affected-row count is not
                     // added to any counter.
                     if (DestOnSourceServer == true)
                     {
                        var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'RootCheckpoints' AND TABLE_SCHEMA='dbo' ");
                        int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                           string.Format("insert into {0}..RootCheckpoints ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                           + "select * from RootCheckpoints as a where a.RootGroupId=@P0 ",
                           RootGroupIdToMove);
                        continue;
                     }
                     // RootCheckpoints for the group are read in one query without paging and
                     // saved in one call; an empty result skips the save.
                     var RootCkptRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                     {
                        return await (from a in SourceContext.RootCheckpoints
                                      where a.RootGroupId == RootGroupIdToMove
                                      select a).AsNoTracking().ToListAsync();
                     }, "RootCkptRecords");

                     if (RootCkptRecords.Count > 0)
                     {
                        DestContext.RootCheckpoints.AddRange(RootCkptRecords);
                        await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                     }
                  }
               }
               #endregion
            }
            // Second phase, run per job of the closure, for the tables keyed by rule set or root
            // path.
            foreach (JobHistoryItem JobInfo in JobsToMove)
            {
               if (cSPI.cSPILog.LogIsActive)
               {
                  cSPI.cSPILog.InsertMsg(string.Format("Processing RuleSetId={0}", JobInfo.RuleSetId));
               }
               Guid RuleSetIdToMove = JobInfo.RuleSetId;
               // Root path ids for this job alone, used to count, clean and copy its
               // QueuedArchiveThins.
               var RootPathIdsForJob = new List<Guid>();
               using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var EntitiesContext = EntitiesWrapper.MFTEntities;
                  RootPathIdsForJob = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from rp in EntitiesContext.RootPaths
                                   where rp.RuleSetId == RuleSetIdToMove
                                   select rp.RootPathId).ToListAsync();
                  }, "RootPathIdsForJob");
               }
               // The narrow counters are reused per job here; the three file-table pairs keep the
               // values of the last root group.
               m_BusyAction = string.Format("Computing volume of data to copy for {0}...", JobInfo.JobName);
               m_GroupSourceCompletedActions = 0;
               m_GroupCopiedCompletedActions = 0;
               m_GroupSourceJobStatistics = 0;
               m_GroupCopiedJobStatistics = 0;
               m_GroupSourceQueuedActions = 0;
               m_GroupCopiedQueuedActions = 0;
               m_GroupSourceQueuedStateScans = 0;
               m_GroupCopiedQueuedStateScans = 0;
               m_GroupSourceQueuedArchiveThins = 0;
               m_GroupCopiedQueuedArchiveThins = 0;
               using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var SourceContext = SourceWrapper.MFTHistoryEntities;
                  SourceContext.Database.CommandTimeout = 1200;
                  m_GroupSourceCompletedActions = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from a in SourceContext.CompletedActions where a.RuleSetId == RuleSetIdToMove select a).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceCompletedActions");
                  m_GroupSourceJobStatistics = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from a in SourceContext.JobStatistics where a.RuleSetId == RuleSetIdToMove select a).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceJobStatistics");
                  m_GroupSourceQueuedActions = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from a in SourceContext.QueuedActions where a.RuleSetId == RuleSetIdToMove select a).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceQueuedActions");
                  m_GroupSourceQueuedStateScans = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from a in SourceContext.QueuedStateScans where a.RuleSetId == RuleSetIdToMove select a).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceQueuedStateScans");
                  m_GroupSourceQueuedArchiveThins = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from a in SourceContext.QueuedArchiveThins where RootPathIdsForJob.Contains(a.RootPathId) select a).AsNoTracking().LongCountAsync();
                  }, "m_GroupSourceQueuedArchiveThins");
               }
               #region "Cleanup old destination"
               // The destination's existing rows for this rule set and its root paths are deleted
               // first; false means cancel or termination.
               if (await CleanupRuleSetDataAsync(RuleSetIdToMove, JobInfo.JobName,
                  DestinationDatabase.cHistDB, "Destination", RootPathIdsForJob) == false)
               {
                  return false;
               }
               #endregion
               #region "Move CompletedAction records"
               m_BusyAction = string.Format("Copying CompletedActions records for {0}...", JobInfo.JobName);
               long LastCompletedActionId = 0;
               while (true)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var SourceContext = SourceWrapper.MFTHistoryEntities;
                     SourceContext.Database.CommandTimeout = 1200;
                     using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var DestContext = DestWrapper.MFTHistoryEntities;
                        DestContext.Database.CommandTimeout = 1200;
                        // Passing the rule set id with RootGroupId 0 shows the per-job lines and
                        // hides the per-group ones.
                        UpdateProgressMessage(0, RuleSetIdToMove);
                        if (DestOnSourceServer == true)
                        {
                           var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CompletedActions' AND TABLE_SCHEMA='dbo' ");
                           int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                              string.Format("insert into {0}..CompletedActions ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                              + "select * from CompletedActions as a where a.RuleSetId=@P0 ",
                              RuleSetIdToMove);
                           m_GroupCopiedCompletedActions += InsertCount;
                           m_TotalCopiedCompletedActions += InsertCount;
                           break;
                        }
                        // Paged by CompletionId above the last one read.
                        var CompletedActionRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from a in SourceContext.CompletedActions
                                         where a.CompletionId > LastCompletedActionId && a.RuleSetId == RuleSetIdToMove
                                         orderby a.CompletionId
                                         select a).AsNoTracking().Take(TakeValue).ToListAsync();
                        }, "CompletedActionRecords");
                        if (CompletedActionRecords.Count == 0)
                        {
                           break;
                        }
                        LastCompletedActionId = CompletedActionRecords.Last().CompletionId;
                        DestContext.CompletedActions.AddRange(CompletedActionRecords);
                        await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                        m_GroupCopiedCompletedActions += CompletedActionRecords.Count;
                        m_TotalCopiedCompletedActions += CompletedActionRecords.Count;
                        if (CompletedActionRecords.Count < TakeValue)
                        {
                           break;
                        }
                     }
                  }
               }
               #endregion
               #region "Move JobStatistics records"
               m_BusyAction = string.Format("Copying JobStatistics records for {0}...", JobInfo.JobName);
               long LastExecId = 0;

               while (true)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var SourceContext = SourceWrapper.MFTHistoryEntities;
                     SourceContext.Database.CommandTimeout = 1200;
                     using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var DestContext = DestWrapper.MFTHistoryEntities;
                        DestContext.Database.CommandTimeout = 1200;
                        UpdateProgressMessage(0, RuleSetIdToMove);
                        if (DestOnSourceServer == true)
                        {
                           var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'JobStatistics' AND TABLE_SCHEMA='dbo' ");
                           int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                              string.Format("insert into {0}..JobStatistics ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                              + "select * from JobStatistics as a where a.RuleSetId=@P0 ",
                              RuleSetIdToMove);
                           m_GroupCopiedJobStatistics += InsertCount;
                           m_TotalCopiedJobStatistics += InsertCount;
                           break;
                        }
                        // Paged by ExecId; RuleSetId in the ordering is fixed by the filter, so it
                        // does not change the order.
                        var StatisticsRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from a in SourceContext.JobStatistics
                                         where a.ExecId > LastExecId && a.RuleSetId == RuleSetIdToMove
                                         orderby a.ExecId, a.RuleSetId
                                         select a).AsNoTracking().Take(TakeValue).ToListAsync();
                        }, "StatisticsRecords");
                        if (StatisticsRecords.Count == 0)
                        {
                           break;
                        }
                        LastExecId = StatisticsRecords.Last().ExecId;
                        DestContext.JobStatistics.AddRange(StatisticsRecords);
                        await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                        m_GroupCopiedJobStatistics += StatisticsRecords.Count;
                        m_TotalCopiedJobStatistics += StatisticsRecords.Count;
                        if (StatisticsRecords.Count < TakeValue)
                        {
                           break;
                        }
                     }
                  }
               }
               #endregion
               #region "Move QueuedActions records"
               m_BusyAction = string.Format("Copying QueuedActions records for {0}...", JobInfo.JobName);
               long LastDestFileId = 0;
               int LastDestArchiveNumber = 0;
               while (true)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var SourceContext = SourceWrapper.MFTHistoryEntities;
                     SourceContext.Database.CommandTimeout = 1200;
                     using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var DestContext = DestWrapper.MFTHistoryEntities;
                        DestContext.Database.CommandTimeout = 1200;
                        UpdateProgressMessage(0, RuleSetIdToMove);
                        if (DestOnSourceServer == true)
                        {
                           var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'QueuedActions' AND TABLE_SCHEMA='dbo' ");
                           int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                              string.Format("insert into {0}..QueuedActions ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                              + "select * from QueuedActions as a where a.RuleSetId=@P0 ",
                              RuleSetIdToMove);
                           m_GroupCopiedQueuedActions += InsertCount;
                           m_TotalCopiedQueuedActions += InsertCount;
                           break;
                        }
                        // Paged over (DestFileId, DestArchiveNumber) the same way as the
                        // FileStates key: a page ending at (500, 2) continues with (500, 3) or
                        // with any DestFileId above 500.
                        var ActionRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from a in SourceContext.QueuedActions
                                         where (a.DestFileId > LastDestFileId || (a.DestFileId == LastDestFileId && a.DestArchiveNumber > LastDestArchiveNumber)) && a.RuleSetId == RuleSetIdToMove
                                         orderby a.DestFileId, a.DestArchiveNumber
                                         select a).AsNoTracking().Take(TakeValue).ToListAsync();
                        }, "ActionRecords");
                        if (ActionRecords.Count == 0)
                        {
                           break;
                        }
                        LastDestFileId = ActionRecords.Last().DestFileId;
                        LastDestArchiveNumber = ActionRecords.Last().DestArchiveNumber;
                        DestContext.QueuedActions.AddRange(ActionRecords);
                        await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                        m_GroupCopiedQueuedActions += ActionRecords.Count;
                        m_TotalCopiedQueuedActions += ActionRecords.Count;
                        if (ActionRecords.Count < TakeValue)
                        {
                           break;
                        }
                     }
                  }
               }
               #endregion
               #region "Move QueuedStateScans records"
               m_BusyAction = string.Format("Copying QueuedStateScans records for {0}...", JobInfo.JobName);
               Guid LastStateScanId = Guid.Empty;
               while (true)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var SourceContext = SourceWrapper.MFTHistoryEntities;
                     SourceContext.Database.CommandTimeout = 1200;
                     using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var DestContext = DestWrapper.MFTHistoryEntities;
                        DestContext.Database.CommandTimeout = 1200;
                        UpdateProgressMessage(0, RuleSetIdToMove);
                        if (DestOnSourceServer == true)
                        {
                           var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'QueuedStateScans' AND TABLE_SCHEMA='dbo' ");
                           int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                              string.Format("insert into {0}..QueuedStateScans ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                              + "select * from QueuedStateScans as a where a.RuleSetId=@P0 ",
                              RuleSetIdToMove);
                           m_GroupCopiedQueuedStateScans += InsertCount;
                           m_TotalCopiedQueuedStateScans += InsertCount;
                           break;
                        }
                        // Paged by StateScanId above the last one read.
                        var StateScanRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                           return await (from a in SourceContext.QueuedStateScans
                                         where a.StateScanId.CompareTo(LastStateScanId) > 0 && a.RuleSetId == RuleSetIdToMove
                                         orderby a.StateScanId
                                         select a).AsNoTracking().Take(TakeValue).ToListAsync();
                        }, "StateScanRecords");
                        if (StateScanRecords.Count == 0)
                        {
                           break;
                        }
                        LastStateScanId = StateScanRecords.Last().StateScanId;
                        DestContext.QueuedStateScans.AddRange(StateScanRecords);
                        await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                        m_GroupCopiedQueuedStateScans += StateScanRecords.Count;
                        m_TotalCopiedQueuedStateScans += StateScanRecords.Count;
                        if (StateScanRecords.Count < TakeValue)
                        {
                           break;
                        }
                     }
                  }
               }
               #endregion
               #region "Move DelayedStateScans records"
               m_BusyAction = string.Format("Copying DelayedStateScans records for {0}...", JobInfo.JobName);
               // DelayedStateScans have no rule set of their own, so they are found by joining to
               // this rule set's QueuedStateScans. They are read in one query and saved in one
               // call after their QueuedStateScans are already on the destination. This table has
               // no same-server branch and no counters.
               using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var SourceContext = SourceWrapper.MFTHistoryEntities;
                  SourceContext.Database.CommandTimeout = 1200;
                  using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var DestContext = DestWrapper.MFTHistoryEntities;
                     DestContext.Database.CommandTimeout = 1200;
                     UpdateProgressMessage(0, RuleSetIdToMove);
                     var DelayedScanRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                     {
                        return await (from a in SourceContext.DelayedStateScans.AsNoTracking()
                                      join s in SourceContext.QueuedStateScans on a.StateScanId equals s.StateScanId
                                      where s.RuleSetId == RuleSetIdToMove
                                      select a).ToListAsync();
                     }, "DelayedScanRecords");
                     DestContext.DelayedStateScans.AddRange(DelayedScanRecords);
                     await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                  }
               }
               #endregion
               #region "Move QueuedArchiveThins records"
               // QueuedArchiveThins are copied one root path at a time, each with its own FileId
               // paging key starting from 0.
               foreach (var RootPathId in RootPathIdsForJob)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  m_BusyAction = string.Format("Copying QueuedArchiveThins records for {0}...", JobInfo.JobName);
                  long LastFileId = 0;
                  while (true)
                  {
                     if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                     {
                        return false;
                     }
                     using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                     {
                        var SourceContext = SourceWrapper.MFTHistoryEntities;
                        SourceContext.Database.CommandTimeout = 1200;
                        using (var DestWrapper = DestinationDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                        {
                           var DestContext = DestWrapper.MFTHistoryEntities;
                           DestContext.Database.CommandTimeout = 1200;
                           UpdateProgressMessage(0, JobInfo.RuleSetId);
                           // On the same server, one statement copies all rows of this root path,
                           // and the loop moves on to the next root path.
                           if (DestOnSourceServer == true)
                           {
                              var ColumnList = await SourceDatabase.cHistDB.SqlQueryAsync<string>(SourceContext, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'QueuedArchiveThins' AND TABLE_SCHEMA='dbo' ");
                              int InsertCount = await SourceDatabase.cHistDB.ExecuteSqlCommandAsync(SourceContext,
                                 string.Format("insert into {0}..QueuedArchiveThins ({1}) ", QuoteSqlName(DestinationDatabase.DatabaseName), string.Join(",", ColumnList.Select(c => QuoteSqlName(c))))
                                 + "select * from QueuedArchiveThins as a where a.RootPathId=@P0 ",
                                 RootPathId);
                              m_GroupCopiedQueuedArchiveThins += InsertCount;
                              m_TotalCopiedQueuedArchiveThins += InsertCount;
                              break;
                           }
                           var ThinRecords = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                           {
                              return await (from a in SourceContext.QueuedArchiveThins
                                            where a.FileId > LastFileId && a.RootPathId == RootPathId
                                            orderby a.FileId
                                            select a).AsNoTracking().Take(TakeValue).ToListAsync();
                           }, "ThinRecords");
                           if (ThinRecords.Count == 0)
                           {
                              break;
                           }
                           LastFileId = ThinRecords.Last().FileId;
                           DestContext.QueuedArchiveThins.AddRange(ThinRecords);
                           await DestinationDatabase.cHistDB.SaveChangesAsync(DestContext);
                           m_GroupCopiedQueuedArchiveThins += ThinRecords.Count;
                           m_TotalCopiedQueuedArchiveThins += ThinRecords.Count;
                           if (ThinRecords.Count < TakeValue)
                           {
                              break;
                           }
                        }
                     }
                  }
               }
               #endregion
            }
            // Commit step: the closure's rule sets and root groups get the destination's DbId in
            // one SaveChanges on the hub, which runs only after all the copies above have
            // succeeded.
            m_BusyAction = "Committing move of jobs...";
            UpdateProgressMessage(0, Guid.Empty);
            using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
            {
               var EntitiesContext = EntitiesWrapper.MFTEntities;
               var RuleSetsToUpdate = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from rs in EntitiesContext.RuleSets
                                where RuleSetsIdsToMove.Contains(rs.RuleSetId)
                                select rs).ToListAsync();
               }, "RuleSetsToUpdate");
               foreach (var rs in RuleSetsToUpdate)
               {
                  rs.DbId = DestinationDatabase.DbId;
               }
               var RootGroupList = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from rg in EntitiesContext.RootGroups
                                where RootGroupIdsToMove.Contains(rg.RootGroupId)
                                select rg).ToListAsync();
               }, "RootGroupList");
               foreach (var rg in RootGroupList)
               {
                  rg.DbId = DestinationDatabase.DbId;
               }
               await MFTDbUI.g_MFTDBHub.SaveChangesAsync(EntitiesContext);
            }
            // The self-referencing key is dropped before the source cleanup; errors go to
            // SPI_AssertErrAttach, and the cleanup goes ahead.
            try
            {
               using (var HistWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var HistContext = HistWrapper.MFTHistoryEntities;
                  await DestinationDatabase.cHistDB.ExecuteSqlCommandAsync(HistContext, "ALTER TABLE dbo.FileIdDefinitions DROP CONSTRAINT FK_FileIdDefinitions_FileIdDefinitions");
               }
            }
            catch (Exception Ex)
            {
               SPIBaseSource.SPI_AssertErrAttach(Ex);
            }
            // Source rows are deleted only after the hub points at the destination. If a cleanup
            // stops on cancel, the method still returns true, so the caller counts the closure's
            // jobs as moved.
            foreach (var RootGroupIdToMove in RootGroupIdsToMove)
            {
               if (await CleanupRootGroupAsync(RootGroupIdToMove, SourceDatabase.cHistDB, "Source") == false)
               {
                  return true;
               }
            }
            // Rule-set data is removed from the source per job; the return value of this cleanup
            // is not checked.
            foreach (var JobInfo in JobsToMove)
            {
               var RootPathIdsForJob = new List<Guid>();
               using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var EntitiesContext = EntitiesWrapper.MFTEntities;
                  RootPathIdsForJob = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from rp in EntitiesContext.RootPaths
                                   where rp.RuleSetId == JobInfo.RuleSetId
                                   select rp.RootPathId).ToListAsync();
                  }, "RootPathIdsForJob");
               }
               await CleanupRuleSetDataAsync(JobInfo.RuleSetId, JobInfo.JobName,
                  SourceDatabase.cHistDB, "Source", RootPathIdsForJob);
            }
            return true;
         }
         catch (Exception Ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(Ex);
            throw;
         }
         finally
         {
            // Runs on every exit, including cancel and exceptions, to add the FileIdDefinitions
            // self-reference back through DestinationDatabase.cHistDB; errors here go to
            // SPI_AssertErrAttach.
            if (DestinationDatabase != null)
            {
               try
               {
                  using (var SourceWrapper = SourceDatabase.cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                  {
                     var HistContext = SourceWrapper.MFTHistoryEntities;
                     await DestinationDatabase.cHistDB.ExecuteSqlCommandAsync(HistContext, "ALTER TABLE dbo.FileIdDefinitions ADD CONSTRAINT [FK_FileIdDefinitions_FileIdDefinitions] FOREIGN KEY([ParentFolderId]) REFERENCES [dbo].[FileIdDefinitions] ([FileId]) ");
                  }
               }
               catch (Exception Ex)
               {
                  SPIBaseSource.SPI_AssertErrAttach(Ex);
               }
            }
            // Clearing the progress text also empties m_BusyAction through the setter.
            BusyProgressMessage = "";
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Deletes one root group's rows from the given history database in the order
      /// QueuedFolderScans, RootCheckpoints, FileStates, FileIdDefinitions. Cancel and termination
      /// are checked only after the first two deletes, so once the FileStates delete starts, the
      /// FileIdDefinitions delete follows. Returns false when stopped; exceptions are rethrown
      /// after SPI_AssertErrAttach. DBDescription only labels the messages.
      /// </summary>
      private async Task<bool> CleanupRootGroupAsync(int RootGroupId, MFTDbHistoryLib.MFTDBHistory cHistDB, string DBDescription)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".CleanupRootGroupAsync " + DBDescription);
            using (var HistWrapper = cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
            {
               var HistContext = HistWrapper.MFTHistoryEntities;
               // Each delete removes the whole group in one statement, under a 3600-second timeout
               // instead of the 1200 used for copying.
               HistContext.Database.CommandTimeout = 3600;
               m_BusyAction = string.Format("Deleting QueuedFolderScans from {0} database for RootGroupId={1:n0}...", DBDescription, RootGroupId);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete QueuedFolderScans Where RootGroupId=@P0 ", RootGroupId);
               if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
               {
                  return false;
               }
               m_BusyAction = string.Format("Deleting RootCheckpoints from {0} database for RootGroupId={1:n0}...", DBDescription, RootGroupId);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete RootCheckpoints Where RootGroupId=@P0 ", RootGroupId);
               if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
               {
                  return false;
               }
               m_BusyAction = string.Format("Deleting FileStates from {0} database for RootGroupId={1:n0}...", DBDescription, RootGroupId);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete FileStates Where RootGroupId=@P0 ", RootGroupId);
               m_BusyAction = string.Format("Deleting FileIdDefinitions from {0} database for RootGroupId={1:n0}...", DBDescription, RootGroupId);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete FileIdDefinitions Where RootGroupId=@P0 ", RootGroupId);
            }
            return true;
         }
         catch (Exception Ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(Ex);
            throw;
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Deletes one rule set's rows in CompletedActions, QueuedActions, DelayedStateScans,
      /// QueuedStateScans and JobStatistics, then QueuedArchiveThins for each given root path id.
      /// Returns false when cancel or termination is seen at one of its checks; the deletes from
      /// DelayedStateScans through JobStatistics run with no check between them. It is called for
      /// the destination before copying and for the source after the hub is repointed.
      /// </summary>
      private async Task<bool> CleanupRuleSetDataAsync(Guid RuleSetId, string JobName,
         MFTDbHistoryLib.MFTDBHistory cHistDB, string DBDescription, List<Guid> RootPathIdsForJob)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".CleanupRuleSetDataAsync " + DBDescription);
            using (var HistWrapper = cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
            {
               var HistContext = HistWrapper.MFTHistoryEntities;
               HistContext.Database.CommandTimeout = 1200;
               #region "Cleanup QueuedActions, CompletedActions, QueuedStateScans, DelayedStateScans, JobStatistics, QueuedArchiveThins"
               m_BusyAction = string.Format("Deleting CompletedActions from {0} database for {1}...", DBDescription, JobName);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete CompletedActions Where RuleSetId=@P0 ", RuleSetId);
               if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
               {
                  return false;
               }
               m_BusyAction = string.Format("Deleting QueuedActions from {0} database for {1}...", DBDescription, JobName);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete QueuedActions Where RuleSetId=@P0 ", RuleSetId);
               if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
               {
                  return false;
               }
               // DelayedStateScans are found through their QueuedStateScans, so they go first.
               m_BusyAction = string.Format("Deleting DelayedStateScans from {0} database for {1}...", DBDescription, JobName);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext,
                  "Delete ds from DelayedStateScans as ds left join QueuedStateScans as qss on ds.StateScanId = qss.StateScanId Where qss.RuleSetId=@P0 ",
                  RuleSetId);
               m_BusyAction = string.Format("Deleting QueuedStateScans from {0} database for {1}...", DBDescription, JobName);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete QueuedStateScans Where RuleSetId=@P0 ", RuleSetId);
               m_BusyAction = string.Format("Deleting JobStatistics from {0} database for {1}...", DBDescription, JobName);
               UpdateProgressMessage(0, Guid.Empty);
               await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete JobStatistics Where RuleSetId=@P0 ", RuleSetId);
               if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
               {
                  return false;
               }
               // Archive thins are keyed by root path, so each of the job's root paths gets its
               // own delete; an empty list deletes none.
               foreach (var RootPathId in RootPathIdsForJob)
               {
                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }

                  if (m_BusyCancelRequested || cSPI.SPI_TerminateProgram)
                  {
                     return false;
                  }
                  m_BusyAction = string.Format("Deleting QueuedArchiveThins from {0} database for {1}...", DBDescription, JobName);
                  UpdateProgressMessage(0, Guid.Empty);
                  await cHistDB.ExecuteSqlCommandAsync(HistContext, "Delete QueuedArchiveThins Where RootPathId=@P0 ", RootPathId);
               }
               #endregion
            }
            return true;
         }
         catch (Exception Ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(Ex);
            throw;
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Stops the duration timer and ends TimerTask: the flag tells the loop to exit, and setting
      /// m_TimerWait ends the current one-second wait, so the Wait call below returns without
      /// waiting out a full second.
      /// </summary>
      private void Window_Closing(object sender, CancelEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".Window_Closing");
            m_FormIsClosing = true;
            m_BusyTimer.Stop();
            if (m_TimerTask != null)
            {
               m_TimerWait.Set();
               m_TimerTask.Wait();
               m_TimerTask = null;
            }
         }
         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Wakes about once a second and, while m_BusyTimer runs and has passed two seconds, writes
      /// the elapsed time to BusyElapsedMessage, so busy periods under two seconds show no
      /// duration. Leaves the loop when the program terminates or the window closes.
      /// </summary>
      private void TimerTask()
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".TimerTask");
            while (cSPI.SPI_TerminateProgram == false && m_FormIsClosing == false)
            {
               // Returns after one second, or at once when Window_Closing has set the event.
               m_TimerWait.WaitOne(1000);
               if (m_BusyTimer.IsRunning)
               {
                  if (m_BusyTimer.Elapsed.TotalSeconds >= 2)
                  {
                     BusyElapsedMessage = "Duration: " + LandaRia.SPIBase.TimeSpanDisplayShort(m_BusyTimer.Elapsed);
                  }
               }
            }
         }
         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }

      // These are used extensively so the have been made private class variables for quicker access.
      bool m_BusyCancelRequested = false;
      /// <summary>
      /// Rebuilds BusyProgressMessage from m_BusyAction, the job counts and the eight total pairs.
      /// A nonzero RootGroupId adds per-group lines for the three file tables, and a RuleSetId
      /// other than Guid.Empty adds per-job lines for the other five. Each narrow line appears only
      /// while its copied count is above zero and differs from its source count. Example: 1,500 of
      /// 4,000 FileState rows for group 12 shows a group line, and at 4,000 of 4,000 the line
      /// disappears.
      /// </summary>
      private void UpdateProgressMessage(int RootGroupId, Guid RuleSetId)
      {
         var sb = new StringBuilder(4096);
         if(string.IsNullOrEmpty(m_BusyAction) == false)
         {
            sb.Append(m_BusyAction);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
         }
         sb.AppendFormat("Completed copying {0:n0} of {1:n0} jobs", m_NumJobsMoved, m_NumJobsToMove);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} FileIdDefinition records", m_TotalCopiedFileIdDefinitions, m_TotalSourceFileIdDefinitions);
         if(RootGroupId != 0 && (m_GroupCopiedFileIdDefinitions > 0 && m_GroupCopiedFileIdDefinitions != m_GroupSourceFileIdDefinitions))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} FileIdDefinition records for Group {2:n0}", m_GroupCopiedFileIdDefinitions, m_GroupSourceFileIdDefinitions, RootGroupId);
         }
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} FileState records", m_TotalCopiedFileStates, m_TotalSourceFileStates);
         if (RootGroupId != 0 && (m_GroupCopiedFileStates > 0 && m_GroupCopiedFileStates != m_GroupSourceFileStates))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} FileState records for Group {2:n0}", m_GroupCopiedFileStates, m_GroupSourceFileStates, RootGroupId);
         }
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedFolderScan records", m_TotalCopiedQueuedFolderScans, m_TotalSourceQueuedFolderScans);
         if (RootGroupId != 0 && (m_GroupCopiedQueuedFolderScans > 0 && m_GroupCopiedQueuedFolderScans != m_GroupSourceQueuedFolderScans))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedFolderScan records for Group {2:n0}", m_GroupCopiedQueuedFolderScans, m_GroupSourceQueuedFolderScans, RootGroupId);
         }
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} CompletedAction records", m_TotalCopiedCompletedActions, m_TotalSourceCompletedActions);
         if (RuleSetId != Guid.Empty && (m_GroupCopiedCompletedActions > 0 && m_GroupCopiedCompletedActions != m_GroupSourceCompletedActions))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} CompletedAction records for job", m_GroupCopiedCompletedActions, m_GroupSourceCompletedActions);
         }
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} JobStatistic records", m_TotalCopiedJobStatistics, m_TotalSourceJobStatistics);
         if (RuleSetId != Guid.Empty && (m_GroupCopiedJobStatistics > 0 && m_GroupCopiedJobStatistics != m_GroupSourceJobStatistics))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} JobStatistic records for job", m_GroupCopiedJobStatistics, m_GroupSourceJobStatistics);
         }
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedAction records", m_TotalCopiedQueuedActions, m_TotalSourceQueuedActions);
         if (RuleSetId != Guid.Empty && (m_GroupCopiedQueuedActions > 0 && m_GroupCopiedQueuedActions != m_GroupSourceQueuedActions))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedAction records for job", m_GroupCopiedQueuedActions, m_GroupSourceQueuedActions);
         }
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedStateScan records", m_TotalCopiedQueuedStateScans, m_TotalSourceQueuedStateScans);
         if (RuleSetId != Guid.Empty && (m_GroupCopiedQueuedStateScans > 0 && m_GroupCopiedQueuedStateScans != m_GroupSourceQueuedStateScans))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedStateScan records for job", m_GroupCopiedQueuedStateScans, m_GroupSourceQueuedStateScans);
         }
         sb.Append(Environment.NewLine);
         sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedArchiveThin records", m_TotalCopiedQueuedArchiveThins, m_TotalSourceQueuedArchiveThins);
         if (RuleSetId != Guid.Empty && (m_GroupCopiedQueuedArchiveThins > 0 && m_GroupCopiedQueuedArchiveThins != m_GroupSourceQueuedArchiveThins))
         {
            sb.Append(Environment.NewLine);
            sb.AppendFormat("Copied {0:n0} of {1:n0} QueuedArchiveThin records for job", m_GroupCopiedQueuedArchiveThins, m_GroupSourceQueuedArchiveThins);
         }
         BusyProgressMessage = sb.ToString();
      }

      /// <summary>
      /// Removes the hub's reference to the selected history database after several guards: a row
      /// must be selected, DbId 0 is refused as the hub's own entry, any listed job blocks the
      /// removal, and the user must confirm. Zero affected rows is reported as a failure and leaves
      /// the window open; success closes it with DialogResult true.
      /// </summary>
      private async void cmdRemoveHistoryDatabase_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".cmdRemoveHistoryDatabase_Click");
            #region "Delete History Database Reference"
            var DBItem = (HistoryDBListItem)gridDatabases.SelectedItem;
            if (DBItem == null)
            {
               MFTDbUI.g_WPFThemes.DisplayAlert("You must select the History database to remove. ");
               return;
            }
            if (DBItem.DbId == 0)
            {
               MFTDbUI.g_WPFThemes.DisplayAlert("You cannot remove the Hub database. ");
               return;
            }
            if (DBItem.JobsList.Count > 0)
            {
               MFTDbUI.g_WPFThemes.DisplayAlert("Your selected database contains jobs and cannot be removed. ");
               return;
            }
            if (MFTDbUI.g_WPFThemes.DisplayConfirm(string.Format("Do you want to remove the History database {0}? ", DBItem.DisplayName) + Environment.NewLine +
               "If you continue, the database will no longer be referenced by your Hub and cannot be added back. " +
               "This process does not delete the database, it only removes a reference to the database. ") == false)
            {
               return;
            }
            using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
            {
               var EntitiesContext = EntitiesWrapper.MFTEntities;
               // ExecuteSqlCommandAsync returns the affected row count; 0 means no
               // HistoryDatabases row had that DbId.
               if (await MFTDbUI.g_MFTDBHub.ExecuteSqlCommandAsync(EntitiesContext, "Delete HistoryDatabases Where DbId=@P0 ", DBItem.DbId) == 0)
               {
                  MFTDbUI.g_WPFThemes.DisplayAlert(string.Format("The attempt to release the {0} database failed. ", DBItem.DisplayName));
                  return;
               }
            }
            MFTDbUI.g_WPFThemes.DisplayAlert(string.Format("The {0} database has been removed from your Hub. ", DBItem.DisplayName));
            DialogResult = true;
            Close();
            #endregion
         }
         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }
      #region "Other Window and Tab Control Procedures"
      /// <summary>
      /// Only raises m_BusyCancelRequested; the copy and cleanup loops poll it between steps, so
      /// the SQL statement or batch under way finishes before the move stops.
      /// </summary>
      private void btnBusyCancel_Click(object sender, RoutedEventArgs e)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".btnBusyCancel_Click");
            m_BusyCancelRequested = true;
         }
         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }
      #endregion
      #region "Commands"
      /// <summary>
      /// Opens this window's help topic through MFTDbUI.DisplayHelpTopic.
      /// </summary>
      private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
      {
         MFTDbUI.DisplayHelpTopic("1081");
      }
      #endregion
      #region "RootGroup Validation"
      /// <summary>
      /// One hub root path joined with its root group's DbId, as loaded by ValidateRootPathGroups.
      /// RootPathUpper is recomputed on each read for case-insensitive prefix tests and throws if
      /// RootPath is null.
      /// </summary>
      private class RootQueryItem
      {
         public Guid RootPathId { get; set; }
         public Int64 RootFileId { get; set; }
         public int VolumeId { get; set; }
         public string RootPath { get; set; }
         public string RootPathUpper
         {
            get
            {
               return RootPath.ToUpperInvariant();
            }
         }
         public int RootGroupId { get; set; }
         public int DbId { get; set; }
      }

      /// <summary>
      /// Repairs root-path grouping before any move. It first replaces, in the hub, roots that
      /// carry FileId -1 but a positive group, and roots whose group also holds a root on an
      /// unrelated path. It then takes each remaining top-level root, one with no other root on its
      /// volume as a path prefix, and walks its folder chain in the owning history database through
      /// ValidateRootParents, saving group changes per root. Any exception returns false.
      /// </summary>
      private async Task<bool> ValidateRootPathGroups()
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".ValidateRootPathGroups");
            List<RootQueryItem> RootPathList;
            using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
            {
               var EntitiesContext = EntitiesWrapper.MFTEntities;
               var AllRoots = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  // Roots with an empty id, or with bit 1 of Flags set, are left out of all the
                  // checks here.
                  return await (from rp in EntitiesContext.RootPaths
                                where rp.RootPathId != Guid.Empty && (rp.Flags & 1) == 0
                                select rp).ToListAsync();
               }, "AllRoots");
               foreach (var ExistingRoot in AllRoots)
               {
                  // Roots already marked with FileId -1 are replaced only while they still hold a
                  // positive group; ReplaceRootPathAsync gives its replacements group -1, so they
                  // are not replaced again.
                  if (ExistingRoot.FileId == -1)
                  {
                     if (ExistingRoot.RootGroupId > 0)
                     {
                        await ReplaceRootPathAsync(ExistingRoot, EntitiesContext);
                     }
                  }
                  else
                  {
                     var ExistingPathUpper = ExistingRoot.Path.ToUpperInvariant();
                     // True when the same positive group holds another active root whose path
                     // neither starts with this path nor is the start of it. Example: C:\Data and
                     // C:\Data\Sub in one group are nested and kept, while C:\Data and D:\Logs in
                     // one group lead to a replacement.
                     var DeleteRoot = AllRoots.Where(rp => rp.RootPathId != ExistingRoot.RootPathId &&
                        rp.RootGroupId == ExistingRoot.RootGroupId && rp.FileId != -1 && rp.RootGroupId > 0 &&
                        (rp.Flags & 1) == 0 &&
                        rp.Path.ToUpperInvariant().StartsWith(ExistingPathUpper) == false && ExistingPathUpper.StartsWith(rp.Path.ToUpperInvariant()) == false).Select(rp => true).FirstOrDefault();
                     if (DeleteRoot)
                     {
                        await ReplaceRootPathAsync(ExistingRoot, EntitiesContext);
                     }
                  }
               }
               // Reloaded from the database after the replacements, limited to roots with a real
               // FileId and a positive group, and ordered by DbId so that consecutive items mostly
               // share one history database.
               RootPathList = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from rp in EntitiesContext.RootPaths
                                join rg in EntitiesContext.RootGroups
                                on rp.RootGroupId equals rg.RootGroupId
                                where rp.RootPathId != Guid.Empty && rp.FileId != -1 && rp.RootGroupId > 0 && (rp.Flags & 1) == 0
                                orderby rg.DbId
                                select new RootQueryItem()
                                {
                                   RootPathId = rp.RootPathId,
                                   RootFileId = rp.FileId,
                                   RootPath = rp.Path,
                                   RootGroupId = rp.RootGroupId,
                                   VolumeId = rp.VolumeId,
                                   DbId = rg.DbId
                                }).ToListAsync();
               }, "RootPathList");
            }
            // Isolate problem roots
            var ProblemRoots = new List<RootQueryItem>();
            foreach (var root in RootPathList)
            {
               // A root counts as a problem when its FileId is nonzero and no other root on the
               // same volume has a path that is a strict prefix of its own. Example: on one
               // volume, C:\DATA and C:\DATA\SUB make C:\DATA a problem root, while SUB has
               // C:\DATA above it and is skipped.
               if (root.RootFileId != 0)
               {
                  var Parents = RootPathList.Where(rp => rp.VolumeId == root.VolumeId && root.RootPathUpper.StartsWith(rp.RootPathUpper) && rp.RootPathUpper != root.RootPathUpper && rp.RootPathId != root.RootPathId).Select(rp => true).FirstOrDefault();
                  if (Parents == false)
                  {
                     ProblemRoots.Add(root);
                  }
               }
            }
            MFTDbHistoryLib.MFTDBHistory cHistDB = null;
            foreach (var RootItem in ProblemRoots)
            {
               // The history database handle is looked up only when DbId changes; if no listed
               // database has that DbId, it stays null, the next call throws, and the catch turns
               // that into false.
               if (cHistDB == null || cHistDB.DbId != RootItem.DbId)
               {
                  cHistDB = HistoryDBList.Where(d => d.DbId == RootItem.DbId).Select(d => d.cHistDB).FirstOrDefault();
               }
               MFTDbHistoryLib.FileIdDefinition FileToProcess;
               using (var HistWrapper = cHistDB.CreateMFTHistoryEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var HistContext = HistWrapper.MFTHistoryEntities;
                  FileToProcess = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from fd in HistContext.FileIdDefinitions where fd.FileId == RootItem.RootFileId select fd).FirstOrDefaultAsync();
                  }, "FileIdToProcess");
                  // A root whose FileId is missing from its history database raises an
                  // SPIException, which also ends as false.
                  if(FileToProcess == null)
                  {
                     throw new LandaRia.SPIException(cSPI, null, 0, string.Format("FileId={0:n0} for RootPath={1} was not found. ", RootItem.RootFileId, RootItem.RootPathId),
                        LandaRia.SPIBase.EventSeverity.Error, LandaRia.SPIBase.EventCategory.Database, "");
                  }
                  if (await ValidateRootParents(FileToProcess, HistContext, RootItem) == false)
                  {
                     return false;
                  }
                  // Group changes made during the walk are tracked in HistContext and saved here
                  // once per root.
                  await cHistDB.SaveChangesAsync(HistContext);
               }
            }
            return true;
         }
         catch (Exception Ex)
         {
            MFTDbUI.g_WPFThemes.DebugNotify(Ex, this);
            return false;
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }

      /// <summary>
      /// Walks up one file's ParentFolderId chain recursively, one level per call. A parent with
      /// RootGroupId 0 is claimed for the root's group, together with its FileStates, and the walk
      /// goes on. A parent in the same group continues the walk unchanged. A missing parent, or one
      /// in another group, gets the hub root replaced and ends the walk with true. Example: file
      /// 500 goes to parent 40 (group 0, becomes group 7), then to parent 5 (group 7), then stops
      /// at ParentFolderId 0.
      /// </summary>
      private async Task<bool> ValidateRootParents(MFTDbHistoryLib.FileIdDefinition FileToProcess,
         MFTDbHistoryLib.MFTHistoryEntities HistContext, RootQueryItem RootQueryItem)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".ValidateRootParents");
            // The top of the chain has no parent, shown as null or 0.
            if (FileToProcess.ParentFolderId == null || FileToProcess.ParentFolderId == 0)
            {
               return true;
            }
            if (cSPI.cSPILog.LogIsActive)
            {
               cSPI.cSPILog.InsertMsg(string.Format("Examining RootGroupId={0:n0}, FileId={1:n0}, ParentFolderId={2:n0}, FullPath={3}",
                  RootQueryItem.RootGroupId, FileToProcess.FileId, FileToProcess.ParentFolderId.GetValueOrDefault(), FileToProcess.FullPath));
            }
            MFTDbHistoryLib.FileIdDefinition NextFileToProcess = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
            {
               return await (from fd in HistContext.FileIdDefinitions
                             where fd.FileId == FileToProcess.ParentFolderId
                             select fd).FirstOrDefaultAsync();
            }, "NextFileToProcess");
            if (NextFileToProcess != null && NextFileToProcess.RootGroupId == 0)
            {
               NextFileToProcess.RootGroupId = RootQueryItem.RootGroupId;
               var AffectedFileStates = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
               {
                  return await (from fd in HistContext.FileStates
                                where fd.FileId == FileToProcess.ParentFolderId
                                select fd).ToListAsync();
               }, "AffectedFileStates");
               foreach (var FileState in AffectedFileStates)
               {
                  FileState.RootGroupId = RootQueryItem.RootGroupId;
               }
            }
            else if (NextFileToProcess == null || NextFileToProcess.RootGroupId != RootQueryItem.RootGroupId)
            {
               // This is a parent from a different root so this root must be replaced.
               using (var EntitiesWrapper = MFTDbUI.g_MFTDBHub.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
               {
                  var EntitiesContext = EntitiesWrapper.MFTEntities;
                  var ExistingRoot = await WelreRix.EntityHelper.ExecuteLinqQueryAsync(async () =>
                  {
                     return await (from rpr in EntitiesContext.RootPaths
                                   where rpr.RootPathId == RootQueryItem.RootPathId
                                   select rpr).FirstOrDefaultAsync();
                  }, "ExistingRoot");
                  // If the root is gone from the hub, the walk ends with true, logging the id when
                  // the log is active.
                  if (ExistingRoot == null)
                  {
                     if (cSPI.cSPILog.LogIsActive)
                     {
                        cSPI.cSPILog.InsertMsg(string.Format("RootPathId={0} was not found. ", RootQueryItem.RootPathId));
                     }
                     return true;
                  }
                  // The item's RootPathId is updated to the id of the replacement returned by
                  // ReplaceRootPathAsync.
                  RootQueryItem.RootPathId = await ReplaceRootPathAsync(ExistingRoot, EntitiesContext);
               }
               return true;
            }
            if (await ValidateRootParents(NextFileToProcess, HistContext, RootQueryItem) == false)
            {
               return false;
            }
            return true;
         }
         catch (Exception Ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(Ex);
            throw;
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }
      /// <summary>
      /// Swaps a hub root path for a copy with a new id. The copy keeps the settings but gets
      /// FileId -1, RootGroupId -1, the current UTC time as AlterDate, and 256 ORed into Flags. The
      /// new row is saved first and RulePaths are repointed from the old id to it; then the old row
      /// gets 4194304 ORed into Flags and is removed in a second save. Roots with RootGroupId 0 or
      /// below are left alone, and their own id is returned.
      /// </summary>
      private async Task<Guid> ReplaceRootPathAsync(MFTDbHubLib.RootPath ExistingRoot, MFTDbHubLib.MftEntities EntitiesContext)
      {
         int RoutineIdx = 0;
         try
         {
            RoutineIdx = cSPI.SPIEnter(ModuleName + ".ReplaceRootPathAsync");
            if (ExistingRoot.RootGroupId <= 0)
            {
               return ExistingRoot.RootPathId;
            }
            var NewRootPath = new MFTDbHubLib.RootPath()
            {
               AlterDate = DateTime.UtcNow,
               AlterHubId = ExistingRoot.AlterHubId,
               AlterUser = ExistingRoot.AlterUser,
               AltRootPath = ExistingRoot.AltRootPath,
               BackupRetention = ExistingRoot.BackupRetention,
               BackupRootPathId = ExistingRoot.BackupRootPathId,
               FileId = -1,
               Flags = ExistingRoot.Flags | 256,
               FtpProfileId = ExistingRoot.FtpProfileId,
               FtpRegister1 = ExistingRoot.FtpRegister1,
               FtpRegister2 = ExistingRoot.FtpRegister2,
               IntervalSetId = ExistingRoot.IntervalSetId,
               IsBackupRoot = ExistingRoot.IsBackupRoot,
               IsDestination = ExistingRoot.IsDestination,
               IsEnabled = ExistingRoot.IsEnabled,
               IsSource = ExistingRoot.IsSource,
               LastBackupPurgeDate = ExistingRoot.LastBackupPurgeDate,
               LastRootScanDate = ExistingRoot.LastRootScanDate,
               LastRootScanDuration = ExistingRoot.LastRootScanDuration,
               LastRootScanNumFiles = ExistingRoot.LastRootScanNumFiles,
               LastRootScanNumFolders = ExistingRoot.LastRootScanNumFolders,
               LastStopped = ExistingRoot.LastStopped,
               Path = ExistingRoot.Path,
               PriorityAdjust = ExistingRoot.PriorityAdjust,
               RootGroupId = -1,
               RootPathId = Guid.NewGuid(),
               RootPathIdx = ExistingRoot.RootPathIdx,
               RuleSetId = ExistingRoot.RuleSetId,
               SchedHubId = ExistingRoot.SchedHubId,
               ScheduleId = ExistingRoot.ScheduleId,
               StorageType = ExistingRoot.StorageType,
               VolumeId = ExistingRoot.VolumeId
            };
            if (cSPI.cSPILog.LogIsActive)
            {
               cSPI.cSPILog.InsertMsg(string.Format("Deleting RootPathId={0}, RootGroupId={1:n0}, Adding RootPathId={2}, Path={3}",
                  ExistingRoot.RootPathId, ExistingRoot.RootGroupId, NewRootPath.RootPathId, NewRootPath.Path));
            }
            EntitiesContext.RootPaths.Add(NewRootPath);
            await MFTDbUI.g_MFTDBHub.SaveChangesAsync(EntitiesContext);
            // RulePaths are repointed only after the new row has been saved, so the id they
            // receive already exists in RootPaths.
            await MFTDbUI.g_MFTDBHub.ExecuteSqlCommandAsync(EntitiesContext, "Update RulePaths Set RootPathId=@P0 Where RootPathId=@P1 ", NewRootPath.RootPathId, ExistingRoot.RootPathId);
            ExistingRoot.Flags |= 4194304;
            EntitiesContext.RootPaths.Remove(ExistingRoot);
            await MFTDbUI.g_MFTDBHub.SaveChangesAsync(EntitiesContext);
            return NewRootPath.RootPathId;
         }
         catch (Exception Ex)
         {
            SPIBaseSource.SPI_AssertErrAttach(Ex);
            throw;
         }
         finally
         {
            cSPI.SPIExit(RoutineIdx);
         }
      }
      #endregion

   }
}
