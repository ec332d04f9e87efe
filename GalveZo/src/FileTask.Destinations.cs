namespace GalveZo
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using static global::SPIBaseSource;

	#region FileTask Class
	// The class that does file I/O tasks ie its a file copier task
	// One per fileio tasker admin
	internal partial class FileTask : IDisposable
	{
		#region referenced dlls
		// mscorlib
		// LandaRia
		// JalmeDor
		// System
		// MELRADEXCryptoLib
		// MELRADEXComServiceSetLib
		// System.Core
		// MELRADEXStdBaseWLib
		// MELRADEXStdEnumLib
		// VelvaTec
		// MELRADEXCloudServices
		// Microsoft.SqlServer.SmoExtended
		// Azure.Core
		// System.ServiceModel
		// MELRADEXComServiceBaseLib
		// ZalveDorLib
		// MELRADEXComConfigLib
		// MELRADEXBrowseLib
		// MELRADEXSqlLib
		// Azure.Storage.Blobs
		// Rebex.Common
		// Rebex.Networking
		// DotNetZip
		// Rebex.Ftp
		// Rebex.Sftp
		// MELRADEXVssLibInterface
		// MELRADEXServiceBusLib
		// JalviLia
		// System.Data
		// System.Data.DataSetExtensions
		// protobuf-net
		#endregion referenced dlls

		#region Private CloseDestinations
		// Close all local and remote destinations
		private bool CloseDestinations(bool CloseSuccess, bool DeleteFiles)
		{
			int MELRADEXRtn = default;
			bool UploadError = default;
			bool CloseDestSuccess = default;

			List<Task<JalmeDor.FileTaskRequest>> WaitingTasks = new List<Task<JalmeDor.FileTaskRequest>>();

			try
			{
				MELRADEXRtn = cSPI.SPIEnter(ModuleName + ".CloseDestinations", LandaRia.SPIBase.EnterExitTraceLevels.Verbose);

				// The mutex is held until the finally block. That covers both sending the remote
				// close requests and reading their results, so the set of remote destinations
				// cannot change between the two loops.
				m_LockCopyDests.WaitOne();
				// Loop thru all remote destinations: Send CloseRequests and have them close or close+delete if bCloseSuccess is false
				foreach (JalmeDor.FileTaskRequest _FileTask in m_CopyRemoteDests.Values)
				{
					var RemoteRequest = _FileTask;
					if (CloseSuccess)
						RemoteRequest.FileAction = JalmeDor.FileTaskRequest.ActionRequests.CloseFile;
					else
						RemoteRequest.FileAction = JalmeDor.FileTaskRequest.ActionRequests.CloseDestDelete;
					// When DeleteFiles is set, the CloseWithDeleteSrc flag is added on top of the
					// close or close-and-delete action chosen above.
					if (DeleteFiles)
						RemoteRequest.Flags2 |= JalmeDor.FileTaskRequest.RequestFlags2.CloseWithDeleteSrc;
					// Clearing the buffers keeps file data out of the close request. The close
					// needs only the action and the paths.
					RemoteRequest.Buffer = null;
					RemoteRequest.FileBuffers = null;
					PrepDestinationRequest(RemoteRequest);
					// A fresh RequestId for each close keeps its reply separate from the earlier
					// copy requests that used this same request object.
					RemoteRequest.RequestId = System.Guid.NewGuid();
					m_RemoteRequestIsBusy = true;

					// Write to remote agent we want this file on the specified dest
					// Send it remote -- now in parallel
					string LocalLogTaskid = RemoteRequest.JobDisplayId;
					// Each remote close runs as its own long-running task, so slow remotes close
					// in parallel and do not take thread-pool threads. LogTaskId is set inside the
					// lambda because the task runs on another thread. The value is captured in a
					// local before the task starts.
					var theTask = cSPI.StartNewTaskWithResult(() =>
					{
						cSPI.LogTaskId = LocalLogTaskid;
						return FileIOGlobals.g_cFileIOService.SendRequestToRemotes(RemoteRequest, m_ParentSourceId, m_ParentSourceAgent, false);
					}, TaskCreationOptions.LongRunning);
					if (cSPI.cSPILog.LogIsActive)
						cSPI.cSPILog.InsertMsg($"Starting TaskId={theTask.Id} for SendRequestToRemotes for RequestId={RemoteRequest.RequestId}, FileAction={RemoteRequest.FileAction}");

					WaitingTasks.Add(theTask);
				}

				LandaRia.SPIBase.EventCategory evCat;
				if (m_CopyLocalDest != null)
				{
					foreach (var apath in from ap in m_CopyLocalDest.ActionPaths where ap != null select ap)
					{
						if (!apath.IsSourcePath)
						{
							if (apath.ActionResult == JalmeDor.ActionPath.ActionResults.Success)
							{
								FileIOItem ioItem;
								using (LandaRia.SPIReaderWriterWait.CreateReadLock(m_LockCopyLocalFileIOItems))
								{
									// If no FileIOItem is registered for the path, there is no
									// open file to close. The path is counted as a failure and
									// skipped.
									if (!m_CopyLocalFileIOItems.TryGetValue(apath.FileIOGuid, out ioItem))
									{
										// Not found
										if (cSPI.cSPILog.LogIsActive)
										cSPI.cSPILog.InsertMsg($"FileIOItem {apath.FileIOGuid} not found for path {FullPath(apath)}");
										CloseDestSuccess = true;
										continue;
									}
								}

								// Close the local destination file
								var theActionPath = apath;
								var bCloseSuccess = CloseSuccess;
								// The close uses a copy of CloseSuccess. When it is false,
								// CloseFile is asked to close and discard the destination. In that
								// case the path is not rewritten below, because only the
								// CloseSuccess branch updates the event category and copies the
								// result back.
								if (!CloseFile(ref ioItem, theActionPath, DeleteFiles, bCloseSuccess))
								{
									if (CloseSuccess)
									{
										switch (apath.ResultEx.EventCategory)
										{
											// A full-copy restart is not a failure of this close.
											// The loop moves on without marking the path failed or
											// setting CloseDestSuccess.
											case LandaRia.SPIBase.EventCategory.CopyRestartFullCopy:
												// continue processing
												continue;
											case LandaRia.SPIBase.EventCategory.CopyStartNextSourceIndex:
												// These error numbers are reported as an
												// exclusive-access violation rather than as a
												// destination-start failure, so the user does not
												// treat them as temporary and retry.
												if (cSPI.SPIErr_Number == -5 || cSPI.SPIErr_Number == -32 || cSPI.SPIErr_Number == -33)
												{
													// We want to return an Access denied or Access violation to the user so they recognize and don't treat as a temporary error to try again
													apath.ResultEx.EventCategory = LandaRia.SPIBase.EventCategory.CopyFailExclusiveAccessViolation;
													apath.ResultEx.AddMessagePrefix(cSPI.SPIErr_Description + Environment.NewLine + "Failed to complete the file copy because the destination file appears to be open in another process or is locked. ");
												}
												else
												{
													apath.ResultEx.AddMessagePrefix(SPI_Msg(486, m_TaskRequest.FullPath(apath.IdxPath))); // Copy failed because the destination file is invalid or corrupt
												}

												if (cSPI.SPIErr_Number == -183)
												{
													// For short temporary names this error is allowed.
													// For example, in "ABCDEF~1.TMP" (12 characters) the
													// character at index 6 is '~'. The break leaves
													// ActionResult unchanged, but the path is still
													// copied back and still counts as a failure below.
													if (m_TaskRequest.PrimaryFileName?.Length <= 12)
													{
														if (m_TaskRequest.PrimaryFileName?.Length >= 8 && m_TaskRequest.PrimaryFileName.Substring(6, 1) == "~")
															// This is a temporary file that may have been deleted so no references left, this is OK
															break; // Keep moving
													}
												}

												apath.ActionResult = JalmeDor.ActionPath.ActionResults.Failure;
												break;
											case LandaRia.SPIBase.EventCategory.CopyFailDiskSpace:
											case LandaRia.SPIBase.EventCategory.CopyFailLongPathNoDir:
												apath.ResultEx.AddMessagePrefix(SPI_Msg(515));
												break;
											case LandaRia.SPIBase.EventCategory.CopyFailFileData:
												apath.ResultEx.AddMessagePrefix(SPI_Msg(456));
												break;

											case LandaRia.SPIBase.EventCategory.CopyFailDiskQuota:
												apath.ResultEx.AddMessagePrefix(SPI_Msg(3480));
												break;
											default:
												apath.ResultEx.EventCategory = LandaRia.SPIBase.EventCategory.CopyFailFinalizeDest;
												apath.ResultEx.AddMessagePrefix(SPI_Msg(431)); // Copy failed in finalization. 
												break;
										}
										// A clone is stored so that later changes to apath do not
										// change the entry in the task request.
										m_TaskRequest.ActionPaths[apath.IdxPath] = apath.Clone();
									}

									CloseDestSuccess = true;
								}
								else
								{
									// Set success - If the ActionPaths not failed then replace in case its adjusted values, IdxPath, Size and Tlw
									if (CloseSuccess)
									{
										// The local close passes back its stats through the task
										// request entry, not through apath. The stats are taken
										// from that entry before the file count is incremented.
										apath.CopyStats = m_TaskRequest.ActionPaths[apath.IdxPath].CopyStats; // Copy local always passes back its stats and does not keep them in the ActionPath item
										apath.CopyStats.NumFiles++; // Increment count of files closed
									}
									// If the task request entry already carries an error, it is
									// kept. The close error is added as an extra event on that
									// entry instead of replacing it.
									if (m_TaskRequest.ActionPaths[apath.IdxPath].ResultEx != null)
									{
										if (apath.ResultEx != null)
										{
											// Need to create event which we wouldn't normally send
											evCat = apath.ResultEx.EventCategory;
											CreatePathEvent(m_TaskRequest.ActionPaths[apath.IdxPath], apath.ResultEx.EventSeverity, evCat, "", apath.ResultEx, int.MinValue);
										}
									}
									else if (m_TaskRequest.ActionPaths[apath.IdxPath].ActionResult == JalmeDor.ActionPath.ActionResults.Success && apath.ActionResult != JalmeDor.ActionPath.ActionResults.Success)
									{
										m_TaskRequest.ActionPaths[apath.IdxPath] = apath.Clone();
										apath.ResultEx = null;
									}
									else if (apath.ActionResult == JalmeDor.ActionPath.ActionResults.Success && m_TaskRequest.ActionPaths[apath.IdxPath].ActionResult == JalmeDor.ActionPath.ActionResults.Success)
									{
										m_TaskRequest.ActionPaths[apath.IdxPath] = apath.Clone(); // We need to get things like the CopyStats back from the close task
									}
								}
							}
						}
					}
				}   // If _CopyLocalDest != Nothing

				if (WaitingTasks.Count > 0)
				{
					// Let's wait for all tasks to report
					var timeout = TimeSpan.FromMinutes(5);
					var allTasks = WaitingTasks.ToArray();
					// WaitAll returns after five minutes even if some tasks are still running.
					// Those unfinished tasks are not cancelled; they are handled in the loop below
					// as timeouts.
					Task.WaitAll(allTasks, timeout);
					int i = -1;
					foreach (var task in WaitingTasks)
					{
						i++;
						// The index pairs each task with a remote destination. This relies on
						// m_CopyRemoteDests.Values listing entries in the same order as when the
						// tasks were queued, and on no entry being added or removed while
						// m_LockCopyDests is held.
						var remDest = m_CopyRemoteDests.Values.ElementAt(i);

						// A task that has not finished has no result to read. Every destination
						// path that was still Success is marked SendingFailed with a timeout
						// event. Reading task.Result here would block past the timeout.
						if (!task.IsCompleted)
						{
							foreach (var apath in from ap in remDest.ActionPaths where ap != null select ap)
							{
								if (!apath.IsSourcePath)
								{
									if (apath.ActionResult == JalmeDor.ActionPath.ActionResults.Success)
									{
										CreatePathEvent(apath, LandaRia.SPIBase.EventSeverity.Error, LandaRia.SPIBase.EventCategory.CopyFailFinalizeDestTimeout, string.Format(SPI_Msg(5818), timeout.TotalMinutes, apath.ComServerName), null);
										apath.ActionResult = JalmeDor.ActionPath.ActionResults.SendingFailed;
										m_TaskRequest.ActionPaths[apath.IdxPath] = apath.Clone();
										CloseDestSuccess = true;
									}
								}
							}

							continue;
						}

						var taskResult = task.Result;
						remDest.ex = taskResult.ex;

						// Results are read from the task's returned request, not from remDest.
						// Only ex is copied back to remDest.
						foreach (var apath in from ap in taskResult.ActionPaths where ap != null select ap)
						{
							// Copy the status and results back to the real action path
							if (apath.ActionResult != JalmeDor.ActionPath.ActionResults.Pending)
							{
								// a corresponding FileTaskRequest is sent to all destinations even when it fails or no apaths specified
								if (!apath.IsSourcePath)
								{
									// A remote path that reports success but carries an exception,
									// on the path or on the whole request, is downgraded to
									// Exception. The path's own exception takes priority.
									if (apath.ActionResult == JalmeDor.ActionPath.ActionResults.Success || apath.ActionResult == JalmeDor.ActionPath.ActionResults.SendingDone)
									{
										if (apath.ResultEx != null || taskResult.ex != null)
										{
											apath.ActionResult = JalmeDor.ActionPath.ActionResults.Exception;
											if (apath.ResultEx == null)
												apath.ResultEx = taskResult.ex;
										}
									}

									// SendingDone from the remote is treated as a final Success
									// once no exception is attached.
									if (apath.ActionResult == JalmeDor.ActionPath.ActionResults.SendingDone)
									{
										apath.ActionResult = JalmeDor.ActionPath.ActionResults.Success;
									}
									else if (apath.ActionResult == JalmeDor.ActionPath.ActionResults.Exception)
									{
										if (apath.ResultEx == null && taskResult.ex != null)
										{
											apath.ResultEx = taskResult.ex;
										}
										CloseDestSuccess = true;
									}

									if (CloseSuccess)
									{
										apath.CopyStats = m_TaskRequest.ActionPaths[apath.IdxPath].CopyStats; // Copy local always passes back its stats and does not keep them in the ActionPath item
									}

									if (m_TaskRequest.ActionPaths[apath.IdxPath].ResultEx != null)
									{
										if (apath.ResultEx != null)
										{
											// Need to create event which we wouldn't normally send
											evCat = apath.ResultEx.EventCategory;
											CreatePathEvent(m_TaskRequest.ActionPaths[apath.IdxPath], apath.ResultEx.EventSeverity, evCat, "",
												apath.ResultEx, int.MinValue);
										}
									}
									else if (m_TaskRequest.ActionPaths[apath.IdxPath].ActionResult == JalmeDor.ActionPath.ActionResults.Success && apath.ActionResult != JalmeDor.ActionPath.ActionResults.Success)
									{
										m_TaskRequest.ActionPaths[apath.IdxPath] = apath.Clone();
										apath.ResultEx = null; // We have this copied into the event so clear the old reference
									}
								}
							}
						}
					}
				}

				// The return value is true only when no path set CloseDestSuccess, meaning no
				// failure or timeout was recorded. It is false as soon as any one did.
				UploadError = !CloseDestSuccess;
			}
			catch (Exception e)
			{
				CreateTaskException(e);
				CloseDestSuccess = true;
				// CreateTaskException has already reported the error, so the caught exception
				// makes the method return false without any per-path event.
				UploadError = false; // We already reported the error
			}
			finally
			{
				// The busy flag and the mutex are released on every exit, including after an
				// exception.
				m_RemoteRequestIsBusy = false;
				cSPI.SPIExit(MELRADEXRtn);
				m_LockCopyDests.ReleaseMutex();
			}

			return UploadError;
		}
		#endregion

		#region Private OpenDestination

		// Open a local dest
		private bool OpenDestination(JalmeDor.ActionPath ActnPath, IntPtr SourceHandle, Guid OriginFileTaskId)
		{
			bool _OpenDestination = false;
			int MELRADEXRtn = default;
			bool DestPathChangeNeeded = default;
			bool ExceptionOccurred = default;
			VelvaTec.MELRADEXPathInfo oDestPath = null;
			JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags DestFileFlags = 0;
			FileIOItem ioItem = null;

			_OpenDestination = false;
			try
			{
				cSPI.LogTaskId = m_TaskRequest.JobDisplayId;
				MELRADEXRtn = cSPI.SPIEnter($"{ModuleName}.OpenDestination", LandaRia.SPIBase.EnterExitTraceLevels.Verbose);
				// An archived path writes to a versioned name instead of the live file name.
				if ((ActnPath.Flags & JalmeDor.ActionPath.ActionPathFlags.IsArchived) != 0)
				{
					// Set the destination path to the archive version ie filename.ext_1 or filename.ext_1_1 or filename.ext_2_1
					if (ActnPath.StorageType == (int)SPIStdEnumLib.MFTEnums.StorageTypes.File)
					{
						// Make folders
						if (!MakeNestedDirs(ActnPath, ref DestPathChangeNeeded, ref ExceptionOccurred, null))
						{
							CreatePathEvent(ActnPath, LandaRia.SPIBase.EventSeverity.Warning, LandaRia.SPIBase.EventCategory.CopyFailDestMakeDir,
								string.Format(SPI_Msg(4975), FullPath(ActnPath)), null);
						}
						if ((ActnPath.Flags & JalmeDor.ActionPath.ActionPathFlags.IsTruncated) == 0)
						{
							var archiveVer = ActnPath.ArchiveVersion;
							// MFT mode builds archive names with the Record internal type.
							// Otherwise MetaData is used. The same choice is repeated wherever an
							// archive name is built.
							var archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.MetaData;
							if (cSPI.IsMFT)
							{
								archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.Record;
							}
							var fullPathName = FullPath(ActnPath);
							var archInternalType = archVerInternalType;
							oDestPath = new VelvaTec.MELRADEXPathInfo(ArchiveBuildUniqueName(ActnPath, fullPathName, archInternalType, ref archiveVer),
								false, false, ActnPath.RootPath.Length, false);
							ActnPath.ArchiveVersion = archiveVer;
							// IsTruncated marks that the unique archive version has already been
							// worked out. On a later call the stored ArchiveVersion is used by
							// ArchiveBuildName, and the unique-name search is not run again.
							ActnPath.Flags |= JalmeDor.ActionPath.ActionPathFlags.IsTruncated; // Only calculate this once, every other iteration will have the archive version already
						}
						else
						{
							SPIStdEnumLib.SPIEnums.ArchInternalTypes archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.MetaData;
							if (cSPI.IsMFT)
							{
								archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.Record;
							}
							oDestPath = new VelvaTec.MELRADEXPathInfo(ArchiveBuildName(FullPath(ActnPath), ActnPath.ArchiveVersion,
								archVerInternalType), false, false, ActnPath.RootPath.Length, false);
						}
					}
					else
					{
						// Not supporting truncated archives for LF. for LF the entire path is the archived name, we just respect the archive version so we don't overwrite something already archived and not yet expired
						VelvaTec.MELRADEXPathInfo oArchivePath = null; // We create it from the org name, but we'll re-use it due to the expensive GetFileCreateDates call
						if ((ActnPath.Flags & JalmeDor.ActionPath.ActionPathFlags.IsTruncated) == 0)
						{
							SPIStdEnumLib.SPIEnums.ArchInternalTypes archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.MetaData;
							if (cSPI.IsMFT)
							{
								archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.Record;
							}
							var archiveVer = ActnPath.ArchiveVersion;
							var fullPathName = FullPath(ActnPath);
							var archInternalType = archVerInternalType;
							oArchivePath = new VelvaTec.MELRADEXPathInfo(ArchiveBuildUniqueName(ActnPath, fullPathName, archInternalType, ref archiveVer),
								false, false, ActnPath.RootPath.Length, false);
							ActnPath.ArchiveVersion = archiveVer;
							ActnPath.Flags |= JalmeDor.ActionPath.ActionPathFlags.IsTruncated; // Only calculate this once, every other iteration will have the archive version already
						}

						if (cSPI.IsMFT)
						{
							if (oArchivePath == null)
								oDestPath = new VelvaTec.MELRADEXPathInfo(ArchiveBuildName(FullPath(ActnPath), ActnPath.ArchiveVersion, SPIStdEnumLib.SPIEnums.ArchInternalTypes.Record), false, false, ActnPath.RootPath.Length, false);
							else
								oDestPath = oArchivePath; // With MFT the destination name is calculated differently
						}
						else
						{
							// Support Archiving of Delta files
							oDestPath = new VelvaTec.MELRADEXPathInfo(FullPath(ActnPath), false, false, ActnPath.RootPath.Length, false);
						}
					}
				}
				else
				{
					// Use the path as-is
					oDestPath = new VelvaTec.MELRADEXPathInfo(FullPath(ActnPath), false, false, ActnPath.RootPath.Length, false);
				}

				DestFileFlags = ActnPath.OpenFlags;
				DestFileFlags |= JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_ReadWrite_Open;
				var dwOpenFileDisposition = SPIStdEnumLib.SPIEnums.CreationFlags.CreateAlways;
				if ((DestFileFlags & JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_Block_Read) == 0)
				{
					// Overwrite keeps owner, auditing and security
					DestFileFlags |= JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_Overwrite; // If file exists, open it in overwrite mode
					                                                                                             // FILE_FLAG_BACKUP_SEMANTICS is needed to not sent the seclabel on the temp file prior to overwriting
					dwOpenFileDisposition = SPIStdEnumLib.SPIEnums.CreationFlags.OpenAlways; // Create_Always cannot be used with FILE_FLAG_BACKUP_SEMANTICS
				}
				else
				{
					dwOpenFileDisposition = SPIStdEnumLib.SPIEnums.CreationFlags.OpenAlways;
					// Block reads need the source path's open flags on the destination create.
					// SourcePathIdx is used without a range check here.
					DestFileFlags |= m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx].OpenFlags; // Carry the source path's open flags to the file create task
				}
				// BackupSemantics is always added and ReadOnly is always cleared, whatever
				// NewIOAttributes requested, so the destination can be written.
				var dwFlagsAndAttributes = ((SPIStdEnumLib.SPIEnums.FileFlags)ActnPath.SuperOpenParams.NewIOAttributes | SPIStdEnumLib.SPIEnums.FileFlags.BackupSemantics) & ~SPIStdEnumLib.SPIEnums.FileFlags.ReadOnly; // backup semantics flag - required to not have security descriptor sent to dest, read-only is cleared
				var DeltaDestFileName = "";
				// An archived delta copy is based on the prior archive version, so the delta
				// source name uses ArchiveVersionPrior rather than the current version.
				if ((ActnPath.Flags & JalmeDor.ActionPath.ActionPathFlags.IsArchived) != 0 && (DestFileFlags & JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_Delta_CreateIfNoSource) != 0)
				{
					DestFileFlags |= JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta;
					SPIStdEnumLib.SPIEnums.ArchInternalTypes archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.MetaData;
					if (cSPI.IsMFT)
					{
						archVerInternalType = SPIStdEnumLib.SPIEnums.ArchInternalTypes.Record;
					}
					DeltaDestFileName = ArchiveBuildName(FullPath(ActnPath), ActnPath.ArchiveVersionPrior, archVerInternalType);
				}
				else if (!string.IsNullOrEmpty(ActnPath.SQLSeedFileName))
				{
					// Used when deltas only to a SQL Hybrid seed device, 
					DestFileFlags |= JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta;
					// The seed file name is made by plain concatenation, so RootPath and Subfolder
					// must already end in separators.
					DeltaDestFileName = ActnPath.RootPath + m_TaskRequest.Subfolder + ActnPath.SQLSeedFileName;
				}

				ioItem = FileIOItem.CreateFileIOItem(JobState, OriginFileTaskId, DataBlockSize, ThreadPoolClass);
				ioItem.TraceLogId = m_TaskRequest.JobDisplayId;
				var dwDesiredAccess = SPIStdEnumLib.SPIEnums.AccessFlags.GenericWrite;
				var dwShareMode = SPIStdEnumLib.SPIEnums.ShareFlags.ShareNone; // Other readers while we have a lock will be denied
				// Block file I/O needs read access, and it allows other readers. Otherwise the
				// destination is opened write-only and is not shared.
				if ((ActnPath.OpenFlags & JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_Block_Read) != 0)
				{
					// We need read access to do block file I/O
					dwDesiredAccess = SPIStdEnumLib.SPIEnums.AccessFlags.GenericRead;
					dwShareMode = SPIStdEnumLib.SPIEnums.ShareFlags.FileShareRead;
				}

				var MFTSourceFileId = 0L;
				var MFTSourceInstanceId = 0L;
				var MFTDestFileId = 0L;
				// MFT ids are passed only when SourcePathIdx points to a non-null entry inside the
				// array. Otherwise all three stay 0.
				if (cSPI.IsMFT && m_TaskRequest.SourcePathIdx >= 0 && m_TaskRequest.SourcePathIdx <= m_TaskRequest.ActionPaths.GetUpperBound(0) && m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx] != null)
				{
					MFTSourceFileId = m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx].FileId;
					MFTSourceInstanceId = m_TaskRequest.ActionPaths[m_TaskRequest.SourcePathIdx].InstanceId;
					MFTDestFileId = ActnPath.FileId;
				}

				// Make sure we release the lock if we happen to already be holding a lock of this lockname for this destination path
				MELRADEXServiceBusLib.MELRADEXJrnlBus.ReleaseDestinationFileLock(FullPath(ActnPath).ToUpperInvariant());

				// Create the file so we can copy into it
				bool LoopAgain; // Set this whenever we want to go around once more
				// The loop runs at most twice. A second pass happens only when the first open used
				// a template handle and failed. The retry sends IntPtr.Zero.
				do
				{
					LoopAgain = false;
					SPIStdBaseWLib.SPIBaseW.HighResTimer();
					var FileRecoverLastWriteTime = ActnPath.FileRecoveryLastWriteTime;
					var FileRecoverSize = ActnPath.FileRecoverySize;
					var NumStreams = 0;
					var HasNonDataStreams = false;
					var EAStreams = false;
					long TotalDataBytes = 0;

					// Open the destination file to write into it
					if (!OpenFile(ioItem, ActnPath, oDestPath, dwDesiredAccess, SourceHandle, ref FileRecoverLastWriteTime,
						dwShareMode, dwOpenFileDisposition, dwFlagsAndAttributes, ref DestFileFlags, DeltaDestFileName,
						ref FileRecoverSize, ref NumStreams, ref HasNonDataStreams, ref EAStreams, ref TotalDataBytes, MFTSourceFileId,
						MFTSourceInstanceId, MFTDestFileId))
					{
						// Recovery size and last-write time are written back to the path whether
						// the open fails or succeeds, so a later retry can resume from them.
						ActnPath.FileRecoverySize = FileRecoverSize;
						ActnPath.FileRecoveryLastWriteTime = FileRecoverLastWriteTime;
						if (SourceHandle != System.IntPtr.Zero)
						{
							// Try once more without the template handle
							SourceHandle = System.IntPtr.Zero;
							LoopAgain = true;
							continue;
						}
						else if ((DestFileFlags & JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_Create_Only) != 0)
						{
							CreatePathEvent(ActnPath, LandaRia.SPIBase.EventSeverity.Alert, LandaRia.SPIBase.EventCategory.CopyRestartFullCopy,
								SPI_Msg(4996), null);
							// Create-only failed because data already exists. Conflict lets the
							// remaining data still be sent while the path is skipped.
							ActnPath.ActionResult = JalmeDor.ActionPath.ActionResults.Conflict; // Cannot set to 2 since there is already data on this bk, we have to summarize and say conflict so driver still sends remaining data
							return _OpenDestination;
						}
						else if ((DestFileFlags & JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.MELRADEX_File_Dedupe_Restore) != 0)
						{
							// The block file exists, which it just shouldn't; warn the user and return
							var fileUtils = new VelvaTec.MELRADEXPathInfo(FullPath(ActnPath), false, false, 0, false);
							var Msg2 = "The file was added after this copy a copy action was queued. ";
							// A 12-character name containing '~' gets the last error text added to
							// the message, and its ActionResult is left unchanged. Any other name
							// is marked Conflict.
							if (fileUtils.FileNameAndExt.Contains("~") && fileUtils.FileNameAndExt.Length == 12)
							{
								Msg2 += SPI_Msg(470, cSPI.SPIErr_Description);
							}
							CreatePathEvent(ActnPath, LandaRia.SPIBase.EventSeverity.Alert, LandaRia.SPIBase.EventCategory.RevertPrevExists, Msg2, null);
							if (!fileUtils.FileNameAndExt.Contains("~") || fileUtils.FileNameAndExt.Length != 12)
							{
								ActnPath.ActionResult = JalmeDor.ActionPath.ActionResults.Conflict; // Don't let them get into the database, skip this path
							}
							return _OpenDestination;
						}
						else
						{
							var ExMsg = SPI_Msg(2465);
							InvalidateFileCopy(ActnPath, ExMsg);
							return _OpenDestination;
						}
					}
					else
					{
						ActnPath.FileRecoverySize = FileRecoverSize;
						ActnPath.FileRecoveryLastWriteTime = FileRecoverLastWriteTime;
					}
				}
				while (LoopAgain);

				// Return the updated flags to the caller to return to caller of send
				ActnPath.OpenFlags = DestFileFlags;
				_OpenDestination = true;
			}
			catch (Exception e)
			{
				CreatePathEvent(ActnPath, LandaRia.SPIBase.EventSeverity.Alert, LandaRia.SPIBase.EventCategory.ExceptionInCatchBlock, "", e, int.MinValue);
			}
			finally
			{
				// Remember the path info we used so we can use for deletes, verifies and other requests -- preserve SQL prefix name if it exists
				//Second check is for when FileIOItem is nothing
				using (LandaRia.SPIReaderWriterWait.CreateWriteLock(m_LockCopyLocalFileIOItems))
				{
					// The FileIOItem is registered only after a successful open, under the write
					// lock. CloseDestinations later finds it by FileIOGuid. On failure the item is
					// disposed instead, so no open file stays untracked.
					if (_OpenDestination)
					{
						ActnPath.FileIOGuid = ioItem.FileIOGuid;
						m_TaskRequest.ActionPaths[ActnPath.IdxPath].FileIOGuid = ioItem.FileIOGuid;
						m_CopyLocalFileIOItems.Add(ioItem.FileIOGuid, ioItem);
					}
				}

				if (!_OpenDestination && ioItem != null)
				{
					FileIOItem.DisposeFileIOClass(ref ioItem);
				}

				cSPI.SPIExit(MELRADEXRtn);
			}
			return _OpenDestination;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// The shorter overloads fill in defaults and forward to the full overload. TotalDataBytes
		/// and EAStreams go to discarded locals, and the MFT ids are 0 when not given.
		/// </summary>
		private bool OpenFile(FileIOItem FileIO, JalmeDor.ActionPath ActionPath, VelvaTec.MELRADEXPathInfo DestFilePath, SPIStdEnumLib.SPIEnums.AccessFlags dwDesiredAccess, IntPtr hTemplate, ref DateTime FileLastWriteTime, SPIStdEnumLib.SPIEnums.ShareFlags dwShareMode, SPIStdEnumLib.SPIEnums.CreationFlags dwCreationDisposition, SPIStdEnumLib.SPIEnums.FileFlags dwFlagsAndAttributes, ref JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags Flags, string DeltaFileName, ref long FileRecoverSize, ref int NumStreams, ref bool HasNonDataStreams)
		{
			var EAStreams = false;
			var TotalDataBytes = default(long);
			return OpenFile(FileIO, ActionPath, DestFilePath, dwDesiredAccess, hTemplate, ref FileLastWriteTime, dwShareMode, dwCreationDisposition, dwFlagsAndAttributes, ref Flags, DeltaFileName, ref FileRecoverSize, ref NumStreams, ref HasNonDataStreams, ref EAStreams, ref TotalDataBytes, 0, 0, 0);
		}

		private bool OpenFile(FileIOItem FileIO, JalmeDor.ActionPath ActionPath, VelvaTec.MELRADEXPathInfo DestFilePath, SPIStdEnumLib.SPIEnums.AccessFlags dwDesiredAccess, IntPtr hTemplate, ref DateTime FileLastWriteTime, SPIStdEnumLib.SPIEnums.ShareFlags dwShareMode, SPIStdEnumLib.SPIEnums.CreationFlags dwCreationDisposition, SPIStdEnumLib.SPIEnums.FileFlags dwFlagsAndAttributes, ref JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags Flags, string DeltaFileName, ref long FileRecoverSize, ref int NumStreams, ref bool HasNonDataStreams, ref bool EAStreams)
		{
			var TotalDataBytes = default(long);
			return OpenFile(FileIO, ActionPath, DestFilePath, dwDesiredAccess, hTemplate, ref FileLastWriteTime, dwShareMode, dwCreationDisposition, dwFlagsAndAttributes, ref Flags, DeltaFileName, ref FileRecoverSize, ref NumStreams, ref HasNonDataStreams, ref EAStreams, ref TotalDataBytes, 0, 0, 0);
		}

		private bool OpenFile(FileIOItem FileIO, JalmeDor.ActionPath ActionPath, VelvaTec.MELRADEXPathInfo DestFilePath, SPIStdEnumLib.SPIEnums.AccessFlags dwDesiredAccess, IntPtr hTemplate, ref DateTime FileLastWriteTime, SPIStdEnumLib.SPIEnums.ShareFlags dwShareMode, SPIStdEnumLib.SPIEnums.CreationFlags dwCreationDisposition, SPIStdEnumLib.SPIEnums.FileFlags dwFlagsAndAttributes, ref JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags Flags, string DeltaFileName, ref long FileRecoverSize, ref int NumStreams, ref bool HasNonDataStreams, ref bool EAStreams, ref long TotalDataBytes)
		{
			return OpenFile(FileIO, ActionPath, DestFilePath, dwDesiredAccess, hTemplate, ref FileLastWriteTime, dwShareMode, dwCreationDisposition, dwFlagsAndAttributes, ref Flags, DeltaFileName, ref FileRecoverSize, ref NumStreams, ref HasNonDataStreams, ref EAStreams, ref TotalDataBytes, 0, 0, 0);
		}

		private bool OpenFile(FileIOItem FileIO, JalmeDor.ActionPath ActionPath, VelvaTec.MELRADEXPathInfo DestFilePath, SPIStdEnumLib.SPIEnums.AccessFlags dwDesiredAccess, IntPtr hTemplate, ref DateTime FileLastWriteTime, SPIStdEnumLib.SPIEnums.ShareFlags dwShareMode, SPIStdEnumLib.SPIEnums.CreationFlags dwCreationDisposition, SPIStdEnumLib.SPIEnums.FileFlags dwFlagsAndAttributes, ref JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags Flags, string DeltaFileName, ref long FileRecoverSize, ref int NumStreams, ref bool HasNonDataStreams, ref bool EAStreams, ref long TotalDataBytes, long MFTSourceFileId)
		{
			return OpenFile(FileIO, ActionPath, DestFilePath, dwDesiredAccess, hTemplate, ref FileLastWriteTime, dwShareMode, dwCreationDisposition, dwFlagsAndAttributes, ref Flags, DeltaFileName, ref FileRecoverSize, ref NumStreams, ref HasNonDataStreams, ref EAStreams, ref TotalDataBytes, MFTSourceFileId, 0, 0);
		}

		private bool OpenFile(FileIOItem FileIO, JalmeDor.ActionPath ActionPath, VelvaTec.MELRADEXPathInfo DestFilePath, SPIStdEnumLib.SPIEnums.AccessFlags dwDesiredAccess, IntPtr hTemplate, ref DateTime FileLastWriteTime, SPIStdEnumLib.SPIEnums.ShareFlags dwShareMode, SPIStdEnumLib.SPIEnums.CreationFlags dwCreationDisposition, SPIStdEnumLib.SPIEnums.FileFlags dwFlagsAndAttributes, ref JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags Flags, string DeltaFileName, ref long FileRecoverSize, ref int NumStreams, ref bool HasNonDataStreams, ref bool EAStreams, ref long TotalDataBytes, long MFTSourceFileId, long MFTSourceInstanceId)
		{
			return OpenFile(FileIO, ActionPath, DestFilePath, dwDesiredAccess, hTemplate, ref FileLastWriteTime, dwShareMode, dwCreationDisposition, dwFlagsAndAttributes, ref Flags, DeltaFileName, ref FileRecoverSize, ref NumStreams, ref HasNonDataStreams, ref EAStreams, ref TotalDataBytes, MFTSourceFileId, MFTSourceInstanceId, 0);
		}
		#endregion


	}
	#endregion

}
