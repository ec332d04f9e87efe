/*
 * Runs one file task request on a long-running worker and dispatches it by its FileAction to
 * alter, rename, delete, copy, open or close destinations, delta copy, hash a file, or answer path
 * and server info. StartFileTaskWorker stores the request in m_TaskRequest and starts
 * ProcessFileTaskRequest, which every other step reads it through. Any exception escaping an
 * action becomes a task error on the request and on its pending paths. The finally block always
 * answers the request, removes the task from the service's pool and disposes it. Failures of
 * single paths go through CreatePathEvent, which sets a path's ResultEx and fails it only if it is
 * still pending.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using JalmeDor;
using LandaRia;
using SPIComServiceSetLib;
using SPIStdEnumLib;
using VelvaTec;
using static SPIBaseSource;

namespace GalveZo
{
    internal partial class FileTask
    {
        /// <summary>
        /// Win32 error numbers the file tasks test, and the service's own for path name checks.
        /// </summary>
        private static class MELRADEXExceptionCode
        {
            /// <summary>
            /// Codes 2, 3, 5, 123 and 145 are the standard Win32 error numbers for file not found,
            /// path not found, access denied, invalid name and directory not empty.
            /// </summary>
            internal const int OK = 0;
            internal const int FILE_NOT_FOUND = 2;
            internal const int PATH_NOT_FOUND = 3;
            internal const int ACCESS_DENIED = 5;
            internal const int INVALID_NAME = 123;
            internal const int DIR_NOT_EMPTY = 145;
            /// <summary>
            /// Codes from 0x20000001 up have bit 29 set, which Win32 reserves for
            /// application-defined codes, so they cannot collide with system error numbers.
            /// </summary>
            internal const int SOURCE_EQ_DEST = 0x20000001;                     // Source and destination are one file.
            internal const int NO_FILE_EXTENSION_ALLOWED = 0x20000002;          // Name may not end in an extension here.
            internal const int FILENAME_NOT_COMPLETELY_VALID = 0x20000003;      // Name holds characters the destination refuses.
        }

        /// <summary>
        /// Starts the task's worker on a request; the request is answered when the worker ends.
        /// </summary>
        internal void StartFileTaskWorker(FileTaskRequest Request)
        {
            // The request is stored before the worker starts, because ProcessFileTaskRequest takes
            // no argument and reads m_TaskRequest.
            m_TaskRequest = Request;
            // The display id is captured in a local so that the lambda can set the log task id on
            // the worker before any work is logged.
            string LogTaskId = Request.JobDisplayId;
            cSPI.StartNewTask(() =>
            {
                cSPI.LogTaskId = LogTaskId;
                ProcessFileTaskRequest();
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Runs on the worker started by StartFileTaskWorker, and the request is answered exactly
        /// once, in the finally block, whether the action succeeded or threw.
        /// </summary>
        private void ProcessFileTaskRequest()
        {
            int EnterId = 0;
            try
            {
                m_ThreadIdForRequest = Thread.CurrentThread.ManagedThreadId;
                EnterId = cSPI.SPIEnter(ModuleName + ".ProcessFileTaskRequest", SPIBase.EnterExitTraceLevels.Detailed);
                switch (m_TaskRequest.FileAction)
                {
                    case FileTaskRequest.ActionRequests.Alter:
                        ProcessAlter();
                        break;
                    case FileTaskRequest.ActionRequests.Rename:
                        ProcessRename();
                        break;
                    case FileTaskRequest.ActionRequests.Delete:
                        ProcessDelete();
                        break;
                    case FileTaskRequest.ActionRequests.Copy:
                        ProcessCopy();
                        break;
                    case FileTaskRequest.ActionRequests.OpenDest:
                        // Only destination paths still at NoAction are opened. A path whose
                        // OpenDestination returns false keeps whatever result that call gave it.
                        foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.ActionResult == ActionPath.ActionResults.NoAction))
                        {
                            if (OpenDestination(Dest, IntPtr.Zero, m_TaskRequest.OriginFileTaskId))
                                Dest.ActionResult = ActionPath.ActionResults.Success;
                        }
                        break;
                    case FileTaskRequest.ActionRequests.CHECK_DEST_BEFORE_COPY:
                        // The paths opened here by an earlier OpenDest are marked RESULT_NEEDCOPY,
                        // and PrepareToCopy then starts from the requested file offset.
                        TakeOpenedDestinations(ActionPath.ActionResults.RESULT_NEEDCOPY);
                        PrepareToCopy(m_TaskRequest.FileUtility.FileOffset);
                        // Results are read from m_CopyLocalDest and written back to the request's
                        // path with the same IdxPath, because the request is what gets answered.
                        foreach (ActionPath Dest in m_CopyLocalDest.ActionPaths.Where(ap => ap != null && ap.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY))
                            m_TaskRequest.ActionPaths[Dest.IdxPath].ActionResult = ActionPath.ActionResults.Success;
                        break;
                    case FileTaskRequest.ActionRequests.StartDeltaCopy:
                        // The delta requests go back to the source's agent over a connection of this one;
                        // when that agent is this computer, over the name of it the request came to.
                        m_ParentSourceAgent = (ComServiceItem)m_TaskRequest.ServiceItem;
                        if (m_ParentSourceAgent == FileIOGlobals.g_cFileIOService.ServiceSet.LocalServiceItem)
                            m_ParentSourceAgent = FileIOGlobals.g_cFileIOService.ServiceSet.FindServiceByComputerName(m_TaskRequest.ComServerName);
                        m_ParentServerName = m_ParentSourceAgent.ComServerName;
                        SPIException ConnectEx = null;
                        // The agent is connected only if it is not connected yet. A failed connect
                        // throws its exception, so every pending path ends as Exception.
                        if (!m_ParentSourceAgent.FileIOConnected && !m_ParentSourceAgent.FileIOConnectToService(Guid.Empty, ref ConnectEx, m_TaskRequest.JobId, m_TaskRequest.JobDisplayId, false))
                            throw ConnectEx;
                        TakeOpenedDestinations(ActionPath.ActionResults.Initialized);
                        // The stop flag is cleared before the inter-task queue task starts, so
                        // that the new task does not see a stop left from before.
                        m_CancelThreads = false;
                        m_InterTaskQueueTask = cSPI.StartNewTask(InterTaskQueueTask, TaskCreationOptions.LongRunning);
                        // The delta copy runs on this worker with the request's buffer, while the
                        // queue task runs beside it.
                        ProcessDeltaCopy(null, m_TaskRequest.Buffer);
                        SetDeltaCopyStats();
                        break;
                    case FileTaskRequest.ActionRequests.CloseFile:
                    case FileTaskRequest.ActionRequests.CloseDestDelete:
                        // Only destination paths that carry a FileIOGuid are closed, and a guid
                        // that no longer resolves leaves its path unchanged. Deleting is requested
                        // only for CloseDestDelete or when CloseWithDeleteSrc is set.
                        foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.FileIOGuid != Guid.Empty))
                        {
                            FileIOItem DestFileIO = FileIOItem.GetFileIOClass(Dest.FileIOGuid, null);
                            if (DestFileIO != null)
                                Dest.ActionResult = CloseFile(ref DestFileIO, Dest, (m_TaskRequest.Flags2 & FileTaskRequest.RequestFlags2.CloseWithDeleteSrc) != 0, m_TaskRequest.FileAction == FileTaskRequest.ActionRequests.CloseFile) ? ActionPath.ActionResults.Success : ActionPath.ActionResults.Failure;
                        }
                        // Once the files are closed, the copy block task of the originating file
                        // task is ended. CancelCopyToRemote does only this.
                        FileIOGlobals.g_cFileIOService.TerminateCopyBlockTask(m_TaskRequest.OriginFileTaskId);
                        break;
                    case FileTaskRequest.ActionRequests.CancelCopyToRemote:
                        FileIOGlobals.g_cFileIOService.TerminateCopyBlockTask(m_TaskRequest.OriginFileTaskId);
                        break;
                    case FileTaskRequest.ActionRequests.FileUtility:
                    case FileTaskRequest.ActionRequests.RemoteCalcHashOnly:
                        // The hash is prepared and then calculated, and afterwards the FileIO
                        // items held under this task's id are released.
                        PrepareFileHash();
                        CalculateFileHash();
                        FileIOItem.ReleaseFileIOForFileTaskId(m_TaskId);
                        break;
                    case FileTaskRequest.ActionRequests.PathInfo:
                        MELRADEXPathRequest PathRequest = m_TaskRequest.PathRequest;
                        // Each flag bit of the path request becomes one boolean argument, and the
                        // result is returned in the request's FilePathInfo.
                        PathRequest.FilePathInfo = new MELRADEXPathInfo(PathRequest.FilePath, (PathRequest.Flags & MELRADEXPathRequest.MELRADEX_PathParts_Flags.MELRADEX_PathParts_Flag_Expand) != 0,
                            (PathRequest.Flags & MELRADEXPathRequest.MELRADEX_PathParts_Flags.MELRADEX_PathParts_Flag_SetServer) != 0, PathRequest.RootPathLength,
                            (PathRequest.Flags & MELRADEXPathRequest.MELRADEX_PathParts_Flags.MELRADEX_PathParts_Flag_MakeUNC) != 0, PathRequest.NetType, PathRequest.ServerName);
                        break;
                    case FileTaskRequest.ActionRequests.ServerInfo:
                        // The reply's server info is rebuilt from the requested server name alone.
                        MELRADEXServerInfo SvrInfo = new MELRADEXServerInfo();
                        SvrInfo.ServerName = m_TaskRequest.ServerInfo.ServerName;
                        m_TaskRequest.ServerInfo = SvrInfo.ServerInfo;
                        break;
                    default:
                        // An unknown action is caught below like any other error, so every pending
                        // destination path gets the Exception result.
                        throw new ApplicationException("Unsupported FileAction=" + m_TaskRequest.FileAction.ToString());
                }
            }
            catch (Exception ex)
            {
                CreateTaskException(ex);
            }
            finally
            {
                // The order is fixed: the thread id is cleared, the trace exits, the request is
                // answered, and only then is the task removed from the pool and disposed.
                m_ThreadIdForRequest = 0;
                cSPI.SPIExit(EnterId);
                FileIOGlobals.g_cFileIOService.FileTaskRequestComplete(m_TaskRequest);
                FileIOGlobals.g_cFileIOService.FileTaskDisposed(m_TaskId);
                Dispose();
            }
        }

        /// <summary>
        /// The destinations a remote source's OpenDest opened here, found by the FileIOGuid of
        /// each path, become this task's local destinations with the given result.
        /// </summary>
        private void TakeOpenedDestinations(ActionPath.ActionResults Result)
        {
            // m_CopyLocalDest is replaced on every call and built from the current request.
            m_CopyLocalDest = m_TaskRequest.Clone(false, true, true);
            foreach (ActionPath Dest in m_CopyLocalDest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.FileIOGuid != Guid.Empty))
            {
                FileIOItem DestFileIO = FileIOItem.GetFileIOClass(Dest.FileIOGuid, null);
                // A path whose FileIOGuid does not resolve keeps its old result and is not
                // registered.
                if (DestFileIO == null) continue;
                Dest.ActionResult = Result;
                // Each add takes the write lock. Dictionary.Add throws on a repeated FileIOGuid,
                // so two paths sharing one file fail the whole request.
                using (SPIReaderWriterWait.CreateWriteLock(m_LockCopyLocalFileIOItems))
                    m_CopyLocalFileIOItems.Add(DestFileIO.FileIOGuid, DestFileIO);
            }
        }

        /// <summary>
        /// Deletes the file or folder of each pending destination path.
        /// </summary>
        private void ProcessDelete()
        {
            int EnterId = 0;
            FileIOItem fileIOItem = null;
            try
            {
                EnterId = cSPI.SPIEnter(ModuleName + ".ProcessDelete");
                // One FileIOItem serves every delete, and the finally block disposes it even when
                // a delete throws.
                fileIOItem = FileIOItem.CreateFileIOItem(JobState, m_TaskId, DataBlockSize);
                foreach (ActionPath Path in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.ActionResult == ActionPath.ActionResults.NoAction))
                {
                    // m_CurActionPath is set first, since RemoveDirectory gets no path argument.
                    m_CurActionPath = Path;
                    if (Path.CopyStats == null) Path.CopyStats = new CopyStats();
                    bool SuccessDueToNotFound;
                    bool Deleted = m_TaskRequest.IsFolder
                        ? RemoveDirectory(out SuccessDueToNotFound)
                        : fileIOItem.DeleteFile(new MELRADEXPathInfo(FullPath(Path)), Path.CopyStats, out SuccessDueToNotFound);
                    // Success is set only if the path is still NoAction, so a result that the
                    // delete call set itself is kept. A failure is recorded only on a path that is
                    // still NoAction.
                    if (Deleted)
                    {
                        if (Path.ActionResult == ActionPath.ActionResults.NoAction)
                            Path.ActionResult = ActionPath.ActionResults.Success;
                    }
                    else if (Path.ActionResult == ActionPath.ActionResults.NoAction)
                        CreatePathEvent(Path, SPIBase.EventSeverity.Error, SPIBase.EventCategory.ERR_FILE, "Delete failed. ", fileIOItem.LastMELRADEXException, fileIOItem.LastError);
                }
            }
            finally
            {
                FileIOItem.DisposeFileIOClass(ref fileIOItem);
                cSPI.SPIExit(EnterId);
            }
        }

        /// <summary>
        /// Full path of an action path of the current request.
        /// </summary>
        private string FullPath(ActionPath ActnPath)
        {
            // IdxPath indexes the request's paths, so the path must belong to m_TaskRequest.
            return m_TaskRequest.FullPath(ActnPath.IdxPath);
        }

        /// <summary>
        /// Records an event on an action path: its result exception and, for errors, a failed result.
        /// </summary>
        private void CreatePathEvent(ActionPath ActnPath, SPIBase.EventSeverity Severity, SPIBase.EventCategory Category, string Msg, Exception Ex = null, int ErrNumber = int.MinValue)
        {
            if (ActnPath == null) return;
            // An SPIException is reused as it is. Any other exception is wrapped, and the
            // ErrNumber default of int.MinValue means no number, giving 0.
            SPIException PathEx = Ex as SPIException ?? new SPIException(cSPI, Ex, ErrNumber == int.MinValue ? 0 : ErrNumber, Msg, Severity, Category, "");
            // The message goes in as a prefix only on a reused exception, because a wrapped one
            // already carries Msg.
            if (Ex is SPIException && Msg.Length > 0) PathEx.AddMessagePrefix(Msg);
            ActnPath.ResultEx = PathEx;
            // Information and ReportingOnly events never change the result. Other severities fail
            // only paths at NoAction, Busy or Incomplete, so a Success already set stays Success.
            if (Severity != SPIBase.EventSeverity.Information && Severity != SPIBase.EventSeverity.ReportingOnly &&
                (ActnPath.ActionResult == ActionPath.ActionResults.NoAction || ActnPath.ActionResult == ActionPath.ActionResults.Busy || ActnPath.ActionResult == ActionPath.ActionResults.Incomplete))
                ActnPath.ActionResult = ActionPath.ActionResults.Failure;
            if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg(string.Format("Path event on {0}: {1}", FullPath(ActnPath), PathEx.ToString()), true, true);
        }

        /// <summary>
        /// Records an error of the whole task on the request and on its paths still pending.
        /// </summary>
        private void CreateTaskException(Exception Ex)
        {
            SPIException TaskEx = SPI_AssertErrAttach(Ex);
            m_TaskRequest.ex = TaskEx;
            // Only destination paths at NoAction or Busy are overwritten. Paths already at
            // Success, Failure or Incomplete keep their result, and source paths are never
            // changed.
            foreach (ActionPath Path in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath &&
                (ap.ActionResult == ActionPath.ActionResults.NoAction || ap.ActionResult == ActionPath.ActionResults.Busy)))
            {
                Path.ResultEx = TaskEx;
                Path.ActionResult = ActionPath.ActionResults.Exception;
            }
        }

        /// <summary>
        /// Fails the copy of one destination path.
        /// </summary>
        private void InvalidateFileCopy(ActionPath ActnPath, string Msg, SPIException Ex = null)
        {
            // With no exception the event is an ERR_FILE error. Otherwise the exception's severity
            // decides, so an Information exception records the message without failing the path.
            CreatePathEvent(ActnPath, Ex == null ? SPIBase.EventSeverity.Error : Ex.EventSeverity, Ex == null ? SPIBase.EventCategory.ERR_FILE : Ex.EventCategory, Msg, Ex);
        }

        /// <summary>
        /// Sets a file's or folder's attributes (and its contents' when Recurse); false if it fails.
        /// </summary>
        private bool AlterFileAttributes(MELRADEXPathInfo FilePath, FileAttributes NewAttributes, ActionPath ActnPath, bool Recurse = false)
        {
            try
            {
                string Target = FilePath.FullPath;
                // The Directory bit is masked off NewAttributes, because it describes what the
                // entry is and is not an attribute that can be set.
                File.SetAttributes(Target, NewAttributes & ~FileAttributes.Directory);
                // Recursion happens only when the target is a folder, and AllDirectories reaches
                // every level below it.
                if (Recurse && Directory.Exists(Target))
                {
                    foreach (string Entry in Directory.EnumerateFileSystemEntries(Target, "*", SearchOption.AllDirectories))
                        File.SetAttributes(Entry, (File.GetAttributes(Entry) & FileAttributes.Directory) | (NewAttributes & ~FileAttributes.Directory));
                }
                return true;
            }
            catch (Exception ex)
            {
                // An exception stops the walk partway, and the entries already changed keep their
                // new attributes.
                CreatePathEvent(ActnPath, SPIBase.EventSeverity.Error, SPIBase.EventCategory.ERR_FILE, "Unable to set attributes. ", ex);
                return false;
            }
        }

        /// <summary>
        /// Applies a security descriptor to a file or folder; false if it fails.
        /// </summary>
        private bool SetFileSecurity(MELRADEXPathInfo FilePath, WinAPIs.SECURITY_INFORMATION SecInfo, byte[] SecurityDescriptor, MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags SecFlags, ActionPath ActnPath)
        {
            try
            {
                // A null or empty descriptor counts as success and changes nothing.
                if (SecurityDescriptor == null || SecurityDescriptor.Length == 0) return true;
                // Only an existing folder takes the folder branch. Anything else, a missing path
                // included, goes to the file branch, whose failure is recorded and returns false.
                if (Directory.Exists(FilePath.FullPath))
                {
                    DirectorySecurity Security = new DirectorySecurity();
                    // The whole binary descriptor is loaded into a new security object, and that
                    // object is applied to the path.
                    Security.SetSecurityDescriptorBinaryForm(SecurityDescriptor);
                    Directory.SetAccessControl(FilePath.FullPath, Security);
                }
                else
                {
                    FileSecurity Security = new FileSecurity();
                    Security.SetSecurityDescriptorBinaryForm(SecurityDescriptor);
                    File.SetAccessControl(FilePath.FullPath, Security);
                }
                return true;
            }
            catch (Exception ex)
            {
                CreatePathEvent(ActnPath, SPIBase.EventSeverity.Error, SPIBase.EventCategory.ERR_FILE, "Unable to set security. ", ex);
                return false;
            }
        }
    }
}
