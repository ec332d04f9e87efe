/*
 * Drives a signature-based delta copy for this FileTask, rebuilding the file from a local seed
 * copy plus blocks fetched from the source. ProcessDeltaCopy first picks a seed among the local
 * FileIOItems and loads the source signatures from the header buffer. It then sends a sequential
 * signature request and reads signature blocks until one is flagged FirstSourceSignature. After
 * that it works down one signature level per pass: it generates a needs list, sends the needs to
 * the source in batches, and satisfies each need from the seed or from returned blocks; at level 0
 * real data is written to the destinations. While this runs, a two-second one-shot timer sends a
 * clone of the shared m_DeltaProgress record, guarded by m_DeltaProgressLock, and the finally
 * block stops the helper tasks, the timer and the buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.XPath;
using System.Timers;
using System.Threading.Tasks;
using System.Diagnostics;

using Azure.Storage.Blobs;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using JalmeDor;
using SPICryptoLib;
using SPIComServiceSetLib;
using VelvaTec;

using GalveZo;
using static SPIBaseSource;

namespace GalveZo
{
    internal partial class FileTask : IDisposable
    {
        /// <summary>
        /// Returns without result; failures are recorded through CreateTaskException or on the
        /// action paths. HeaderBuffer must carry the DeltaHeaders flag. All exits, including early
        /// returns and exceptions, pass through the finally block, which cancels helper threads and
        /// releases buffers. SourceFileIO is excluded from seed selection and may be null, in which
        /// case CRC gathering is not touched.
        /// </summary>
        void ProcessDeltaCopy(FileIOItem SourceFileIO, FileBuffer HeaderBuffer)
        {
            // Trace handle from SPIEnter, passed back to SPIExit in the finally block; it stays 0
            // if the try fails before SPIEnter runs.
            int iTraceId = 0;
            // Holds the most recent block received from GetNextDeltaBlock; each fetch first
            // returns the previous array to BufferManager, and the finally block releases whatever
            // is still held.
            FileBuffer DeltaDataBuffer = null;
            // Seed-reading task created only for a level-0 pass; the finally block waits on it if
            // it was started.
            Task SeedDataTask = null;
            // CurrentSignatureLevel counts down by one per pass of the main loop, and the loop
            // ends when it reaches 0. CurrentNeedNumber numbers each request sent, starting at 1
            // for the initial signature request.
            int CurrentSignatureLevel, CurrentNeedNumber;
            // Reused for the initial request and for each needs batch; after a remote send it
            // holds the returned request, whose ex field reports failure.
            FileTaskRequest SubTaskRequest;
            DeltaRequest CurrentDeltaRequest;
            // Sequence number passed to GetNextDeltaBlock; it restarts at 1 for each pass and when
            // a block carries DeltaBlockNumberReset.
            int DeltaBlockNumber;

            try
            {
                // Tags log output with the job's display id before anything is traced.
                cSPI.LogTaskId = m_TaskRequest.JobDisplayId;

                // Enter
                // .............................

                iTraceId = cSPI.SPIEnter(ModuleName + ".ProcessDeltaCopy", SPIBase.EnterExitTraceLevels.Mid);


                // If this hasn't got a signature header, then we can't perform a delta copy
                // .............................

                if ((HeaderBuffer.BlockType & FileBuffer.sectDescFlags.DeltaHeaders) == 0)
                {
                    // A request without signature headers cannot be served, so every busy path is
                    // failed and the method returns before any state is set up.
                    SPIException MELRADEXEx;

                    MELRADEXEx = new SPIException(cSPI, null, 0, "FileBuffer does not contain signature headers.", SPIBase.EventSeverity.TempUnavailable, SPIBase.EventCategory.InvalidRequest);
                    CreateTaskException(MELRADEXEx);
                    MarkAllBusyPathsAction(ActionPath.ActionResults.Failure);
                    return;
                }


                // Tell whoever else is using the stream that we're doing a delta copy
                // .............................

                lock (m_LockFileCopyStatus)
                {
                    // m_FileCopyStatus may be null; the flag raised here is cleared once the first
                    // needs list has been generated.
                    if (m_FileCopyStatus != null)
                    {
                        m_FileCopyStatus.Flags |= FileActionStatus.FileActionFlags.DeltaSourceSignaturePreparing;
                    }
                }


                // Initialize our progress tracker
                // .............................

                lock (m_DeltaProgressLock)
                {
                    // Progress record that the timer clones and sends; built under the lock
                    // because the timer thread reads it.
                    m_DeltaProgress = new FileTaskRequest(0);
                    m_DeltaProgress.RequestId = Guid.NewGuid();
                    m_DeltaProgress.FileAction = FileTaskRequest.ActionRequests.DeltaRequestInProgress;
                    m_DeltaProgress.DeltaRequest = new DeltaRequest();
                    // Routing mirrors the real requests: replies go to the task that started the
                    // request, or to this task when no origin is recorded.
                    m_DeltaProgress.DestinationFileTaskId = m_TaskRequest.OriginFileTaskId;
                    if (m_DeltaProgress.DestinationFileTaskId == Guid.Empty)
                    {
                        m_DeltaProgress.DestinationFileTaskId = TaskId;
                    }
                    m_DeltaProgress.ParentRequestId = m_TaskRequest.ParentRequestId;
                    // An empty ParentRequestId means the incoming request is itself the parent, so
                    // its own RequestId is used.
                    if (m_DeltaProgress.ParentRequestId == Guid.Empty)
                    {
                        m_DeltaProgress.ParentRequestId = m_TaskRequest.RequestId;
                    }
                    m_DeltaProgress.OriginFileTaskId = m_TaskId;

                    m_DeltaProgress.ComServiceAccessName = m_ParentAccessName;
                    m_DeltaProgress.ComServerName = m_ParentServerName;
                    m_DeltaProgress.OriginServiceAccessName = m_TaskRequest.ComServiceAccessName;
                    m_DeltaProgress.OriginComServerName = m_TaskRequest.ComServerName;

                    m_DeltaProgress.JobDisplayId = m_TaskRequest.JobDisplayId;
                    m_DeltaProgress.JobId = m_TaskRequest.JobId;

                    m_DeltaProgress.SourceId = m_ParentSourceId;
                    m_DeltaProgress.ServiceItem = m_ParentSourceAgent;

                    // ActivityCounter starts at 1 and is bumped at each step under the lock, so
                    // successive progress records sent by the timer carry a changing count.
                    m_DeltaProgress.DeltaRequest.RequestType = DeltaRequest.RequestTypes.DeltaResponse;
                    m_DeltaProgress.DeltaRequest.BytesCopied = 0;
                    m_DeltaProgress.DeltaRequest.ActivityCounter = 1;
                    // Links each progress record back to the request that started the delta copy.
                    m_DeltaProgress.DeltaRequest.StartDeltaReqId = m_TaskRequest.RequestId;
                }


                // Start our progress timer
                // .............................

                m_ProgressTimer = new System.Timers.Timer();
                // AutoReset is false, so the timer fires once; the handler re-enables it after
                // sending, which keeps ticks from overlapping.
                m_ProgressTimer.Elapsed += m_ProgressTimer_Elapsed;
                m_ProgressTimer.Interval = 2000; // check every 2 seconds
                m_ProgressTimer.AutoReset = false;
                m_ProgressTimer.Enabled = true;


                // Select a local seed
                // .............................

                using (SPIReaderWriterWait.CreateReadLock(m_LockCopyLocalFileIOItems))
                {
                    // Find seeds 
                    foreach (FileIOItem FIO in m_CopyLocalFileIOItems.Values)
                    {
                        // Local only please
                        // Prefer anything over SMB, but SMB is better than FTP
                        if (SourceFileIO != FIO)
                        {
                            // Ranking is local path, then UNC, then FTP. A local path ends the
                            // search at once; a UNC path replaces no choice or an FTP choice; an
                            // FTP path is only taken when nothing is chosen. For example, with
                            // FTP, UNC, local in that order, the seed becomes FTP, then UNC, then
                            // local.
                            if (FIO.DeltaPath.IsUNC == false && FIO.DeltaPath.IsFTP == false)
                            {
                                m_CopyDeltaSeed = FIO;
                                break;
                            }
                            else if (FIO.DeltaPath.IsUNC == true)
                            {
                                // This branch takes the seed when none is chosen yet, or when the
                                // chosen one is an FTP path.
                                if (m_CopyDeltaSeed == null || m_CopyDeltaSeed.DeltaPath.IsFTP == true)
                                {
                                    m_CopyDeltaSeed = FIO;
                                }
                            }
                            else
                            {
                                if (m_CopyDeltaSeed == null)
                                {
                                    m_CopyDeltaSeed = FIO;
                                }
                            }
                        }
                    }
                }

                // m_CopyDeltaSeed is dereferenced next, so a seed must have been found among
                // m_CopyLocalFileIOItems.
                lock (m_DeltaProgressLock)
                {
                    m_DeltaProgress.DeltaRequest.ActivityCounter++;
                }


                // Process Input Header
                // .............................

                CurrentSignatureLevel = m_CopyDeltaSeed.DeltaClass.SetSourceSignatures(HeaderBuffer, this);

                lock (m_DeltaProgressLock)
                {
                    m_DeltaProgress.DeltaRequest.ActivityCounter++;
                }


                // In theory, the caller might have cancelled us while we were executing the
                // above function.  But this function doesn't chunk, so we should make
                // sure the caller is still alive at this point.
                // .............................

                if (CancelAction) return;


                // Configure our sub-delta-task
                // .............................

                CurrentNeedNumber = 1;
                // Same addressing as the progress record, but a distinct RequestId, so each
                // request sent to the source is separate.
                SubTaskRequest = new FileTaskRequest(0);
                SubTaskRequest.RequestId = Guid.NewGuid();
                SubTaskRequest.DestinationFileTaskId = m_TaskRequest.OriginFileTaskId;
                if (SubTaskRequest.DestinationFileTaskId == Guid.Empty)
                {
                    SubTaskRequest.DestinationFileTaskId = TaskId;
                }
                SubTaskRequest.FileAction = FileTaskRequest.ActionRequests.DeltaRequestInProgress;
                // The DeltaRequest object created here is filled in below through
                // CurrentDeltaRequest.
                SubTaskRequest.DeltaRequest = new DeltaRequest(); // THIS IS A VERY IMPORTANT LINE.  Dummies it up so the request looks useful in higher level tests.
                SubTaskRequest.ParentRequestId = m_TaskRequest.ParentRequestId;
                if (SubTaskRequest.ParentRequestId == Guid.Empty)
                {
                    SubTaskRequest.ParentRequestId = m_TaskRequest.RequestId;
                }
                SubTaskRequest.OriginFileTaskId = m_TaskId;
                SubTaskRequest.ComServiceAccessName = m_ParentAccessName;
                SubTaskRequest.ComServerName = m_ParentServerName;
                SubTaskRequest.OriginServiceAccessName = m_TaskRequest.ComServiceAccessName;
                SubTaskRequest.OriginComServerName = m_TaskRequest.ComServerName;
                SubTaskRequest.JobDisplayId = m_TaskRequest.JobDisplayId;
                SubTaskRequest.JobId = m_TaskRequest.JobId;
                SubTaskRequest.SourceId = m_ParentSourceId;
                SubTaskRequest.ServiceItem = m_ParentSourceAgent;

                // A remote destination needs a server name to route the request; without one the
                // method reports a configuration error and returns before anything is sent.
                if (string.IsNullOrEmpty(SubTaskRequest.ComServerName) && SubTaskRequest.DestinationFileTaskId != TaskId)
                {
                    SPIException MELRADEXEx;

                    MELRADEXEx = new SPIException(cSPI, null, 0, SPI_Msg(3476), SPIBase.EventSeverity.Error, SPIBase.EventCategory.Configuration);
                    CreateTaskException(MELRADEXEx);
                    return;
                }


                // Configure the actual initial delta request
                // .............................

                CurrentDeltaRequest = SubTaskRequest.DeltaRequest;

                // The initial request takes need number 1, so the first needs batch will carry 2.
                CurrentDeltaRequest.ActivityCounter = CurrentNeedNumber;

                CurrentNeedNumber++;

                CurrentDeltaRequest.SignatureLevel = CurrentSignatureLevel;
                CurrentDeltaRequest.RequestType = DeltaRequest.RequestTypes.DeltaRequestSequential;
                // ReturnSignature with NoCopy asks the source for its signatures only, with no
                // data copied.
                CurrentDeltaRequest.Flags = DeltaRequest.DeltaRequestFlags.ReturnSignature | DeltaRequest.DeltaRequestFlags.NoCopy;
                // One 16-byte entry, holding an offset and a length of zero, with NeedsCount 1;
                // the same zeroed form is used as the header placeholder in later needs batches.
                CurrentDeltaRequest.Needs = new byte[16];
                BitConverter.GetBytes((Int64)0).CopyTo(CurrentDeltaRequest.Needs, 0);
                BitConverter.GetBytes((Int64)0).CopyTo(CurrentDeltaRequest.Needs, 7);
                CurrentDeltaRequest.NeedsCount = 1;


                // Send it out
                // .............................

                if (SubTaskRequest.DestinationFileTaskId == TaskId)
                {
                    // We're sending the request to ourselves
                    // So we're qeuing our request to ourselves
                    EnqueInterTaskRequest(SubTaskRequest);

                    lock (m_DeltaProgressLock)
                    {
                        m_DeltaProgress.DeltaRequest.ActivityCounter++;
                    }
                }
                else
                {
                    // SendRequestToRemotes returns a request whose ex field is set on failure; the
                    // result replaces SubTaskRequest so that field can be checked.
                    SubTaskRequest = FileIOGlobals.g_cFileIOService.SendRequestToRemotes(SubTaskRequest, m_ParentSourceId, m_ParentSourceAgent, false);
                    if (SubTaskRequest.ex != null)
                    {
                        // log the reason
                        SubTaskRequest.ex.EventSeverity = SPIBase.EventSeverity.Error;
                        // The send failure is reported as a configuration error with Error
                        // severity before it is recorded on the task.
                        SubTaskRequest.ex.EventCategory = SPIBase.EventCategory.Configuration;
                        CreateTaskException(SubTaskRequest.ex);

                        // The destination file may be in an indeterminate state now.  We do not Cancel or Dispose anything here.
                        // The gui should leave it marked busy til a user clears it. We only cancel/dispose when we're asked to do it.

                        return;
                    }

                    lock (m_DeltaProgressLock)
                    {
                        m_DeltaProgress.DeltaRequest.ActivityCounter++;
                    }
                }


                // Loop til we don't get any more delta data
                // .............................

                DeltaBlockNumber = 1;
                // Receives the source's signature blocks one at a time and feeds each to the
                // seed's delta class; the loop stops after the block flagged FirstSourceSignature.
                do
                {
                    // Get the next buffer
                    // .............................
                    if (DeltaDataBuffer != null)
                    {
                        // The byte array is passed by ref to BufferManager, and whatever comes
                        // back is stored on the buffer before the reference is dropped.
                        Byte[] Buffer = DeltaDataBuffer.Buffer;
                        BufferManager.ReleaseBuffer(ref Buffer);
                        DeltaDataBuffer.Buffer = Buffer;
                        DeltaDataBuffer = null;
                    }


                    // A false result means no block was obtained, so the method returns and the
                    // finally block cleans up.
                    if (GetNextDeltaBlock(CurrentSignatureLevel, -1, DeltaBlockNumber, ref DeltaDataBuffer) == false)
                    {
                        // we're done
                        return;
                    }

                    lock (m_DeltaProgressLock)
                    {
                        m_DeltaProgress.DeltaRequest.ActivityCounter++;
                    }

                    // Parse Response
                    // .............................

                    int iSigBytes = m_CopyDeltaSeed.DeltaClass.ReceiveSourceSignatures(DeltaDataBuffer);

                    // Block numbers must advance in step with what the source sends, since
                    // GetNextDeltaBlock asks for a specific number.
                    DeltaBlockNumber++;


                    // Update Stats
                    // .............................

                    IncrementDeltaBytesReceived(iSigBytes);

                } while ((DeltaDataBuffer.BlockType & FileBuffer.sectDescFlags.FirstSourceSignature) == 0);

                // Stop gathering checksum as we will need the computing time for delta
                if (SourceFileIO != null)
                {
                    // CRC gathering on the source stream is turned off once signatures are in,
                    // because the needs generation and delta work that follow are CPU heavy.
                    SourceFileIO.CalculateCRC = false;
                }

                // Loop until all the delta copies are complete.
                // .............................

                do
                {
                    // Each pass handles one signature level: generate needs, request them, satisfy
                    // them. Cancellation is checked at the start of every pass.
                    if (CancelAction) return;

                    // Generate the list of blocks we need to satisfy
                    // .............................

                    Queue<RDCInterop.RdcNeed> Needs = null;
                    // iBlockType is the sequence number given to each buffer written in this pass,
                    // starting at 1; it is also passed by ref to CopyFileBlocks.
                    int iBlockType = 1;
                    bool bNeedsFirstSourceSignature;

                    lock (m_DeltaProgressLock)
                    {
                        m_DeltaProgress.DeltaRequest.ActivityCounter++;
                    }

                    // m_GeneratingNeeds is raised only while GenerateNeedsList runs and is lowered
                    // on both its success and its failure path.
                    m_GeneratingNeeds = true;

                    DeltaBlockNumber = 1;
                    // On failure, every path still Busy is marked Failure with the delta class's
                    // GenerateSignatureError and the method returns.
                    if (m_CopyDeltaSeed.DeltaClass.GenerateNeedsList(CurrentSignatureLevel, ref Needs) == false)
                    {
                        foreach (ActionPath AP in m_TaskRequest.ActionPaths.Where(fp => fp != null))
                        {
                            if (AP.ActionResult == ActionPath.ActionResults.Busy)
                            {
                                AP.ActionResult = ActionPath.ActionResults.Failure;
                                AP.ResultEx = m_CopyDeltaSeed.DeltaClass.GenerateSignatureError;
                            }
                        }
                        m_GeneratingNeeds = false;
                        return;
                    }

                    m_GeneratingNeeds = false;

                    lock (m_DeltaProgressLock)
                    {
                        m_DeltaProgress.DeltaRequest.ActivityCounter++;
                    }

                    // With the first needs list built, signature preparation is over, so the
                    // preparing flag is cleared and the byte count restarts at 0.
                    lock (m_LockFileCopyStatus)
                    {
                        if (m_FileCopyStatus != null)
                        {
                            m_FileCopyStatus.BytesCopied = 0;
                            m_FileCopyStatus.Flags &= ~FileActionStatus.FileActionFlags.DeltaSourceSignaturePreparing;
                        }
                    }

                    // An empty needs list means the wanted file matches the seed. The level is set
                    // to 0 so that continue jumps to the loop test and ends the loop after the
                    // seed is copied through CopyFileBlocks; if that copy fails, the method
                    // returns.
                    if (Needs.Count == 0)
                    {
                        // the required files match the seed.  So, all we have to do is
                        // request the copy be performed locally
                        CurrentSignatureLevel = 0;
                        if (CopyFileBlocks(m_CopyDeltaSeed.DeltaClass.SeedFile, ref iBlockType, 0, 0, false, m_CopyDeltaSeed.UsingBackupRead, true))
                        {
                            continue;
                        }
                        else
                        {
                            return;
                        }
                    }



                    //////////////////////////////////////////////////
                    ////////// // Send Needs to our source
                    //////////////////////////////////////////////////

                    CurrentSignatureLevel--;

                    // The level was just lowered. At level 0, a header placeholder need is added
                    // when a Busy destination path opened for writing exists and the first need is
                    // a sourceOffset.
                    bNeedsFirstSourceSignature = false;
                    if (CurrentSignatureLevel == 0)
                    {
                        // If we are generating needs at this point, there is a send pending on the source task still waiting for the next need response
                        if (m_OpensCopyBlockTask != null)
                        {
                            // At level 0 the open copy block task is made subject to inactivity
                            // checks again.
                            m_OpensCopyBlockTask.SkipInactivityCheck = false;
                        }

                        // This argument shouldn't have CurrentSignatureLevel == 0 unless there is a local destination.
                        // so we need to send the needs directly to the source

                        // so does it have a local task?
                        foreach (ActionPath AP in m_TaskRequest.ActionPaths.Where(ap => ap != null))
                        {
                            // Only destination paths are considered; the loop stops at the first
                            // one that needs the header placeholder.
                            if (AP.IsSourcePath == false)
                            {
                                if (AP.ActionResult == ActionPath.ActionResults.Busy && (AP.OpenFlags & MELRADEXFileRequest.MELRADEX_File_Request_Flags.OpenStreamForWriting) != 0)
                                {
                                    if (Needs.Count > 0)
                                    {
                                        if (Needs.First().blockType == RDCInterop.RdcNeedType.sourceOffset)
                                        {
                                            // our first need is a source offset
                                            bNeedsFirstSourceSignature = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        bNeedsFirstSourceSignature = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    //////////////////////////////////////////////////
                    ////////// // Request Needed Blocks From Source
                    //////////////////////////////////////////////////

                    List<RDCInterop.RdcNeed> DataNeeds = Needs.Where(ANeed =>
                    {
                        return ANeed.blockType == RDCInterop.RdcNeedType.data;
                    }).ToList();

                    int iTotalDataNeeds = DataNeeds.Count;
                    // Total bytes the source must send, used only in the log message below.
                    long lTotalDataBytes = DataNeeds.Sum(u => u.blockLength);

                    // The header placeholder occupies one need slot, so it counts toward the batch
                    // sizes.
                    if (bNeedsFirstSourceSignature)
                    {
                        // need to account for needing sig headers
                        ++iTotalDataNeeds;
                    }

                    if (iTotalDataNeeds > 0)
                    {
                        // compute the number of requests we'll make to the source
                        int iNeedsPerRequest = DataBlockSize / 16;
                        int iRequests = iTotalDataNeeds / iNeedsPerRequest;
                        int iNumberInLastRequest = iTotalDataNeeds % iNeedsPerRequest;

                        if (iNumberInLastRequest > 0)
                        {
                            iRequests++;
                        }



                        lock (m_DeltaProgressLock)
                        {
                            m_DeltaProgress.DeltaRequest.ActivityCounter++;
                        }


                        // Create and send the Needs Request to our source with CurrentSignatureLevel=0 to indicate a real set of needs
                        // If the source is ourself then we do what a data pump but only send the requests until the desintation says we're done
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(String.Format("Processing {0:n0} Needs. {1:n0} are Source Needs, representing {2:n0} bytes to come from the source.", Needs.Count, iTotalDataNeeds, lTotalDataBytes) + Environment.NewLine +
                                                   String.Format("CurrentSignatureLevel={0}", CurrentSignatureLevel), true, true);
                        }
                        // iNextNeed indexes DataNeeds and advances only by real data needs, never
                        // by the placeholder slot.
                        int iNextNeed = 0;
                        for (int iCurReq = 1; iCurReq <= iRequests; iCurReq++)
                        {
                            int iCurNumberInRequest = iNeedsPerRequest;
                            // Only the final batch can be short, and only when the division left a
                            // remainder.
                            if (iCurReq == iRequests && iNumberInLastRequest > 0)
                            {
                                iCurNumberInRequest = iNumberInLastRequest;
                            }

                            int iNeedsSize = (iCurNumberInRequest) * 16;
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                // When the placeholder sits in this batch, the last data need is
                                // one slot earlier than the batch size suggests, so the index
                                // subtracts 2 instead of 1. Batches of two or fewer that hold the
                                // placeholder are not logged.
                                if (iCurNumberInRequest > 2 || bNeedsFirstSourceSignature == false)
                                {
                                    // We always ask for the first source data segment in cases where we don't have signatures
                                    // If we do have signatures the first data is not necessarily from the source
                                    RDCInterop.RdcNeed FirstNeed;
                                    RDCInterop.RdcNeed LastNeed = new RDCInterop.RdcNeed();

                                    FirstNeed = DataNeeds[iNextNeed];
                                    if (bNeedsFirstSourceSignature)
                                    {
                                        LastNeed = DataNeeds[iNextNeed + iCurNumberInRequest - 2];
                                    }
                                    else
                                    {
                                        LastNeed = DataNeeds[iNextNeed + iCurNumberInRequest - 1];
                                    }

                                    cSPI.cSPILog.InsertMsg(String.Format("Batch First Need Offset={0:n0}, Length={1:n0}, Last Need Offset={2:n0}, Length={3:n0}, NeedsAlreadyProcessed={4:n0}, NeedsInBatch={5:n0}, NeedForHeaderRequired={6}",
                                                                         FirstNeed.fileOffset, FirstNeed.blockLength, LastNeed.fileOffset, LastNeed.blockLength, iNextNeed, iCurNumberInRequest, bNeedsFirstSourceSignature), true, true);
                                }
                            }

                            // NeedsRequest

                            DeltaRequest DR = new DeltaRequest();
                            DR.Flags = DeltaRequest.DeltaRequestFlags.NoCopy;
                            DR.Needs = new byte[iNeedsSize];
                            DR.NeedsCount = iCurNumberInRequest;
                            DR.RequestType = DeltaRequest.RequestTypes.DeltaResponse;
                            // Above level 0 the batch asks for signatures sequentially; at level 0
                            // it asks for real data, sent as DeltaRequestParallel.
                            if (CurrentSignatureLevel != 0)
                            {
                                DR.RequestType = DeltaRequest.RequestTypes.DeltaRequestSequential;
                            }
                            else
                            {
                                DR.RequestType = DeltaRequest.RequestTypes.DeltaRequestParallel;
                            }
                            DR.SignatureLevel = CurrentSignatureLevel;
                            // Each batch takes the next need number, continuing from the initial
                            // request.
                            DR.ActivityCounter = CurrentNeedNumber;
                            CurrentNeedNumber++;

                            // Fill Needs Buffer
                            int NeedsOffset = 0;
                            // The placeholder goes first and only once: the flag is cleared after
                            // use, and the batch count drops by one so only the remaining slots
                            // are filled from DataNeeds.
                            if (bNeedsFirstSourceSignature == true)
                            {
                                BitConverter.GetBytes((Int64)0).CopyTo(DR.Needs, NeedsOffset);
                                BitConverter.GetBytes((Int64)0).CopyTo(DR.Needs, NeedsOffset + 8);
                                NeedsOffset += 16;
                                bNeedsFirstSourceSignature = false;
                                iCurNumberInRequest--;
                            }
                            if (iCurNumberInRequest > 0)
                            {
                                // add the needs
                                for (int i = iNextNeed; i <= iNextNeed + iCurNumberInRequest - 1; i++)
                                {
                                    // Entries are written as little-endian pairs, with the offset
                                    // at +0 and the length at +8, in DataNeeds order.
                                    BitConverter.GetBytes(DataNeeds[i].fileOffset).CopyTo(DR.Needs, NeedsOffset);
                                    BitConverter.GetBytes(DataNeeds[i].blockLength).CopyTo(DR.Needs, NeedsOffset + 8);
                                    NeedsOffset += 16;
                                }
                            }

                            iNextNeed += iCurNumberInRequest;

                            // now, package the DeltaResponse/Needs in a FileTaskRequest and send it off
                            SubTaskRequest = new FileTaskRequest(0);
                            SubTaskRequest.RequestId = Guid.NewGuid();
                            // Batches are addressed exactly as the initial request was, to the
                            // origin task or to this task.
                            SubTaskRequest.DestinationFileTaskId = m_TaskRequest.OriginFileTaskId;
                            if (SubTaskRequest.DestinationFileTaskId == Guid.Empty)
                            {
                                SubTaskRequest.DestinationFileTaskId = TaskId;
                            }
                            SubTaskRequest.FileAction = FileTaskRequest.ActionRequests.DeltaRequestInProgress;
                            SubTaskRequest.DeltaRequest = DR;
                            SubTaskRequest.OriginFileTaskId = m_TaskId;
                            SubTaskRequest.ParentRequestId = m_TaskRequest.ParentRequestId;
                            if (SubTaskRequest.ParentRequestId == Guid.Empty)
                            {
                                SubTaskRequest.ParentRequestId = m_TaskRequest.RequestId;
                            }
                            SubTaskRequest.ComServiceAccessName = m_ParentAccessName;
                            SubTaskRequest.ComServerName = m_ParentServerName;
                            SubTaskRequest.OriginServiceAccessName = m_TaskRequest.ComServiceAccessName;
                            SubTaskRequest.OriginComServerName = m_TaskRequest.ComServerName;
                            SubTaskRequest.JobDisplayId = m_TaskRequest.JobDisplayId;
                            SubTaskRequest.JobId = m_TaskRequest.JobId;
                            SubTaskRequest.SourceId = m_ParentSourceId;
                            SubTaskRequest.ServiceItem = m_ParentSourceAgent;

                            if (SubTaskRequest.DestinationFileTaskId == TaskId)
                            {
                                // We're sending the request to ourselves, so we queue the request
                                EnqueInterTaskRequest(SubTaskRequest);
                            }
                            else
                            {
                                // A failed batch send records the error and returns; batches
                                // already sent are not recalled.
                                SubTaskRequest = FileIOGlobals.g_cFileIOService.SendRequestToRemotes(SubTaskRequest, m_ParentSourceId, m_ParentSourceAgent, false);
                                if (SubTaskRequest.ex != null)
                                {
                                    // log the reason
                                    SubTaskRequest.ex.EventSeverity = SPIBase.EventSeverity.Error;
                                    SubTaskRequest.ex.EventCategory = SPIBase.EventCategory.Configuration;
                                    CreateTaskException(SubTaskRequest.ex);
                                    return;
                                }
                            }

                            // A bump for each batch sent, so the progress record moves during long
                            // request runs.
                            lock (m_DeltaProgressLock)
                            {
                                m_DeltaProgress.DeltaRequest.ActivityCounter++;
                            }
                        }
                    }


                    // Wait for the data to arrive and write it to our destination
                    // .............................

                    FileBuffer DestBuffer = null;
                    // Counts needs handled, for the log line only; TotalNeeds is taken before
                    // dequeuing starts shrinking the queue.
                    int CurrentNeedCount = 0;
                    int TotalNeeds = Needs.Count;

                    // Prepare data pump and seed buffer manager if we need seed data
                    if (CurrentSignatureLevel == 0)
                    {
                        // At level 0, seed data for every sourceOffset need is read ahead on a
                        // long-running task. m_SeedBufferQueue and its two events are the hand-off
                        // between that reader and GetNextSeedDataBuffer. m_SeedBufferCanAdd starts
                        // set, so the reader may add right away.
                        List<RDCInterop.RdcNeed> SeedNeeds = Needs.Where(ANeed =>
                        {
                            return ANeed.blockType == RDCInterop.RdcNeedType.sourceOffset;
                        }).ToList();

                        m_SeedBufferQueue = new Queue<FileBuffer>();
                        m_SeedBufferAvailable = new ManualResetEvent(false);
                        m_SeedBufferCanAdd = new ManualResetEvent(true);

                        SeedDataTask = cSPI.StartNewTask(() => { ReadDeltaSeedData(SeedNeeds); }, TaskCreationOptions.LongRunning);
                    }

                    // Needs are taken in queue order; Needs.Count == 0 after a dequeue marks the
                    // final need, which decides where the end-of-copy marker goes.
                    while (Needs.Count > 0)
                    {
                        RDCInterop.RdcNeed Need;

                        if (CancelAction) return;
                        // A job-level cancel is thrown so the catch block records it as the task
                        // exception.
                        if (JobState.CancelException != null) throw JobState.CancelException;

                        lock (m_DeltaProgressLock)
                        {
                            m_DeltaProgress.DeltaRequest.ActivityCounter++;
                        }

                        Need = Needs.Dequeue();
                        CurrentNeedCount++;

                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(String.Format("Processing need for level={0:n0}, NeedNumber={1:n0} of {2:n0}, type={3}, offset={4:n0}, length={5:n0}", CurrentSignatureLevel, CurrentNeedCount, TotalNeeds, Need.blockType, Need.fileOffset, Need.blockLength), true, true);
                        }

                        // Skip source offset needs.  The dest already has this data, so we'll just copy an internal DestBuffer to CpyBuffer
                        // If need is a source offset
                        long lCurrentOffset = Need.fileOffset;
                        // A sourceOffset need is data the seed already has. Above level 0 it
                        // copies the seed's signatures for the range; at level 0 it streams seed
                        // bytes to the destinations.
                        if (Need.blockType == RDCInterop.RdcNeedType.sourceOffset)
                        {
                            // this is a need we should get from the prior signature buffer
                            if (CurrentSignatureLevel > 0)
                            {
                                // get the seed data from our seed file
                                if (m_CopyDeltaSeed.DeltaClass.CopySeedSignaturesForNeed(CurrentSignatureLevel, Need.fileOffset, Need.blockLength, Needs.Count == 0) == false)
                                {
                                    CreateTaskException(m_CopyDeltaSeed.DeltaClass.GenerateSignatureError);
                                    MarkAllBusyPathsAction(ActionPath.ActionResults.Failure);
                                    return;
                                }
                            }
                            else
                            {
                                // signature level is 0 so we get seed data from our source
                                do
                                {
                                    // retrieve a buffer from the seed data
                                    DestBuffer = GetNextSeedDataBuffer(Need.fileOffset);
                                    if (CancelAction) return;
                                    if (DestBuffer == null) break;

                                    // The buffer is renumbered to this pass's write sequence
                                    // before it is written.
                                    DestBuffer.BlockOffset = 0;
                                    DestBuffer.SequenceNumber = iBlockType;

                                    // update the start source offset
                                    lCurrentOffset += DestBuffer.DataInBuffer - DestBuffer.HeaderBytesInBuffer;

                                    // Write this delta datablock
                                    DestBuffer.BlockType &= ~FileBuffer.sectDescFlags.FirstSourceSignature;
                                    // FirstSourceSignature is reused as an end-of-copy marker. It
                                    // is set only on the last buffer of the last need and cleared
                                    // on every other buffer. That buffer also ends the file for the
                                    // writer, as the source's last data block does.
                                    if ((DestBuffer.BlockType & FileBuffer.sectDescFlags.LastOfSequence) != 0 && Needs.Count == 0)
                                    {
                                        DestBuffer.BlockType |= FileBuffer.sectDescFlags.FirstSourceSignature | FileBuffer.sectDescFlags.StreamEOF | FileBuffer.sectDescFlags.EndCopyOnFile | FileBuffer.sectDescFlags.IsWriteComplete;
                                    }

                                    // if our destination is the remote destination, we need to return this buffer to the remote source
                                    RequestBufferReply(DestBuffer);

                                    // Write the buffer directly to our dest
                                    if (WriteToDestinations(DestBuffer, false) == false)
                                    {
                                        // if CancelAction or report error and return
                                        if (m_TaskRequest.ex != null)
                                        {
                                            // When the write failed with an error, destinations
                                            // are cleared under the m_LockCopyDests mutex and the
                                            // copy stops.
                                            m_LockCopyDests.WaitOne();

                                            m_RemoteRequestIsBusy = false;
                                            m_CopyRemoteDests.Clear();
                                            m_CopyLocalDest = null;
                                            m_LockCopyDests.ReleaseMutex();

                                            return;
                                        }
                                        else
                                        {
                                            // Otherwise the failed destinations are split off; the
                                            // copy goes on only if any destination remains.
                                            SplitCopyRequest(m_SplitForStreams);
                                            if (NumberOfCopyDestinations == 0) return;
                                        }
                                    }

                                    // Waits until the destinations have written this buffer before
                                    // moving on, so buffers are finished one at a time in order.
                                    if (WaitForDestWrites(DestBuffer) == false)
                                    {
                                        // if CancelAction or report error and return
                                        if (CancelAction) return;
                                        else
                                        {
                                            SplitCopyRequest(m_SplitForStreams);
                                            if (NumberOfCopyDestinations == 0) return;
                                        }
                                    }

                                    if (CancelAction) return;

                                    lock (m_DeltaProgressLock)
                                    {
                                        if (m_DeltaProgress != null && m_DeltaProgress.DeltaRequest != null)
                                        {
                                            m_DeltaProgress.DeltaRequest.ActivityCounter++;
                                        }
                                    }

                                    // The sequence number is bumped only after a buffer has been
                                    // fully handled.
                                    iBlockType++;

                                } while ((DestBuffer.BlockType & FileBuffer.sectDescFlags.LastOfSequence) == 0);

                                // Update stats
                                IncrementLocalBytesCopied(Need.blockLength);
                            }
                        }
                        else
                        {
                            // Get Delta Data
                            if (CurrentSignatureLevel > 0)
                            {
                                // Above level 0 a data need brings signature blocks, which go into
                                // the delta class for the next pass rather than to the
                                // destinations.
                                Boolean bLastBuffer = false;
                                do
                                {
                                    int iDataLength;
                                    if (DeltaDataBuffer != null)
                                    {
                                        Byte[] Buffer = DeltaDataBuffer.Buffer;
                                        BufferManager.ReleaseBuffer(ref Buffer);
                                        DeltaDataBuffer.Buffer = Buffer;
                                        DeltaDataBuffer = null;
                                    }

                                    if (GetNextDeltaBlock(CurrentSignatureLevel, -1, DeltaBlockNumber, ref DeltaDataBuffer) == false)
                                    {
                                        // Cancelling
                                        return;
                                    }
                                    if (CancelAction) return;

                                    lock (m_DeltaProgressLock)
                                    {
                                        m_DeltaProgress.DeltaRequest.ActivityCounter++;
                                    }

                                    bLastBuffer = (DeltaDataBuffer.BlockType & FileBuffer.sectDescFlags.LastOfSequence) != 0;
                                    // The source can restart numbering; ResetDeltaBlockNumbers and
                                    // the local counter are reset together so later requests use
                                    // the new sequence.
                                    if ((DeltaDataBuffer.BlockType & FileBuffer.sectDescFlags.DeltaBlockNumberReset) != 0)
                                    {
                                        ResetDeltaBlockNumbers();
                                        DeltaBlockNumber = 1;
                                    }
                                    else
                                    {
                                        DeltaBlockNumber++;
                                    }

                                    // The same end marker rule as for seed data:
                                    // FirstSourceSignature is set only on the last buffer of the
                                    // final need.
                                    DeltaDataBuffer.BlockType &= ~FileBuffer.sectDescFlags.FirstSourceSignature;
                                    if (bLastBuffer == true && Needs.Count == 0)
                                    {
                                        DeltaDataBuffer.BlockType |= FileBuffer.sectDescFlags.FirstSourceSignature;
                                    }

                                    // Finish Processing Signature Generation
                                    // .............................

                                    iDataLength = m_CopyDeltaSeed.DeltaClass.ReceiveSourceSignatures(DeltaDataBuffer);

                                    // iDataLength, as returned by ReceiveSourceSignatures, feeds
                                    // both the stats and the running offset.
                                    IncrementDeltaBytesReceived(iDataLength);

                                    lCurrentOffset += iDataLength;

                                } while (bLastBuffer == false);
                            }
                            else
                            {
                                // CurrentSignatureLevel == 0, we're really getting data
                                Boolean bLastBuffer = false;
                                do
                                {
                                    // pause reads due to destination queue limit
                                    PauseReads();

                                    if (CancelAction) return;

                                    if (DeltaDataBuffer != null)
                                    {
                                        Byte[] Buffer = DeltaDataBuffer.Buffer;
                                        BufferManager.ReleaseBuffer(ref Buffer);
                                        DeltaDataBuffer.Buffer = Buffer;
                                        DeltaDataBuffer = null;
                                    }

                                    // At level 0 the block is asked for by the running source
                                    // offset, which advances by the payload of each block
                                    // received.
                                    if (GetNextDeltaBlock(CurrentSignatureLevel, lCurrentOffset, DeltaBlockNumber, ref DeltaDataBuffer) == false)
                                    {
                                        // Cancelling
                                        return;
                                    }

                                    DeltaDataBuffer.BlockOffset = 0;
                                    DeltaDataBuffer.SequenceNumber = iBlockType;

                                    bLastBuffer = (DeltaDataBuffer.BlockType & FileBuffer.sectDescFlags.LastOfSequence) != 0;
                                    // With UseBytesProcessed set, BytesProcessed rather than
                                    // DataInBuffer measures how far the source advanced; the
                                    // header bytes are subtracted in both cases.
                                    if ((DeltaDataBuffer.BlockType & FileBuffer.sectDescFlags.UseBytesProcessed) != 0)
                                    {
                                        lCurrentOffset += DeltaDataBuffer.BytesProcessed - DeltaDataBuffer.HeaderBytesInBuffer;
                                    }
                                    else
                                    {
                                        lCurrentOffset += DeltaDataBuffer.DataInBuffer - DeltaDataBuffer.HeaderBytesInBuffer;
                                    }

                                    if ((DeltaDataBuffer.BlockType & FileBuffer.sectDescFlags.DeltaBlockNumberReset) != 0)
                                    {
                                        ResetDeltaBlockNumbers();
                                        DeltaBlockNumber = 1;
                                    }
                                    else
                                    {
                                        DeltaBlockNumber++;
                                    }

                                    // Write this delta datablock

                                    DeltaDataBuffer.BlockType &= ~FileBuffer.sectDescFlags.FirstSourceSignature;
                                    // This marker is the only end-of-copy signal on this path;
                                    // unlike the seed path, no StreamEOF or EndCopyOnFile flags
                                    // are added here.
                                    if (bLastBuffer == true && Needs.Count == 0)
                                    {
                                        DeltaDataBuffer.BlockType |= FileBuffer.sectDescFlags.FirstSourceSignature;
                                    }

                                    // if our destination is the remote destination, we need to return this buffer to the remote source
                                    RequestBufferReply(DeltaDataBuffer);

                                    // Write the buffer directly to our dest
                                    if (WriteToDestinations(DeltaDataBuffer, true) == false)
                                    {
                                        // if CancelAction or report error and return
                                        if (m_TaskRequest.ex != null)
                                        {
                                            m_LockCopyDests.WaitOne();

                                            m_RemoteRequestIsBusy = false;
                                            m_CopyRemoteDests.Clear();
                                            m_CopyLocalDest = null;
                                            m_LockCopyDests.ReleaseMutex();

                                            return;
                                        }
                                        else
                                        {
                                            SplitCopyRequest(m_SplitForStreams);
                                            if (NumberOfCopyDestinations == 0) return;
                                        }
                                    }

                                    // On this path a failed wait ends the copy at once, with no
                                    // split of destinations.
                                    if (WaitForDestWrites(DeltaDataBuffer) == false)
                                    {
                                        // if CancelAction or report error and return
                                        return;
                                    }

                                    if (CancelAction) return;

                                    iBlockType++;

                                } while (bLastBuffer == false);

                            }
                            // Update stats
                            IncrementDeltaDataBytesReceived(Need.blockLength);
                        }
                    }

                } while (CurrentSignatureLevel != 0);


                // A seed opened through backup read is advanced to its next stream when it is not
                // at end of stream.
                if (m_CopyDeltaSeed.DeltaClass.SeedFile.UsingBackupRead == true && m_CopyDeltaSeed.DeltaClass.SeedFile.EndOfStream == false)
                {
                    // finish reading streams
                    (m_CopyDeltaSeed.DeltaClass.SeedFile.FileStream as MELRADEXBackupStream).SkipToNextStream();
                }
                return;
            }
            catch (Exception Ex)
            {
                // Any exception, including a thrown job cancel, is recorded on the task; the
                // finally block still runs.
                CreateTaskException(Ex);
                return;
            }
            finally
            {
                // make sure this task is cancelled and not busy anymore
                // .............................
                m_CancelThreads = true;

                if (m_InterTaskQueueTask != null)
                {
                    // Cancel our queue processing task
                    if (m_InterTaskRequestQueueAvailable != null)
                    {
                        // Setting the queue event wakes the inter-task queue task so it can exit;
                        // the wait is capped at 5 seconds.
                        m_InterTaskRequestQueueAvailable.Set();
                    }

                    m_InterTaskQueueTask.Wait(5000);
                    m_InterTaskQueueTask = null;
                }

                if (SeedDataTask != null)
                {
                    // Cancel delta seed file data task
                    m_SeedBufferCanAdd.Set();
                    if (SeedDataTask.IsCompleted == false)
                    {
                        SeedDataTask.Wait(5000);
                    }
                }

                // The events are disposed only after the seed task has been waited on, so the
                // reader does not use a disposed handle while still running.
                if (m_SeedBufferCanAdd != null)
                {
                    m_SeedBufferCanAdd.Dispose();
                    m_SeedBufferCanAdd = null;
                }

                if (m_SeedBufferAvailable != null)
                {
                    m_SeedBufferAvailable.Dispose();
                    m_SeedBufferAvailable = null;
                }

                // kill progress
                lock (m_DeltaProgressLock)
                {
                    // The timer and the progress record are cleared under the same lock the timer
                    // handler uses, so a tick still in flight either sends a final record or finds
                    // null and stops, and it cannot re-enable a disposed timer.
                    if (m_ProgressTimer != null)
                    {
                        m_ProgressTimer.Enabled = false;
                        m_ProgressTimer.Dispose();
                        m_ProgressTimer = null;
                    }
                    m_DeltaProgress = null;
                }

                // Returns the last received block's array, which the loops leave held when they
                // exit.
                if (DeltaDataBuffer != null)
                {
                    Byte[] Buffer = DeltaDataBuffer.Buffer;
                    BufferManager.ReleaseBuffer(ref Buffer);
                    DeltaDataBuffer.Buffer = Buffer;
                    DeltaDataBuffer = null;
                }

                // make sure local now knows we've terminated our copy block task
                if (m_LocalCopyBlockTask != null)
                {
                    // When a copy block task was opened by this one, its local references are
                    // dropped and inactivity checks are resumed; otherwise the service is asked to
                    // terminate the local copy block task by its origin id.
                    if (m_OpensCopyBlockTask != null)
                    {
                        m_OpensCopyBlockTask.DropLocalReferences();
                        m_OpensCopyBlockTask.SkipInactivityCheck = false;
                        m_OpensCopyBlockTask = null;
                        m_LocalCopyBlockTask = null;
                    }
                    else if (m_LocalCopyBlockTask != null)
                    {
                        FileIOGlobals.g_cFileIOService.TerminateCopyBlockTask(m_LocalCopyBlockTask.OriginFileTaskId);
                        m_LocalCopyBlockTask = null;
                    }
                }


                // Exit
                // .............................
                cSPI.SPIExit(iTraceId);
            }
        }

        /// <summary>
        /// Sends the progress record, with its ActivityCounter heartbeat, to the task that asked for
        /// the delta copy the same way the delta requests go, then starts the timer again while the
        /// copy runs.
        /// </summary>
        private void m_ProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                FileTaskRequest Progress;
                lock (m_DeltaProgressLock)
                {
                    // A null record means the copy has ended and its timer is gone.
                    if (m_DeltaProgress == null) return;
                    // A clone is sent so the send happens outside the lock and later counter bumps
                    // do not change a record already in transit.
                    Progress = m_DeltaProgress.CloneExact();
                }
                // Progress follows the same route as the delta requests, to this task's queue or
                // to the remotes.
                if (Progress.DestinationFileTaskId == TaskId)
                    EnqueInterTaskRequest(Progress);
                else
                    FileIOGlobals.g_cFileIOService.SendRequestToRemotes(Progress, m_ParentSourceId, m_ParentSourceAgent, false);
                lock (m_DeltaProgressLock)
                {
                    // The timer is re-armed only if the finally block has not disposed it and set
                    // it to null.
                    if (m_ProgressTimer != null) m_ProgressTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are attached rather than thrown, since an exception escaping a timer
                // callback would be lost.
                SPI_AssertErrAttach(ex);
            }
        }
    }
}
