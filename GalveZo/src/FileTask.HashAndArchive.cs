/*
 * Hashes a file's copies at every pending destination, checks a path's file against the time, size
 * and attributes saved when it was opened, and finds a free numbered archive name on local disk,
 * Azure Blob or Amazon S3 storage. CalculateFileHash runs remote hash requests and local hash jobs
 * as parallel tasks, waits for both groups while polling CancelAction, and writes each outcome
 * back into m_TaskRequest.ActionPaths. CancelActions runs from another thread and sets
 * CancelAction, which those wait loops check. It then stops the background tasks and sends a
 * cancel for each queued remote copy.
 */
using MELRADEXCloudServices;
using JalmeDor;
using VelvaTec;
using LandaRia;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static SPIBaseSource;

namespace GalveZo
{
  internal partial class FileTask : IDisposable
  {
    /// <summary>
    /// Starts all remote and local hash jobs before waiting on any of them, so they run at once,
    /// and returns true only if no destination failed, was abandoned or was left waiting on its
    /// agent.
    /// </summary>
    private bool CalculateFileHash()
    {
      SPIFileUtility FileUtility;
      int RtnCode = 0;
      // RemoteTaskList and LocalTaskList are processed by index later, so each task list's order
      // must match the collection it was built from.
      List<Task<FileTaskRequest>> RemoteTaskList = new List<Task<FileTaskRequest>>();
      List<Task<bool>> LocalTaskList = new List<Task<bool>>();
      List<ActionPath> LocalListActDest = new List<ActionPath>();
      // Each local destination gets its own SPIFileUtility, keyed by FileIOGuid, because its hash
      // and error code are read back after its task ends; a duplicate guid makes Add throw, and
      // the outer catch then returns false.
      Dictionary<Guid, SPIFileUtility> FileUtilityByGuid = new Dictionary<Guid, SPIFileUtility>();
      bool Failed = false;
      try
      {
        cSPI.LogTaskId = m_TaskRequest.JobDisplayId;
        RtnCode = cSPI.SPIEnter(ModuleName + ".CalculateFileHash", SPIBase.EnterExitTraceLevels.Detailed);
        #region Init FileCopyStatus Class
        // The status object is built only once, under its lock, so a later call reuses the
        // existing start time and byte count.
        lock (m_LockFileCopyStatus)
        {
          if (m_FileCopyStatus == null)
          {
            m_FileCopyStatus = new FileActionStatus();
            m_FileCopyStatus.BytesCopied = 0;
            List<string> DestRoots = new List<string>();
            // Null entries are skipped; only pending non-source paths are listed as destination
            // roots, each formatted as "[server]root".
            foreach (ActionPath DstAct in m_TaskRequest.ActionPaths.Where(ap => ap != null))
            {
              if ((!DstAct.IsSourcePath)&&(DstAct.ActionResult == ActionPath.ActionResults.Pending))
              {
                DestRoots.Add(string.Format("[{0}]{1}", DstAct.ComServerName, DstAct.RootPath));
              }
            }
            m_FileCopyStatus.DestRoots = DestRoots.ToArray();
            m_FileCopyStatus.FileAction = m_TaskRequest.FileAction;
            m_FileCopyStatus.FileName = m_TaskRequest.PrimaryFileName;
            // Size and source root come from the entry at SourcePathIdx, so that index must point
            // at a non-null path.
            m_FileCopyStatus.FileSize = m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx].SuperOpenParams.CurFileSize;
            m_FileCopyStatus.SourceRoot = string.Format("[{0}]{1}", m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx].ComServerName, m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx].RootPath);
            m_FileCopyStatus.StartTime = DateTime.UtcNow;
            m_FileCopyStatus.SubFolder = m_TaskRequest.Subfolder;
          }
        }
        #endregion
        // Set Copy Remote Request FileAction
        FileUtility = new SPIFileUtility();
        // A single SPIFileUtility instance is assigned to every remote request in the loop below.
        FileUtility.Request = (SPIFileUtility.SPI_File_Utility_Req.CalculateHashForName);
        FileUtility.Flags = (SPIFileUtility.SPI_File_Utility_Flags.MELRADEX_FileUtil_Calc_Hash_Forcefully);
        foreach (FileTaskRequest RemoteRequest in m_CopyRemoteDests.Values)
        {
          // RemoteCalcHashOnly makes each remote request hash its destination only; a fresh
          // RequestId follows so the request is sent under a new id.
          RemoteRequest.FileAction = FileTaskRequest.ActionRequests.RemoteCalcHashOnly;
          RemoteRequest.FileUtility = FileUtility;
          // Set UNC paths to local host name
          PrepDestinationRequest(RemoteRequest);
          // Assign new requestid
          RemoteRequest.RequestId = Guid.NewGuid();
          // Marks a remote exchange as in progress; the finally block clears it on every exit,
          // including the early returns on cancel.
          m_RemoteRequestIsBusy = true;
          // The log id is copied to a local first, so the task running on another thread logs
          // under this request's job id.
          string LocalLogTaskid = RemoteRequest.JobDisplayId;
          Task<FileTaskRequest> RTask = cSPI.StartNewTaskWithResult(() =>
                                                                           {
                                                                             cSPI.LogTaskId = LocalLogTaskid;

                                                                             //*******************************************************************************
                                                                             return FileIOGlobals.g_cFileIOService.SendRequestToRemotes(RemoteRequest, m_ParentSourceId, m_ParentSourceAgent);
                                                                             //*******************************************************************************

                                                                           }, TaskCreationOptions.LongRunning);
          //*******************************************************************************
          if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Starting TaskId={0} for SendRequestToRemotes for RequestId={1}, FileAction={2}", RTask.Id, RemoteRequest.RequestId, RemoteRequest.FileAction));
          // RemoteTaskList takes its tasks in the order m_CopyRemoteDests.Values is enumerated,
          // which the remote results loop relies on later.
          RemoteTaskList.Add(RTask);
        }
        // Local destinations are hashed only when a local copy request exists; otherwise only
        // remote tasks are waited on.
        if (m_CopyLocalDest != null)
        {
          foreach (ActionPath ActDest in m_CopyLocalDest.ActionPaths.Where(ap => ap != null))
          {
            // Only pending destinations are hashed; paths that already succeeded or failed keep
            // their result.
            if (ActDest.ActionResult == ActionPath.ActionResults.Pending)
            {
              FileIOItem DestFileIo = null;
              using (m_LockCopyLocalFileIOItems.CreateReadLock())
              {
                // A destination without a FileIOItem is marked Failure and skipped, while the
                // remaining destinations are still hashed.
                if (!m_CopyLocalFileIOItems.TryGetValue(ActDest.FileIOGuid, out DestFileIo))
                {
                  if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(string.Format("FileIOItem {0} not found for path {1}", ActDest.FileIOGuid, FullPath(ActDest)));
                  InvalidateFileCopy(ActDest, "", new SPIException(cSPI, null, 0, "FileIOItem not found.", SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Process_Other, ""));
                  ActDest.ActionResult = ActionPath.ActionResults.Failure;
                  Failed = true;
                  continue;
                }
              }
              DestFileIo.TraceLogId = m_CopyLocalDest.JobDisplayId;
              // Set Copy local Request FileAction
              FileUtility = new SPIFileUtility();
              FileUtility.Request = (SPIFileUtility.SPI_File_Utility_Req.CalculateHashForName);
              FileUtility.Flags = (SPIFileUtility.SPI_File_Utility_Flags.MELRADEX_FileUtil_Calc_Hash_Forcefully);
              // The utility is stored under the item's own FileIOGuid, which for a found item is
              // the key it was looked up by, so the result loop can fetch it with
              // LocalDest.FileIOGuid.
              FileUtilityByGuid.Add(DestFileIo.FileIOGuid, FileUtility);
              // The utility and the copy stats are copied to locals so each task's closure keeps
              // its own objects after FileUtility is reassigned on the next pass.
              SPIFileUtility DestFileUtility = FileUtility;
              CopyStats LocalCopyStats = ActDest.CopyStats;
              Task<bool> LTask = cSPI.StartNewTaskWithResult(() =>
                {
                  cSPI.LogTaskId = m_CopyLocalDest.JobDisplayId;
                  //*******************************************************************************
                  return DestFileIo.ExecuteFileUtility(DestFileUtility, LocalCopyStats, m_HashProvider, FileCopyStatus);
                  //*******************************************************************************
                }, TaskCreationOptions.None);
              if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Starting TaskId={0} for ExecuteFileUtility. Request={1} ", LTask.Id, FileUtility.Request));
              LocalTaskList.Add(LTask);
              // LocalListActDest is filled in step with LocalTaskList, so index i in one list
              // matches index i in the other.
              LocalListActDest.Add(ActDest);
            }
          }
        }
        if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("RemoteTaskList.Count={0:n0}, LocalTaskList.Count={1:n0}", RemoteTaskList.Count, LocalTaskList.Count));
        #region Process Localcopy
        if (LocalTaskList.Count > 0)
        {
          // Waits in five-second slices. Between slices it keeps the highest RetransmitsPerSecond
          // seen in the status object and returns false as soon as CancelAction is set.
          while (!Task.WaitAll(LocalTaskList.ToArray(), TimeSpan.FromSeconds(5)))
          {
            lock (m_LockFileCopyStatus)
            {
              if (m_FileCopyStatus != null)
              {
                if (FileIOGlobals.g_cFileIOService.ServiceSet.RetransmitsPerSecond > m_FileCopyStatus.RetransmitsPerSec)
                {
                  m_FileCopyStatus.RetransmitsPerSec = FileIOGlobals.g_cFileIOService.ServiceSet.RetransmitsPerSecond;
                }
              }
            }
            if (CancelAction) return false;
          }
          // The counter i pairs each task with its destination in LocalListActDest.
          int i = -1;
          foreach (var LocalCopyTask in LocalTaskList)
          {
            i++;
            // The item is read under the write lock; indexing the dictionary throws if the guid
            // was removed meanwhile, which the outer catch turns into a false result.
            ActionPath LocalDest = LocalListActDest[i];
            FileIOItem LocalDestFileIO = null;
            using (m_LockCopyLocalFileIOItems.CreateWriteLock())
            {
              LocalDestFileIO = m_CopyLocalFileIOItems[LocalDest.FileIOGuid];
            }
            FileUtility = FileUtilityByGuid[LocalDest.FileIOGuid];
            // Task completion messages
            if (!LocalCopyTask.IsCompleted)
            {
              InvalidateFileCopy(LocalDest, "", new SPIException(cSPI, null, 0, string.Format(SPI_Msg(4964), LocalDest.ComServerName), SPIBase.EventSeverity.Error, SPIBase.EventCategory.Process_Other, ""));
              m_TaskRequest.ActionPaths[LocalDest.IdxPath] = LocalDest;
              Failed = true;
            }
            else if (!LocalCopyTask.Result)
            {
              // A false result raises a path event only for error codes other than 0 and 38; for
              // code 996, or when an exception is already recorded, no new error is attached
              // first.
              if ((FileUtility.ErrorCode != 0) && (FileUtility.ErrorCode != 38))
              {
                if (FileUtility.ErrorCode != 996 && LocalDestFileIO.LastMELRADEXException == null)
                {
                  cSPI.SPI_ErrAttach(0, "", false, LocalDestFileIO.LastError, false, SPIBase.EventSeverity.NA, SPIBase.EventCategory.NA, null, "");
                  LocalDestFileIO.LastMELRADEXException = cSPI.SPIErr_LastException;
                }
                CreatePathEvent(LocalDest, SPIBase.EventSeverity.Error, SPIBase.EventCategory.Process_Other, "", LocalDestFileIO.LastMELRADEXException, int.MinValue);
              }
              // Every false local result becomes Abandoned, whether or not an event was raised,
              // and the path is written back at its IdxPath.
              LocalDest.ActionResult = ActionPath.ActionResults.Abandoned;
              m_TaskRequest.ActionPaths[LocalDest.IdxPath] = LocalDest;
              Failed = true;
            }
            else
            {
              // On success the hash and provider go into the request's own path entry, and the
              // local destination gets a clone so the two do not share one CopyStats object.
              ActionPath ActPathToUpdate = m_TaskRequest.ActionPaths[LocalDest.IdxPath];
              ActPathToUpdate.ActionResult = ActionPath.ActionResults.Success;
              if (ActPathToUpdate.CopyStats == null) ActPathToUpdate.CopyStats = new CopyStats();
              ActPathToUpdate.CopyStats.HashValue = FileUtility.HashValue;
              ActPathToUpdate.CopyStats.HashProvider = (int)m_HashProvider;
              LocalDest.CopyStats = ActPathToUpdate.CopyStats.Clone();
            }
          }
        }
         #endregion
        #region Process Remote Requests (Copy)
        if (RemoteTaskList.Count > 0)
        {
          if (CancelAction) return false;
          // Remote hashing is awaited in two-minute slices, again returning false once
          // CancelAction is set.
          while (!Task.WaitAll(RemoteTaskList.ToArray(), TimeSpan.FromMinutes(2)))
          {
            if (CancelAction) return false;
          }
          // ElementAt(i) takes the request that produced task i, which holds only while
          // m_CopyRemoteDests enumerates in the same order as when the tasks were created.
          int i = -1;
          foreach (var RemoteCopy in RemoteTaskList)
          {
            i++;
            // Check for a apparent incomplete task, can only happen with a FTP page load exception
            if (!RemoteCopy.IsCompleted)
            {
              // For an unfinished remote task, each pending non-source path of its request is set
              // to WaitingOnAgent with an error event.
              foreach (ActionPath ActPath in m_CopyRemoteDests.Values.ElementAt(i).ActionPaths.Where(ap => ap != null))
              {
                /* SKIP Source Path */
                if (ActPath.IsSourcePath)
                {
                  continue;
                }
                if (ActPath.ActionResult == ActionPath.ActionResults.Pending)
                {
                  CreatePathEvent(ActPath, SPIBase.EventSeverity.Error, SPIBase.EventCategory.Process_Copy, string.Format(SPI_Msg(4998), ActPath.ComServerName), null);
                  ActPath.ActionResult = ActionPath.ActionResults.WaitingOnAgent;
                  m_TaskRequest.ActionPaths[ActPath.IdxPath] = ActPath;
                  Failed = true;
                }
              }
              continue;
            }
            // A finished remote task hands back its request, whose path results are merged into
            // m_TaskRequest.
            MergeCompletitionIntoOriginalRequest(RemoteCopy.Result, false);
          }
        }
        #endregion
        // A destination counts against the result when it is Failure, Abandoned or WaitingOnAgent;
        // a missing destination counts too.
        return (!Failed);
      }
      catch (Exception ex)
      {
        // Any exception raises an event against the current path and returns false, even when some
        // destinations already succeeded.
        SPI_AssertErrAttach(ex, "", "");
        Failed = true;
        CreatePathEvent(m_CurActionPath, SPIBase.EventSeverity.Error, SPIBase.EventCategory.Process_Other, "", ex);
        return false;
      }
      finally
      {
        m_RemoteRequestIsBusy = false;
        cSPI.SPIExit(RtnCode);
      }
    }
    /// <summary>
    /// Returns true without checking when the path is a storage action, meaning ArchiveVersion is
    /// non-zero. Otherwise the file's write time, size and attributes must match SuperOpenParams,
    /// and a mismatch marks the path Failure.
    /// </summary>
    private bool ValidateFileAttributes(ActionPath ActionPath)
    {
      bool ret = false;
      int RtnCode = 0;
      ActionPath TmpActionPath = null;
      MELRADEXFindDataMember PathFindData = null;
      try
      {
        RtnCode = cSPI.SPIEnter(ModuleName + ".ValidateFileAttributes", SPIBase.EnterExitTraceLevels.Detailed);
        // GetFileFindData takes no path argument, so the argument is made the current path for the
        // call and the previous path is restored in finally.
        TmpActionPath = m_CurActionPath;
        m_CurActionPath = ActionPath;
        // Is a Storage Action
        if (m_CurActionPath.ArchiveVersion != 0)
        {
          ret = true;
        }
        else
        {
          PathFindData = null;
          // When the find data cannot be read, ret stays false and ActionResult is left unchanged.
          if (GetFileFindData(ref PathFindData))
          {
            // Write times are compared with a one-hour tolerance. The size is compared only when
            // no archive is being processed, and attributes use the default mask, without archive
            // and compression.
            long CurTime = PathFindData.ftLastWriteTime;
            long SavedTime = m_CurActionPath.SuperOpenParams.CurLastWriteTime;
            bool OneHourEqual = true;
            // Compare to Last Open File Time
            if (CompareFileTimes(ref CurTime, ref SavedTime, ref OneHourEqual) != 0
                || ((!m_ProcessingArchive) && (PathFindData.FileSize != m_CurActionPath.SuperOpenParams.CurFileSize))
                || CompareAttr(PathFindData.FileIOAttributes, m_CurActionPath.SuperOpenParams.CurIOAttributes) != 0)
            {
              // Update Saved Time
              m_CurActionPath.SuperOpenParams.CurLastWriteTime = SavedTime;
              m_CurActionPath.ActionResult = ActionPath.ActionResults.Failure;
            }
            else
            {
              // Update Saved Time
              m_CurActionPath.SuperOpenParams.CurLastWriteTime = SavedTime;
              ret = true;
            }
          }
        }
      }
      catch (Exception Ex)
      {
        CreatePathEvent(m_CurActionPath, SPIBase.EventSeverity.Error, SPIBase.EventCategory.Process_Other, "", Ex);
      }
      finally
      {
        // The previous path is restored only when one was set, so if none was current the argument
        // stays current after the call.
        if (TmpActionPath != null) m_CurActionPath = TmpActionPath;
        cSPI.SPIExit(RtnCode);
      }
      return ret;
    }
    /// <summary>
    /// Checks the archive bit only when CompareArchive is true, and never checks the compressed
    /// bit.
    /// </summary>
    private int CompareAttr(FileAttributes Attr1, FileAttributes Attr2, ref bool CompareArchive)
    {
      bool CompareCompression = false;
      return CompareAttr(Attr1, Attr2, ref CompareArchive, ref CompareCompression);
    }
    /// <summary>
    /// Compares only the read-only, hidden, system and directory bits.
    /// </summary>
    private int CompareAttr(FileAttributes Attr1, FileAttributes Attr2)
    {
      bool CompareArchive = false;
      bool CompareCompression = false;
      return CompareAttr(Attr1, Attr2, ref CompareArchive, ref CompareCompression);
    }
    /// <summary>
    /// Compares the read-only, hidden, system and directory attributes,
    /// optionally also the archive and the compressed attribute.
    /// Returns 0 when they are equal.
    /// </summary>
    private int CompareAttr(FileAttributes Attr1, FileAttributes Attr2, ref bool CompareArchive, ref bool CompareCompression)
    {
      // The archive and compressed bits are excluded by default, so a file that differs only in
      // them compares equal.
      FileAttributes Mask = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory;
      if (CompareArchive) Mask |= FileAttributes.Archive;
      if (CompareCompression) Mask |= FileAttributes.Compressed;
      // XOR keeps the bits that differ, and the mask drops the rest. For example, ReadOnly (1)
      // against ReadOnly|Hidden (3) gives 2, the Hidden bit, so any non-zero result means a
      // mismatch.
      return (int)((Attr1 ^ Attr2) & Mask);
    }
    /// <summary>
    /// Compares with the two-second tolerance only, without the one-hour case.
    /// </summary>
    private int CompareFileTimes(ref long Date1, ref long Date2)
    {
      bool OneHourIsEqual = false;
      return CompareFileTimes(ref Date1, ref Date2, ref OneHourIsEqual);
    }
    /// <summary>
    /// Compares two file times, allowing a tolerance of two seconds.
    /// When OneHourIsEqual is set, a difference of one hour (plus or minus two seconds) is also treated as equal.
    /// </summary>
    private int CompareFileTimes(ref long Date1, ref long Date2, ref bool OneHourIsEqual)
    {
      int ret = 0;
      // Times are counted in 100-nanosecond ticks. checked makes an overflowing difference throw
      // OverflowException instead of wrapping, and Math.Abs throws on long.MinValue as well.
      long TimeDiff = checked(Math.Abs(Date1 - Date2));
      // 20,000,000 ticks is two seconds, so a gap of 15,000,000 ticks (1.5 s) counts as equal.
      if (TimeDiff <= 20000000L)
      {
        ret = 0;
      }
      else if (OneHourIsEqual && TimeDiff >= 35980000000L && TimeDiff <= 36020000000L)
      {
        // The window runs from 35,980,000,000 to 36,020,000,000 ticks, that is 3598 to 3602
        // seconds, so a gap of 3601 s counts as equal.
        ret = 0;
      }
      else
      {
        // Outside the tolerances, the sign gives the order: negative when Date1 is earlier,
        // positive when it is later.
        ret = Date1.CompareTo(Date2);
      }
      return ret;
    }
    /// <summary>
    /// Only Pending paths receive the new result, and a null ActionPaths array or null entries are
    /// skipped.
    /// </summary>
    private void MarkAllBusyPathsAction(ActionPath.ActionResults withAction)
    {
      int RtnCode = cSPI.SPIEnter(ModuleName + ".MarkAllBusyPathsAction " + withAction.ToString(), SPIBase.EnterExitTraceLevels.Detailed);
      if (m_TaskRequest.ActionPaths != null)
      {
        foreach (ActionPath ActPath in m_TaskRequest.ActionPaths.Where(ap => ap != null))
        {
          if (ActPath.ActionResult == ActionPath.ActionResults.Pending)
          {
            ActPath.ActionResult = withAction;
          }
        }
      }
      cSPI.SPIExit(RtnCode);
    }
    // *** This routine is to create a unique filename for the named destination.
    // ***  addes the numbers to the filenames name.
    // *** The versions only apply to the destroot if has archive is not turned off.
    private string ArchiveBuildUniqueName(ActionPath ActnPath, string FullPath, SPIEnums.ArchInternalTypes ArchiveType, ref int NewVersionNum)
    {
      // Starts from NewVersionNum + 1 and keeps raising it until the built name does not exist on
      // the path's storage. The number found is handed back through NewVersionNum, and an empty
      // string is returned after a full cycle.
      string ret = null;
      ret = "";    // Default returned Name
      int RtnCode = 0;
      try
      {
        RtnCode = cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Detailed);
        // On an MFT instance versions are limited only by int.MaxValue; otherwise they wrap after
        // 9999.
        int MaxVersions = 9999; // Default
        if (cSPI.IsMFT)
        {
          MaxVersions = int.MaxValue;
        }
        AzureBlobStorage g_CurAzureStorage = null;
        AmazonS3 g_CurS3Storage = null;
        // StorageType 2 checks names against Azure Blob storage, StorageType 6 against Amazon S3,
        // and any other value against the file system.
        if (ActnPath.StorageType == 2) // Azure Blob
        {
          var Profile = new MELRADEXCloudServices.AzureStorageAccountProfile();
          Profile.AccessName = ActnPath.ServerName;
          Profile.AccountName = "";
          Profile.AccountType = (MELRADEXCloudServices.AzureStorageAccountProfile.AccountTypes)SPIEnums.AzureStorageAcctTypes.Storage;
          Profile.Reg1 = FileIOGlobals.g_cFileIOService.ProcessValue(ActnPath.PathUserId);
          Profile.Reg2 = FileIOGlobals.g_cFileIOService.ProcessValue(ActnPath.PathPassword);
          g_CurAzureStorage = new AzureBlobStorage(cSPI, Profile);
        }
        else if (ActnPath.StorageType == 6) // Amazon S3
        {
          var Profile = new MELRADEXCloudServices.AmazonS3Profile();
          Profile.AccessKey = FileIOGlobals.g_cFileIOService.ProcessValue(ActnPath.PathPassword);
          Profile.AccessKeyId = FileIOGlobals.g_cFileIOService.ProcessValue(ActnPath.PathUserId);
          Profile.RegionName = ActnPath.AmazonRegionName;
          g_CurS3Storage = new AmazonS3(Profile, cSPI);
        }

        while (true)
        {
          // Versions wrap from the maximum back to 1. For example, with MaxVersions 9999, a
          // current value of 9999 becomes 1.
          if (NewVersionNum >= MaxVersions) NewVersionNum = 1; else NewVersionNum++;
          // * Have we now checked all the versions
          if (ActnPath.ArchiveVersion == NewVersionNum)
          {
            // Reaching the path's own ArchiveVersion means every number has been tried once, so an
            // error event is raised and an empty name is returned.
            CreatePathEvent(m_CurActionPath, SPIBase.EventSeverity.Error, SPIBase.EventCategory.Process_Archive, SPI_Msg(2473, MaxVersions.ToString()));
            return "";
          }
          ret = ArchiveBuildName(FullPath, NewVersionNum, ArchiveType);
          if (g_CurAzureStorage != null)
          {
            // The Azure container name is the text before the first ':' of FullPath, and a path
            // without ':' throws.
            int PhPathIdx = FullPath.IndexOf(':');
            if (PhPathIdx < 0)
            {
              throw new ApplicationException("Azure Container Name is missing. ");
            }
            string ContainerName = FullPath.Substring(0, PhPathIdx);
            string FileRef = AzureBlobStorage.BlobFileName(ActnPath, m_TaskRequest.Subfolder, ret);
            // check to see if it exists first

            if (!g_CurAzureStorage.BlobExists(ContainerName, FileRef))
            {
              break;
            }
          }
          else if (g_CurS3Storage != null)
          {
            var SrvPath = @"";
            // The S3 bucket is the text before the first backslash, or the whole path if there is
            // none, with trailing colons removed. For example, "bucket:\dir\f" gives "bucket".
            var DotIdx = FullPath.IndexOf('\\');
            if (DotIdx == -1) // Whole file name is a Bucket name
            {
              SrvPath = FullPath;
            }
            else
            {
              SrvPath = FullPath.Substring(0, DotIdx);
            }
            SrvPath = SrvPath.TrimEnd(':');  // 2:
            string FileRef = AmazonS3.S3FilePath(ActnPath, m_TaskRequest.Subfolder, ret);

            if (!g_CurS3Storage.S3FileExists(SrvPath, FileRef))
            {
              break;
            }
          }
          else
          {
            // For local paths a temporary FileIOItem is created on each pass to test the name, and
            // it is disposed in finally whether the test breaks out, continues or throws.
            FileIOItem LocFileMgr = null;
            try
            {
              // Build Temporary File Manager
              LocFileMgr = FileIOItem.CreateFileIOItem(JobState, m_TaskId, DataBlockSize);
              //************** CreateFileManager ***************
              if (!LocFileMgr.FileExists(new MELRADEXPathInfo(ret, false)))
              {
                break;
              }
            }
            catch (Exception Ex)
            {
              SPI_AssertErrAttach(Ex, "", "");
              throw;
            }
            finally
            {
              FileIOItem.DisposeFileIOClass(ref LocFileMgr);
            }
          }
        }

      }
      catch (Exception Ex)
      {
        SPI_AssertErrAttach(Ex, "", "");
        throw;
      }
      finally
      {
        cSPI.SPIExit(RtnCode);
      }
      return ret;
    }
    /// <summary>
    /// Builds the full path for a unique archive
    /// </summary>
    /// <param name="FileName"></param>
    /// <param name="Version"></param>
    /// <param name="ArchiveCode"></param>
    /// <returns></returns>
    public static string ArchiveBuildName(string FileName, int Version, SPIEnums.ArchInternalTypes ArchiveCode)
    {
      // An ArchiveCode that matches no case leaves the type suffix empty.
      string s = "";
      switch (ArchiveCode)
      {
        case SPIEnums.ArchInternalTypes.Arch_FileTransfer:
          s = MFTEnums.ArchFT_File;
          break;
        case SPIEnums.ArchInternalTypes.Arch_MediaAttributes:
          s = MFTEnums.ArchFT_Attr;
          break;
        case SPIEnums.ArchInternalTypes.Arch_MediaDelete:
          s = MFTEnums.ArchFT_Delete;
          break;
        case SPIEnums.ArchInternalTypes.Arch_MediaDirAdd:
          s = MFTEnums.ArchFT_DirAdd;
          break;
        case SPIEnums.ArchInternalTypes.Arch_MediaDirDel:
          s = MFTEnums.ArchFT_DirDel;
          break;
        case SPIEnums.ArchInternalTypes.Arch_MediaAttributesCreate:
          s = MFTEnums.ArchFT_AttrCr;
          break;
        case SPIEnums.ArchInternalTypes.Arch_MediaDirAddCreate:
          s = MFTEnums.ArchFT_DirAddCr;
          break;
        case SPIEnums.ArchInternalTypes.Arch_MediaFileCreate:
          s = MFTEnums.ArchFT_FileCr;
          break;
      }
      // The version is padded to at least four digits. For example, FileName "a.txt" and Version 7
      // give "a.txt~0007" plus the type suffix and ".~~A"; versions above 9999 simply get more
      // digits.
      s = String.Format("{0}~{1:D4}{2}.~~A", FileName, Version, s);
      return s;
    }
    #region Cancel Actions
    /// <summary>
    /// Can be called from a thread other than the one running the request. It sets CancelAction,
    /// stops the background status and queue tasks, sends a cancel for every queued remote copy,
    /// and then waits briefly for the running request to finish.
    /// </summary>
    public void CancelActions()
    {
      int RtnCode = 0;

      // Does nothing when already cancelled, when no copy lock exists, or when no thread owns a
      // request.
      if (CancelAction || m_LockCopyDests == null || m_ThreadIdForRequest == 0) return;

      try
      {
        cSPI.LogTaskId = JobState.JobDisplayId;
        RtnCode = cSPI.SPIEnter(ModuleName + ".CancelActions", SPIBase.EnterExitTraceLevels.Detailed);
        // CancelAction is set first, so the wait loops in CalculateFileHash stop within their next
        // slice and return false.
        CancelAction = true;
        if (m_MELRADEXSql != null)
        {
          SPIException Ex = null;
          m_MELRADEXSql.CancelActiveTask(ref Ex);
        }
        // disposedValue is checked again after each step that can block, so the method stops once
        // disposal has happened.
        if (disposedValue) return;  // Disposed is done, no more Tasks in Queue
        m_CancelThreads = true;
        #region  — ShutDown Background Status Thread —
        if (m_DeltaNeedsTask != null)
        {

          // The status task is signalled so it wakes up and sees m_CancelThreads, then it is given
          // up to five seconds to end.
          m_DeltaNeedsAvailable.Set();
          m_DeltaNeedsTask.Wait(5000);
          m_DeltaNeedsTask = null;
        }
        #endregion
        if (disposedValue) return;  // Disposed is done, no more Tasks in Queue

        #region  —  ShutDown Remote & Local Task queue thread —
        if (m_InterTaskQueueTask != null)
        {
          if (m_InterTaskRequestQueueAvailable != null)
          {
            m_InterTaskRequestQueueAvailable.Set();
          }
          m_InterTaskQueueTask.Wait(5000);
          m_InterTaskQueueTask = null;
        }
        #endregion
        #region  — If A File Copy, Cancel the request of all 'QueuedRequest' requests 
        if (disposedValue) return;  // Disposed is done, no more Tasks in Queue
        // if a File Copy, Cancel the request of all 'QueuedRequest' requests 
        if (m_TaskRequest != null)   // If a File IO Copy is currently in progress
        {
          // Only copy actions have queued remote requests to cancel.
          if (m_TaskRequest.IsCopyAction)
          {
            FileTaskRequest RemoteRequest = null;
            while (true)
            {
              if (disposedValue) return;  // Disposed is done, no more Tasks in Queue
              if (m_LockCopyDests == null) break;
              // Requests are taken out one at a time under the mutex, and the mutex is released
              // before the network call, so no other thread is blocked while a cancel is being
              // sent.
              m_LockCopyDests.WaitOne();
              if (m_CopyRemoteDests == null || m_CopyRemoteDests.Count == 0)
              {
                m_LockCopyDests.ReleaseMutex();
                break;
              }
              RemoteRequest = m_CopyRemoteDests.Values.ElementAtOrDefault(0);
              m_CopyRemoteDests.Remove(m_CopyRemoteDests.Keys.ElementAtOrDefault(0));
              m_LockCopyDests.ReleaseMutex();
              // The cancel goes out as a clone without action paths, marked CancelCopyToRemote,
              // and sent to the same remote.
              FileTaskRequest RequestCopy = RemoteRequest.Clone(false, false, false);
              RequestCopy.ActionPaths = null;
              RequestCopy.FileAction = FileTaskRequest.ActionRequests.CancelCopyToRemote;
              PrepDestinationRequest(RequestCopy);
              FileTaskRequest RespReq = FileIOGlobals.g_cFileIOService.SendRequestToRemotes(RequestCopy, m_ParentSourceId, m_ParentSourceAgent);
              // If the remote answers with an exception, the request is cancelled in the local
              // queue by its RequestId instead.
              if (RespReq.ex != null)
              {
                FileIOGlobals.g_cFileIOService.CancelQueuedRemoteRequest(RemoteRequest.RequestId);
              }
            } // while (true) remove queuedrequest copies
          }
          #endregion
          #region «  If in a Busy State, wait for it to complete.

          // wait if we are being called from a different thread
          if (m_ThreadIdForRequest != 0 && Thread.CurrentThread.ManagedThreadId != m_ThreadIdForRequest)
          {
            // Waits only when called from another thread, because the owning thread cannot clear
            // m_ThreadIdForRequest while it sleeps here. It polls every 250 ms for at most three
            // seconds.
            DateTime WaitTime = DateTime.UtcNow.AddSeconds(3);
            while (m_ThreadIdForRequest != 0)
            {
              if (DateTime.UtcNow >= WaitTime) break;
              Thread.Sleep(250);
            }
          }
        }
        #endregion
      }
      catch (Exception Ex)
      {
        cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.NA, SPIBase.EventCategory.NA, Ex);
      }
      finally
      {
        // Clears the busy flag on every exit path, including the early returns after disposal.
        m_RemoteRequestIsBusy = false;
        cSPI.SPIExit(RtnCode);
      }
    }
    #endregion
  }
}
