using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// <summary>
    /// The copy engine of a file task: the copy of a file (or the creation of a folder) from the
    /// source path to the destination paths, the block reads, the destination flow control, the
    /// inter-task queue and the delta helpers.
    /// </summary>
    internal partial class FileTask
    {
        private ManualResetEvent m_DestWritesResumed = new ManualResetEvent(true);   // Reset while the destinations ask for a pause.
        private Queue<FileTaskRequest> m_DeltaNeedsQueue = new Queue<FileTaskRequest>();   // Delta requests waiting for the source's data.
        private Queue<FileBuffer> m_DeltaBlocks = new Queue<FileBuffer>();      // Delta blocks returned for GetNextDeltaBlock.
        private ManualResetEvent m_DeltaBlockAvailable = new ManualResetEvent(false);

        /// <summary>
        /// Copies the source path of the request to its destinations: a folder is created, a file
        /// is read block by block and written to every destination, and each path gets its
        /// result and statistics.
        /// </summary>
        private void ProcessCopy()
        {
            int EnterId = 0;
            FileIOItem SourceFileIO = null;
            bool CopySuccess = false;
            try
            {
                EnterId = cSPI.SPIEnter(ModuleName + ".ProcessCopy");
                m_ParentSourceAgent = m_TaskRequest.ServiceItem as ComServiceItem;
                m_ParentSourceId = m_TaskRequest.SourceId;
                ActionPath Source = m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx];
                lock (m_LockFileCopyStatus)
                {
                    m_FileCopyStatus = new FileActionStatus() { FileAction = m_TaskRequest.FileAction, RequestId = m_TaskRequest.RequestId, SubFolder = m_TaskRequest.Subfolder, SourceRoot = Source.RootPath, FileName = m_TaskRequest.PrimaryFileName };
                }
                if (m_TaskRequest.IsFolder)
                {
                    foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.ActionResult == ActionPath.ActionResults.NoAction))
                    {
                        m_CurActionPath = Dest;
                        if (Dest.CopyStats == null) Dest.CopyStats = new CopyStats();
                        Directory.CreateDirectory(FullPath(Dest));
                        Dest.CopyStats.NumFolders++;
                        Dest.ActionResult = ActionPath.ActionResults.Success;
                    }
                    return;
                }
                SourceFileIO = FileIOItem.CreateFileIOItem(JobState, m_TaskId, DataBlockSize, ThreadPoolClass);
                SourceFileIO.TraceLogId = m_TaskRequest.JobDisplayId;
                if (!SourceFileIO.OpenFile(new MELRADEXPathInfo(FullPath(Source)), SPIEnums.AccessFlags.GenericRead, SPIEnums.ShareFlags.FileShareRead, SPIEnums.CreationFlags.OPEN_EXISTING, Source.OpenFlags, Source))
                {
                    foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.ActionResult == ActionPath.ActionResults.NoAction))
                        CreatePathEvent(Dest, SPIBase.EventSeverity.Error, SPIBase.EventCategory.ERR_FILE, "Source open failed. ", SourceFileIO.LastMELRADEXException, SourceFileIO.LastError);
                    return;
                }
                lock (m_LockFileCopyStatus)
                    m_FileCopyStatus.FileSize = SourceFileIO.FileStream.Length;
                SplitCopyRequest();
                if (CancelAction) return;
                OpenDestinations(IntPtr.Zero);
                if (m_CopyRemoteDests.Count == 0 && (m_CopyLocalDest == null || !m_CopyLocalDest.ActionPaths.Any(ap => ap != null && !ap.IsSourcePath && ap.ActionResult == ActionPath.ActionResults.Initialized)))
                    return;
                if (!PrepareToCopy(0)) return;
                int SequenceNumber = 1;
                if (SourceFileIO.DeltaClass != null && SourceFileIO.FileStream.Length > 0 && (m_CopyLocalFileIOItems.Values.Any(f => f.DeltaClass != null)
                    || m_CopyRemoteDests.Values.Any(r => r.ActionPaths.Any(ap => ap != null && !ap.IsSourcePath && (ap.OpenFlags & MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta) != 0))))
                    CopySuccess = CopyWithDeltas(SourceFileIO);
                else
                    CopySuccess = CopyFileBlocks(SourceFileIO, ref SequenceNumber, 0, 0, false, false, true);
            }
            catch (Exception ex)
            {
                CreateTaskException(ex);
            }
            finally
            {
                if (m_CopyLocalDest != null || m_CopyRemoteDests.Count > 0)
                    CloseDestinations(CopySuccess && !CancelAction, false);
                if (m_LocalCopyBlockTask != null)
                {
                    FileIOGlobals.g_cFileIOService.TerminateCopyBlockTask(m_TaskId);
                    m_LocalCopyBlockTask.Dispose();
                    m_LocalCopyBlockTask = null;
                }
                if (SourceFileIO != null)
                {
                    SourceFileIO.CloseFile(null);
                    FileIOItem.DisposeFileIOClass(ref SourceFileIO);
                }
                foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath))
                {
                    if (Dest.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY || Dest.ActionResult == ActionPath.ActionResults.Initialized)
                        Dest.ActionResult = CopySuccess ? ActionPath.ActionResults.Success : ActionPath.ActionResults.Failure;
                }
                cSPI.SPIExit(EnterId);
            }
        }

        /// <summary>
        /// Opens the file of each local path waiting for its hash (Pending), so CalculateFileHash
        /// finds it among the local destinations.
        /// </summary>
        private void PrepareFileHash()
        {
            m_ParentSourceAgent = m_TaskRequest.ServiceItem as ComServiceItem;
            m_ParentSourceId = m_TaskRequest.SourceId;
            m_HashProvider = RequestHashProvider();
            foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.ActionResult == ActionPath.ActionResults.Pending && ap.ComServerNameUpper == m_TaskRequest.ComServerNameUpper))
            {
                if (m_CopyLocalDest == null) m_CopyLocalDest = m_TaskRequest.Clone(false, true, true);
                FileIOItem Item = FileIOItem.CreateFileIOItem(JobState, m_TaskId, DataBlockSize, ThreadPoolClass);
                if (Item.OpenFile(new MELRADEXPathInfo(FullPath(Dest)), SPIEnums.AccessFlags.GenericRead, SPIEnums.ShareFlags.FileShareRead | SPIEnums.ShareFlags.FILE_SHARE_WRITE, SPIEnums.CreationFlags.OPEN_EXISTING, 0, Dest))
                {
                    m_CopyLocalDest.ActionPaths[Dest.IdxPath].FileIOGuid = Item.FileIOGuid;
                    using (SPIReaderWriterWait.CreateWriteLock(m_LockCopyLocalFileIOItems))
                        m_CopyLocalFileIOItems.Add(Item.FileIOGuid, Item);
                }
                else
                {
                    // The open's error (a missing file, say) is the path's result, as in the other
                    // actions; the path is no longer waiting for its hash.
                    CreatePathEvent(Dest, SPIBase.EventSeverity.Error, SPIBase.EventCategory.ERR_FILE, "", Item.LastMELRADEXException, Item.LastError);
                    Dest.ActionResult = ActionPath.ActionResults.Failure;
                    m_CopyLocalDest.ActionPaths[Dest.IdxPath].ActionResult = ActionPath.ActionResults.Failure;
                    FileIOItem.DisposeFileIOClass(ref Item);
                }
            }
        }

        /// <summary>
        /// The hash the request asks for, SHA-256 before MD5 as the copy block task's copy state
        /// takes it; else the task's own provider.
        /// </summary>
        private SPICryptoLib.SPICrypto.Hash.Provider RequestHashProvider()
        {
            if ((m_TaskRequest.Flags & FileTaskRequest.RequestFlags.HashSHA256Crypto) != 0)
                return SPICryptoLib.SPICrypto.Hash.Provider.SHA256;
            if ((m_TaskRequest.Flags2 & FileTaskRequest.RequestFlags2.UseMD5ToHashFile) != 0)
                return SPICryptoLib.SPICrypto.Hash.Provider.MD5;
            return m_HashProvider;
        }

        /// <summary>
        /// Reads the source from StartOffset (NumBytes of it, or to its end when 0) in blocks of
        /// DataBlockSize, numbered from SequenceNumber, and writes each to the destinations. The
        /// last block carries StreamEOF, and EndCopyOnFile (with IsWriteComplete) when
        /// EndCopyOnFile is set. False when the copy was cancelled or a write failed.
        /// </summary>
        private bool CopyFileBlocks(FileIOItem SourceFileIO, ref int SequenceNumber, long StartOffset, long NumBytes, bool IsResume, bool UsingBackupRead, bool EndCopyOnFile)
        {
            int EnterId = cSPI.SPIEnter(ModuleName + ".CopyFileBlocks");
            try
            {
                if (SourceFileIO.FileStream.CanSeek && !SourceFileIO.SetFilePosition(StartOffset, SeekOrigin.Begin))
                    return false;
                long Offset = StartOffset;
                long Remaining = NumBytes > 0 ? NumBytes : long.MaxValue;
                bool LastBlock = false;
                while (!LastBlock)
                {
                    PauseReads();
                    if (CancelAction) return false;
                    int Want = (int)Math.Min(DataBlockSize, Remaining);
                    byte[] Buffer = BufferManager.GetBuffer(Math.Max(Want, 4), false);
                    int Num = Want > 0 ? SourceFileIO.Read(Buffer, 0, Want) : 0;
                    Remaining -= Num;
                    LastBlock = Num == 0 || Remaining == 0 || SourceFileIO.EndOfStream;
                    FileBuffer Block = new FileBuffer()
                    {
                        BlockType = FileBuffer.sectDescFlags.FileData,
                        SequenceNumber = SequenceNumber++,
                        BlockOffset = Offset,
                        DataInBuffer = Num,
                        Buffer = Buffer,
                        StreamId = SourceFileIO.CurrentStreamId == 0 ? WinAPIs.StreamIds.BACKUP_DATA : SourceFileIO.CurrentStreamId,
                        StreamName = SourceFileIO.CurrentStreamName
                    };
                    if (LastBlock)
                    {
                        Block.BlockType |= FileBuffer.sectDescFlags.StreamEOF | FileBuffer.sectDescFlags.LastOfSequence;
                        if (EndCopyOnFile) Block.BlockType |= FileBuffer.sectDescFlags.EndCopyOnFile | FileBuffer.sectDescFlags.IsWriteComplete;
                    }
                    Offset += Num;
                    bool Written = WriteToDestinations(Block, true) && WaitForDestWrites(Block);
                    BufferManager.ReleaseBuffer(ref Buffer);
                    if (!Written) return false;
                    IncrementLocalBytesCopied(Num);
                }
                return !CancelAction;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        /// <summary>
        /// Brings a destination request in step with the task's request: the results of its paths
        /// and the ids that route its replies back to this task.
        /// </summary>
        private void PrepDestinationRequest(FileTaskRequest DestRequest)
        {
            DestRequest.OriginFileTaskId = TaskId;
            DestRequest.ParentRequestId = m_TaskRequest.RequestId;
            DestRequest.JobId = m_TaskRequest.JobId;
            DestRequest.JobDisplayId = m_TaskRequest.JobDisplayId;
            foreach (ActionPath DestPath in DestRequest.ActionPaths.Where(ap => ap != null))
            {
                ActionPath TaskPath = m_TaskRequest.ActionPaths[DestPath.IdxPath];
                if (TaskPath == null) continue;
                if (TaskPath.ActionResult != ActionPath.ActionResults.NoAction && TaskPath.ActionResult != DestPath.ActionResult
                    && TaskPath.ActionResult != ActionPath.ActionResults.RESULT_NEEDCOPY && TaskPath.ActionResult != ActionPath.ActionResults.Initialized)
                    DestPath.ActionResult = TaskPath.ActionResult;
                DestPath.OpenFlags = TaskPath.OpenFlags;
                if (DestPath.ResultEx == null) DestPath.ResultEx = TaskPath.ResultEx;
            }
        }

        /// <summary>
        /// Called by the local copy block task for each block written (and for discarded paths):
        /// takes the paths' results and statistics into the request, and signals the end of file.
        /// </summary>
        private SPIException LocalCopyBlockTaskComplete(FileTaskRequest Request)
        {
            try
            {
                foreach (ActionPath Returned in Request.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath))
                {
                    ActionPath LocalPath = m_CopyLocalDest?.ActionPaths[Returned.IdxPath];
                    if (LocalPath != null)
                    {
                        LocalPath.ActionResult = Returned.ActionResult;
                        LocalPath.ResultEx = Returned.ResultEx;
                        if (Returned.CopyStats != null) LocalPath.CopyStats = Returned.CopyStats;
                    }
                    ActionPath TaskPath = Returned.Clone();
                    if (TaskPath.ActionResult != ActionPath.ActionResults.Success && TaskPath.ActionResult != ActionPath.ActionResults.Discarded && TaskPath.ActionResult != ActionPath.ActionResults.FileException)
                        TaskPath.ActionResult = m_TaskRequest.ActionPaths[Returned.IdxPath].ActionResult;
                    m_TaskRequest.ActionPaths[Returned.IdxPath] = TaskPath;
                }
                if (Request.Buffer == null || (Request.Buffer.BlockType & FileBuffer.sectDescFlags.StreamEOF) != 0
                    || Request.FileAction == FileTaskRequest.ActionRequests.FileBufferDiscarded)
                    m_WaitForLocalEOFWrite.Set();
                return null;
            }
            catch (Exception ex)
            {
                m_WaitForLocalEOFWrite.Set();
                return new SPIException(cSPI, ex);
            }
        }

        /// <summary>
        /// Closes a local destination: on success its timestamps are set from the request; on
        /// failure (or DeleteFiles) the file is removed.
        /// </summary>
        private bool CloseFile(ref FileIOItem ioItem, ActionPath ActnPath, bool DeleteFiles, bool CloseSuccess)
        {
            bool Result;
            try
            {
                if (ActnPath.CopyStats == null) ActnPath.CopyStats = m_TaskRequest.ActionPaths[ActnPath.IdxPath]?.CopyStats ?? new CopyStats();
                ActnPath.CopyStats.HashValue = ioItem.HashValue ?? ActnPath.CopyStats.HashValue;
                Result = ioItem.CloseFile(ActnPath.CopyStats, DeleteFiles || !CloseSuccess, ActnPath);
                if (Result && CloseSuccess && !DeleteFiles && ActnPath.SuperOpenParams != null && ioItem.SetFileTimes(new MELRADEXPathInfo(FullPath(ActnPath)), ActnPath.SuperOpenParams) != 0)
                    Result = false;
                if (!Result)
                    ActnPath.ResultEx = ioItem.LastMELRADEXException ?? new SPIException(cSPI, null, ioItem.LastError, "Close failed.", SPIBase.EventSeverity.Error, SPIBase.EventCategory.CopyFailFinalizeDest);
            }
            finally
            {
                using (SPIReaderWriterWait.CreateWriteLock(m_LockCopyLocalFileIOItems))
                    m_CopyLocalFileIOItems.Remove(ioItem.FileIOGuid);
                FileIOItem.DisposeFileIOClass(ref ioItem);
            }
            return Result;
        }

        /// <summary>
        /// Opens a destination file for the copy; an open destination takes part in the copy
        /// (Initialized).
        /// </summary>
        private bool OpenFile(FileIOItem FileIO, ActionPath ActionPath, MELRADEXPathInfo DestFilePath, SPIEnums.AccessFlags dwDesiredAccess, IntPtr hTemplate, ref DateTime FileLastWriteTime, SPIEnums.ShareFlags dwShareMode, SPIEnums.CreationFlags dwCreationDisposition, SPIEnums.FileFlags dwFlagsAndAttributes, ref MELRADEXFileRequest.MELRADEX_File_Request_Flags Flags, string DeltaFileName, ref long FileRecoverSize, ref int NumStreams, ref bool HasNonDataStreams, ref bool EAStreams, ref long TotalDataBytes, long MFTSourceFileId, long MFTSourceInstanceId, long MFTDestFileId)
        {
            if ((dwDesiredAccess & SPIEnums.AccessFlags.GENERIC_WRITE) == 0)
                dwDesiredAccess |= SPIEnums.AccessFlags.GENERIC_WRITE;
            if (!FileIO.OpenFile(DestFilePath, dwDesiredAccess, dwShareMode, dwCreationDisposition == 0 ? SPIEnums.CreationFlags.CreateAlways : dwCreationDisposition, Flags, ActionPath))
            {
                ActionPath.ResultEx = FileIO.LastMELRADEXException;
                return false;
            }
            FileIO.FileStream.SetLength(0);
            FileIO.InitializeNewHash(RequestHashProvider());
            NumStreams = 1;
            TotalDataBytes = FileIO.FileStream.Length;
            ActionPath.ActionResult = ActionPath.ActionResults.Initialized;
            return true;
        }

        /// <summary>
        /// Creates the destination's parent folders.
        /// </summary>
        private bool MakeNestedDirs(ActionPath ActnPath, ref bool DestPathChangeNeeded, ref bool ExceptionOccurred, CopyStats CopyStats)
        {
            try
            {
                string Folder = Path.GetDirectoryName(FullPath(ActnPath));
                if (!string.IsNullOrEmpty(Folder) && !Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                    if (CopyStats != null) CopyStats.NumFolders++;
                }
                return true;
            }
            catch (Exception ex)
            {
                ExceptionOccurred = true;
                CreatePathEvent(ActnPath, SPIBase.EventSeverity.Error, SPIBase.EventCategory.CopyFailDestMakeDir, "", ex);
                return false;
            }
        }

        /// <summary>
        /// The find data (times, attributes, size) of the current action path; false when the path
        /// does not exist.
        /// </summary>
        private bool GetFileFindData(ref MELRADEXFindDataMember FindData)
        {
            FileSystemInfo Info = new FileInfo(FullPath(m_CurActionPath));
            if (!Info.Exists) Info = new DirectoryInfo(Info.FullName);
            if (!Info.Exists) return false;
            FindData = new MELRADEXFindDataMember()
            {
                ftCreationTime = Info.CreationTimeUtc.ToFileTimeUtc(),
                ftLastAccessTime = Info.LastAccessTimeUtc.ToFileTimeUtc(),
                ftLastWriteTime = Info.LastWriteTimeUtc.ToFileTimeUtc(),
                dwFileAttributes = (WinAPIs.FileAttributes)Info.Attributes,
                FileSize = Info is FileInfo File ? File.Length : 0
            };
            return true;
        }

        /// <summary>
        /// The cloud services library has no blob rename: the rename is refused.
        /// </summary>
        private Task<bool> ProcessAzureBlobRenameAsync(MELRADEXPathInfo ExistingName, MELRADEXPathInfo NewName, ActionPath ActnPath)
        {
            return Task.FromResult(false);
        }

        #region Destination flow and replies from destinations
        /// <summary>
        /// A destination asks the source to pause its reads (PauseDestWrites) or to go on.
        /// </summary>
        internal void PauseOrResumeDestWriter(FileTaskRequest Request, bool FromRemote = true)
        {
            if (Request.FileAction == FileTaskRequest.ActionRequests.PauseDestWrites)
                m_DestWritesResumed.Reset();
            else
                m_DestWritesResumed.Set();
        }

        /// <summary>
        /// Waits while a destination has paused the reads, or until the task is cancelled.
        /// </summary>
        private void PauseReads()
        {
            while (!CancelAction && !m_DestWritesResumed.WaitOne(1000)) { }
        }

        /// <summary>
        /// A destination's copy block task failed: its paths take the returned results.
        /// </summary>
        internal void CopyBlockErrorReturned(FileTaskRequest Request)
        {
            foreach (ActionPath Returned in Request.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.ActionResult != ActionPath.ActionResults.NoAction))
            {
                if (Returned.ResultEx == null) Returned.ResultEx = Request.ex;
                m_TaskRequest.ActionPaths[Returned.IdxPath] = Returned.Clone();
            }
            m_DestWritesResumed.Set();
        }

        /// <summary>
        /// Sends a UDP copy block (or every kept block) again to the named destination.
        /// </summary>
        internal void ResendFileBlock(int SequenceNumber, string ComServerNameUpper, bool ResendAll)
        {
            FileTaskRequest RemoteRequest;
            if (!m_CopyRemoteDests.TryGetValue(ComServerNameUpper, out RemoteRequest)) return;
            List<FileBuffer> Blocks;
            lock (m_UdpCopyBlocks)
                Blocks = m_UdpCopyBlocks.Where(b => ResendAll ? b.Key >= SequenceNumber : b.Key == SequenceNumber).OrderBy(b => b.Key).Select(b => b.Value).ToList();
            foreach (FileBuffer Block in Blocks)
            {
                FileTaskRequest Resend = RemoteRequest.Clone(false, true, false);
                Resend.FileAction = FileTaskRequest.ActionRequests.WRITE_COPY_BLOCK;
                Resend.Buffer = Block;
                Resend.Buffer.BlockType |= FileBuffer.sectDescFlags.ResendBlock;
                PrepDestinationRequest(Resend);
                Resend.RequestId = Guid.NewGuid();
                FileIOGlobals.g_cFileIOService.SendRequestToRemotes(Resend, m_ParentSourceId, m_ParentSourceAgent, false);
            }
        }

        /// <summary>
        /// The connection to a server was lost: paths on that server still being copied fail.
        /// </summary>
        internal void ConnectionLost(string ComServerNameUpper, SPIException Ex)
        {
            bool Lost = false;
            foreach (ActionPath ActnPath in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.ComServerNameUpper == ComServerNameUpper))
            {
                if (ActnPath.ActionResult == ActionPath.ActionResults.Busy || ActnPath.ActionResult == ActionPath.ActionResults.Initialized
                    || ActnPath.ActionResult == ActionPath.ActionResults.RESULT_NEEDCOPY || ActnPath.ActionResult == ActionPath.ActionResults.NoAction)
                {
                    ActnPath.ActionResult = ActionPath.ActionResults.Failure;
                    ActnPath.ResultEx = Ex;
                    Lost = true;
                }
            }
            if (Lost && m_TaskRequest.ActionPaths.All(ap => ap == null || ap.IsSourcePath || ap.ActionResult != ActionPath.ActionResults.Busy))
                m_DestWritesResumed.Set();
        }
        #endregion

        #region Inter-task queue and delta helpers
        /// <summary>
        /// Queues a request from another task (or this one) for the inter-task queue's worker.
        /// </summary>
        internal void EnqueInterTaskRequest(FileTaskRequest Request)
        {
            lock (m_InterTaskRequestQueue)
            {
                m_InterTaskRequestQueue.Enqueue(Request);
                m_InterTaskRequestQueueAvailable.Set();
            }
        }

        /// <summary>
        /// Works the inter-task queue until the helper threads stop: delta requests go to the
        /// needs worker, returned delta blocks to GetNextDeltaBlock, completions are merged.
        /// </summary>
        private void InterTaskQueueTask()
        {
            while (!m_CancelThreads && !CancelAction)
            {
                if (!m_InterTaskRequestQueueAvailable.WaitOne(1000)) continue;
                FileTaskRequest Request;
                lock (m_InterTaskRequestQueue)
                {
                    if (m_InterTaskRequestQueue.Count == 0)
                    {
                        m_InterTaskRequestQueueAvailable.Reset();
                        continue;
                    }
                    Request = m_InterTaskRequestQueue.Dequeue();
                }
                switch (Request.FileAction)
                {
                    case FileTaskRequest.ActionRequests.DeltaRequestInProgress when Request.DeltaRequest?.RequestType == DeltaRequest.RequestTypes.DeltaResponse:
                        break;
                    case FileTaskRequest.ActionRequests.DeltaRequest:
                    case FileTaskRequest.ActionRequests.DeltaRequestInProgress:
                        lock (m_DeltaNeedsQueue)
                        {
                            m_DeltaNeedsQueue.Enqueue(Request);
                            m_DeltaNeedsAvailable.Set();
                        }
                        break;
                    case FileTaskRequest.ActionRequests.ReturningDeltas:
                        if (Request.Buffer != null)
                            lock (m_DeltaBlocks)
                            {
                                m_DeltaBlocks.Enqueue(Request.Buffer);
                                m_DeltaBlockAvailable.Set();
                            }
                        break;
                    default:
                        MergeCompletitionIntoOriginalRequest(Request);
                        break;
                }
            }
        }

        /// <summary>
        /// Answers delta requests from the source file: a signature request gets the signatures of
        /// the source's blocks, a needs list gets the needed ranges as data blocks, numbered from 1.
        /// </summary>
        private void DeltaNeedsTask()
        {
            while (!m_CancelThreads && !CancelAction)
            {
                if (!m_DeltaNeedsAvailable.WaitOne(1000)) continue;
                FileTaskRequest Request;
                lock (m_DeltaNeedsQueue)
                {
                    if (m_DeltaNeedsQueue.Count == 0)
                    {
                        m_DeltaNeedsAvailable.Reset();
                        continue;
                    }
                    Request = m_DeltaNeedsQueue.Dequeue();
                }
                DeltaRequest Delta = Request.DeltaRequest;
                int BlockNumber = 1;
                if ((Delta.Flags & DeltaRequest.DeltaRequestFlags.ReturnSignature) != 0)
                {
                    foreach (FileBuffer Signatures in m_CopyDeltaSource.DeltaClass.GetSourceSignatures(DataBlockSize))
                        ReturnDeltaBlock(Request, Signatures);
                    continue;
                }
                for (int i = 0; i < Delta.NeedsCount && Delta.Needs != null && !CancelAction; i++)
                {
                    long Offset = BitConverter.ToInt64(Delta.Needs, i * 16);
                    long Length = BitConverter.ToInt64(Delta.Needs, i * 16 + 8);
                    m_CopyDeltaSource.SetFilePosition(Offset, SeekOrigin.Begin);
                    while (Length > 0 && !CancelAction)
                    {
                        byte[] Buffer = new byte[(int)Math.Min(DataBlockSize, Length)];
                        int Num = m_CopyDeltaSource.Read(Buffer, 0, Buffer.Length);
                        if (Num == 0) break;
                        Length -= Num;
                        FileBuffer Block = new FileBuffer() { BlockType = FileBuffer.sectDescFlags.FileData, SequenceNumber = BlockNumber++, BlockOffset = Offset, DataInBuffer = Num, Buffer = Buffer, StreamId = WinAPIs.StreamIds.BACKUP_DATA };
                        Offset += Num;
                        if (Length <= 0) Block.BlockType |= FileBuffer.sectDescFlags.LastOfSequence;
                        if (m_CopyDeltaSource.EndOfStream) Block.BlockType |= FileBuffer.sectDescFlags.StreamEOF | FileBuffer.sectDescFlags.EndCopyOnFile | FileBuffer.sectDescFlags.IsWriteComplete;
                        ReturnDeltaBlock(Request, Block);
                    }
                }
            }
        }

        /// <summary>
        /// Hands a delta block to the task that asked for it: this one, or the remote destination,
        /// which is sent it on the server it asked from.
        /// </summary>
        private void ReturnDeltaBlock(FileTaskRequest Request, FileBuffer Block)
        {
            if (Request.OriginFileTaskId == TaskId)
            {
                lock (m_DeltaBlocks)
                {
                    m_DeltaBlocks.Enqueue(Block);
                    m_DeltaBlockAvailable.Set();
                }
                return;
            }
            FileTaskRequest Reply = Request.Clone(false, true, false);
            Reply.FileAction = FileTaskRequest.ActionRequests.ReturningDeltas;
            Reply.DestinationFileTaskId = Request.OriginFileTaskId;
            Reply.ComServerName = Request.OriginComServerName;
            Reply.ComServiceAccessName = Request.OriginServiceAccessName;
            Reply.SourceId = Guid.Empty;
            Reply.ServiceItem = null;
            Reply.Buffer = Block;
            Reply.RequestId = Guid.NewGuid();
            FileIOGlobals.g_cFileIOService.SendRequestToRemotes(Reply, m_ParentSourceId, m_ParentSourceAgent, false);
        }

        /// <summary>
        /// Puts the figures of the delta copy in the statistics of the paths it wrote: the bytes
        /// and blocks that came from the source (DeltaBytes, DeltaBlocks) and the bytes that came
        /// from the seed (BytesFromLocal).
        /// </summary>
        private void SetDeltaCopyStats()
        {
            MELRADEXDelta Delta = m_CopyDeltaSeed?.DeltaClass;
            if (Delta == null) return;
            foreach (ActionPath Dest in m_TaskRequest.ActionPaths.Where(ap => ap != null && !ap.IsSourcePath && ap.CopyStats != null && m_CopyLocalFileIOItems.ContainsKey(ap.FileIOGuid)))
            {
                Dest.CopyStats.DeltaBytes = Delta.DeltaBytes;
                Dest.CopyStats.DeltaBlocks = Delta.DeltaBlocks;
                Dest.CopyStats.BytesFromLocal = Delta.BytesFromLocal;
            }
        }

        /// <summary>
        /// The next delta block returned from the source; false when the task is cancelled or
        /// nothing came within five minutes.
        /// </summary>
        private bool GetNextDeltaBlock(int SignatureLevel, long Offset, int DeltaBlockNumber, ref FileBuffer DeltaDataBuffer)
        {
            DateTime Limit = DateTime.UtcNow.AddMinutes(5);
            while (!CancelAction && DateTime.UtcNow < Limit)
            {
                lock (m_DeltaBlocks)
                {
                    if (m_DeltaBlocks.Count > 0)
                    {
                        DeltaDataBuffer = m_DeltaBlocks.Dequeue();
                        return true;
                    }
                    m_DeltaBlockAvailable.Reset();
                }
                m_DeltaBlockAvailable.WaitOne(1000);
            }
            return false;
        }

        private void ResetDeltaBlockNumbers()
        {
        }

        /// <summary>
        /// A block read for a remote source goes back to it; local blocks need no reply.
        /// </summary>
        private void RequestBufferReply(FileBuffer Buffer)
        {
            if (m_CopyRemoteDests.Count == 0 || m_TaskRequest.DestinationFileTaskId == Guid.Empty) return;
            FileTaskRequest Reply = m_TaskRequest.Clone(false, true, false);
            Reply.FileAction = FileTaskRequest.ActionRequests.ReturningDeltas;
            Reply.DestinationFileTaskId = m_TaskRequest.OriginFileTaskId;
            Reply.Buffer = Buffer;
            Reply.RequestId = Guid.NewGuid();
            FileIOGlobals.g_cFileIOService.SendRequestToRemotes(Reply, m_ParentSourceId, m_ParentSourceAgent, false);
        }

        /// <summary>
        /// Reads the seed's ranges of the needs into the seed buffer queue, a few buffers ahead.
        /// </summary>
        private void ReadDeltaSeedData(List<RDCInterop.RdcNeed> SeedNeeds)
        {
            FileIOItem Seed = m_CopyDeltaSeed.DeltaClass.SeedFile;
            foreach (RDCInterop.RdcNeed Need in SeedNeeds)
            {
                long Offset = Need.fileOffset;
                long Length = Need.blockLength;
                Seed.SetFilePosition(Offset, SeekOrigin.Begin);
                while (Length > 0 && !CancelAction)
                {
                    byte[] Buffer = new byte[(int)Math.Min(DataBlockSize, Length)];
                    int Num = Seed.Read(Buffer, 0, Buffer.Length);
                    if (Num == 0) break;
                    Length -= Num;
                    FileBuffer Block = new FileBuffer() { BlockType = FileBuffer.sectDescFlags.FileData, BlockOffset = Offset, DataInBuffer = Num, Buffer = Buffer, StreamId = WinAPIs.StreamIds.BACKUP_DATA };
                    Offset += Num;
                    if (Length <= 0) Block.BlockType |= FileBuffer.sectDescFlags.LastOfSequence;
                    while (!CancelAction && !m_SeedBufferCanAdd.WaitOne(1000)) { }
                    lock (m_SeedBufferQueue)
                    {
                        m_SeedBufferQueue.Enqueue(Block);
                        if (m_SeedBufferQueue.Count >= 8) m_SeedBufferCanAdd.Reset();
                        m_SeedBufferAvailable.Set();
                    }
                }
            }
        }

        /// <summary>
        /// The next buffer read from the seed; null when the task is cancelled.
        /// </summary>
        private FileBuffer GetNextSeedDataBuffer(long FileOffset)
        {
            while (!CancelAction)
            {
                lock (m_SeedBufferQueue)
                {
                    if (m_SeedBufferQueue.Count > 0)
                    {
                        FileBuffer Block = m_SeedBufferQueue.Dequeue();
                        m_SeedBufferCanAdd.Set();
                        return Block;
                    }
                    m_SeedBufferAvailable.Reset();
                }
                m_SeedBufferAvailable.WaitOne(1000);
            }
            return null;
        }

        private void IncrementLocalBytesCopied(long Bytes)
        {
            lock (m_LockFileCopyStatus)
                if (m_FileCopyStatus != null) m_FileCopyStatus.BytesCopied += Bytes;
        }

        private void IncrementDeltaBytesReceived(long Bytes)
        {
            lock (m_LockFileCopyStatus)
                if (m_FileCopyStatus != null) m_FileCopyStatus.BytesTransmitted += Bytes;
        }

        private void IncrementDeltaDataBytesReceived(long Bytes)
        {
            lock (m_LockFileCopyStatus)
                if (m_FileCopyStatus != null)
                {
                    m_FileCopyStatus.BytesTransmitted += Bytes;
                    m_FileCopyStatus.BytesCopied += Bytes;
                }
        }
        #endregion
    }
}
