/*
 * Closes, deletes and renames files for one file I/O object, and sets NTFS compression on an open
 * file through DeviceIoControl. Each method wraps its work in cSPI.SPIEnter and SPIExit, so every
 * exit is paired with its entry in the trace. CloseFile tears down whichever backend is open: an
 * EFS-format stream, a plain handle with deltas, FTP, or an S3 upload. When backup writes are in
 * use it writes the saved security stream last, and it can then call DeleteFile on the output.
 * RenameFile may move the old target to a backup folder or remove it through DeleteFile before
 * retrying the move, carrying file times across and reading a file ID. CloseFile, DeleteFile and
 * RenameFile clear the shared m_LastError on entry and leave the Win32 error there for the caller
 * after a false return; exceptions are recorded and rethrown unless disposedValue is set, when
 * they are swallowed and the method falls through to its final return.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using static SPIStdEnumLib.SPIEnums;
using JalmeDor;
using VelvaTec;
using MELRADEXServiceBusLib;
using static LandaRia.SPIBase;
using static SPIStdEnumLib.WinAPIs;
using FileAttributes = System.IO.FileAttributes;

namespace GalveZo
{
    using static SPIBaseSource;

    /// <summary>
    /// Class to encapsulate file i/o activities
    /// </summary>
    internal partial class FileIOItem : IDisposable
    {
        /// <summary>
        /// Close file worker for File IO object
        /// </summary>
        /// <param name="CopyStats"></param>
        /// <param name="DeleteFile"></param>
        /// <param name="ActnPath"></param>
        /// <returns>Operation success or failure</returns>
        public bool CloseFile(JalmeDor.CopyStats CopyStats, bool DeleteFile = false, JalmeDor.ActionPath ActnPath = null!)
        {
            // result receives SPIEnter's return value and is passed to SPIExit in the finally
            // block, so every exit, early returns included, is paired with the entry.
            int result = 0;
            // The log's buffered-line limit is saved here, set to the service bus default for the
            // duration of the close, and restored as the very last step of the finally block.
            int oldBufferMaxSize = cSPI.cSPILog.BufferedLinesMax;
            // Set just before the throttle is entered, so the finally block releases
            // s_LimitOpenCloses and decrements the counter only for calls that reached it; the
            // early EFS, handle and FTP returns leave it false.
            bool closeActivityWaitIncrement = false;

            try
            {
                cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
                result = cSPI.SPIEnter(ModuleName + "." + nameof(CloseFile));
                m_LastError = 0;

                // Allow close on valid FileStream
                if (m_IsEFSFileFormat)
                {
                    // In EFS format the FileStream is the open object, so with no stream there is
                    // nothing to close and the call reports success.
                    if (m_FileStream == null)
                    {
                        return true;
                    }
                }
                else
                {
                    // Stop deltas
                    if (m_MELRADEXDelta != null)
                    {
                        // Deltas are stopped before the handle check, so they are released even
                        // when the handle is already gone.
                        m_MELRADEXDelta.Dispose();
                        m_MELRADEXDelta = null;
                    }

                    // A null, invalid or closed handle means the file is not open, and the close
                    // is treated as a successful no-op.
                    if (m_FileHandle == null || m_FileHandle.IsInvalid || m_FileHandle.IsClosed)
                    {
                        return true;
                    }
                }

                // FTP closes are handed entirely to m_FtpClass, along with the job state and the
                // delete request, and return before the open/close throttle is taken.
                if (m_IsFtp)
                {
                    m_FtpClass.CloseFile(false, CopyStats, JobState, DeleteFile);
                    return true;
                }

                closeActivityWaitIncrement = true;
                // Blocks until s_LimitOpenCloses admits this call, limiting how many closes run at
                // once; the matching Release is in the finally block.
                s_LimitOpenCloses.Wait();
                // m_NumActiveFileOpens counts calls currently inside the throttled section and is
                // logged on both sides of it.
                Interlocked.Increment(ref m_NumActiveFileOpens);

                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg($"Incremented close {nameof(m_NumActiveFileOpens)}={String.Format("{0:n0}", m_NumActiveFileOpens)}, {nameof(m_NumActiveFileCloses)}={String.Format("{0:n0}", m_NumActiveFileCloses)}");
                }

                #region Security stream debug trace
                // m_SecurityStream holds a saved security descriptor preceded by a header of
                // m_SecurityStreamHeaderLength bytes; it is traced, possibly written, and then
                // dropped before the data stream is flushed.
                if (m_SecurityStream != null)
                {
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        // The decoded descriptor is traced only when either the log detail level
                        // bit or the action path flag bit below is set.
                        byte[] securityStreamNoHeader;

                        // debug, will provide description of security descriptor on stream close
                        if ((cSPI.cSPILog.DetailLevel & 128) != 0 ||
                            ActnPath != null && ((int)ActnPath.Flags & 524288) != 0)
                        {
                            // The header is skipped to leave the raw descriptor; for example, a
                            // 200-byte stream with a 20-byte header copies 180 bytes starting at
                            // offset 20.
                            int downPat = m_SecurityStreamHeaderLength;
                            int size = m_SecurityStream.Length - downPat;
                            securityStreamNoHeader = new byte[size];
                            Array.Copy(m_SecurityStream, downPat, securityStreamNoHeader, 0, size);

                            // Parsed as a non-container, non-directory-object descriptor so
                            // TraceSecurityDescriptor can render it; bytes that do not form a
                            // valid descriptor make this constructor throw, which the outer catch
                            // records and rethrows.
                            CommonSecurityDescriptor sec = new CommonSecurityDescriptor(false, false, securityStreamNoHeader, 0);
                            securityStreamNoHeader = new byte[0];
                            cSPI.cSPILog.InsertMsg("Security stream copied inside file: " + Environment.NewLine + MELRADEXSecurityDescriptor.TraceSecurityDescriptor(sec));
                        }
                    }

                    // The whole stream, header included, is written through WriteBlockInternal
                    // only when security copying, backup security and backup-mode writes are all
                    // on, so it follows all data written before the close.
                    if (m_CopySecurity && m_BackupSecurity && m_UseBackupWrite)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg($"Writing original security stream of {String.Format("{0:n0}", m_SecurityStream.Length)} bytes");
                        }

                        bool success = WriteBlockInternal(m_SecurityStream, 0, m_SecurityStream.Length, false, true);

                        // A failed security write is only logged; the close goes on and can still
                        // return true.
                        if (!success)
                        {
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg("Error writing security.");
                            }
                        }
                    }

                    // Cleared whether or not it was written, so a second close skips this block.
                    m_SecurityStream = null!;
                }
                #endregion

                try
                {
                    if (m_FileStream != null)
                    {
                        // When S3 writes go to a memory stream, the stream is left open here for
                        // the S3 step below; otherwise it is flushed and closed now.
                        if (m_AmazonS3Services == null || m_AmazonS3Services.WriteToMemoryStream == false)
                        {
                            #region
                            // new for deflate....
                            cSPI.cSPILog.InsertMsg("Starting FileStream Flush");
                            // A real FileStream gets Flush(true), which also flushes
                            // operating-system buffers to disk; other stream types only offer the
                            // plain Flush.
                            if (m_FileStream is System.IO.FileStream)
                            {
                                ((System.IO.FileStream)(m_FileStream)).Flush(true);
                            }
                            else
                            {
                                m_FileStream.Flush();
                            }

                            cSPI.cSPILog.InsertMsg("Starting FileStream Close");
                            m_FileStream.Close();

                            m_FileStream = null!;
                            #endregion
                        }
                    }

                    #region
                    // The handle is closed, disposed only if still open, then nulled, so neither
                    // this block nor the same cleanup in the finally block acts on a closed handle
                    // twice.
                    if (m_FileHandle != null)
                    {
                        if (!m_FileHandle.IsClosed)
                        {
                            cSPI.cSPILog.InsertMsg("Closing Handle");
                            m_FileHandle.Close();
                        }
                        cSPI.cSPILog.InsertMsg("Disposing Handle");
                        if (!m_FileHandle.IsClosed) m_FileHandle.Dispose();  // Mono throws on disposing a handle already closed
                        m_FileHandle = null!;
                    }
                    #endregion
                }
                catch (Azure.RequestFailedException ex)
                {
                    // Once the object has been disposed, storage errors are swallowed. Otherwise
                    // they are rethrown, wrapped in the MELRADEX exception when Azure details
                    // could be attached to it.
                    if (disposedValue == false)
                    {
                        SPIBaseSource.SPI_AssertErrAttach(ex);
                        SPIException exception = cSPI.SPIErr_LastException;

                        if (AddAzureStorageExceptionData(ex, exception))
                        {
                            throw exception;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Other errors from the flush or close are recorded and rethrown, and the
                    // outer catch blocks then see them again.
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    throw;
                }

                // The parameter DeleteFile hides the method of the same name, hence
                // this.DeleteFile, and m_PreserveOutputFile overrides a delete request. The
                // delete's result and not-found flag are ignored, so a failed delete does not fail
                // the close.
                if (DeleteFile && !m_PreserveOutputFile)
                {
                    bool dummy;
                    this.DeleteFile(m_FilePathInfo, CopyStats, out dummy);
                }

                // VSS use ends with the close: it is switched off and the path is restored from
                // m_FilePathInfo_PreVSS, so the next open starts from the pre-VSS path.
                m_UseVSS = false;
                m_FilePathInfo = m_FilePathInfo_PreVSS;

                if (cSPI.cSPILog.LogIsActive)
                {
                    // No writes means the file was read, so read counters are logged; otherwise
                    // write counters are logged, with bytes summed over all streams.
                    if (m_TotalWrites == 0)
                    {
                        cSPI.cSPILog.InsertMsg($"TotalReads={String.Format("{0:n0}", m_TotalReads)}, IO Duration={TimeSpan.FromMilliseconds(m_TotalIOMilliSeconds)}, Repositions={String.Format("{0:n0}", m_TotalRepositions)}, Bytes Read={String.Format("{0:n0}", m_TotalReadBytes)}");
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg($"TotalWrites={String.Format("{0:n0}", m_TotalWrites)}, IO Duration={TimeSpan.FromMilliseconds(m_TotalIOMilliSeconds)}, Repositions={String.Format("{0:n0}", m_TotalRepositions)}, Bytes Written={String.Format("{0:n0}", m_AllStreamsBytesWritten)}");
                    }
                }

                // Multi-part and memory-stream S3 uploads finish in S3WriteComplete and the field
                // is just dropped; any other stream is disposed here, with the field cleared even
                // if Dispose throws.
                if (m_AmazonS3Services != null && (m_AmazonS3Services.IsMultiPartUpload || m_AmazonS3Services.WriteToMemoryStream))
                {
                    m_AmazonS3Services.S3WriteComplete();
                    m_FileStream = null!;
                }
                #region
                else
                {
                    if (m_FileStream != null)
                    {
                        try
                        {
                            m_FileStream.Dispose();
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        finally
                        {
                            m_FileStream = null!;
                        }

                    }
                }
                #endregion
                return true;
            }
            catch (Azure.RequestFailedException ex)
            {
                // Same handling as the inner catch: when AddAzureStorageExceptionData attaches
                // Azure details to the recorded SPIException, that exception is thrown instead of
                // the original.
                if (disposedValue == false)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    SPIException exception = cSPI.SPIErr_LastException;

                    if (AddAzureStorageExceptionData(ex, exception))
                    {
                        throw exception;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // After disposal, errors are swallowed and control reaches the final return false.
                if (disposedValue == false)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    throw;
                }
            }
            finally
            {
                // Runs on every exit, so the handle, security stream and stream are released even
                // when an exception stops the close part-way.
                if (m_FileHandle != null)
                {
                    if (!m_FileHandle.IsClosed) m_FileHandle.Dispose();  // Mono throws on disposing a handle already closed
                    m_FileHandle = null!;
                }
                m_SecurityStream = null!;
                // On the S3 multi-part or memory-stream paths, S3AbortUpload is called and the
                // stream dropped; otherwise any stream still held is disposed.
                if (m_AmazonS3Services != null && (m_AmazonS3Services.IsMultiPartUpload || m_AmazonS3Services.WriteToMemoryStream))
                {
                    m_AmazonS3Services.S3AbortUpload();
                    m_FileStream = null!;
                }
                #region
                else
                {
                    if (m_FileStream != null)
                    {
                        m_FileStream.Dispose();
                        m_FileStream = null!;
                    }
                }
                #endregion

                // Release and decrement happen only when this call passed the Wait above, which
                // keeps the throttle count balanced.
                if (closeActivityWaitIncrement)
                {
                    s_LimitOpenCloses.Release();
                    Interlocked.Decrement(ref m_NumActiveFileOpens);
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"Decremented close {nameof(m_NumActiveFileOpens)}={String.Format("{0:n0}", m_NumActiveFileOpens)}, {nameof(m_NumActiveFileCloses)}={String.Format("{0:n0}", m_NumActiveFileCloses)}");
                    }
                }

                cSPI.SPIExit(result);
                cSPI.cSPILog.BufferedLinesMax = oldBufferMaxSize;
            }

            // Reached only when a catch swallowed an exception because the object was already
            // disposed.
            return false;
        }

        /// <summary>
        /// Sets or clears NTFS compression on the open file, according to the compressed attribute
        /// </summary>
        /// <param name="FileAttributes"></param>
        /// <returns></returns>
        public bool SetNTFSCompression(FileAttributes FileAttributes)
        {
            bool success = false;
            int result = 0;

            IntPtr compressionPtr = IntPtr.Zero;

            success = false;
            try
            {
                result = cSPI.SPIEnter(ModuleName + "." + nameof(SetNTFSCompression));

                // A set compressed attribute selects the default format (1); otherwise the value
                // stays 0, which is COMPRESSION_FORMAT_NONE and removes compression.
                int compressionSetting = 0;

                if ((FileAttributes & FileAttributes.Compressed) != 0)
                {
                    compressionSetting = 1; // COMPRESSION_FORMAT_DEFAULT
                }

                int bytesReturned = 0;
                // The setting is passed through unmanaged memory; Marshal.SizeOf of an int gives 4
                // bytes, used both for the allocation and as the input length, and the finally
                // block frees the block on every path.
                compressionPtr = FileIOGlobals.g_cBaseW.MELRADEX_MemoryAllocate(Marshal.SizeOf<int>(compressionSetting));
                Marshal.WriteInt32(compressionPtr, compressionSetting);

                // Applies the setting to m_FileHandle, so the file must already be open; no output
                // buffer is used.
                if (false == WinAPIs.DeviceIoControl(m_FileHandle, WinAPIs.EIOControlCode.FsctlSetCompression, compressionPtr, Marshal.SizeOf<int>(compressionSetting),
                    IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
                {
                    // The Win32 error is kept in m_LastError for the caller, and the method
                    // returns false without throwing.
                    m_LastError = (APIErrors)Marshal.GetLastWin32Error();
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"MELRADEXFileIO::SetNTFSCompression DeviceIoControl FSCTL_SET_COMPRESSION error={m_LastError} {SPIBaseW.DecodeAPIError((int)m_LastError)}");
                    }

                    return success;
                }
                success = true;
            }
            catch (Exception ex)
            {
                // After disposal, exceptions are swallowed and false is returned.
                if (disposedValue == false)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    throw;
                }
            }
            finally
            {
                if (compressionPtr != IntPtr.Zero)
                {
                    FileIOGlobals.g_cBaseW.MELRADEX_MemoryFree(ref compressionPtr);
                }
                cSPI.SPIExit(result);
            }

            return success;
        }


        /// <summary>
        /// Delete a file, issue any actions to avoid orphaned files
        /// </summary>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        public bool DeleteFile(MELRADEXPathInfo FilePath, JalmeDor.CopyStats CopyStats, out bool SuccessDueToNotFound)
        {
            bool success = false;
            int result = 0;
            // One deadline, 5000 HighResTimer units after entry, bounds all retries and the wait
            // for the file to disappear; it is not reset for each attempt.
            double timeLimit = SPIBaseW.HighResTimer() + 5000.0d;
            bool repeatUntilTimeLimit = false;
            SuccessDueToNotFound = false;

            try
            {
                result = cSPI.SPIEnter(ModuleName + "." + nameof(DeleteFile));
                // Records that the first ACCESS_DENIED has already been handled by resetting
                // attributes, so later ones only wait and retry.
                bool deallyOnce = false;

                // Each pass tries the delete once; only retryable errors set repeatUntilTimeLimit
                // to go round again.
                do
                {
                    repeatUntilTimeLimit = false;
                    m_LastError = 0;

                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"Issuing DeleteFile for {FilePath.InternalPath(false)}");
                    }

                    // DeleteFileByName reports failure by returning false and leaving the error in
                    // m_LastError, which the switch reads.
                    if (false == DeleteFileByName(FilePath))
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg($"Error attempting delete. Error={m_LastError} {SPIBaseW.DecodeAPIError((int)m_LastError)}, Path={FilePath.InternalPath(false)}");
                        }

                        switch (m_LastError)
                        {
                            case APIErrors.ERROR_PATH_NOT_FOUND:
                            case APIErrors.ERROR_FILE_NOT_FOUND:
                                // Ignore if the file to delete isn't there
                                // Take quiet success if the scope is already gone
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg($"Attempted to delete a file that no longer exists.");
                                }
                                // A missing file counts as success, and the caller can tell it
                                // apart through SuccessDueToNotFound; nothing is added to
                                // CopyStats.
                                SuccessDueToNotFound = true;
                                m_LastError = 0;
                                break;

                            // Pending I/O is retried every 100 ms until the deadline, then
                            // reported as ERROR_ACCESS_DENIED with a false result.
                            case APIErrors.ERROR_IO_PENDING:
                                if (SPIBaseW.HighResTimer() < timeLimit)
                                {
                                    Thread.Sleep(100);
                                    repeatUntilTimeLimit = true;
                                    break;
                                }

                                m_LastError = APIErrors.ERROR_ACCESS_DENIED;

                                return success;

                            // On the first ACCESS_DENIED the file's attributes are reset with
                            // SetFileAttributes on Windows and the delete is retried after 100 ms.
                            // Later ones only sleep and retry, and once the deadline passes the
                            // loop ends with ERROR_ACCESS_DENIED still in m_LastError, so false is
                            // returned.
                            case APIErrors.ERROR_ACCESS_DENIED:
                                // should handle read-only, but the default failure is inadequate...
                                // ERROR_ACCESS_DENIED
                                // If the file is read-only or is a directory, the function fails with ERROR_ACCESS_DENIED.
                                if (!deallyOnce)
                                {
                                    deallyOnce = true;
                                }
                                else
                                {
                                    if (SPIBaseW.HighResTimer() < timeLimit)
                                    {
                                        Thread.Sleep(100);
                                        repeatUntilTimeLimit = true;
                                    }
                                    break;
                                }

                                // Off Windows a read-only file does not stop its delete, so
                                // there is no attribute to clear.
                                if (IsWindows)
                                    WinAPIs.SetFileAttributes(FilePath.InternalPath(false), 0);

                                if (SPIBaseW.HighResTimer() < timeLimit)
                                {
                                    Thread.Sleep(100);
                                    repeatUntilTimeLimit = true;
                                }
                                break;

                            // Any other error ends the call at once with false and the error left
                            // in m_LastError.
                            default:
                                return success;
                        }
                    }
                    else
                    {
                        // Each successful delete adds one to CopyStats.NumFiles.
                        CopyStats.NumFiles++;

                        bool firstTime = false;
                        // On Windows a deleted file can stay visible while other handles to it are
                        // open, so this polls every 20 ms until FileExists is false or the
                        // deadline passes. m_LastError is cleared either way, so a file still
                        // visible at the deadline still counts as deleted.
                        while (FileExists(FilePath) == true)
                        {
                            if (firstTime == false)
                            {
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg($"Had to wait for file to finish being deleted. ");
                                }
                                firstTime = true;
                            }
                            if (SPIBaseW.HighResTimer() >= timeLimit)
                            {
                                break;
                            }

                            Thread.Sleep(20);
                        }

                        m_LastError = 0;
                    }
                } while (repeatUntilTimeLimit);

                // Success means m_LastError ended at ERROR_SUCCESS, which covers both a real
                // delete and a file that was not found.
                success = (m_LastError == APIErrors.ERROR_SUCCESS);

                return success;
            }
            catch (Azure.RequestFailedException ex)
            {
                if (disposedValue == false)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    SPIException exception = cSPI.SPIErr_LastException;

                    if (AddAzureStorageExceptionData(ex, exception))
                    {
                        throw exception;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // After disposal, errors are swallowed and the current success value, false at
                // that point, is returned.
                if (disposedValue == false)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    throw;
                }
            }
            finally
            {
                cSPI.SPIExit(result);
            }
            return success;
        }

        /// <summary>
        /// Renames ExistingFileName to NewFileName; with MoveFile_ReplaceFile, an existing target
        /// is first moved to BackupFolderPath or deleted. Returns true once MoveFileByName succeeds
        /// within three attempts, and failures leave the Win32 error in m_LastError. The ref
        /// outputs report whether the target went to the backup folder, the date MoveToBackupFolder
        /// sets, the new file's index in FileFRN when cSPI.IsMFT, and whether the target delete
        /// succeeded only because it was missing.
        /// </summary>
        public bool RenameFile(MELRADEXPathInfo ExistingFileName, MELRADEXPathInfo NewFileName, MoveFileOptions MoveFlags, bool LogErrors, bool PreserveDates, JalmeDor.CopyStats CopyStats, MELRADEXPathInfo BackupFolderPath, ref FRN FileFRN, ref bool MovedToBackupFolder, ref long BkupCreateDate, ref bool SuccessDueToNotFound)
        {
            const int FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
            bool success = false;
            int result = 0;

            success = false;
            MovedToBackupFolder = false;

            // FileFRN starts at zero, so callers see zero whenever the file index is not read.
            FileFRN = new FRN { FRN1 = 0, FRN2 = 0 };

            try
            {
                result = cSPI.SPIEnter(ModuleName + "." + nameof(RenameFile));
                m_LastError = APIErrors.ERROR_SUCCESS;

                // Times read from the old name are kept here and written onto the new name after
                // the move.
                System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
                System.Runtime.InteropServices.ComTypes.FILETIME lpLastAccessTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
                System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

                // Off Windows the handle calls below (CreateFile, GetFileTime, SetFileTime,
                // GetFileInformationByHandle) can't run: there the framework's rename keeps the
                // dates itself, and the file ID is not read.
                if (!IsWindows)
                {
                    PreserveDates = false;
                }

                #region
                // Both the read here and the write after the move need handles; any failure here
                // turns PreserveDates off, so unread, zeroed times are never written.
                if (PreserveDates == true)
                {
                    // FILE_FLAG_BACKUP_SEMANTICS also lets this open a directory, and opening with
                    // only READ_ATTRIBUTES access, which GetFileTime needs, keeps the time read
                    // light.
                    SafeFileHandle HandleToFileForPreValue = ExecuteCreateFile(
                        ExistingFileName.InternalPath(false),
                        AccessFlags.READ_ATTRIBUTES,
                        ShareFlags.FILE_SHARE_READ,
                        System.IntPtr.Zero,
                        CreationFlags.OPEN_EXISTING,
                        FILE_FLAG_BACKUP_SEMANTICS,
                        System.IntPtr.Zero);

                    // An invalid handle carries its failure in the last Win32 error; it is only
                    // logged, and the rename goes ahead without dates.
                    if (HandleToFileForPreValue.IsInvalid)
                    {
                        PreserveDates = false;
                        int lastError = Marshal.GetLastWin32Error();
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg($"CreateFile failed trying to re-open old file name to time-stamp. Error={lastError} {SPIBaseW.DecodeAPIError(lastError)}");
                        }
                    }
                    else
                    {
                        bool gotFileTimes = WinAPIs.GetFileTime(
                            HandleToFileForPreValue,
                            out lpCreationTime, out lpLastAccessTime, out lpLastWriteTime);
                        if (gotFileTimes)
                        {
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg($"GetFileTime successful on old file name.");
                            }
                        }
                        else
                        {
                            PreserveDates = false;
                            int lastError = Marshal.GetLastWin32Error();
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(
                                    $"GetFileTime failed. Error=0x{lastError:x} {SPIBaseW.DecodeAPIError(lastError)}");
                            }
                        }
                        HandleToFileForPreValue.Close();
                        HandleToFileForPreValue = null!;
                    }
                }
                #endregion

                // check if we need to move old file to a backup folder before deleting it
                #region
                if ((MoveFlags & MoveFileOptions.MoveFile_ReplaceFile) != 0)
                {
                    // The compare is case-insensitive: renaming a file onto itself, even with only
                    // a case change, must not back up or delete the target, because the target is
                    // the file being renamed.
                    if (String.Compare(ExistingFileName.InternalPath(false), NewFileName.InternalPath(false), true) != 0)
                    {
                        if (BackupFolderPath != null)
                        {
                            // If the move to the backup folder fails, the code falls back to
                            // deleting the target below.
                            bool ret = MoveToBackupFolder(BackupFolderPath, ref BkupCreateDate);
                            if (!ret)
                            {
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg($"Unable to save the original file to the backup folder. ");
                                }
                            }
                            else
                            {
                                MovedToBackupFolder = true;
                            }
                        }

                        if (!MovedToBackupFolder)
                        {
                            // Without a backup copy the target is deleted, and
                            // SuccessDueToNotFound tells the caller it was not there; a failed
                            // delete ends the rename with false.
                            if (!DeleteFile(NewFileName, CopyStats, out SuccessDueToNotFound))	// make sure we delete it
                            {
                                // On Windows, after ACCESS_DENIED, opening the target exclusively
                                // records a more specific error, such as a sharing violation, when
                                // the open fails.
                                if (m_LastError == APIErrors.ERROR_ACCESS_DENIED && IsWindows)
                                {
                                    // The handle is only a probe: when it opens it is closed at
                                    // once and m_LastError keeps ERROR_ACCESS_DENIED.
                                    SafeFileHandle HandleToFileForDeleteError = ExecuteCreateFile(
                                        NewFileName.InternalPath(false),
                                        AccessFlags.GENERIC_WRITE,
                                        ShareFlags.FILE_SHARE_NONE,
                                        System.IntPtr.Zero,
                                        CreationFlags.OPEN_EXISTING,
                                        0,
                                        System.IntPtr.Zero);

                                    if (HandleToFileForDeleteError.IsInvalid)
                                    {
                                        m_LastError = (APIErrors)Marshal.GetLastWin32Error();
                                    }
                                    else
                                    {
                                        HandleToFileForDeleteError.Close();
                                    }
                                }

                                return success;
                            }
                        }
                    }
                }

                #endregion

                // There are up to three attempts, iii running from 0 to 2, with a one-second sleep
                // after each failure; after the third failure success stays false and m_LastError
                // holds that attempt's error.
                for (int iii = 0; iii <= 2; iii++)
                {
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg($"Renaming file from '{ExistingFileName.InternalPath(false)}' to '{NewFileName.InternalPath(false)}'. ");
                    }

                    // MoveFileByName leaves its error in m_LastError, which is logged before the
                    // next attempt.
                    if (false == MoveFileByName(ExistingFileName, NewFileName))
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg($"Rename error={m_LastError} {SPIBaseW.DecodeAPIError((int)m_LastError)}");
                        }
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        success = true;
                        m_LastError = 0;

                        #region
                        // The new name is reopened with FILE_WRITE_ATTRIBUTES, which SetFileTime
                        // needs; failures from here on are only logged, because the rename itself
                        // has already succeeded.
                        if (PreserveDates == true)
                        {
                            SafeFileHandle HandleToFileForPreserveDate = ExecuteCreateFile(
                                NewFileName.InternalPath(false),
                                AccessFlags.FILE_WRITE_ATTRIBUTES,
                                ShareFlags.FILE_SHARE_READ | ShareFlags.FILE_SHARE_WRITE,
                                System.IntPtr.Zero,
                                CreationFlags.OPEN_EXISTING,
                                FILE_FLAG_BACKUP_SEMANTICS,
                                System.IntPtr.Zero);

                            if (HandleToFileForPreserveDate.IsInvalid)
                            {
                                int lastError = Marshal.GetLastWin32Error();

                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg($"CreateFile failed trying to re-open new file name to time-stamp. Error={lastError} {SPIBaseW.DecodeAPIError(lastError)}");
                                }
                            }
                            else
                            {
                                if (WinAPIs.SetFileTime(HandleToFileForPreserveDate, ref lpCreationTime, ref lpLastAccessTime, ref lpLastWriteTime))
                                {
                                    if (cSPI.cSPILog.LogIsActive)
                                    {
                                        cSPI.cSPILog.InsertMsg($"SetFileTime successful on new file name.");
                                    }
                                }
                                else
                                {
                                    int lastError = Marshal.GetLastWin32Error();

                                    if (cSPI.cSPILog.LogIsActive)
                                    {
                                        cSPI.cSPILog.InsertMsg($"SetFileTime failed. Error=0x{lastError:x} {SPIBaseW.DecodeAPIError(lastError)}");
                                    }
                                }

                                // The file index is read from this same handle when cSPI.IsMFT:
                                // FRN1 is built by SPI_IntegersToLong from nFileIndexHigh and
                                // nFileIndexLow, and FRN2 is zero.
                                if (cSPI.IsMFT)
                                {
                                    WinAPIs.BY_HANDLE_FILE_INFORMATION fileData = new WinAPIs.BY_HANDLE_FILE_INFORMATION();

                                    if (WinAPIs.GetFileInformationByHandle(HandleToFileForPreserveDate, ref fileData))
                                    {
                                        FileFRN.FRN1 = SPIBase.SPI_IntegersToLong(
                                            fileData.nFileIndexHigh, fileData.nFileIndexLow);
                                        FileFRN.FRN2 = 0;
                                    }
                                }

                                HandleToFileForPreserveDate.Close();
                                HandleToFileForPreserveDate = null!;
                            }
                        }
                        else
                        {
                            // Without dates to write, a handle is still opened, on Windows only,
                            // just to read the file index when cSPI.IsMFT.
                            if (cSPI.IsMFT && IsWindows)
                            {
                                SafeFileHandle HandleToFileTouchMFT = ExecuteCreateFile(
                                    NewFileName.InternalPath(false),
                                    AccessFlags.FILE_WRITE_ATTRIBUTES,
                                    ShareFlags.FILE_SHARE_READ | ShareFlags.FILE_SHARE_WRITE,
                                    System.IntPtr.Zero,
                                    CreationFlags.OPEN_EXISTING,
                                    FILE_FLAG_BACKUP_SEMANTICS,
                                    System.IntPtr.Zero);

                                // If the handle cannot be opened, the loop ends with success still
                                // true and FileFRN left at zero.
                                if (HandleToFileTouchMFT.IsInvalid)
                                {
                                    break;
                                }

                                WinAPIs.BY_HANDLE_FILE_INFORMATION fileData = new WinAPIs.BY_HANDLE_FILE_INFORMATION();
                                if (WinAPIs.GetFileInformationByHandle(HandleToFileTouchMFT, ref fileData))
                                {
                                    FileFRN.FRN1 = SPIBase.SPI_IntegersToLong(
                                        fileData.nFileIndexHigh, fileData.nFileIndexLow);
                                    FileFRN.FRN2 = 0;
                                }

                                HandleToFileTouchMFT.Close();
                                HandleToFileTouchMFT = null!;
                            }
                        }
                        #endregion
                        // A successful move ends the retry loop.
                        break;
                    }
                }

                return success;
            }
            catch (Azure.RequestFailedException ex)
            {
                if (disposedValue == false)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    SPIException exception = cSPI.SPIErr_LastException;

                    if (AddAzureStorageExceptionData(ex, exception))
                    {
                        throw exception;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // After disposal, errors are swallowed and the current success value is returned,
                // which can be true if the move had already succeeded.
                if (disposedValue == false)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    throw;
                }
            }
            finally
            {
                cSPI.SPIExit(result);
            }
            return success;
        }
    }
}
