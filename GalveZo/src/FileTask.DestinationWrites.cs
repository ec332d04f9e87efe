/*
 * Copies one file to a local destination and to any number of remote destinations. PrepareToCopy
 * checks the destinations before data is sent, WriteToDestinations sends one buffer to every
 * destination without waiting, and WaitForDestWrites collects what came back.
 * MergeCompletitionIntoOriginalRequest folds a returned request's per-path results and statistics
 * into m_TaskRequest. Remote work runs on long-running tasks that call SendRequestToRemotes, each
 * paired by list index with the request it sent, while local writes go through one CopyBlockTask
 * queue. m_TaskRequest.ActionPaths, indexed by IdxPath, is the shared record that every method
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalmeDor;
using SPIComServiceSetLib;
using LandaRia;
using static SPIBaseSource;
using EventCategory = LandaRia.SPIBase.EventCategory;

namespace GalveZo
{
    partial class FileTask : IDisposable
    {
        /// <summary>
        /// Readies destinations when a copy resumes at ResumeOffset or involves FTP. Remote
        /// requests get CHECK_DEST_BEFORE_COPY in parallel; on this thread, local FTP items are
        /// prepared and local file items are seeked to the offset. It then waits up to five minutes
        /// for the remote checks. Returns true only when no path was invalidated, timed out or came
        /// back with a remote exception, and false after any caught exception. Example: resuming at
        /// offset 4096 with a non-FTP remote still sends the check, because ResumeOffset is
        /// non-zero.
        /// </summary>
        private bool PrepareToCopy(long ResumeOffset)
        {
            int LogEnter = 0;
            // Set whenever any destination path is invalidated or fails; the method's result is
            // its negation.
            bool LClearMsg = false;
            // TaskList and RequestList grow together, so entry i of one belongs to entry i of the
            // other when results are read back.
            List<Task<FileTaskRequest>> TaskList = new List<Task<FileTaskRequest>>();
            List<FileTaskRequest> RequestList = new List<FileTaskRequest>();

            try
            {
                LogEnter = cSPI.SPIEnter(ModuleName + ".PrepareToCopy");

                // One utility object carrying the open request and the resume offset is shared by
                // every remote request in this pass; each request drops it again once its check
                // has completed.
                SPIFileUtility FileUtility = new SPIFileUtility();
                FileUtility.Request = SPIFileUtility.SPI_File_Utility_Req.REQ_OPEN_LOCAL_COPY;
                FileUtility.FileOffset = ResumeOffset;
                foreach (FileTaskRequest RemoteRequest in m_CopyRemoteDests.Values)
                {
                    // A remote with no FTP path on a fresh copy (offset 0) needs no check and is
                    // skipped.
                    if (RemoteRequest.HasFtpActionPath || ResumeOffset != 0)
                    {
                        RemoteRequest.FileAction = FileTaskRequest.ActionRequests.CHECK_DEST_BEFORE_COPY;
                        RemoteRequest.FileUtility = FileUtility;
                        PrepDestinationRequest(RemoteRequest);
                        RemoteRequest.RequestId = Guid.NewGuid();
                        // Marks remote work in progress; the finally block clears it however the
                        // method ends.
                        m_RemoteRequestIsBusy = true;
                        // The worker sets its log task id from this value before sending, so its
                        // log lines carry the job's display id.
                        string LocalLogTaskid = RemoteRequest.JobDisplayId;
                        Task<FileTaskRequest> task = cSPI.StartNewTaskWithResult(
                            () =>
                            {
                                cSPI.LogTaskId = LocalLogTaskid;
                                return FileIOGlobals.g_cFileIOService.SendRequestToRemotes(RemoteRequest, m_ParentSourceId, m_ParentSourceAgent);
                            }, TaskCreationOptions.LongRunning
                            );
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("Starting TaskId={0} for SendRequestToRemotes for RequestId={1}, FileAction={2}",
                                task.Id, RemoteRequest.RequestId, RemoteRequest.FileAction), true);
                        }
                        TaskList.Add(task);
                        RequestList.Add(RemoteRequest);
                    }
                }
                if (m_CopyLocalDest != null)
                {
                    // Only non-null paths are visited; the same filter is used on every path list
                    // in these methods.
                    foreach (var actionPath in m_CopyLocalDest.ActionPaths.Where(ap => ap != null))
                    {
                        // Only non-source paths still waiting for data are touched; paths with any
                        // other result are left alone.
                        if (actionPath.IsSourcePath == false && actionPath.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY)
                        {
                            // Local paths that are neither resumed nor FTP need no preparation
                            // here.
                            if (ResumeOffset != 0 || actionPath.IsFTP)
                            {
                                FileIOItem fIO = null;
                                if (actionPath.CopyStats == null)
                                    actionPath.CopyStats = new CopyStats();
                                // Stays empty unless the lookup failed on a non-copy action; it
                                // then tells the code after the lock to dispose that item instead
                                // of preparing it.
                                var prevFileIOGuid = Guid.Empty;
                                using (SPIReaderWriterWait RdLock = SPIReaderWriterWait.CreateReadLock(m_LockCopyLocalFileIOItems))
                                {
                                    // The lookup runs under a read lock on m_CopyLocalFileIOItems.
                                    // A missing item fails the path; for a copy action the loop
                                    // moves on at once, otherwise the old guid is kept for
                                    // disposal outside the lock.
                                    if (m_CopyLocalFileIOItems.TryGetValue(actionPath.FileIOGuid, out fIO) == false)
                                    {
                                        if (cSPI.cSPILog.LogIsActive)
                                            cSPI.cSPILog.InsertMsg(string.Format("FileIOItem {0} not found for FileIOItem {1}", actionPath.FileIOGuid, FullPath(actionPath)), true);
                                        InvalidateFileCopy(actionPath, "", new SPIException(cSPI, null, 0, "FileIOItem not found.", LandaRia.SPIBase.EventSeverity.APPLICATION_ERROR, EventCategory.FILE_IN_USE));
                                        actionPath.ActionResult = ActionPath.ActionResults.Failure;
                                        if (m_TaskRequest.IsCopyAction == false)    // No need to clone for a copy action, they will get dispose on the next copy section 
                                            prevFileIOGuid = actionPath.FileIOGuid;      //   and we don't want to dispose it
                                        actionPath.FileIOGuid = Guid.Empty;
                                        m_TaskRequest.ActionPaths[actionPath.IdxPath] = actionPath;
                                        LClearMsg = true;
                                        if (prevFileIOGuid == Guid.Empty)
                                            continue;
                                    }
                                }
                                // These branches exclude each other: a failed lookup only
                                // disposes, an FTP item is prepared for the offset, and any other
                                // item is seeked to ResumeOffset from the start of the file.
                                if (prevFileIOGuid != Guid.Empty)
                                    FileIOItem.DisposeFileIOClass(ref prevFileIOGuid);
                                else if (fIO.IsFtp)
                                {
                                    try
                                    {
                                        fIO.PrepareFtpForCopy(ResumeOffset);
                                    }
                                    catch (Exception e)
                                    {
                                        // On an FTP preparation failure the item is closed,
                                        // removed from the shared map under a write lock and
                                        // disposed, and the path is invalidated with the
                                        // catalogued FTP messages before moving on.
                                        SPIBaseSource.SPI_AssertErrAttach(e);
                                        fIO.CloseFile(actionPath.CopyStats, ResumeOffset != 0);
                                        using (SPIReaderWriterWait RdLock = SPIReaderWriterWait.CreateWriteLock(m_LockCopyLocalFileIOItems))
                                        {
                                            m_CopyLocalFileIOItems.Remove(fIO.FileIOGuid);
                                        }
                                        var id = fIO.FileIOGuid;
                                        FileIOItem.DisposeFileIOClass(ref id);
                                        if (m_TaskRequest.IsCopyAction == false)    // No need to clone for a copy action, they will get dispose on the next copy section 
                                        {
                                            var guid = actionPath.FileIOGuid;
                                            FileIOItem.DisposeFileIOClass(ref guid);
                                            actionPath.FileIOGuid = guid;
                                        }
                                        actionPath.FileIOGuid = Guid.Empty;
                                        ActionPath actionClone = actionPath;
                                        SPIException ftpex = new SPIException(SPI_Msg(4991), e);
                                        InvalidateFileCopy(actionClone, SPI_Msg(4992), ftpex);
                                        m_TaskRequest.ActionPaths[actionPath.IdxPath] = actionPath;

                                        LClearMsg = true;
                                        continue;
                                    }
                                }
                                else if (fIO.SetFilePosition(ResumeOffset, System.IO.SeekOrigin.Begin) == false)
                                {
                                    // A failed seek unwinds the same way: close with the resume
                                    // flag, remove from the map under the write lock, dispose,
                                    // clear the path's guid, then invalidate and record the path.
                                    fIO.CloseFile(actionPath.CopyStats, ResumeOffset != 0);
                                    using (SPIReaderWriterWait RdLock = SPIReaderWriterWait.CreateWriteLock(m_LockCopyLocalFileIOItems))
                                    {
                                        m_CopyLocalFileIOItems.Remove(fIO.FileIOGuid);
                                    }
                                    var id = fIO.FileIOGuid;
                                    FileIOItem.DisposeFileIOClass(ref id);
                                    actionPath.FileIOGuid = Guid.Empty;
                                    InvalidateFileCopy(actionPath, "", new SPIException(cSPI, null, 0, "Error repositioning file.", LandaRia.SPIBase.EventSeverity.EVENT_ERROR, EventCategory.FILE_IN_USE));
                                    m_TaskRequest.ActionPaths[actionPath.IdxPath] = actionPath;

                                    LClearMsg = true;
                                    continue;
                                }
                            }
                        }
                    }
                }
                if (TaskList.Count > 0)
                {
                    // The five-minute limit covers all remote checks together, not each one.
                    TimeSpan TimeToWait = TimeSpan.FromMinutes(5);
                    Task[] arrTasks = TaskList.ToArray();
                    // WaitResults is not read; each task's IsCompleted is checked on its own, so
                    // the checks that did finish are still used.
                    bool WaitResults = Task.WaitAll(arrTasks, TimeToWait);
                    int idx = -1;
                    foreach (var paTask in TaskList)
                    {
                        idx++;
                        FileTaskRequest RemoteRequest = RequestList[idx];

                        // A task still running after the wait fails its waiting non-source paths
                        // as RESULT_ERROR_TIMEOUT; the sent request's path list is used because no
                        // result exists yet.
                        if (paTask.IsCompleted == false)
                        {
                            foreach (var actionPath in RemoteRequest.ActionPaths.Where(ap => ap != null))
                            {
                                if (actionPath.IsSourcePath == false && actionPath.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY)
                                {
                                    InvalidateFileCopy(actionPath, "", new SPIException(cSPI, null, 0, string.Format(SPI_Msg(5815), TimeToWait.TotalSeconds, actionPath.ComServerName), LandaRia.SPIBase.EventSeverity.EVENT_ERROR, EventCategory.COM_COMMUNICATION));
                                    actionPath.ActionResult = ActionPath.ActionResults.RESULT_ERROR_TIMEOUT;
                                    m_TaskRequest.ActionPaths[actionPath.IdxPath] = actionPath;
                                    LClearMsg = true;
                                }
                            }
                        }
                        else
                        {
                            // A faulted task also counts as completed; reading Result then throws,
                            // which lands in the outer catch and makes the method return false.
                            FileTaskRequest Results = paTask.Result;
                            RemoteRequest.ex = Results.ex;

                            foreach (var actionPath in Results.ActionPaths.Where(ap => ap != null))
                            {
                                if (actionPath.ActionResult != ActionPath.ActionResults.NoAction && actionPath.IsSourcePath == false)
                                {
                                    if (actionPath.ActionResult == ActionPath.ActionResults.Success)
                                        actionPath.ActionResult = ActionPath.ActionResults.RESULT_NEEDCOPY; // copy from source with full resume offset

                                    // A remote exception fails the method, and a path with no
                                    // exception of its own takes the request-level one.
                                    if (actionPath.ActionResult == ActionPath.ActionResults.RESULT_REMOTE_EXCEPTION)
                                    {
                                        LClearMsg = true;
                                        if (actionPath.ResultEx == null && Results.ex != null)
                                            actionPath.ResultEx = Results.ex;
                                    }
                                    m_TaskRequest.ActionPaths[actionPath.IdxPath] = actionPath;
                                }
                            }
                            RemoteRequest.FileUtility = null;
                        }
                    }
                }
                return LClearMsg == false;
            }
            catch (Exception e)
            {
                // Any unexpected exception is recorded on the task and reported as failure.
                CreateTaskException(e);
                LClearMsg = true;
                return false;
            }
            finally
            {
                m_RemoteRequestIsBusy = false;
                cSPI.SPIExit(LogEnter);
            }
        }

        /// <summary>
        /// Sends one buffer to every destination without waiting for it to be written. Each remote
        /// gets a WRITE_COPY_BLOCK request on its own long-running task. The local destination gets
        /// a clone of itself carrying the buffer, queued on a CopyBlockTask. WaitForDestWrites
        /// later gathers the outcomes through m_RemoteWriteTaskList and m_RemoteWriteRequests.
        /// Returns true unless an exception was caught. CloneForLocal gives the local writer its
        /// own copy of the data.
        /// </summary>
        private bool WriteToDestinations(FileBuffer FileBuffer, bool CloneForLocal)
        {
            int LogEnter = 0;
            bool ExitReadLoop = false;
            try
            {
                LogEnter = cSPI.SPIEnter(ModuleName + ".WriteToDestinations");

                FileIOGlobals.g_cFileIOService.GarbageCollect();

                if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg("Writing: " + FileBuffer.ToString(), true);

                // m_LockCopyDests is held for the whole send and released in the finally block.
                m_LockCopyDests.WaitOne();
                // Only the task list is cleared here, while WaitForDestWrites pairs each task with
                // m_RemoteWriteRequests by index.
                m_RemoteWriteTaskList.Clear();

                // Refreshes the job's last-activity time on every block.
                JobState.LastJobReference = DateTime.UtcNow;

                foreach (FileTaskRequest RemoteRequest in m_CopyRemoteDests.Values)
                {
                    RemoteRequest.FileAction = FileTaskRequest.ActionRequests.WRITE_COPY_BLOCK;
                    // Every remote request in this pass points at the same FileBuffer.
                    RemoteRequest.Buffer = FileBuffer;
                    PrepDestinationRequest(RemoteRequest);
                    RemoteRequest.RequestId = Guid.NewGuid();
                    if (RemoteRequest.UseUdpTransport)
                    {
                        // For UDP the buffer is flagged and kept in m_UdpCopyBlocks by sequence
                        // number; a sequence number already present keeps its first buffer.
                        // WaitForDestWrites clears the map once an EOF block with this flag has
                        // completed.
                        RemoteRequest.Buffer.BlockType |= FileBuffer.sectDescFlags.UdpTransmission;
                        lock (m_UdpCopyBlocks)
                        {
                            if (m_UdpCopyBlocks.ContainsKey(RemoteRequest.Buffer.SequenceNumber) == false)
                                m_UdpCopyBlocks.Add(RemoteRequest.Buffer.SequenceNumber, RemoteRequest.Buffer);
                        }
                    }


                    m_RemoteRequestIsBusy = true;
                    string LocalLogTaskid = RemoteRequest.JobDisplayId;
                    Task<FileTaskRequest> task = cSPI.StartNewTaskWithResult(
                        () =>
                        {
                            cSPI.LogTaskId = LocalLogTaskid;
                            return FileIOGlobals.g_cFileIOService.SendRequestToRemotes(RemoteRequest, m_ParentSourceId, m_ParentSourceAgent);
                        }, TaskCreationOptions.LongRunning);
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg(string.Format("Starting TaskId={0} for SendRequestToRemotes for RequestId={1}, FileAction={2}",
                                          task.Id, RemoteRequest.RequestId, RemoteRequest.FileAction), true);
                    }
                    m_RemoteWriteTaskList.Add(task);
                    m_RemoteWriteRequests.Add(RemoteRequest);
                }

                if (m_CopyLocalDest != null) // this is always a remote copy, so if there's no local do nothing
                {
                    FileBuffer LocalCopyBuffer = FileBuffer;

                    if (CloneForLocal)
                    {
                        LocalCopyBuffer = FileBuffer.Clone(); // Don't share the buffer between tasks (Dispose is called after SendRequestToRemotes)
                        // The local copy always starts at offset 0: for 100 data bytes at
                        // BufferOffset 20, bytes 20 to 119 land at positions 0 to 99 of a buffer
                        // requested from BufferManager for 100 bytes.
                        LocalCopyBuffer.BufferOffset = 0;
                        // An empty block still gets a small non-null array rather than a pooled
                        // one.
                        if (FileBuffer.DataInBuffer == 0)
                            LocalCopyBuffer.Buffer = new byte[4];
                        else
                        {
                            LocalCopyBuffer.Buffer = LandaRia.BufferManager.GetBuffer(FileBuffer.DataInBuffer);
                            Array.Copy(FileBuffer.Buffer, FileBuffer.BufferOffset, LocalCopyBuffer.Buffer, 0, FileBuffer.DataInBuffer);
                        }
                    }
                    // Created on the first block and registered with the service, then reused for
                    // later blocks while the field stays set.
                    if (m_LocalCopyBlockTask == null)
                    {
                        m_LocalCopyBlockTask = new CopyBlockTask(m_TaskId, m_CopyLocalDest.JobDisplayId, LocalCopyBlockTaskComplete, this, m_TaskRequest.JobId, JobState, m_TaskRequest);
                        FileIOGlobals.g_cFileIOService.AddCopyBlockTask(m_LocalCopyBlockTask);
                    }
                    // On the final block the EOF event is reset, so the first stage of
                    // WaitForDestWrites waits until it is set again.
                    if ((LocalCopyBuffer.BlockType & FileBuffer.sectDescFlags.StreamEOF) != 0)
                        m_WaitForLocalEOFWrite.Reset();

                    var cloneWThreadFiles = m_CopyLocalDest.Clone(false, true); // Don't include all the files, just current file
                    // The origin fields tie the queued clone back to this task, its service, its
                    // server and its request.
                    cloneWThreadFiles.OriginFileTaskId = TaskId;
                    cloneWThreadFiles.OriginServiceAccessName = m_TaskRequest.ComServiceAccessName;
                    cloneWThreadFiles.OriginComServerName = m_TaskRequest.ComServerName;
                    cloneWThreadFiles.ParentRequestId = m_TaskRequest.RequestId;

                    cloneWThreadFiles.Buffer = LocalCopyBuffer;
                    m_LocalCopyBlockTask.EnqueueBuffer(cloneWThreadFiles, true);
                }

                return ExitReadLoop == false;
            }
            catch (Exception e)
            {
                CreateTaskException(e);
                ExitReadLoop = true;
                return false;
            }
            finally
            {
                m_LockCopyDests.ReleaseMutex();
                cSPI.SPIExit(LogEnter);
            }
        }

        /// <summary>
        /// Collects the outcome of the last WriteToDestinations call in two stages. First it waits
        /// up to five minutes for the local EOF event, then up to seven minutes for all remote
        /// write tasks. Timeouts invalidate the affected paths and make the method return false. On
        /// an EOF block, completed remote results are merged into m_TaskRequest. Cancellation
        /// either returns false at the local timeout or skips the remote results.
        /// </summary>
        private bool WaitForDestWrites(FileBuffer FileBuffer)
        {
            int LogEnter = 0;
            // Two part wait
            // 1. Local buffer is written
            // 2. Wait for network completion, new buffer, or timeout
            bool ExitReadLoop = false;
            try
            {
                LogEnter = cSPI.SPIEnter(ModuleName + ".WaitForDestWrites");
                // 1.
                if (m_CopyLocalDest != null)
                {
                    TimeSpan TimeToWait = TimeSpan.FromMinutes(5);
                    // Returns at once if the event is set; WriteToDestinations resets it only for
                    // EOF blocks.
                    if (m_WaitForLocalEOFWrite.WaitOne(TimeToWait) == false)
                    {
                        // A timeout during cancellation returns false without invalidating any
                        // path.
                        if (CancelAction)
                            return false;

                        // Otherwise every local path, whatever its current result, is invalidated,
                        // a clone of it is stored, and the method will return false.
                        foreach (var actionPath in m_CopyLocalDest.ActionPaths.Where(ap => ap != null))
                        {
                            InvalidateFileCopy(actionPath, "", new SPIException(cSPI, null, 0, string.Format(SPI_Msg(5816), TimeToWait.TotalSeconds, m_CopyLocalDest.FullPath(actionPath.IdxPath, false)), LandaRia.SPIBase.EventSeverity.EVENT_ERROR, EventCategory.FILE_IN_USE));
                            m_TaskRequest.ActionPaths[actionPath.IdxPath] = actionPath.Clone();
                            ExitReadLoop = true;
                        }
                    }
                }
                // 2.
                if (m_RemoteWriteTaskList.Count >= 0)
                {
                    TimeSpan TimeToWait = TimeSpan.FromMinutes(7);
                    Task[] arrTasks = m_RemoteWriteTaskList.ToArray();
                    // WaitResults is not read; each task is judged by its own IsCompleted.
                    bool WaitResults = Task.WaitAll(arrTasks, TimeToWait);
                    int idx = -1;
                    foreach (var paTask in m_RemoteWriteTaskList)
                    {
                        idx++;
                        FileTaskRequest RemoteRequest = m_RemoteWriteRequests[idx];
                        // On cancel each request is taken out of the service wait queue and its
                        // result ignored; this alone does not make the method return false.
                        if (CancelAction)
                        {
                            FileIOGlobals.g_cFileIOService.RemoveRequestFromServiceWaitQueue(RemoteRequest);
                            continue;
                        }

                        // The path event carries the request's exception when one is set,
                        // otherwise the timeout message. The request is removed from the service
                        // wait queue once for each such path.
                        if (paTask.IsCompleted == false)
                        {
                            // Didn't complete - some Task error - no need to translate
                            foreach (var actionPath in RemoteRequest.ActionPaths.Where(ap => ap != null))
                            {
                                if (actionPath.IsSourcePath == false && actionPath.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY)
                                {
                                    if (RemoteRequest.ex == null)
                                        CreatePathEvent(actionPath, LandaRia.SPIBase.EventSeverity.EVENT_ERROR, EventCategory.COM_COMMUNICATION, string.Format(SPI_Msg(5817), TimeToWait.TotalSeconds, actionPath.ComServerName));
                                    else
                                        CreatePathEvent(actionPath, LandaRia.SPIBase.EventSeverity.EVENT_ERROR, EventCategory.COM_COMMUNICATION, "", RemoteRequest.ex);
                                    actionPath.ActionResult = ActionPath.ActionResults.RESULT_ERROR_TIMEOUT;
                                    m_TaskRequest.ActionPaths[actionPath.IdxPath] = actionPath.Clone();
                                    FileIOGlobals.g_cFileIOService.RemoveRequestFromServiceWaitQueue(RemoteRequest);
                                    ExitReadLoop = true;
                                }
                            }
                            // The request's exception is cleared once it has been reported on its
                            // paths.
                            RemoteRequest.ex = null;
                        }
                        else
                        {
                            // A faulted task counts as completed; reading Result then throws into
                            // the outer catch, which returns false.
                            FileTaskRequest Results = paTask.Result;
                            RemoteRequest.ex = Results.ex;
                            // A request-level exception turns each waiting non-source path into
                            // RESULT_REMOTE_EXCEPTION carrying it. The result's own field is then
                            // cleared, while RemoteRequest keeps a reference.
                            if (Results.ex != null)
                            {
                                foreach (var actionPath in Results.ActionPaths.Where(ap => ap != null))
                                {
                                    if (actionPath.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY && actionPath.IsSourcePath == false)
                                    {
                                        actionPath.ActionResult = ActionPath.ActionResults.RESULT_REMOTE_EXCEPTION;
                                        actionPath.ResultEx = Results.ex;
                                    }
                                }
                                Results.ex = null;
                            }

                            // Results are merged into m_TaskRequest only for the EOF block;
                            // results of earlier blocks are not merged here.
                            if ((FileBuffer.BlockType & FileBuffer.sectDescFlags.StreamEOF) != 0)
                            {
                                MergeCompletitionIntoOriginalRequest(Results);
                                if ((FileBuffer.BlockType & FileBuffer.sectDescFlags.UdpTransmission) != 0)
                                {
                                    m_UdpCopyBlocks.Clear(); // All data is in place now, service is on the request
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is asserted and the method reports failure.
                SPIBaseSource.SPI_AssertErrAttach(e);
                ExitReadLoop = true;
                return false;
            }
            finally
            {
                m_RemoteRequestIsBusy = false;
                cSPI.SPIExit(LogEnter);
            }
            // Reached only when neither stage returned early; true unless a timeout invalidated
            // paths.
            return ExitReadLoop == false;
        }

        /// <summary>
        /// Copies the per-path outcome of a returned request into m_TaskRequest by IdxPath. Only
        /// non-source paths with an action are taken over, and each is stored as a clone. Success
        /// becomes RESULT_NEEDCOPY. When the task path and the returned path hold different stats
        /// objects and FromCopyWithDeltas is false, the task's counters are folded into the
        /// returned ones first. Exceptions pass from the request to its paths, and from the task's
        /// old path to the new one.
        /// </summary>
        private void MergeCompletitionIntoOriginalRequest(FileTaskRequest ReturnedRequest, bool FromCopyWithDeltas = false)
        {
            // Merging the task request into itself is skipped, leaving its exception untouched.
            if (ReturnedRequest == m_TaskRequest)
            {
                return;
            }
            bool LClearMsg = false;
            foreach (var returnPath in ReturnedRequest.ActionPaths.Where(ap => ap != null))
            {
                if (returnPath.ActionResult != ActionPath.ActionResults.NoAction && returnPath.IsSourcePath == false)
                {
                    ActionPath taskPath = m_TaskRequest.ActionPaths[returnPath.IdxPath];
                    if (returnPath.ActionResult == ActionPath.ActionResults.Success || returnPath.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY)
                    {
                        returnPath.ActionResult = ActionPath.ActionResults.RESULT_NEEDCOPY;
                        if (taskPath.CopyStats != null)
                        {
                            if (returnPath.CopyStats == null)
                                returnPath.CopyStats = new CopyStats();

                            if (taskPath.CopyStats != returnPath.CopyStats)
                            {
                                if (cSPI.cSPILog.LogIsActive) 
                                    cSPI.cSPILog.InsertMsg(string.Format("MergeCompletitionIntoOriginalRequest ReturnedRequest.FileAction={0}, IdxPath={1:0}, FromCopyWithDeltas={2}",
                                         ReturnedRequest.FileAction, returnPath.IdxPath, FromCopyWithDeltas) + Environment.NewLine +
                                        "Old: " + taskPath.CopyStats.ToString() + Environment.NewLine +
                                        Environment.NewLine +"New Updates: " + returnPath.CopyStats.ToString()
                                        , true);
                                CopyStats stats = returnPath.CopyStats;
                                if (FromCopyWithDeltas == false)
                                {
                                    // Delta fields are taken from the task, replacing the returned
                                    // values, only when the task has recorded delta bytes.
                                    if (taskPath.CopyStats.DeltaBytes > 0)
                                    {
                                        stats.BytesFromLocal = taskPath.CopyStats.BytesFromLocal;
                                        stats.DeltaBytes = taskPath.CopyStats.DeltaBytes;
                                        stats.DeltaBlocks = taskPath.CopyStats.DeltaBlocks;
                                    }
                                    // File and folder counts are summed: task NumFiles 3 plus
                                    // returned 1 gives 4.
                                    stats.NumFiles += taskPath.CopyStats.NumFiles;
                                    stats.NumFolders += taskPath.CopyStats.NumFolders;
                                    // Byte and block totals are added only when the returned side
                                    // copied nothing: task BytesCopied 1000 with returned 0 gives
                                    // 1000, but returned 500 stays 500.
                                    if (stats.BytesCopied == 0)
                                    {
                                        stats.BytesCopied += taskPath.CopyStats.BytesCopied;
                                        stats.DataBytes += taskPath.CopyStats.DataBytes;
                                        stats.DataBlocks += taskPath.CopyStats.DataBlocks;
                                    }
                                }
                            }
                            else if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("MergeCompletitionIntoOriginalRequest Same Stats Object ReturnedRequest.FileAction={0}, IdxPath={1:0}", ReturnedRequest.FileAction, returnPath.IdxPath), true);
                        }
                    }
                    // A path without its own exception takes the request's, and this marks the
                    // request exception as used so it is not also copied to m_TaskRequest.ex.
                    if (returnPath.ResultEx == null && ReturnedRequest.ex != null)
                    {
                        returnPath.ResultEx = ReturnedRequest.ex;
                        LClearMsg = true;
                    }
                    // Otherwise an exception already on the task's path carries over to the new
                    // one.
                    if (taskPath.ResultEx != null && returnPath.ResultEx == null)
                        returnPath.ResultEx = taskPath.ResultEx;

                    // After the clone is stored, the returned stats' byte, data and delta counters
                    // are zeroed, while NumFiles and NumFolders keep their values.
                    m_TaskRequest.ActionPaths[returnPath.IdxPath] = returnPath.Clone();
                    if (returnPath.CopyStats != null)
                    {
                        CopyStats rStats = returnPath.CopyStats;
                        rStats.BytesCopied = 0;
                        rStats.BytesFromLocal = 0;
                        rStats.DataBlocks = 0;
                        rStats.DataBytes = 0;
                        rStats.DeltaBlocks = 0;
                        rStats.DeltaBytes = 0;
                    }
                }
            }
            // The request exception moves to m_TaskRequest only if no path took it and the task
            // has none yet; the returned request's field is cleared in every case.
            if (ReturnedRequest.ex != null && LClearMsg == false && m_TaskRequest.ex == null)
                m_TaskRequest.ex = ReturnedRequest.ex;
            ReturnedRequest.ex = null;
        }


    }
}
