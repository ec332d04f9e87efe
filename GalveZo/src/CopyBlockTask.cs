/*
 * Receives numbered file blocks for one origin file task and writes them, in sequence order, to
 * each destination path of the copy. EnqueueBuffer puts in-order blocks on a queue guarded by
 * m_LockBufferQueue, holds early ones in a sorted list until the gap fills, and signals
 * m_BufferAvailable. A long-running worker started by the constructor takes them off through
 * DequeueBuffer, decrypts when asked, and passes each block to WriteToFile, which batches small
 * blocks and calls FlushWriteBuffer to write to each destination's FileIOItem. Results go back
 * through the completion callback. Cancellation, inactivity checks and a resend timer for missing
 * UDP blocks steer or end the worker, which disposes the task on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LandaRia;
using SPIStdEnumLib;
using JalmeDor;
using SPICryptoLib;
using MELRADEXServiceBusLib;
using JalviLia;

namespace GalveZo
{
	using static SPIBaseSource;

	/// <summary>
	/// One instance serves one origin file task. Its worker thread owns m_FileCopyStates and the
	/// write buffer, while EnqueueBuffer, the timer and InactivityCheck run on other threads and
	/// meet the worker through m_LockBufferQueue, m_BufferAvailable and CancelCopy.
	/// </summary>
	class CopyBlockTask : IDisposable
	{
		public delegate SPIException CopyBlockRequestComplete(JalmeDor.FileTaskRequest Request);
		public delegate void CopyBlockTaskTerminatedEventHandler(Guid Id);
		/// <summary>
		/// Raised from the worker's finally block with OriginFileTaskId, just before the service is
		/// told to drop this task and the task disposes itself.
		/// </summary>
		public event CopyBlockTaskTerminatedEventHandler CopyBlockTaskTerminated;

		/// <summary>
		/// Write state for one destination path. It is built from the first request the worker
		/// processes and reused for every later block of the copy.
		/// </summary>
		private class CopyState
		{
			public FileIOItem FIOItem { get; set; }
			/// <summary>
			/// Any non-null value makes FlushWriteBuffer skip this destination. The worker reads
			/// its category and severity to decide whether the path is discarded or counted as a
			/// success.
			/// </summary>
			public SPIException CopyError { get; set; }
			/// <summary>
			/// Index into Request.ActionPaths. Each later request is expected to carry this
			/// destination's ActionPath at the same index.
			/// </summary>
			public int PathIdx { get; set; }
			public CopyStats Stats { get; set; }
			public SPICrypto.Hash.Provider HashProvider { get; set; }
			public float DestLimitBytesPerMS { get; set; }
			public string DestMachineUpper { get; set; }
		}

		public JobStateItem JobState { get { return _JobState; } }
		private JobStateItem _JobState;

		public Guid SourceId { get; private set; }

		/// <summary>
		/// Resolved in the constructor from the triggering request's OriginComServerName. It may be
		/// null, in which case InactivityCheck skips the connection test.
		/// </summary>
		internal SPIComServiceSetLib.ComServiceItem AgentSupplyingData;

		private string ModuleName = "CopyBlockTask";

		private bool m_LockedAltStreams = false;
		/// <summary>
		/// Static, so it is shared by every CopyBlockTask in the process. Only one worker at a time
		/// processes a block whose StreamId is an alternate stream.
		/// </summary>
		private static MELRADEXMutexTraced s_LockAltStreamCopies = new MELRADEXMutexTraced("s_LockAltStreamCopies", false);

		/// <summary>
		/// Blocks that are ready to write, in sequence order. EnqueueBuffer adds to it and
		/// DequeueBuffer removes from it, both under m_LockBufferQueue.
		/// </summary>
		private Queue<JalmeDor.FileTaskRequest> m_BufferQueue = new Queue<FileTaskRequest>();
		private SPIReaderWriterLockSlim m_LockBufferQueue = new SPIReaderWriterLockSlim("m_LockBufferQueue", System.Threading.LockRecursionPolicy.SupportsRecursion);
		/// <summary>
		/// Blocks that arrived ahead of the next expected sequence number, keyed by that number, so
		/// EnqueueBuffer can move them to m_BufferQueue once the gap closes.
		/// </summary>
		private SortedList<int, FileTaskRequest> m_BuffersOutOfSequence = new SortedList<int, FileTaskRequest>();
		/// <summary>
		/// Manual-reset event. EnqueueBuffer, CancelCopy, InactivityCheck and Dispose set it, and
		/// DequeueBuffer resets it only while holding the lock with the queue empty.
		/// </summary>
		private System.Threading.ManualResetEvent m_BufferAvailable = new System.Threading.ManualResetEvent(false);
		private List<CopyState> m_FileCopyStates = new List<CopyState>();

		private JalmeDor.FileTaskRequest m_BaseFileTaskRequest;

		private Guid m_OriginFileTaskId = Guid.Empty;

		private System.Threading.Tasks.Task m_WorkerTask;
		/// <summary>
		/// Set by the worker when it starts, so Dispose can tell whether it is running on the
		/// worker thread and must not wait for itself.
		/// </summary>
		private int m_WorkerThreadId = 0;
		private bool m_CancelCopy = false;
		private string m_CanceledBy = null;
		/// <summary>
		/// The setter acts only when the value changes. Setting it to true records the caller's
		/// stack trace in m_CanceledBy and wakes the worker. Setting it to false leaves
		/// m_CanceledBy as it was.
		/// </summary>
		internal bool CancelCopy
		{
			get { return m_CancelCopy; }
			set
			{
				if (value != m_CancelCopy)
				{
					m_CancelCopy = value;
					cSPI.cSPILog.InsertMsg(ModuleName 
						+ string.Format("CancelCopy={0}, OriginFileTaskId={1}", value, m_OriginFileTaskId.ToString()));
					if (value)
					{
						// The worker treats a cancel with an empty m_CanceledBy as not requested
						// and undoes it.
						m_CanceledBy = SPIBase.StackTrace(true, 2);
						if (m_BufferAvailable != null)
						{
							m_BufferAvailable.Set();
						}
					}
				}
			}
		}

		/// <summary>
		/// Ensures the sequence-overflow error reply from EnqueueBuffer is sent at most once per
		/// task.
		/// </summary>
		private bool m_CopyBlockErrorReturned = false;

		public Guid OriginFileTaskId { get { return m_OriginFileTaskId; } }
		private string m_JobDisplayId;

		private CopyBlockRequestComplete m_RequestComplete;
		/// <summary>
		/// Holds the callback replaced by SetupForLocal, so DropLocalReferences can put it back.
		/// </summary>
		private CopyBlockRequestComplete m_SavedRequestComplete;

		private DateTime m_LastActivityTime = DateTime.UtcNow;
		/// <summary>
		/// Every assignment is logged under the job's display id. The previous cSPI.LogTaskId is
		/// restored afterwards so the caller's log context is unchanged.
		/// </summary>
		public DateTime LastActivityTime
		{
			get { return m_LastActivityTime; }
			set
			{
				m_LastActivityTime = value;
				if (cSPI.cSPILog.LogIsActive)
				{
					string SaveTaskId = cSPI.LogTaskId;
					cSPI.LogTaskId = m_JobDisplayId;
					cSPI.cSPILog.InsertMsg(
						string.Format("{0} LastActivityTime.ToLocalTime={1:yyyy-MM-dd HH:mm:ss}",
						ModuleName, LastActivityTime.ToLocalTime()));
					cSPI.LogTaskId = SaveTaskId;
				}
			}
		}
		/// <summary>
		/// Counter for local requests only. Remote requests whose RequestOrder is not above it are
		/// dropped as old.
		/// </summary>
		private int EnqueueBuffer_LocalRequestOrder = 1;

		/// <summary>
		/// Pooled 262144-byte buffer that WriteToFile uses to gather small data blocks into larger
		/// writes. It is created lazily and released at end of file or in Dispose.
		/// </summary>
		private FileBuffer m_LocalWriteBuffer = null;
		internal string AffectedSubfolder {	get; private set; }
		internal string AffectedPrimaryFileName { get; private set; }
		private FileTask m_LocalFileTask = null;
		/// <summary>
		/// True only when the constructor incremented the service's active-copy count, so Dispose
		/// decrements it exactly once.
		/// </summary>
		private bool m_CountedAsBusyFileCopy = false;
		private SPICrypto.Symmetric m_SymCrypto = null;
		/// <summary>
		/// Priority of the thread that built the task. CopyBlockThread raises its own priority from
		/// this value.
		/// </summary>
		private System.Threading.ThreadPriority m_ThreadPriority = 0;

		private System.Timers.Timer _m_MissingBlockTimer;
		/// <summary>
		/// The setter moves the Elapsed handler from the old timer to the new one. Replacing or
		/// clearing the timer therefore never leaves two handlers attached.
		/// </summary>
		private System.Timers.Timer m_MissingBlockTimer
		{
			get { return _m_MissingBlockTimer; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				if (_m_MissingBlockTimer != null)
				{
					_m_MissingBlockTimer.Elapsed -= m_MissingBlockTimer_Elapsed;
				}
				_m_MissingBlockTimer = value;
				if (value != null)
				{
					_m_MissingBlockTimer.Elapsed += m_MissingBlockTimer_Elapsed;
				}
			}
		}
		/// <summary>
		/// Clone of the first out-of-order UDP request. RequestBufferResend reuses it, overwriting
		/// its fields, as the template for every resend request.
		/// </summary>
		private JalmeDor.FileTaskRequest m_ClonedRequest = null;
		/// <summary>
		/// First sequence number known to be missing. Zero means no gap is known.
		/// </summary>
		private int m_LowestMissingSequenceNumber = 0;
		/// <summary>
		/// Sequence number of the last block placed on m_BufferQueue. It is reset to 0 after an
		/// EndCopyOnFile block, so each file's blocks are expected to start at 1.
		/// </summary>
		private int LastSequenceNumberQueued { get; set; }

		/// <summary>
		/// All fields the worker reads are assigned before the worker task starts, because the
		/// worker can begin running before the constructor returns. Exceptions are logged and
		/// rethrown.
		/// </summary>
		public CopyBlockTask(Guid OriginFileTaskId, string JobDisplayId, CopyBlockRequestComplete RequestComplete, FileTask LocalFileTask
			, Guid JobId, JobStateItem JobState, FileTaskRequest TriggeringRequest)
		{
			m_OriginFileTaskId = OriginFileTaskId;
			m_JobDisplayId = JobDisplayId;
			m_RequestComplete = RequestComplete;
			m_LocalFileTask = LocalFileTask;
			this.JobId = JobId;
			LastActivityTime = DateTime.UtcNow;
			_JobState = JobState;
			m_ThreadPriority = System.Threading.Thread.CurrentThread.Priority;
			// Appending the origin task id makes every trace from this instance identifiable.
			// LastActivityTime is set above and logs with the base name.
			ModuleName = ModuleName + "[" + OriginFileTaskId.ToString() + "]";
			int EnterTicks = 0;
			try
			{
				EnterTicks = cSPI.SPIEnter(this.ModuleName + ".New");
				AffectedSubfolder = TriggeringRequest.Subfolder ?? "";
				AffectedPrimaryFileName = TriggeringRequest.PrimaryFileName ?? "";
				SourceId = TriggeringRequest.SourceId;
				AgentSupplyingData = FileIOGlobals.g_cFileIOService.ServiceSet.FindServiceByComputerName(TriggeringRequest.OriginComServerName);
				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(
						string.Format("JobId={0}, SourceId={1}, OriginFileTaskId={2}", JobId, SourceId, OriginFileTaskId) + Environment.NewLine
						 + string.Format("IsLocalSource={0}, AffectedSubfolder={1}, AffectedPrimaryFileName={2}", LocalFileTask != null, AffectedSubfolder, AffectedPrimaryFileName));
				}
				// Only copies fed from a remote source, with no local file task at construction,
				// count toward the service's active copies.
				if (m_LocalFileTask == null)
				{
					FileIOGlobals.g_cFileIOService.NumActiveFileCopiesIncrement(1);
					m_CountedAsBusyFileCopy = true;
				}
				// LongRunning gives the blocking worker loop its own thread instead of holding a
				// pool thread.
				m_WorkerTask = cSPI.StartNewTask(() => { CopyBlockThread(); }
					, TaskCreationOptions.LongRunning);
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				throw;
			}
			finally
			{
				cSPI.SPIExit(EnterTicks);
			}
		}

		public Guid JobId { get; set; }

		/// <summary>
		/// Replaces the completion callback and local file task for a local copy and keeps the
		/// previous callback. From then on each processed block is reported, not only end-of-file
		/// blocks.
		/// </summary>
		public void SetupForLocal(FileTask LocalFileTask, CopyBlockRequestComplete RequestComplete)
		{
			m_SavedRequestComplete = m_RequestComplete;
			m_RequestComplete = RequestComplete;
			m_LocalFileTask = LocalFileTask;
			if (cSPI.cSPILog.LogIsActive)
			{
				cSPI.cSPILog.InsertMsg(ModuleName + string.Format(" SetupForLocal TaskId={0}", m_LocalFileTask.TaskId));
			}
		}

		/// <summary>
		/// Undoes SetupForLocal by restoring the saved callback and detaching the local file task.
		/// </summary>
		public void DropLocalReferences()
		{
			m_RequestComplete = m_SavedRequestComplete;
			m_SavedRequestComplete = null;
			m_LocalFileTask = null;
		}

		/// <summary>
		/// The worker loop. It takes blocks one at a time, lazily builds per-destination state,
		/// decrypts if needed, writes, and replies. It exits only on cancel or an exception, and
		/// its finally block releases everything and disposes the task.
		/// </summary>
		private void CopyBlockThread()
		{
			int EnterTicks = 0;
			try
			{
				cSPI.LogTaskId = this.m_JobDisplayId;
				cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
				EnterTicks = cSPI.SPIEnter(this.ModuleName + ".CopyBlockThread");

				m_WorkerThreadId = Environment.CurrentManagedThreadId;
				// Raises the worker one step above the creating thread. For example, Normal
				// becomes AboveNormal. Highest, and any value not listed, is kept unchanged.
				var twpp = m_ThreadPriority;
				switch(twpp)
				{
					case ThreadPriority.Lowest:
						System.Threading.Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
						break;
					case ThreadPriority.BelowNormal:
						System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Normal;
						break;
					case ThreadPriority.Normal:
						System.Threading.Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
						break;
					case ThreadPriority.AboveNormal:
						System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Highest;
						break;
					default:
						System.Threading.Thread.CurrentThread.Priority = m_ThreadPriority;
						break;
				}

				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(
						string.Format("Processing file writes for FileIaskId={0}, IsLocalTask={1}", OriginFileTaskId, m_LocalFileTask != null));
				}

				FileTaskRequest Request = null;
				while (true)
				{
					// Cleared at the top of each pass so WaitBeforeClose sees the worker as idle
					// while it waits for the next block.
					m_ProcessingRequest = false;
					// Releasing here means the alternate-stream mutex is held for at most one
					// request's processing, including passes that end with continue.
					if (m_LockedAltStreams)
					{
						s_LockAltStreamCopies.ReleaseMutex();
						m_LockedAltStreams = false;
					}
					// Blocks until a request is queued or the copy is cancelled. It returns null
					// on cancel or on an exception inside DequeueBuffer.
					Request = DequeueBuffer();
					if(CancelCopy)
					{
						// A cancel with no recorded caller is undone and the loop continues.
						// Otherwise the queue is emptied and the worker returns, which runs the
						// cleanup in finally.
						if((m_CanceledBy ?? string.Empty).Length == 0 )
						{
							CancelCopy = false;
							if (cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg("**** CopyBlockThread reset Cancel because m_CanceledBy was not set. " + m_CanceledBy);
							}
						}
						else
						{
							if (cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg("CopyBlockThread canceled by: " + m_CanceledBy);
							}
							using (SPIReaderWriterWait.CreateWriteLock(m_LockBufferQueue))
							{
								m_BufferQueue.Clear();
							}
							return;
						}
					}
					if (Request != null)
					{
						m_ProcessingRequest = true;
						if (cSPI.cSPILog.LogIsActive)
						{
							cSPI.cSPILog.InsertMsg(
								string.Format("CopyBlockThread processing RequestId={0}", Request.RequestId));
						}

						FileBuffer FileBuf = Request.Buffer;

						// Blocks for any stream other than BACKUP_DATA or BACKUP_STREAM_INVALID
						// wait for the process-wide mutex before they are written.
						if (FileBuf.StreamId != WinAPIs.StreamIds.BACKUP_DATA && FileBuf.StreamId != WinAPIs.StreamIds.BACKUP_STREAM_INVALID && !m_LockedAltStreams)
						{
							s_LockAltStreamCopies.WaitOne();
							m_LockedAltStreams = true;
						}
						else if (m_LockedAltStreams)
						{
							s_LockAltStreamCopies.ReleaseMutex();
							m_LockedAltStreams = false;
						}

						bool DidValidationError = false;
						// Copy states are built only while the list is empty, normally from the
						// first request. They come from every non-source ActionPath still in the
						// Initialized state.
						if (m_FileCopyStates.Count == 0)
						{
							foreach (ActionPath acntPath in Request.ActionPaths.Where(ap => ap != null))
							{
								if (!acntPath.IsSourcePath && acntPath.ActionResult == JalmeDor.ActionPath.ActionResults.Initialized)
								{
										// Without a FileIOGuid there is no FileIOItem to write
										// through, so the path is failed and reported in the
										// validation reply below.
										if (acntPath.FileIOGuid == Guid.Empty)
										{
											acntPath.ActionResult = JalmeDor.ActionPath.ActionResults.FileException;
											acntPath.ResultEx = new SPIException(cSPI, null, 0, "FileIOGuid not passed.  Cannot process write.", SPIBase.EventSeverity.Error, SPIBase.EventCategory.InternalError);
											if (cSPI.cSPILog.LogIsActive)
											{
												cSPI.cSPILog.InsertMsg(
													string.Format("FileIOGuid not passed for AcntPath idx={0}", acntPath.IdxPath));
												cSPI.cSPILog.InsertMsg(Request.ToString());
											}
											DidValidationError = true;
										}
										else
										{
											// The local file task's thread pool, when there is
											// one, is passed to the FileIOItem lookup.
											ThreadPoolItem ThreadPoolClass = null;
											if (m_LocalFileTask != null)
											{
												ThreadPoolClass = m_LocalFileTask.ThreadPoolClass;
											}
											FileIOItem FileIOClass = FileIOItem.GetFileIOClass(acntPath.FileIOGuid, ThreadPoolClass);
											if (FileIOClass == null)
											{
												acntPath.ActionResult = JalmeDor.ActionPath.ActionResults.FileException;
												acntPath.ResultEx = new SPIException(cSPI, null, 0, string.Format("FileIOItem {0} does not exist.", acntPath.FileIOGuid), SPIBase.EventSeverity.Error, SPIBase.EventCategory.InternalError);
												DidValidationError = true;
											}
											else
											{
												FileIOClass.PathServerName = acntPath.ServerName;
												CopyState CopyStateAdd = new CopyState();
												CopyStateAdd.FIOItem = FileIOClass;
												CopyStateAdd.CopyError = null;
												CopyStateAdd.PathIdx = acntPath.IdxPath;
												CopyStateAdd.Stats = new CopyStats();
												// The hash algorithm is chosen from the request
												// flags. HashSHA256Crypto takes precedence over
												// UseMD5ToHashFile, and SHA1 is used when neither is
												// set.
												if ((Request.Flags & FileTaskRequest.RequestFlags.HashSHA256Crypto) != 0)
												{
													CopyStateAdd.HashProvider = SPICrypto.Hash.Provider.SHA256;
												}
												else if ((Request.Flags2 & FileTaskRequest.RequestFlags2.UseMD5ToHashFile) != 0)
												{
													CopyStateAdd.HashProvider = SPICrypto.Hash.Provider.MD5;
												}
												else
												{
													CopyStateAdd.HashProvider = SPICrypto.Hash.Provider.SHA1;
												}
												CopyStateAdd.DestLimitBytesPerMS = acntPath.DestLimitBytesPerMS;
												// The server name is uppercased once here, because
												// FlushWriteBuffer passes DestMachineUpper on every
												// write.
												CopyStateAdd.DestMachineUpper = acntPath.ServerName.ToUpperInvariant();
												if (cSPI.cSPILog.LogIsActive)
												{
													cSPI.cSPILog.InsertMsg(
														string.Format("New CopyState created with HashProvider={0}, Path={1}, FileIOGuid={2}"
															, CopyStateAdd.HashProvider, FileIOClass.FilePath, CopyStateAdd.FIOItem.FileIOGuid));
												}
												m_FileCopyStates.Add(CopyStateAdd);
											}
										}
								}
							}

							// The reply is a clone with no buffers and FileAction
							// FileBufferDiscarded. It keeps only the failed paths, so the receiver
							// sees exactly which destinations were rejected.
							if(DidValidationError)
							{
								FileTaskRequest ReplyFileTaskRequest = Request.Clone(false, true, true);
								ReplyFileTaskRequest.RequestId = Request.RequestId;
								ReplyFileTaskRequest.Buffer = null;
								ReplyFileTaskRequest.FileBuffers = null;
								ReplyFileTaskRequest.FileAction = FileTaskRequest.ActionRequests.FileBufferDiscarded;
								ReplyFileTaskRequest.DestinationFileTaskId = ReplyFileTaskRequest.OriginFileTaskId;
								// Loops over a snapshot list, because entries of the reply's
								// ActionPaths are set to null inside the loop.
								foreach (ActionPath acntPath in ReplyFileTaskRequest.ActionPaths.Where(ap => ap != null).ToList())
								{
									if(acntPath.ActionResult != ActionPath.ActionResults.Discarded && acntPath.ActionResult != ActionPath.ActionResults.FileException)
									{
										// Paths that did not fail are nulled in the reply being
										// sent, not in the original request.
										ReplyFileTaskRequest.ActionPaths[acntPath.IdxPath] = null;
									}
								}
								m_RequestComplete(ReplyFileTaskRequest);
								// If no destination passed validation there is nothing to write,
								// so the copy is cancelled and the next pass ends the worker.
								if(m_FileCopyStates.Count == 0)
								{
									CancelCopy = true;
								}
							}
						}
						if (m_FileCopyStates.Count > 0)
						{
							if (!CancelCopy)
							{
								// Decrypts only when the request carries a SymKey, has
								// SymKeyForDecryt set, is a FileData block, and holds data.
								if ((Request.SymKey ?? string.Empty).Length > 0 && (Request.Flags & FileTaskRequest.RequestFlags.SymKeyForDecryt) != 0 && (FileBuf.BlockType & FileBuffer.sectDescFlags.FileData) != 0
									&& FileBuf.Buffer != null && FileBuf.DataInBuffer > 0)
								{
									// The symmetric object is created once per task. Its key is
									// fetched and assigned again for every block.
									if (m_SymCrypto == null)
									{
										m_SymCrypto = new SPICrypto.Symmetric(Request.SymKeyType, true);
									}
									var SymKey = FileIOGlobals.g_cFileIOService.GetSymKey(Request.SymKey);
									m_SymCrypto.Key = SymKey;
									byte[] DataInIdx = null;
									SPICrypto.Data CryptoDataIN;
									// A buffer that is exactly full from offset 0, such as 65536
									// bytes of data in a 65536-byte buffer, is decrypted in place.
									// Otherwise the data slice is first copied into a pooled
									// buffer of DataInBuffer bytes.
									if (FileBuf.Buffer.Length == FileBuf.DataInBuffer && FileBuf.BufferOffset == 0)
									{
										CryptoDataIN = new SPICrypto.Data(FileBuf.Buffer);
									}
									else
									{
										DataInIdx = BufferManager.GetBuffer(FileBuf.DataInBuffer);
										System.Array.Copy(FileBuf.Buffer, FileBuf.BufferOffset, DataInIdx, 0, FileBuf.DataInBuffer);
										CryptoDataIN = new SPICrypto.Data(DataInIdx);
									}

									var DecryptedData = m_SymCrypto.Decrypt(CryptoDataIN);
									var CurrentBuffer = FileBuf.Buffer;
									// The decrypted bytes replace the block's buffer from offset 0,
									// with their own length (the padding is gone), and the
									// original pooled buffer goes back to the BufferManager.
									FileBuf.Buffer = DecryptedData.Bytes;
									FileBuf.DataInBuffer = FileBuf.Buffer.Length;
									FileBuf.BufferOffset = 0;
									if(DataInIdx != null)
									{
										BufferManager.ReleaseBuffer(ref DataInIdx);
									}
									BufferManager.ReleaseBuffer(ref CurrentBuffer);
								}

								// A false result means at least one destination's CopyError was
								// set or the whole write threw. End-of-file blocks skip this
								// discard step and are settled in the completion loop below.
								if (!WriteToFile(FileBuf))
								{
									if ((FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) == 0)
									{
										// Walks backward so RemoveAt does not shift entries not
										// yet visited. Errors in category MELRADEXInternal keep
										// the destination and only clear its FIOItem's
										// LastMELRADEXException. Any other error discards the
										// path.
										for (int i = m_FileCopyStates.Count - 1; i >= 0; i = i - 1)
										{
											CopyState FileCopyState = m_FileCopyStates[i];
											ActionPath AcntPath = Request.ActionPaths[FileCopyState.PathIdx];
											if (FileCopyState.CopyError != null)
											{
												AcntPath.ResultEx = FileCopyState.CopyError;
												if (AcntPath.ResultEx.EventCategory != SPIBase.EventCategory.MELRADEXInternal)
												{
													AcntPath.ActionResult = ActionPath.ActionResults.Discarded;
													m_FileCopyStates.RemoveAt(i);
												}
												else
												{
													FileCopyState.FIOItem.LastMELRADEXException = null;
												}
											}
										}
										// The request is turned into a FileBufferDiscarded reply
										// only for the callback and then restored. The code below,
										// which may still report this block to a local task, sees
										// the original block.
										var SaveFileAction = Request.FileAction;
										var SaveFileBuffer = Request.Buffer;
										var SaveFileBuffers = Request.FileBuffers;
										Request.Buffer = null;
										Request.FileBuffers = null;
										Request.FileAction = FileTaskRequest.ActionRequests.FileBufferDiscarded;
										Request.DestinationFileTaskId = Request.OriginFileTaskId;
										m_RequestComplete(Request);
										Request.FileAction = SaveFileAction;
										Request.Buffer = SaveFileBuffer;
										Request.FileBuffers = SaveFileBuffers;
										// If a cancel was raised meanwhile, the next pass's cancel
										// check ends the worker. If every destination is gone, the
										// copy is cancelled the same way.
										if (CancelCopy)
										{
											continue;
										}
										if (m_FileCopyStates.Count == 0)
										{
											CancelCopy = true;
											continue;
										}
									}
								}
								// Replies are sent at end of file, or for every block while a
								// local file task is attached. Intermediate remote blocks continue
								// without any reply.
								if ((FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) != 0 || m_LocalFileTask != null)
								{
									foreach (CopyState FileCopyState in m_FileCopyStates)
									{
										ActionPath AcntPath = Request.ActionPaths[FileCopyState.PathIdx];
										// An error still counts as success when its category is
										// MELRADEXInternal or MELRADEXInformation, or when its
										// severity is at or below Warning in the enum's integer
										// order.
										if (FileCopyState.CopyError == null
											|| FileCopyState.CopyError.EventCategory == SPIBase.EventCategory.MELRADEXInternal
											|| FileCopyState.CopyError.EventCategory == SPIBase.EventCategory.MELRADEXInformation
											|| ((int)FileCopyState.CopyError.EventSeverity) <= (int)SPIBase.EventSeverity.Warning)
										{
											AcntPath.CopyStats = FileCopyState.Stats.Clone();
											if ((FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) != 0)
											{
												AcntPath.ActionResult = ActionPath.ActionResults.Success;
												AcntPath.ResultEx = FileCopyState.CopyError;
												// Per-file state is reset after a successful end of
												// file so the same FileIOItem can take the next
												// file. Write numbering restarts at 1 and a fresh
												// hash begins.
												FileCopyState.FIOItem.LastWriteBlockSeqNumber = 0;
												FileCopyState.FIOItem.InitializeNewHash(FileCopyState.HashProvider);
												FileCopyState.FIOItem.LastMELRADEXException = null; // let file copy continue. Follow on events will need to reset to exceptions if they care.
												FileCopyState.Stats.HashValue = null;
											}
										}
										else
										{
											AcntPath.ActionResult = ActionPath.ActionResults.Discarded;
											AcntPath.ResultEx = FileCopyState.CopyError;
										}
									}
									// Addressed back to the origin task, like the other replies
									// from this class.
									Request.DestinationFileTaskId = Request.OriginFileTaskId;
								}
								else
								{
									continue;
								}
								// Bytes are summed across all remaining destinations. For example,
								// two destinations that each copied 1,000 bytes report 2,000.
								Request.BytesCopied = 0;
								foreach (CopyState FileCopyState in m_FileCopyStates)
								{
									Request.BytesCopied = Request.BytesCopied + FileCopyState.Stats.BytesCopied;
								}
								m_RequestComplete(Request);
							}
						}
					}
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				// A thread abort ends the worker quietly, and the finally block still performs the
				// cleanup.
				return;
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				// Cancelling makes later EnqueueBuffer calls drop their buffers while the finally
				// block tears the task down.
				CancelCopy = true;
				return;
			}
			finally
			{
				try
				{
					// Cleanup order: empty the queue, free the shared mutex, wake anything waiting
					// on the event, notify subscribers and the service, then dispose. Dispose sees
					// it is on the worker thread and does not wait for the worker.
					using (SPIReaderWriterWait.CreateWriteLock(m_LockBufferQueue))
					{
						m_BufferQueue.Clear();
					}
					if (m_LockedAltStreams)
					{
						s_LockAltStreamCopies.ReleaseMutex();
						m_LockedAltStreams = false;
					}

					if (m_BufferAvailable != null)
					{
						m_BufferAvailable.Set();
					}
					if (CopyBlockTaskTerminated != null)
					{
						CopyBlockTaskTerminated(this.OriginFileTaskId);
					}
					FileIOGlobals.g_cFileIOService.TerminateCopyBlockTask(this.OriginFileTaskId);
					Dispose();
				}
				catch (Exception ex)
				{
					SPI_AssertErrAttach(ex);
				}
				// Turns off the log line buffering that the worker enabled when it started.
				cSPI.cSPILog.BufferedLinesMax = 0;
				cSPI.SPIExit(EnterTicks);
			}
		}

		/// <summary>
		/// Sorts incoming blocks by sequence number under m_LockBufferQueue and wakes the worker.
		/// The error reply for an unrecoverable gap is sent from finally, after the lock is
		/// released, so the callback never runs while the lock is held.
		/// </summary>
		public void EnqueueBuffer(
			JalmeDor.FileTaskRequest Request
			, bool FromLocal = false
			)
		{
			int EnterTicks = 0;
			bool SendErrCompletion = false;
			try
			{
				cSPI.LogTaskId = this.m_JobDisplayId;
				EnterTicks = cSPI.SPIEnter(this.ModuleName + ".EnqueueBuffer");
				// Local requests get consecutive RequestOrder values from this instance's counter.
				// Remote requests whose order is not above the counter are ignored. The counter
				// starts at 1, so a remote request with order 1 is dropped, and after three local
				// enqueues the counter is 4.
				if(FromLocal)
				{
					Request.RequestOrder = EnqueueBuffer_LocalRequestOrder;
					EnqueueBuffer_LocalRequestOrder += 1;
					Request.WhenToProcess = DateTime.UtcNow;
				}
				else if(Request.RequestOrder <= EnqueueBuffer_LocalRequestOrder)
				{
					if (cSPI.cSPILog.LogIsActive)
					{
						cSPI.cSPILog.InsertMsg("Ignoring old buffer received. " + Environment.NewLine + Request.ToString());
					}
					return;
				}

				// An urgent cancel is acted on before the lock is taken, and the request itself is
				// never queued.
				if (Request.FileAction == FileTaskRequest.ActionRequests.CopyCancelUrgent)
				{
					CancelCopy = true;
					return;
				}
				using (SPIReaderWriterWait.CreateWriteLock(m_LockBufferQueue))
				{
					// Any block that gets this far counts as activity for InactivityCheck, even
					// one dropped below as a duplicate.
					LastActivityTime = DateTime.UtcNow;

					FileBuffer FileBuf = Request.Buffer;

					if (cSPI.cSPILog.LogIsActive)
					{
						cSPI.cSPILog.InsertMsg(string.Format("Enqueuing SequenceNumber={0:n0}, BlockOffset={1:n0}, ParentRequestId={2}, m_BufferQueue.Count={3:n0}", FileBuf.SequenceNumber, FileBuf.BlockOffset, Request.ParentRequestId, m_BufferQueue.Count) + Environment.NewLine
							+ string.Format("Expected Sequence={0:n0}, m_BuffersOutOfSequence.Count={1:n0}", LastSequenceNumberQueued + 1, m_BuffersOutOfSequence.Count));
					}

					// After a cancel, blocks are discarded without a reply.
					if (CancelCopy)
					{
						if (cSPI.cSPILog.LogIsActive)
						{
							cSPI.cSPILog.InsertMsg("Buffer dropped due to cancellation in process.");
						}
						return;
					}

					// When the block recorded as missing arrives, the marker is cleared. The drain
					// below sets it again if another gap remains.
					if (FileBuf.SequenceNumber == m_LowestMissingSequenceNumber)
					{
						m_LowestMissingSequenceNumber = 0;
					}
					// The next expected block is LastSequenceNumberQueued + 1, for example 8 when
					// block 7 was the last queued.
					if (FileBuf.SequenceNumber != LastSequenceNumberQueued + 1)
					{
						if (cSPI.cSPILog.LogIsActive)
						{
							cSPI.cSPILog.InsertMsg(
								string.Format("Block is out of sequence: Expected={0:n0}, Received:{1:n0}. ", LastSequenceNumberQueued + 1, FileBuf.SequenceNumber));
						}

						// Numbers already queued, or already held out of sequence, are duplicates
						// and are dropped.
						if (FileBuf.SequenceNumber <= LastSequenceNumberQueued)
						{
							if (cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg(
									string.Format("Ignoring duplicate buffer sequence received. Sequence number={0}", FileBuf.SequenceNumber));
							}
							return;
						}
						else if (m_BuffersOutOfSequence.ContainsKey(FileBuf.SequenceNumber))
						{
							if (cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg(
									string.Format("Ignoring duplicate buffer sequence received. Sequence number={0}", FileBuf.SequenceNumber));
							}
							return;
						}

						// For UDP transfers gaps are expected. The gap is recorded, a resend
						// template is kept, the 300 ms resend timer is started once, and the block
						// falls through to be held until the gap fills.
						if ((FileBuf.BlockType & FileBuffer.sectDescFlags.UdpTransmission) != 0)
						{
							// Example: with block 7 last queued and block 10 arriving, a marker of
							// 0 or 7 becomes 8.
							if (m_LowestMissingSequenceNumber <= LastSequenceNumberQueued)
							{
								m_LowestMissingSequenceNumber = LastSequenceNumberQueued + 1;
							}
							if (m_ClonedRequest == null)
							{
								m_ClonedRequest = Request.Clone(false, false, false);
							}
							if (m_MissingBlockTimer == null)
							{
								m_MissingBlockTimer = new System.Timers.Timer();
								m_MissingBlockTimer.Interval = 300;
								m_MissingBlockTimer.Enabled = true;
							}
						}
						else if (m_BuffersOutOfSequence.Count > FileTask.s_MaxOutOfSequence
							||
							Math.Abs(FileBuf.SequenceNumber - LastSequenceNumberQueued) > FileTask.s_MaxOutOfSequence)
						{
							// On other transports, too many held blocks, or a jump larger than
							// FileTask.s_MaxOutOfSequence in either direction, cancels the copy
							// instead of waiting.
							CancelCopy = true;
							string ErrMsg = string.Format("Buffer dropped or received out of sequence. Looking for={0:n0}, Last received={1:n0}", LastSequenceNumberQueued + 1, FileBuf.SequenceNumber);
							if(cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg(ErrMsg);
							}
							// The first such failure releases the request's buffers, marks every
							// path as FileException with category FileProcessingHalt, and clears
							// the copy states. The reply itself is sent from finally.
							if (!m_CopyBlockErrorReturned)
							{
								FileIOGlobals.g_cFileIOService.ServiceSet.ReleaseBuffers(Request);
								Request.Buffer = null;
								Request.FileBuffers = null;
								Request.FileAction = FileTaskRequest.ActionRequests.FileBufferDiscarded;
								var EventEx = new SPIException(cSPI, null, 0, ErrMsg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.FileProcessingHalt);
								foreach (ActionPath acntPath in Request.ActionPaths.Where(ap => ap != null))
								{
									acntPath.ActionResult = ActionPath.ActionResults.FileException;
									acntPath.ResultEx = EventEx;
								}
								Request.DestinationFileTaskId = Request.OriginFileTaskId;
								m_FileCopyStates.Clear();
								SendErrCompletion = true;
							}
							return;
						}
						// Held by sequence number until the blocks before it have been queued.
						m_BuffersOutOfSequence.Add(FileBuf.SequenceNumber, Request);
						return;
					}
					else
					{
						m_BufferQueue.Enqueue(Request);
						if (cSPI.cSPILog.LogIsActive)
						{
							cSPI.cSPILog.InsertMsg(
								string.Format("EnqueueBuffer RequestId={0}, WhenToProcess.ToLocalTime={1:yyyy-MM-dd HH:mm:ss}, RequestOrder={2:n0}"
									, Request.RequestId, Request.WhenToProcess.ToLocalTime(), Request.RequestOrder));
						}

						// After an end-of-file block, numbering is expected to start again at 1
						// for the next file, and no gap is pending.
						if ((FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) != 0)
						{
							LastSequenceNumberQueued = 0;
							m_LowestMissingSequenceNumber = 0;
							if (m_ResendsRequested > 0)
							{
								if(cSPI.cSPILog.LogIsActive)
								{
									cSPI.cSPILog.InsertMsg(string.Format("Number of resend block requests made = {0}", m_ResendsRequested));
								}
							}
						}
						else
						{
							LastSequenceNumberQueued = FileBuf.SequenceNumber;
						}
						
						// Moves held blocks that now follow in order onto the queue. Example: with
						// 5 queued and 6, 7 and 9 held, 6 and 7 are queued and 8 becomes the
						// lowest missing number.
						while (m_BuffersOutOfSequence.Count > 0)
						{
							FileTaskRequest FTReq;
							if (m_BuffersOutOfSequence.TryGetValue(LastSequenceNumberQueued + 1, out FTReq))
							{
								m_BuffersOutOfSequence.Remove(LastSequenceNumberQueued + 1);
								FileBuf = FTReq.Buffer;
								m_BufferQueue.Enqueue(FTReq);

								if ((FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) != 0)
								{
									LastSequenceNumberQueued = 0;
								}
								else
								{
									LastSequenceNumberQueued = FileBuf.SequenceNumber;
								}

								if (cSPI.cSPILog.LogIsActive)
								{
									cSPI.cSPILog.InsertMsg(
										string.Format("Enqueued from out of sequence queue, Buffer sequence={0:n0}, out of sequence count={1:n0}" + Environment.NewLine
											+ "RequestId={2}, WhenToProcess.ToLocalTime={3:yyyy-MM-dd HH:mm:ss}, RequestOrder={4:n0}"
											, FileBuf.SequenceNumber, m_BuffersOutOfSequence.Count
											, FTReq.RequestId, FTReq.WhenToProcess.ToLocalTime(), FTReq.RequestOrder));
								}

							}
							else
							{
								// The first number still missing is recorded so the resend timer
								// can ask for it.
								m_LowestMissingSequenceNumber = LastSequenceNumberQueued + 1;
								break;
							}
						}
					}
				}
				// Wakes the worker only after the lock is released. The return paths above leave
				// the event as it was.
				m_BufferAvailable.Set();
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
			}
			finally
			{
				// The error reply is sent here so the callback runs outside the lock. The flag
				// stops a second one.
				if (SendErrCompletion)
				{
					m_RequestComplete(Request);
					m_CopyBlockErrorReturned = true;
				}
				cSPI.SPIExit(EnterTicks);
			}
		}

		private bool m_ProcessingRequest = false;
		/// <summary>
		/// Blocks until a request can be returned, or returns null on cancel or error. The lock and
		/// the event are used so that an enqueue arriving between the empty check and the wait
		/// still wakes this method.
		/// </summary>
		private JalmeDor.FileTaskRequest DequeueBuffer()
		{
			FileTaskRequest TryRequest = null;
			int EnterTicks = 0;
			try
			{
				EnterTicks = cSPI.SPIEnter(this.ModuleName + ".DequeueBuffer");
				while (TryRequest == null)
				{
					bool RequestIsCompleted = false;
					using (SPIReaderWriterWait.CreateWriteLock(m_LockBufferQueue))
					{
						if (CancelCopy)
						{
							return null;
						}
						if (m_BufferQueue.Count == 0)
						{
							// The reset happens only under the lock with an empty queue.
							// EnqueueBuffer queues under the same lock and sets the event
							// afterwards, so its signal cannot be lost.
							m_BufferAvailable.Reset();
						}
						else
						{
							// Marks the worker as busy before the lock is released, so
							// WaitBeforeClose never sees an empty queue while a block is in
							// flight.
							m_ProcessingRequest = true;
							TryRequest = m_BufferQueue.Dequeue();
							if (cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg(
									string.Format("DequeueBuffer RequestId={0}, WhenToProcess.ToLocalTime={1:yyyy-MM-dd HH:mm:ss}, RequestOrder={2:n0}, m_BufferQueue.Count={3:n0}"
										, TryRequest.RequestId, TryRequest.WhenToProcess.ToLocalTime(), TryRequest.RequestOrder, m_BufferQueue.Count));
							}
							// The flag is read while the request is still protected by the lock,
							// then acted on after the lock is released.
							RequestIsCompleted = (TryRequest.Buffer.BlockType & FileBuffer.sectDescFlags.IsWriteComplete) != 0;
						}
					}
					// A cancel raised while this method held a request discards that request and
					// returns null.
					if (CancelCopy)
					{
						return null;
					}
					if (TryRequest != null)
					{
						LastActivityTime = DateTime.UtcNow;
						// For a block flagged IsWriteComplete, a DataSinkResume request is sent.
						// It carries the block's offset, bytes processed and sequence number, with
						// IsDataSinkResume added to the block type, and goes to the local file
						// task or the service.
						if (RequestIsCompleted)
						{
							FileTaskRequest ResumeRequest = TryRequest.Clone(false, false, false);
							ResumeRequest.FileBuffers = null;
							ResumeRequest.Buffer = new FileBuffer();
							ResumeRequest.Buffer.BlockType = TryRequest.Buffer.BlockType | FileBuffer.sectDescFlags.IsDataSinkResume;
							ResumeRequest.Buffer.BlockOffset = TryRequest.Buffer.BlockOffset;
							ResumeRequest.Buffer.BytesProcessed = TryRequest.Buffer.BytesProcessed;
							ResumeRequest.Buffer.SequenceNumber = TryRequest.Buffer.SequenceNumber;
							ResumeRequest.FileAction = FileTaskRequest.ActionRequests.DataSinkResume;
							ResumeRequest.ActionPaths = null;
							ResumeRequest.TaskQueueTime = DateTime.UtcNow;
							// The resume waits for return beside the block's own reply, which is keyed
							// by the same order, so it takes an order of its own.
							ResumeRequest.RequestOrder = System.Threading.Interlocked.Increment(ref FileTaskRequest.s_RequestOrder);
							ResumeRequest.DestinationFileTaskId = ResumeRequest.OriginFileTaskId;

							if (cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg(
									string.Format("Sending resume for Buffer. SequenceNumber={0:n0}, m_BufferQueue.Count={1:n0}, RequestId={2}, ParentRequestId={3}"
									, ResumeRequest.Buffer.SequenceNumber, m_BufferQueue.Count, ResumeRequest.RequestId.ToString(), ResumeRequest.ParentRequestId.ToString()));
							}
							SPIException ResumeEx = null;
							if(m_LocalFileTask != null)
							{
								m_LocalFileTask.PauseOrResumeDestWriter(ResumeRequest, false);
							}
							else
							{
								ResumeEx = FileIOGlobals.g_cFileIOService.FileTaskRequestComplete(ResumeRequest);
							}
							if (ResumeEx != null)
							{
								cSPI.cSPILog.InsertMsg(
									string.Format("Exception returned trying to resume sends - {0}", ResumeEx));
							}
						}
						break;
					}
					// Waits for a Set from EnqueueBuffer, CancelCopy, InactivityCheck or Dispose,
					// then checks the queue again.
					m_BufferAvailable.WaitOne();
				}
				return TryRequest;
			}
			catch (System.Threading.ThreadAbortException ex)
			{
				SPI_AssertErrAttach(ex);
				return null;
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return null;
			}
			finally
			{
				cSPI.SPIExit(EnterTicks);
			}
		}

		/// <summary>
		/// Writes one block to all destinations, gathering small data blocks into
		/// m_LocalWriteBuffer so fewer, larger writes reach the files. It returns false if any
		/// destination failed. Failures are recorded in each CopyState's CopyError and not thrown.
		/// </summary>
		private bool WriteToFile(FileBuffer FileBuf)
		{
			bool Success = false;
			int EnterTicks = 0;
			int cMELRADEXLogBufferedLinesMax = 0;
			Success = true;
			try
			{
				cSPI.LogTaskId = this.m_JobDisplayId;
				cMELRADEXLogBufferedLinesMax = cSPI.cSPILog.BufferedLinesMax;
				// Log buffering is switched on for the write and the caller's setting is restored
				// in finally.
				cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
				EnterTicks = cSPI.SPIEnter(this.ModuleName + ".WriteToFile");

				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg("Writing buffer: " + FileBuf.ToString());
				}

				// Each block refreshes the job's LastJobReference time.
				JobState.LastJobReference = DateTime.UtcNow;

				// The gathering buffer is created only for a data block under 131072 bytes that
				// neither ends the file nor precedes a command block.
				if (m_LocalWriteBuffer == null && (FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) == 0
					&& (FileBuf.BlockType & FileBuffer.sectDescFlags.IsCommandBlockFollows) == 0
					&& FileBuf.DataInBuffer < 131072
					)
				{
					m_LocalWriteBuffer = new FileBuffer();
					m_LocalWriteBuffer.BlockOffset = 0;
					m_LocalWriteBuffer.Buffer = BufferManager.GetBuffer(262144);
					m_LocalWriteBuffer.BufferOffset = 0;
					m_LocalWriteBuffer.BytesProcessed = 0;
					m_LocalWriteBuffer.DataInBuffer = 0;
					m_LocalWriteBuffer.HeaderBytesInBuffer = 0;
					m_LocalWriteBuffer.SignatureRecursionLevel = 0;
					m_LocalWriteBuffer.StreamId = WinAPIs.StreamIds.BACKUP_STREAM_INVALID;
					m_LocalWriteBuffer.StreamName = string.Empty;
				}
				// Pending gathered bytes are written before a command block so the destination
				// receives data in its original order.
				if ((FileBuf.BlockType & FileBuffer.sectDescFlags.IsCommandBlockFollows) != 0 && m_LocalWriteBuffer != null && m_LocalWriteBuffer.DataInBuffer > 0)
				{
					if(!FlushWriteBuffer(m_LocalWriteBuffer))
					{
						Success = false;
						return Success;
					}
					else
					{
						m_LocalWriteBuffer.DataInBuffer = 0;
						m_LocalWriteBuffer.BufferOffset = 0;
						m_LocalWriteBuffer.HeaderBytesInBuffer = 0;
					}
				}
				// With no gathering buffer, or for a command block, the incoming block is written
				// directly.
				if(m_LocalWriteBuffer == null || (FileBuf.BlockType & FileBuffer.sectDescFlags.IsCommandBlockFollows) != 0 )
				{
					if (!FlushWriteBuffer(FileBuf))
					{
						Success = false;
					}
					return Success;
				}
				// FileData with some already in LocalWriteBuffer - need to write previous if over buffer size or EndCopyOnFile.

				if (FileBuf.DataInBuffer >= (m_LocalWriteBuffer.Buffer.Length - 16000)
					|| (FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) != 0)
				{
					// Reached for a block of at least 246144 bytes (buffer size less 16000) or one
					// that ends the file. Pending gathered bytes are written first, then the block
					// itself.
					if (m_LocalWriteBuffer.DataInBuffer > 0)
					{
						if(!FlushWriteBuffer(m_LocalWriteBuffer))
						{
							Success = false;
							return Success;
						}
						else
						{
							m_LocalWriteBuffer.DataInBuffer = 0;
							m_LocalWriteBuffer.BufferOffset = 0;
							m_LocalWriteBuffer.HeaderBytesInBuffer = 0;
						}
					}
					if (!FlushWriteBuffer(FileBuf))
					{
						Success = false;
						return Success;
					}
					// At end of file the pooled buffer is given back. The next file's first small
					// block will create a new one.
					if((FileBuf.BlockType & FileBuffer.sectDescFlags.EndCopyOnFile) != 0)
					{
						byte[] LocalBuffer = m_LocalWriteBuffer.Buffer;
						BufferManager.ReleaseBuffer(ref LocalBuffer);
						m_LocalWriteBuffer.Buffer = LocalBuffer;
						m_LocalWriteBuffer = null;
					}
					return Success;
				}
				// Copies as much as fits. Example: with 230000 bytes gathered and a 100000-byte
				// block, 32144 bytes are copied now and the other 67856 bytes after the flush
				// below.
				int NumBytesToCopy = (m_LocalWriteBuffer.Buffer.Length - m_LocalWriteBuffer.DataInBuffer);
				if(FileBuf.DataInBuffer < NumBytesToCopy)
				{
					NumBytesToCopy = FileBuf.DataInBuffer;
				}
				Array.Copy(FileBuf.Buffer, 0, m_LocalWriteBuffer.Buffer, m_LocalWriteBuffer.DataInBuffer, NumBytesToCopy);
				m_LocalWriteBuffer.DataInBuffer += NumBytesToCopy;
				// The gathered buffer takes the latest block's BlockType, and header byte counts
				// accumulate across the blocks it holds.
				m_LocalWriteBuffer.BlockType = FileBuf.BlockType;
				m_LocalWriteBuffer.HeaderBytesInBuffer += FileBuf.HeaderBytesInBuffer;
				// Once less than 16000 bytes of room remain, the buffer is written out and any
				// bytes of the current block that did not fit start the new fill.
				if((m_LocalWriteBuffer.Buffer.Length - m_LocalWriteBuffer.DataInBuffer) < 16000)
				{
					if (!FlushWriteBuffer(m_LocalWriteBuffer))
					{
						Success = false;
						return Success;
					}
					else
					{
						m_LocalWriteBuffer.DataInBuffer = 0;
						m_LocalWriteBuffer.BufferOffset = 0;
						m_LocalWriteBuffer.HeaderBytesInBuffer = 0;
						if(NumBytesToCopy < FileBuf.DataInBuffer)
						{
							Array.Copy(FileBuf.Buffer, NumBytesToCopy, m_LocalWriteBuffer.Buffer, 0, FileBuf.DataInBuffer - NumBytesToCopy);
							m_LocalWriteBuffer.DataInBuffer += (FileBuf.DataInBuffer - NumBytesToCopy);
							m_LocalWriteBuffer.BlockType = FileBuf.BlockType;
						}
					}

				}
				return Success;
			}
			catch (Exception ex)
			{
				// Any exception, including one rethrown by FlushWriteBuffer, marks every
				// destination with a FileIO error. This lets the worker discard those paths.
				SPI_AssertErrAttach(ex);
				Success = false;
				foreach (CopyState FileCopyState in m_FileCopyStates)
				{
					FileCopyState.CopyError = new SPIException(cSPI, ex, 0, "", SPIBase.EventSeverity.Error, SPIBase.EventCategory.FileIO);
				}
				return Success;
			}
			finally
			{
				cSPI.SPIExit(EnterTicks);
				cSPI.cSPILog.BufferedLinesMax = cMELRADEXLogBufferedLinesMax;
			}
		}
		/// <summary>
		/// Writes one buffer to every destination whose CopyError is still null. At least one
		/// CopyState must exist, which the worker guarantees by calling WriteToFile only when the
		/// list is not empty.
		/// </summary>
		private bool FlushWriteBuffer(FileBuffer FileBuf)
		{

			List<Task<FileIOItem.WriteResult>> Tasks = new List<Task<FileIOItem.WriteResult>>();
			List<CopyState> Outcomes = new List<CopyState>();
			bool Success = true;
			try
			{
				// Writes are renumbered from the first destination's LastWriteBlockSeqNumber.
				// Gathered and direct writes therefore run 1, 2, 3 within a file, whatever
				// sequence numbers the incoming blocks carried.
				FileBuf.SequenceNumber = m_FileCopyStates[0].FIOItem.LastWriteBlockSeqNumber+1;

				FileBuf.BytesProcessed = 0;
					if (cSPI.cSPILog.LogIsActive)
					{
						cSPI.cSPILog.InsertMsg("FlushWriteBuffer: " + FileBuf.ToString());
					}

					// A single destination is written on the calling thread. With more than one,
					// the writes run as parallel tasks.
					if (m_FileCopyStates.Count == 1)
					{
						CopyState FileCopyState = m_FileCopyStates[0];
						if (FileCopyState.CopyError == null)
						{
							FileCopyState.FIOItem.TraceLogId = m_JobDisplayId;
							FileIOItem.WriteResult WriteResult = FileCopyState.FIOItem.Write(FileBuf.Buffer, FileBuf.DataInBuffer, FileBuf.BlockType, FileBuf.SequenceNumber, FileBuf.HeaderBytesInBuffer
								, (FileBuf.BlockType & FileBuffer.sectDescFlags.IsWriteComplete) != 0, FileCopyState.DestLimitBytesPerMS, FileCopyState.DestMachineUpper);
							if (!WriteResult.Success)
							{
								FileBuf.BytesProcessed = WriteResult.NumBytesWritten;
								if (WriteResult.MELRADEXEx != null)
								{
									FileCopyState.CopyError = WriteResult.MELRADEXEx;
								}
								else
								{
									// With no exception from the write, the destination's last
									// error code is negated and used as the SPIException error
									// number.
									FileCopyState.CopyError = new SPIException(cSPI, null, 0 - FileCopyState.FIOItem.LastError, string.Format("WriteToFile error={0} on path.", FileCopyState.FIOItem.LastError), SPIBase.EventSeverity.Error, SPIBase.EventCategory.FileIO);
								}
								Success = false;
								return Success;
							}
							else
							{
								FileBuf.BytesProcessed = WriteResult.NumBytesWritten;
								// A successful write may still return an exception, which is kept
								// as CopyError. It is null when the write raised nothing.
								FileCopyState.CopyError = WriteResult.MELRADEXEx;
								CopyStats cStats = FileCopyState.Stats;
								cStats.HashValue = FileCopyState.FIOItem.HashValue;
								cStats.BytesProcessedAllStreams = FileCopyState.FIOItem.AllStreamsSum;
								cStats.BytesProcessedDataStream = FileCopyState.FIOItem.DataStreamSum;
								cStats.BytesCopied = cStats.BytesCopied + FileBuf.BytesProcessed;
							}
						}
					}
					else
					{
						// One task is started per destination that has no error yet. Each task
						// captures its own loop variable, so every task writes to its own
						// destination.
						foreach (CopyState FileCopyStateWithinLoop in m_FileCopyStates)
						{
							if (FileCopyStateWithinLoop.CopyError == null)
							{
								FileCopyStateWithinLoop.FIOItem.TraceLogId = m_JobDisplayId;
								if (cSPI.cSPILog.LogIsActive)
								{
									cSPI.cSPILog.InsertMsg(string.Format("Starting task for Write for FileBuf.SequenceNumber={0:n0}"
										, FileBuf.SequenceNumber));
								}
								Task<FileIOItem.WriteResult> FWTask = cSPI.StartNewTaskWithResult(() =>
								{
									cSPI.LogTaskId = this.m_JobDisplayId;
									return FileCopyStateWithinLoop.FIOItem.Write(FileBuf.Buffer
									, FileBuf.DataInBuffer
									, FileBuf.BlockType
									, FileBuf.SequenceNumber
									, FileBuf.HeaderBytesInBuffer
									, (FileBuf.BlockType & FileBuffer.sectDescFlags.IsWriteComplete) != 0
									, FileCopyStateWithinLoop.DestLimitBytesPerMS
									, FileCopyStateWithinLoop.DestMachineUpper
									);
								});
								Tasks.Add(FWTask);
								Outcomes.Add(FileCopyStateWithinLoop);
							}
						};
						// If every destination is already in error, there is nothing to write and
						// the call reports success.
						if(Tasks.Count == 0)
						{
							return true;
						}

						// All writes share one 60-second wait. A write still running afterwards is
						// recorded as a timeout error but is not stopped.
						var FileBufferTimeout = TimeSpan.FromSeconds(60);
						var AllFWTasks = Tasks.ToArray();
						Task.WaitAll(AllFWTasks, FileBufferTimeout);
						// A cancel during the wait returns failure without recording any write
						// results.
						if(CancelCopy)
						{
							return false;
						}
						for(int i=0; i < Tasks.Count; ++i)
						{
							var CurrentTask = Tasks[i];
							var FileCopyState = Outcomes[i];

							if (!CurrentTask.IsCompleted)
							{
								FileCopyState.CopyError = new SPIException(cSPI, null, 0,
									string.Format(SPI_Msg(5787), FileBufferTimeout.TotalSeconds, FileCopyState.FIOItem.FilePath), SPIBase.EventSeverity.Error, SPIBase.EventCategory.InternalError);
								Success = false;
							}
							else
							{
								var WriteResult = CurrentTask.Result;
								// BytesProcessed is overwritten for each destination, so each
								// destination's stats add its own byte count.
								FileBuf.BytesProcessed = WriteResult.NumBytesWritten;
								if (!WriteResult.Success)
								{
									if (WriteResult.MELRADEXEx != null)
									{
										FileCopyState.CopyError = WriteResult.MELRADEXEx;
									}

									else
									{
										FileCopyState.CopyError = new SPIException(cSPI, null, 0 - FileCopyState.FIOItem.LastError, string.Format("WriteToFile error={0} on path.", FileCopyState.FIOItem.LastError), SPIBase.EventSeverity.Error, SPIBase.EventCategory.FileIO);
									}
									Success = false;
								}
								else
								{
									FileCopyState.CopyError = WriteResult.MELRADEXEx;
									CopyStats cStats = FileCopyState.Stats;
									cStats.HashValue = FileCopyState.FIOItem.HashValue;
									cStats.BytesProcessedAllStreams = FileCopyState.FIOItem.AllStreamsSum;
									cStats.BytesProcessedDataStream = FileCopyState.FIOItem.DataStreamSum;
									cStats.BytesCopied = cStats.BytesCopied + FileBuf.BytesProcessed;
									if (cSPI.cSPILog.LogIsActive)
									{
										cSPI.cSPILog.InsertMsg(
											string.Format("FileCopyState.PathIdx={0:n0}, ", FileCopyState.PathIdx) + cStats.ToString());
									}
								}
							}
						}
					}
					return Success;
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				// Rethrown after logging so WriteToFile's catch marks every destination as failed.
				throw;
			}
			finally
			{
				Tasks = null;
			}
		}

		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// Releases everything the task owns, once. The worker is cancelled and awaited for up to
		/// 60 seconds unless Dispose runs on the worker itself, and pooled buffers go back to
		/// BufferManager.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					int EnterTicks = 0;
					int SaveBufferedLinesMax = 0;
					try
					{
						cSPI.LogTaskId = this.m_JobDisplayId;
						SaveBufferedLinesMax = cSPI.cSPILog.BufferedLinesMax;
						cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
						EnterTicks = cSPI.SPIEnter(this.ModuleName + ".Dispose");

						// Set first so the worker, EnqueueBuffer and the timer stop taking new
						// work before resources are freed.
						CancelCopy = true;

						if (m_LockedAltStreams)
						{
							s_LockAltStreamCopies.ReleaseMutex();
							m_LockedAltStreams = false;
						}
						if (m_MissingBlockTimer != null)
						{
							m_MissingBlockTimer.Enabled = false;
							m_MissingBlockTimer.Dispose();
							m_MissingBlockTimer = null;
						}

						if (m_WorkerTask != null)
						{
							// When called from the worker's own finally block, waiting would block
							// on itself, so the wait is skipped.
							if (!m_WorkerTask.IsCompleted && m_WorkerThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
							{
								try
								{
									if (m_BufferAvailable != null)
									{
										m_BufferAvailable.Set();
									}
									m_WorkerTask.Wait(TimeSpan.FromSeconds(60));
								}
								catch (Exception ex)
								{
									SPI_AssertErrAttach(ex);
								}
							}
							m_WorkerTask = null;
						}

						// Releases the FileIOItems that were looked up for this origin task.
						if (this.OriginFileTaskId != Guid.Empty)
						{
							FileIOItem.ReleaseFileIOForFileTaskId(this.OriginFileTaskId);
						}

						using (SPIReaderWriterWait.CreateWriteLock(m_LockBufferQueue))
						{
							m_BufferQueue.Clear();
						}
						if (m_BuffersOutOfSequence != null)
						{
							// Held out-of-order blocks give their pooled buffers back. Blocks
							// still on m_BufferQueue are only cleared from it.
							foreach (FileTaskRequest FTReq in m_BuffersOutOfSequence.Values)
							{
								byte[] OutOfSequenceBuffer = FTReq.Buffer.Buffer;
								BufferManager.ReleaseBuffer(ref OutOfSequenceBuffer);
								FTReq.Buffer.Buffer = OutOfSequenceBuffer;
							}
							m_BuffersOutOfSequence.Clear();
							m_BuffersOutOfSequence = null;
						}
						if (m_BufferAvailable != null)
						{
							m_BufferAvailable.Dispose();
							m_BufferAvailable = null;
						}
						if (m_LocalWriteBuffer != null)
						{
							byte[] LocalBuffer = m_LocalWriteBuffer.Buffer;
							BufferManager.ReleaseBuffer(ref LocalBuffer);
							m_LocalWriteBuffer.Buffer = LocalBuffer;
							m_LocalWriteBuffer = null;
						}
						if (m_FileCopyStates != null)
						{
							m_FileCopyStates.Clear();
							m_FileCopyStates = null;
						}

						// Undoes the constructor's increment and lets the service start copies it
						// had delayed.
						if (m_CountedAsBusyFileCopy)
						{
							FileIOGlobals.g_cFileIOService.NumActiveFileCopiesIncrement(-1);
							FileIOGlobals.g_cFileIOService.QueueDelayedFileCopies();
						}
						if (m_SymCrypto != null)
						{
							m_SymCrypto.Dispose();
							m_SymCrypto = null;
						}

						if (m_LockBufferQueue != null)
						{
							m_LockBufferQueue.Dispose();
							m_LockBufferQueue = null;
						}
						m_RequestComplete = null;
						_JobState = null;
						m_ClonedRequest = null;
					}
					catch (Exception ex)
					{
						SPI_AssertErrAttach(ex);
					}
					finally
					{
						cSPI.SPIExit(EnterTicks);
						cSPI.cSPILog.BufferedLinesMax = SaveBufferedLinesMax;
					}
				}

				// Marked disposed even when called without disposing, so later calls do nothing.
				disposedValue = true;
			}
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Reads the queue count under the read lock.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			using (SPIReaderWriterWait.CreateReadLock(this.m_LockBufferQueue))
			{
				sb.AppendFormat("CopyBlockTask JobDisplayId={0}, JobId={1}", JobState.JobDisplayId, JobState.JobId);
				sb.Append(Environment.NewLine);
				sb.AppendFormat("    OriginFileTaskId={0}", this.OriginFileTaskId);
				sb.AppendFormat(", m_BufferQueue.Count={0:n0}", m_BufferQueue.Count);
				return sb.ToString();
			}
		}

		/// <summary>
		/// Polls every 500 ms for up to 15 seconds until nothing is queued, held or being
		/// processed. It returns early on cancel and throws an SPIException when time runs out.
		/// </summary>
		public void WaitBeforeClose()
		{
			int EnterTicks = 0;
			try
			{
				EnterTicks = cSPI.SPIEnter(this.ModuleName + ".WaitBeforeClose");
				DateTime TimeoutTime = DateTime.UtcNow.AddSeconds(15);
				while(true)
				{
					if(DateTime.UtcNow >= TimeoutTime)
					{
						throw new SPIException(cSPI, null, 0, "Failed to complete file operations before file close. " );
					}
					if (this.CancelCopy)
					{
						return;
					}
					// The counts are read without taking m_LockBufferQueue. m_ProcessingRequest
					// covers a block taken off the queue but not yet finished.
					if (this.m_BufferQueue.Count == 0 && this.m_BuffersOutOfSequence.Count == 0 && !m_ProcessingRequest)
					{
						return;
					}
					Task.Delay(500).Wait();
				}
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				throw;
			}
			finally
			{
				cSPI.SPIExit(EnterTicks);
			}

		}

		/// <summary>
		/// Any change restarts the inactivity clock by refreshing LastActivityTime.
		/// </summary>
		public bool SkipInactivityCheck
		{
			get { return _SkipInactivityCheck; }
			set
			{
				if (value != _SkipInactivityCheck)
				{ 
					_SkipInactivityCheck = value;
					if (cSPI.cSPILog.LogIsActive)
					{
						cSPI.cSPILog.InsertMsg(ModuleName + string.Format(" SkipInactivityCheck={0}", value));
					}
					this.LastActivityTime = DateTime.UtcNow;
				}
			}
		}

		private bool _SkipInactivityCheck = false;

		/// <summary>
		/// Cancels the copy when the supplying agent reports no connection or no activity has been
		/// seen for too long. It holds m_LockBufferQueue so EnqueueBuffer cannot refresh the
		/// activity time during the check.
		/// </summary>
		public void InactivityCheck()
		{
			if (SkipInactivityCheck)
			{
				return;
			}
			string OriginalTaskId = cSPI.LogTaskId;
			try
			{
				using (SPIReaderWriterWait.CreateWriteLock(this.m_LockBufferQueue))
				{
					// The idle limit is 5 minutes, or 4 when blocks are waiting on the queue.
					TimeSpan TimeOut = TimeSpan.FromMinutes(5);
					if (m_BufferQueue.Count > 0)
					{
						TimeOut = TimeSpan.FromMinutes(4);
					}
					if (this.AgentSupplyingData != null)
					{
						bool ExpectingUdp = false;
						// With a SourceId set, the agent's callback connections are checked.
						// Otherwise its FileIOConnected state is checked. ExpectingUdp is true
						// when the check finds no connection.
						if(this.SourceId != Guid.Empty)
						{
							ExpectingUdp = !this.AgentSupplyingData.AnyCallbackConnectionsToAgent();
						}
						else
						{
							ExpectingUdp = !this.AgentSupplyingData.FileIOConnected;
						}

						if (ExpectingUdp)
						{
							cSPI.LogTaskId = m_JobDisplayId;
							if (cSPI.cSPILog.LogIsActive)
							{
								cSPI.cSPILog.InsertMsg(ModuleName + string.Format(".InactivityCheck Forcing close due to connection loss. " + Environment.NewLine
									+ "LastActivityTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}, BufferQueue.Count={1:n0}, m_BuffersOutOfSequence.Count={2:n0}, CancelCopy={3}, OriginFileTaskId={4}"
									, m_LastActivityTime.ToLocalTime(), m_BufferQueue.Count, m_BuffersOutOfSequence.Count, CancelCopy, OriginFileTaskId));
							}
							CancelCopy = true;
							m_BufferAvailable.Set();
							return;
						}
					}

					// Example: last activity 4m30s ago cancels when blocks are queued, but not
					// when the queue is empty.
					if (DateTime.UtcNow - m_LastActivityTime > TimeOut)
					{
						cSPI.LogTaskId = m_JobDisplayId;
						if (cSPI.cSPILog.LogIsActive)
						{
							cSPI.cSPILog.InsertMsg(ModuleName + string.Format(".InactivityCheck Forcing close due to inactivity. " + Environment.NewLine
								+ "LastActivityTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}, BufferQueue.Count={1:n0}, m_BuffersOutOfSequence.Count={2:n0}, CancelCopy={3}, OriginFileTaskId={4}"
								, m_LastActivityTime.ToLocalTime(), m_BufferQueue.Count, m_BuffersOutOfSequence.Count, CancelCopy, OriginFileTaskId));
						}
						CancelCopy = true;
						m_BufferAvailable.Set();
					}
				}
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
			}
			finally
			{
				cSPI.LogTaskId = OriginalTaskId;
			}
		}

		/// <summary>
		/// Throttle state: when the last resend was sent and which missing number it asked for.
		/// </summary>
		private DateTime m_LastResendRequestTime = SPIBase.DBDateZero;
		private int RequestBufferResend_m_LastSequenceRequested = 0;
		/// <summary>
		/// Asks the sender, through the service, to resend starting at
		/// m_LowestMissingSequenceNumber, or all blocks when ResendAll is set. The same number is
		/// not requested again within 3 seconds.
		/// </summary>
		private void RequestBufferResend(bool ResendAll)
		{
			try
			{
				var currentTime = DateTime.UtcNow;
				// Example: if block 8 was requested 1 second ago and 8 is still the lowest
				// missing, no request is sent. A different number, or a gap of 3 seconds or more,
				// sends a new one.
				if (RequestBufferResend_m_LastSequenceRequested == m_LowestMissingSequenceNumber && (m_LastResendRequestTime + TimeSpan.FromSeconds(3)) > currentTime )
				{
					return;
				}
				RequestBufferResend_m_LastSequenceRequested = m_LowestMissingSequenceNumber;

				// The clone kept by EnqueueBuffer is modified directly and reused for every
				// resend. It is the first out-of-order UDP request, the same point at which the
				// timer was started.
				var ResendRequest = m_ClonedRequest;
				ResendRequest.UseUdpTransport = false;
				ResendRequest.FileBuffers = null;
				ResendRequest.Buffer = new FileBuffer();
				ResendRequest.Buffer.BlockType = FileBuffer.sectDescFlags.ResendBlock;
				ResendRequest.Buffer.BlockOffset = 0;
				ResendRequest.Buffer.BytesProcessed = 0;
				ResendRequest.Buffer.SequenceNumber = m_LowestMissingSequenceNumber;
				if(ResendAll)
				{
					// ResendAllBlocks replaces ResendBlock rather than being combined with it.
					ResendRequest.Buffer.BlockType = FileBuffer.sectDescFlags.ResendAllBlocks;
				}
				ResendRequest.FileAction = FileTaskRequest.ActionRequests.BufferResendRequest;
				ResendRequest.ActionPaths = null;
				ResendRequest.TaskQueueTime = DateTime.UtcNow;
				ResendRequest.DestinationFileTaskId = ResendRequest.OriginFileTaskId;

				if (cSPI.cSPILog.LogIsActive)
				{
					cSPI.cSPILog.InsertMsg(
						string.Format("Requesting resend for Buffer. SequenceNumber={0:n0}, m_BufferQueue.Count={1:n0}, RequestId={2}, ParentRequestId={3}"
						, ResendRequest.Buffer.SequenceNumber, m_BufferQueue.Count, ResendRequest.RequestId.ToString(), ResendRequest.ParentRequestId.ToString()));
				}

				// Always sent through the service, even when a local file task is attached. A
				// failure is logged, and the resend still counts toward m_ResendsRequested.
				var ResendEx = FileIOGlobals.g_cFileIOService.FileTaskRequestComplete(ResendRequest);
				++m_ResendsRequested;
				if (ResendEx != null)
				{
					cSPI.cSPILog.InsertMsg(
						string.Format("Exception returned trying to request resend - {0}", ResendEx));
				}

				m_LastResendRequestTime = currentTime;
			}
			catch (Exception)
			{
				throw;
			}
		}
	
		private int m_ResendsRequested = 0;
		/// <summary>
		/// Timer handler. The check runs through cSPI.RunAsTask.
		/// </summary>
		private void m_MissingBlockTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			cSPI.RunAsTask(() =>
			{
				ProcessMissingBlockTimer_Elapsed(sender, e);
				return true;
			});
		}

		/// <summary>
		/// Decides under the lock whether a resend is needed, then sends it after releasing the
		/// lock. The timer is re-enabled on each path that keeps waiting or has sent a request.
		/// </summary>
		private void ProcessMissingBlockTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				bool ResendAll = false;
				using (SPIReaderWriterWait.CreateWriteLock(this.m_LockBufferQueue))
				{
					// Nothing is requested once the copy is cancelled.
					if (this.CancelCopy)
					{
						return;
					}
					// Both zero means no gap is known and no file is part-way through, for example
					// right after an end-of-file block.
					if(m_LowestMissingSequenceNumber == 0 && LastSequenceNumberQueued == 0)
					{
						return;
					}
					if (m_LowestMissingSequenceNumber == 0)
					{
						if (LastSequenceNumberQueued != 0)
						{
							// case when we last packet received is missing.
							if(LastActivityTime <= DateTime.UtcNow.AddMilliseconds(-200))  // allow for potential reordering, timer frequency, etc.
							{
								// No known gap, but blocks have been queued and nothing has
								// arrived for 200 ms. The block after the last one queued is
								// presumed lost and everything from it is requested again.
								// Example: with 12 last queued and 250 ms of silence, 13 becomes
								// missing with ResendAll.
								m_LowestMissingSequenceNumber = LastSequenceNumberQueued + 1;
								ResendAll = true;
							}
							else
							{
								// Activity within the last 200 ms means more blocks may still be
								// coming, so the timer keeps waiting.
								m_MissingBlockTimer.Enabled = true;
								return;
							}
						}
						else
						{
							// no data received at all. No need to queue request for all data.
							m_MissingBlockTimer.Enabled = true;
							return;
						}
					}
				}
				// Sent after the lock is released, so the service call never holds up
				// EnqueueBuffer.
				RequestBufferResend(ResendAll);
				m_MissingBlockTimer.Enabled = true;
			}
			catch (Exception ex)
			{
				SPI_AssertErrAttach(ex);
				return;
			}

		}

	}
}
