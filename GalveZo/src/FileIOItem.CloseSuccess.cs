/*
 * Finishes a file copy when its handle is closed: it closes the handle, moves the temporary file
 * onto its destination, and then applies security, compression, timestamps and attributes there,
 * while GetStatistics copies the hash and byte counts back into the request. CloseSuccess works
 * mostly through the instance's m_ fields (handle, request, path infos, m_LastError), and
 * m_LastError decides each result. Reads of a source take a short path that only restores the
 * archive bit and access time. Azure and S3 targets are handed to their own close routines before
 * the rename step. Every early exit jumps to Done through the finally block, which records the
 * error code and restores the log buffer size.
 */
using Microsoft.Win32.SafeHandles;
using MELRADEXCloudServices;
using VelvaTec;
using MELRADEXServiceBusLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.IO;
using static JalmeDor.SPIFileRequest2;
using static SPIStdBaseWLib.SPIBaseW;
using System.Security.AccessControl;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using JalmeDor;
using Azure;

namespace GalveZo
{
    internal partial class FileIOItem : IDisposable
    {
        /// <summary>
        /// Returns true only when m_LastError is still zero at the end, so a failure in a later
        /// step (timestamps, attributes, compression reopen) makes the whole close fail even after
        /// the rename worked.
        /// </summary>
        bool CloseSuccess(SPIFileUtility RequestInfo, CopyStats CopyStats, MELRADEXPathInfo BackupFolderPath, ActionPath ActnPath, FileTaskRequest FileTask)
        {
            // Holds the value returned by SPIEnter so that SPIExit in the finally block can pair
            // with it; it stays 0 if SPIEnter throws.
            int Now = 0;
            bool IsFileCreated = false;
            bool UseVirtual = false;
            // Keeps the caller's BufferedLinesMax so the finally block can put it back after it is
            // replaced with the service bus default for the length of this call.
            int TimeOut = SPIBaseSource.cSPI.cSPILog.BufferedLinesMax;
            bool retval;

            try
            {
                // Replaced here, inside the try, so the finally block restores it even if a later
                // step throws.
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;
                Now = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CloseSuccess", SPIBase.EnterExitTraceLevels.Entry);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(RequestInfo.ToString() + System.Environment.NewLine + ActnPath.ToString(), true, true);
                // Only a handle opened with GENERIC_WRITE counts as a created destination; a
                // handle without it is treated as a source read, which takes the short path at the
                // `!IsFileCreated` block below.
                IsFileCreated = (m_OpenDesiredAccess & SPIEnums.AccessFlags.GENERIC_WRITE) != 0;

                // The delta object is disposed before anything else and the field is nulled, so a
                // second close cannot dispose it again.
                if (m_MELRADEXDelta != null)
                {
                    m_MELRADEXDelta.Dispose();
                    m_MELRADEXDelta = null;
                }

                // An EFS-format file with no stream has nothing left to close, so the call
                // succeeds without renaming or touching attributes.
                if (m_IsEFSFileFormat)
                {
                    if (m_FileStream == null)
                    {
                        retval = true;
                        goto Done;
                    }
                }
                else if (m_FileHandle == null || m_FileHandle.IsInvalid)
                {
                    // With no usable handle on a local or network path there is nothing to close,
                    // apart from any S3 data that was buffered in multipart or memory-stream mode,
                    // which is completed here before reporting success. Azure and S3 paths fall
                    // through because they close by other means below.
                    if (ActnPath.StorageType != SPIEnums.StorageTypes.Azure && ActnPath.StorageType != SPIEnums.StorageTypes.AWS_S3)
                    {
                        if (m_AmazonS3Services != null)
                        {
                            // S3WriteComplete is called only when S3 data is still pending; the
                            // stream field is then cleared so nothing writes to it after
                            // completion.
                            if (m_AmazonS3Services.IsMultiPartUpload || m_AmazonS3Services.WriteToMemoryStream)
                            {
                                m_AmazonS3Services.S3WriteComplete();
                                m_FileStream = null;
                            }
                        }
                        retval = true;
                        goto Done;
                    }
                }
                // Decides whether the destination must be reopened after the rename to apply
                // compression (see the Set Compression region). The flags are tested in order and
                // the first match wins: with COMPRESSED and EFS both set, only the COMPRESSED
                // branch runs and the Compressed attribute stays set.
                if (IsFileCreated)
                {
                    if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.TIMESTAMPS_ONLY) != 0)
                    {
                        UseVirtual = true;
                    }
                    else if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.COMPRESSED) != 0)
                    {
                        // The Compressed bit is added here so that both SetNTFSCompression and the
                        // final SetFileAttributes see it.
                        m_FileRequest2.NewIOAttributes |= System.IO.FileAttributes.Compressed;
                        UseVirtual = true;
                    }
                    else if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.RECOVERY) != 0)
                    {
                        // RECOVERY explicitly keeps the reopen step off, even though a later flag
                        // such as EFS is also set.
                        UseVirtual = false;
                    }
                    else if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.EFS) != 0)
                    {
                        // For EFS the Compressed bit is removed from the attributes to be set, but
                        // the file is still reopened at the end.
                        m_FileRequest2.NewIOAttributes &= ~System.IO.FileAttributes.Compressed;
                        UseVirtual = true;
                    }
                }

                #region STEP_4.1.Virtual Timestamps

                // Restores the source's last access time through the still-open handle. This runs
                // only for reads (not created), and not for EFS or VSS, and only when the handle
                // has READ_ATTRIBUTES. Without that right, the times are set by path after the
                // close instead (see the `SetFileTimes` call in the source-read branch).
                if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.UPDATE_LAST_ACCESS_TIME) != 0 && !IsFileCreated && !m_IsEFSFileFormat && !m_UseVSS && (m_OpenDesiredAccess & SPIEnums.AccessFlags.READ_ATTRIBUTES) != 0)
                {
                    System.Runtime.InteropServices.ComTypes.FILETIME ftNewAccess = new System.Runtime.InteropServices.ComTypes.FILETIME();
                    // Both halves set to -1 tell SetFileTime not to update the last access time
                    // for this handle's later operations, which keeps the access time the file had
                    // before it was read.
                    ftNewAccess.dwHighDateTime = -1;
                    ftNewAccess.dwLowDateTime = -1;
                    // Zeroed create and modify FILETIMEs leave those two times unchanged.
                    System.Runtime.InteropServices.ComTypes.FILETIME ftCreate = new System.Runtime.InteropServices.ComTypes.FILETIME();
                    System.Runtime.InteropServices.ComTypes.FILETIME ftModify = new System.Runtime.InteropServices.ComTypes.FILETIME();
                    // A failure here is only logged and does not set m_LastError, so it never
                    // fails the close.
                    if (WinAPIs.SetFileTime(m_FileHandle, ref ftCreate, ref ftNewAccess, ref ftModify))
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("SetFileTime success on source file to preserve Last Access Time", true, true);
                    }
                    else if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        // The Win32 error is read only when logging is active, since it is used
                        // for nothing but the message.
                        int err = Marshal.GetLastWin32Error();
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("SetFileTime failed to preserve Last Access Time. Error=0x{0:x} {1}", err, SPIBaseW.DecodeAPIError(err)), true, true);
                    }
                }

                #endregion
                #region Close file
                // Clears earlier errors so that the result from here on reflects only the close
                // and the steps after it.
                m_LastError = 0;

                // Azure blobs are closed entirely by CloseAzureBlob; the rename, security and
                // attribute steps below are skipped for them.
                if (ActnPath.StorageType == SPIEnums.StorageTypes.Azure)
                {
                    CloseAzureBlob(m_IsArchiveSource, RequestInfo, CopyStats, FileTask, ActnPath, false);
                    retval = (m_LastError == 0);
                    goto Done;
                }

                // S3 objects likewise end here, with success judged only by m_LastError after
                // CloseAmazon.
                if (ActnPath.StorageType == SPIEnums.StorageTypes.AWS_S3)
                {
                    CloseAmazon(m_IsArchiveSource, RequestInfo, CopyStats, FileTask, ActnPath, false);
                    retval = (m_LastError == 0);
                    goto Done;
                }

                // REMOTE_SAVE on the request is what marks the close as cloud for CloseFile,
                // separately from the ActionPath storage type checked above.
                bool IsCloud = ((RequestInfo.Flags & SPIFileUtility.SPI_File_Utility_Flags.REMOTE_SAVE) != 0);

                CloseFile(CopyStats, IsCloud);
                // OVERWRITE_REMOTE_INVALID_FILE makes the call return false even when CloseFile
                // itself succeeded, and the temporary file is then not renamed.
                if (m_LastError != 0 || (RequestInfo.Flags & SPIFileUtility.SPI_File_Utility_Flags.OVERWRITE_REMOTE_INVALID_FILE) != 0)
                {
                    retval = false;
                    goto Done;
                }
                #endregion
                // Source-read path: nothing is renamed, so only source housekeeping happens and
                // the method returns.
                if (!IsFileCreated)
                {
                    // For incremental runs the Archive bit is cleared on the source after it has
                    // been read. For example, CurIOAttributes of Archive|ReadOnly is written back
                    // as just ReadOnly.
                    if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.INCREMENTAL) != 0 && (m_FileRequest2.CurIOAttributes & System.IO.FileAttributes.Archive) != 0)
                    {
                        // On failure the Win32 error becomes m_LastError, so the close of the
                        // source reports failure.
                        if (!SPIStdEnumLib.WinAPIs.SetFileAttributes(m_FilePathInfo.InternalPath(false), m_FileRequest2.CurIOAttributes & ~System.IO.FileAttributes.Archive))
                        {
                            m_LastError = (WinAPIs.APIErrors)Marshal.GetLastWin32Error();
                            RequestInfo.EventCategory = SPIBase.EventCategory.FILEIO_FILEASSIGN_I;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("SetFileAttributes failed. Error={0} {1}", m_LastError, DecodeAPIError((int)m_LastError)), true, true);
                            }
                        }
                        else if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("SetFileAttributes cleared Archive attribute on source", true, true);
                        }
                    }
                    // This is the fallback for the handle-based access-time restore above: it runs
                    // when READ_ATTRIBUTES was not granted and a non-zero access time was
                    // captured.
                    if ((m_OpenDesiredAccess & SPIEnums.AccessFlags.READ_ATTRIBUTES) == 0
                    && (m_FileRequest2.Flags & SPI_File_Request_Flags2.UPDATE_LAST_ACCESS_TIME) != 0 && m_FileRequest2.NewLastAccessTime != 0)
                    {
                        SetFileTimes(m_FilePathInfo, m_FileRequest2);
                    }
                    // Any SetFileAttributes failure left in m_LastError makes this source close
                    // fail.
                    retval = (m_LastError == 0);
                    goto Done;
                }
                #region Set Directory Attributes
                // NotContentIndexed is matched to the parent directory. The root directory (`\`)
                // is skipped.
                if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.INHERIT_ATTRIBUTES) != 0 && m_FilePathInfo.Directory != "\\")
                {
                    var PrentDirAttributes = (System.IO.FileAttributes)SPIStdEnumLib.WinAPIs.GetFileAttributes(SPIBaseSource.cSPI.SPI_GetDirFromPath(m_FilePathInfo.InternalPath(false), false));
                    // The mask keeps every other bit and keeps NotContentIndexed only if the
                    // parent also has it. For example, new attributes of Archive|NotContentIndexed
                    // with a parent that lacks the bit become just Archive; the bit is never added
                    // when it was not already present.
                    m_FileRequest2.NewIOAttributes &= ~System.IO.FileAttributes.NotContentIndexed | (PrentDirAttributes & System.IO.FileAttributes.NotContentIndexed);
                }
                #endregion
                #region Overwrite destination
                // This block handles replacing an existing destination: it releases or checks the
                // old file and carries its security forward before the rename.
                if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.REPLACE_EXISTING) != 0 && ActnPath.StorageType != SPIEnums.StorageTypes.Azure && ActnPath.StorageType != SPIEnums.StorageTypes.AWS_S3)
                {
                    // Once more than 5000 HighResTimer units have passed since the open,
                    // ASYNCHRONOUS is dropped, which makes the synchronous existence check below
                    // run when no lock is held.
                    if ((SPIBaseW.HighResTimer() - m_TimeOfOpen) > 5000)
                    {
                        m_FileRequest2.Flags &= ~SPI_File_Request_Flags2.ASYNCHRONOUS;

                    }
                    // The lock held on the existing destination is closed and nulled before the
                    // rename tries to replace that file.
                    if (m_DestLock != null && !m_DestLock.IsInvalid)
                    {
                        m_DestLock.Close();
                        m_DestLock = null;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Closed lock on file to replace", true, true);
                    }
                    else if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.ASYNCHRONOUS) == 0)
                    {
                        // Size and checksum outputs are only needed to satisfy VerifyFile's
                        // signature; their values are not used.
                        long TmpSize = 0;
                        long TmpChksum = 0;
                        // Confirms that the file to be replaced is present, passing
                        // ReadOnly|Hidden to VerifyFile as attributes.
                        if (!VerifyFile(null, m_DestinationPathInfo.InternalPath(false), ref TmpSize, ref TmpChksum, System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden))  //Check that file is really there
                        {
                            // When IsMFT is set, a missing destination is acceptable: FileNotFound
                            // is cleared and processing continues. Any other error fails the
                            // close, and InvalidData is also marked as a security error.
                            if (SPIBaseSource.cSPI.IsMFT) // In Master file Metafile overwrite check is needed for writing $UpCase, etc
                            {
                                if (m_LastError != WinAPIs.APIErrors.FileNotFound)
                                {
                                    if( m_LastError == WinAPIs.APIErrors.InvalidData)
                                        RequestInfo.EventCategory = SPIBase.EventCategory.ERROR_SECURITY;
                                    retval = false;
                                    goto Done;
                                }
                                m_LastError = 0;
                            }
                            else
                            {
                                // When IsMFT is not set, any verify failure fails the close;
                                // FileNotFound and InvalidData are marked as security errors.
                                if (m_LastError == WinAPIs.APIErrors.FileNotFound || m_LastError == WinAPIs.APIErrors.InvalidData)
                                    RequestInfo.EventCategory = SPIBase.EventCategory.ERROR_SECURITY;
                                retval = false;
                                goto Done;
                            }
                        }
                    }
                    #region Security
                    // Copies the security of the file being replaced onto the temporary file
                    // before the rename, for the parts the request does not supply itself.
                    if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.IN_LINE_SECURITY) != 0)
                    {
                        MELRADEXSecurityDescriptor FileSecInfo = new MELRADEXSecurityDescriptor();
                        FileSecInfo.Flags = m_FileRequest2.SecFlags;
                        FileSecInfo.NetType = m_FileRequest2.NetType;
                        // Asks for DACL, SACL and owner minus whatever the request's SecInfo
                        // already has. For example, if the request has DACL only, then the SACL
                        // and owner are read from the existing destination.
                        FileSecInfo.SecInfo = (WinAPIs.SECURITY_INFORMATION)((int)(WinAPIs.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION | WinAPIs.SECURITY_INFORMATION.SACL_SECURITY_INFORMATION | WinAPIs.SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION) & ~(int)m_FileRequest2.SecInfo); //get the Owner values
                        FileSecInfo.FilePath = m_DestinationPathInfo;
                        bool IsFileDir = false;
                        // ZIP and ZIP64 extraction targets are treated as directories when reading
                        // and writing security.
                        if ((RequestInfo.Flags & SPIFileUtility.SPI_File_Utility_Flags.EXTRACTOPEN) != 0)  //Only expand archives should receive no access security
                        {
                            SPIEnums.ArchInternalTypes ArchType = ArchiveExtractType(m_DestinationPathInfo.FileNameAndExt);
                            if (ArchType == SPIEnums.ArchInternalTypes.ZIP || ArchType == SPIEnums.ArchInternalTypes.ZIP64)
                                IsFileDir = true;
                        }
                        // Failure to read or to apply the security only sets ERROR_IOREG as the
                        // event category; m_LastError is not set here, so the close can still
                        // succeed.
                        if ( GetSecurityDescriptor(FileSecInfo, IsFileDir, false))
                        {
                            if (!SetSecurityDescriptor(FileSecInfo, IsFileDir, false, m_FilePathInfo))
                            {
                                RequestInfo.EventCategory = SPIBase.EventCategory.ERROR_IOREG;
                            }
                        }
                        else
                            RequestInfo.EventCategory = SPIBase.EventCategory.ERROR_IOREG;
                    }
                    // Read-Only is cleared on the existing destination ahead of the replacing
                    // rename. CurIOAttributes is updated only if the call succeeds, so it keeps
                    // matching the file on disk.
                    if ((m_FileRequest2.CurIOAttributes & System.IO.FileAttributes.ReadOnly) != 0)
                    {
                        //Set SOURCE File Attributes
                        System.IO.FileAttributes SrcAttributes = m_FileRequest2.CurIOAttributes & ~System.IO.FileAttributes.ReadOnly;
                        if (WinAPIs.SetFileAttributes(m_DestinationPathInfo.InternalPath(false), SrcAttributes))
                        {
                            m_FileRequest2.CurIOAttributes = SrcAttributes;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("SetFileAttributes successfully reset Read-Only on destination."), true, true);
                        }
                        else if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            int err = Marshal.GetLastWin32Error();
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("SetFileAttributes failed on Read-Only reset. Error=0x{0:x} {1}", err, SPIBaseW.DecodeAPIError(err)), true, true);
                        }
                    }
                    #endregion
                }
                #endregion
                #region Rename Temporary file
                // The temporary file at m_FilePathInfo is moved onto m_DestinationPathInfo, and
                // MOVEFILE_REPLACE_EXISTING is set only when the request asks to replace.
                WinAPIs.MoveFileOptions fOptions = 0;
                if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.REPLACE_EXISTING) != 0)
                    fOptions = WinAPIs.MoveFileOptions.MOVEFILE_REPLACE_EXISTING;

                bool bRenamedExisting = false;
                bool WasInvalidResilent = false;
                // RenameFile works on local copies of the FRN and backup create date through ref.
                // They are written back to ActnPath whether the rename succeeds or fails.
                FRN CurFRN = ActnPath.FRN;
                long TmpFileCreateDate = ActnPath.SuperOpenParams.BkupFileCreateDate;
                // bRenamedExisting and WasInvalidResilent are outputs of RenameFile; they are
                // acted on only in the success branch and in the retry.
                if (!RenameFile(m_FilePathInfo, m_DestinationPathInfo, fOptions, false, false, CopyStats, BackupFolderPath, ref CurFRN, ref bRenamedExisting, ref TmpFileCreateDate, ref WasInvalidResilent))
                {
                    ActnPath.SuperOpenParams.BkupFileCreateDate = TmpFileCreateDate;
                    ActnPath.FRN = CurFRN;
                    // During archive extraction, an AccessDenied or SharingViolation on rename
                    // triggers one retry after other holders of the destination are forced to
                    // close it.
                    if (( RequestInfo.Flags & SPIFileUtility.SPI_File_Utility_Flags.EXTRACTOPEN)!= 0)
                    {
                        if (m_LastError == WinAPIs.APIErrors.AccessDenied || m_LastError == WinAPIs.APIErrors.SharingViolation)
                        {
                            // An empty ServerName is what this code passes to CloseOpenFile for
                            // the destination path being force-closed.
                            MELRADEXServerInfo ServerClose = new MELRADEXServerInfo();
                            ServerClose.ServerName = "";
                            SPIForceClose FileClose = new SPIForceClose();
                            FileClose.ErrorCode = 0;
                            FileClose.FilesClosed = 0;
                            FileClose.Flags = 0;
                            FileClose.Version = 0;
                            FileClose.FilePath = m_DestinationPathInfo.InternalPath(false);
                            // Cleared before the force close so that a fully successful retry
                            // leaves m_LastError at zero and passes the check below.
                            m_LastError = 0;
                            // If the force close fails, its ErrorCode becomes the result and the
                            // retry is abandoned.
                            if (!ServerClose.CloseOpenFile(FileClose))
                            {
                                m_LastError = (WinAPIs.APIErrors)FileClose.ErrorCode;
                                retval = (m_LastError == 0);
                                goto Done;
                            }
                            // Read-Only is cleared again before the retry, as in the replace
                            // block, and CurIOAttributes is updated only on success.
                            if ((m_FileRequest2.CurIOAttributes & System.IO.FileAttributes.ReadOnly) != 0)
                            {
                                //Set SOURCE File Attributes
                                System.IO.FileAttributes SrcAttributes = m_FileRequest2.CurIOAttributes & ~System.IO.FileAttributes.ReadOnly;
                                if ( WinAPIs.SetFileAttributes(m_DestinationPathInfo.InternalPath(false), SrcAttributes))
                                {
                                    m_FileRequest2.CurIOAttributes = SrcAttributes;
                                }
                            }
                            // The ref values are reset from ActnPath, which already holds the
                            // first attempt's outputs.
                            CurFRN = ActnPath.FRN;
                            TmpFileCreateDate = ActnPath.SuperOpenParams.BkupFileCreateDate;
                            if (!RenameFile(m_FilePathInfo, m_DestinationPathInfo, fOptions, false, false, CopyStats, BackupFolderPath, ref CurFRN, ref bRenamedExisting, ref TmpFileCreateDate, ref WasInvalidResilent))
                            {
                                ActnPath.SuperOpenParams.BkupFileCreateDate = TmpFileCreateDate;
                                ActnPath.FRN = CurFRN;
                            }
                            else
                            {
                                ActnPath.SuperOpenParams.BkupFileCreateDate = TmpFileCreateDate;
                                ActnPath.FRN = CurFRN;
                                // PATH_SET_TARGET_FORCED records that the rename replaced an
                                // existing file.
                                if (ActnPath != null && bRenamedExisting)
                                    ActnPath.OpenFlags |= JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.PATH_SET_TARGET_FORCED;
                            }
                        }
                    }
                    // Any error left after the rename (and the retry) fails the close and deletes
                    // the temporary file.
                    if (m_LastError != 0)
                    {
                        RequestInfo.EventCategory = SPIBase.EventCategory.ERROR_DATACENTER_READWRITE;
                        // The rename error is saved across DeleteFile so the error reported is the
                        // rename's and not one from the cleanup.
                        WinAPIs.APIErrors Err = m_LastError;
                        bool DeleterFileExists = false;
                        // Whether the file existed is not used afterwards.
                        DeleteFile(m_FilePathInfo, CopyStats, out DeleterFileExists);
                        m_LastError = Err;
                        retval = false;
                        goto Done;
                    }
                }
                else
                {
                    ActnPath.SuperOpenParams.BkupFileCreateDate = TmpFileCreateDate;
                    ActnPath.FRN = CurFRN;
                    if (ActnPath != null && bRenamedExisting)
                        ActnPath.OpenFlags |= JalmeDor.MELRADEXFileRequest.MELRADEX_File_Request_Flags.PATH_SET_TARGET_FORCED;
                    // When IsMFT is set and RenameFile reported WasInvalidResilent,
                    // CurLastWriteTime in the action path's open parameters is zeroed.
                    if (SPIBaseSource.cSPI.IsMFT && WasInvalidResilent)
                    {
                        ActnPath.SuperOpenParams.CurLastWriteTime = 0;
                    }
                }
                #endregion
                #region Validate or Set Archive dates if there's an archive
                // For ZIP, ZIP64 and RAXOL extraction targets, the archive's create and event
                // dates are set after the rename.
                if ((RequestInfo.Flags & SPIFileUtility.SPI_File_Utility_Flags.EXTRACTOPEN) != 0)
                {
                    SPIEnums.ArchInternalTypes ArchType = ArchiveExtractType(m_DestinationPathInfo.FileNameAndExt);
                    if (ArchType == SPIEnums.ArchInternalTypes.ZIP || ArchType == SPIEnums.ArchInternalTypes.ZIP64 || ArchType == SPIEnums.ArchInternalTypes.RAXOL)
                    {
                        // A missing event date defaults to the later of the modification and
                        // create dates. For example, a modification date earlier than the create
                        // date yields the create date. Every archive type except plain ZIP
                        // replaces it with the current UTC time instead.
                        if (m_FileRequest2.NewEventDate <= SPIBase.DBDateZero)
                        {
                            m_FileRequest2.NewEventDate = m_FileRequest2.NewModificationDate;
                            if (m_FileRequest2.NewEventDate < m_FileRequest2.NewCreateDate)
                                m_FileRequest2.NewEventDate = m_FileRequest2.NewCreateDate;
                            if(ArchType != SPIEnums.ArchInternalTypes.ZIP)
                                m_FileRequest2.NewEventDate = DateTime.UtcNow; // the date could get filled with the MFT maximum date like 12/31/9999, which is not valid for the EQR
                        }
                        // The second argument is true for S3, Azure and MCSP storage. A failure is
                        // only logged and does not change the result.
                        if (!SetArchiveDates(m_DestinationPathInfo, ActnPath.StorageType == SPIEnums.StorageTypes.AWS_S3 || ActnPath.StorageType == SPIEnums.StorageTypes.Azure || ActnPath.StorageType == SPIEnums.StorageTypes.MCSP, m_FileRequest2.NewCreateDate, m_FileRequest2.NewEventDate))
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("SetArchiveDates for archive failed with error={0}", m_LastError), true, true);
                        }
                    }
                }
                #endregion
                #region Carry permissions from backup files
                // For destination paths with in-line security, the descriptor stored on the action
                // path is used when the request has none and no restore descriptor is pending.
                if ((ActnPath.Flags & JalmeDor.ActionPath.ActionPathFlags.IN_LINE_SECURITY) != 0) // an override of the file stream
                {
                    if (!ActnPath.IsSourcePath && ActnPath.SuperOpenParams.SecurityDescriptor != null && ActnPath.SuperOpenParams.SecurityDescriptor.Length != 0 && m_FileRequest2.SecurityDescriptor == null && m_RestoreSecurityDescriptor == null)
                        m_FileRequest2.SecurityDescriptor = ActnPath.SuperOpenParams.SecurityDescriptor;
                }
                // Because && binds tighter than ||, this block runs either for a destination with
                // no in-line flag, a non-zero SecInfo and a non-empty descriptor, or whenever a
                // restore descriptor or a request descriptor exists, whatever the other conditions
                // are.
                if ((ActnPath.Flags & JalmeDor.ActionPath.ActionPathFlags.IN_LINE_SECURITY) == 0 && !ActnPath.IsSourcePath 
                    && m_FileRequest2.SecInfo != 0 
                    && m_FileRequest2.SecurityDescriptor != null && m_FileRequest2.SecurityDescriptor.Length != 0
                    || (m_RestoreSecurityDescriptor != null || m_FileRequest2.SecurityDescriptor != null))
                {
                    // EFS files that carry the READONLY or READONLY_FOLDER security flags get an
                    // Unknown error and a FILE_SECURITY category instead of having security
                    // applied.
                    if (IsEFS && (m_FileRequest2.SecFlags & (JalmeDor.MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags.READONLY | JalmeDor.MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags.READONLY_FOLDER)) != 0)
                    {
                        m_LastError = WinAPIs.APIErrors.Unknown;
                        RequestInfo.EventCategory = SPIBase.EventCategory.FILE_SECURITY;
                    }
                    else
                    {
                        // ZIP and ZIP64 extraction targets are again treated as directories for
                        // security.
                        bool IsFileDir = false;
                        if ((RequestInfo.Flags & SPIFileUtility.SPI_File_Utility_Flags.EXTRACTOPEN ) != 0)
                        {
                            SPIEnums.ArchInternalTypes ArchType = ArchiveExtractType(m_DestinationPathInfo.FileNameAndExt);
                            if (ArchType == SPIEnums.ArchInternalTypes.ZIP || ArchType == SPIEnums.ArchInternalTypes.ZIP64)
                                IsFileDir = true;
                        }
                        // A binary descriptor on the request takes precedence and is parsed into
                        // m_RestoreSecurityDescriptor; otherwise the restore descriptor already
                        // held is the one applied.
                        if (m_FileRequest2.SecurityDescriptor != null)
                        {
                            m_RestoreSecurityDescriptor = new CommonSecurityDescriptor(IsFileDir, IsFileDir, m_FileRequest2.SecurityDescriptor, 0);
                        }
                        MELRADEXSecurityDescriptor FileSecInfo = new MELRADEXSecurityDescriptor();
                        FileSecInfo.Flags = m_FileRequest2.SecFlags;
                        FileSecInfo.NetType = m_FileRequest2.NetType;
                        FileSecInfo.SecInfo = m_FileRequest2.SecInfo;
                        FileSecInfo.SecurityDescriptor = m_RestoreSecurityDescriptor;
                        // When the security stream was already written during the copy, it is not
                        // applied a second time.
                        if (m_SecurityStreamWritten)
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("The security stream has already been written. ", true, true);
                        }
                        else if (!SetSecurityDescriptor(FileSecInfo, IsFileDir, (ActnPath.StorageType == SPIEnums.StorageTypes.AWS_S3 || ActnPath.StorageType == SPIEnums.StorageTypes.Azure || ActnPath.StorageType == SPIEnums.StorageTypes.MCSP), m_DestinationPathInfo))
                        {
                            RequestInfo.EventCategory = SPIBase.EventCategory.FILE_SECURITY;
                        }
                        // Cleared after use, whether or not the set succeeded, so a later close
                        // does not apply it again.
                        m_RestoreSecurityDescriptor = null;
                    }
                }
                else if ((ActnPath.Flags & JalmeDor.ActionPath.ActionPathFlags.IN_LINE_SECURITY) == 0 && !ActnPath.IsSourcePath)
                {
                    // With no descriptor to apply, the destination inherits from its parent,
                    // except when both IN_LINE_SECURITY and REPLACE_EXISTING are set, because the
                    // replace block above already carried the old file's security over.
                    if ((m_FileRequest2.Flags & SPI_File_Request_Flags2.IN_LINE_SECURITY) == 0 || (m_FileRequest2.Flags & SPI_File_Request_Flags2.REPLACE_EXISTING) == 0)
                    {
                        bool IsFileDir = false;
                        if ((RequestInfo.Flags & SPIFileUtility.SPI_File_Utility_Flags.EXTRACTOPEN) != 0)
                        {
                            SPIEnums.ArchInternalTypes ArchType = ArchiveExtractType(m_DestinationPathInfo.FileNameAndExt);
                            if (ArchType == SPIEnums.ArchInternalTypes.ZIP || ArchType == SPIEnums.ArchInternalTypes.ZIP64)
                                IsFileDir = true;
                        }
                        // The cloud argument follows the same S3, Azure and MCSP test used for
                        // SetArchiveDates.
                        SetInheritPermissions(m_DestinationPathInfo, (ActnPath.StorageType == SPIEnums.StorageTypes.AWS_S3 || ActnPath.StorageType == SPIEnums.StorageTypes.Azure || ActnPath.StorageType == SPIEnums.StorageTypes.MCSP), IsFileDir);
                    }
                }
                // When IsMFT is set, the destination's resulting NTFS security is captured back
                // into the action path for the paths selected below.
                if (m_FileRequest2 != null && SPIBaseSource.cSPI.IsMFT && ActnPath != null && !ActnPath.IsSourcePath)
                {
                    if ((ActnPath.Flags & (JalmeDor.ActionPath.ActionPathFlags.SECURITY_SOURCE_1 | JalmeDor.ActionPath.ActionPathFlags.SECURITY_SOURCE_2)) != 0)
                    {
                        // Only files whose names end in `.~~A` have their security saved, and only
                        // when one of the SECURITY_SOURCE flags is set.
                        if (ActnPath.FileName.EndsWith(".~~A")) //Save the NTFS security for each Archive Path
                        {
                            MELRADEXSecurityDescriptor FileSecInfo = new MELRADEXSecurityDescriptor();
                            FileSecInfo.NetType = m_FileRequest2.NetType;
                            // Requests the full DACL, SACL and owner, and passes no SecFlags.
                            FileSecInfo.SecInfo = (WinAPIs.SECURITY_INFORMATION)((int)(WinAPIs.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION | WinAPIs.SECURITY_INFORMATION.SACL_SECURITY_INFORMATION | WinAPIs.SECURITY_INFORMATION.OWNER_SECURITY_INFORMATION)); //get the Owner values
                            FileSecInfo.FilePath = m_DestinationPathInfo;
                            if (!GetSecurityDescriptor(FileSecInfo, false, true))
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"GetSecurityDescriptor for archive security failed with error={FileSecInfo.ErrorCode}", true, true);
                            }
                            else
                            {
                                // The descriptor is stored in its binary form, sized from
                                // BinaryLength, so it can later be used as the
                                // SuperOpenParams.SecurityDescriptor byte array at the start of
                                // this region.
                                ActnPath.SuperOpenParams.SecurityDescriptor = new byte[FileSecInfo.SecurityDescriptor.BinaryLength];
                                FileSecInfo.SecurityDescriptor.GetBinaryForm(ActnPath.SuperOpenParams.SecurityDescriptor, 0);
                            }
                        }
                    }
                }
                #endregion
                #region Set Compression and Encryption Attributes
                // The renamed destination is reopened only to apply compression from
                // NewIOAttributes; no file data is written. The handle field is reused and nulled
                // again afterwards.
                if (UseVirtual)
                {
                    //Since file likely has archive set it has already been modified. Don't write file again
                    m_FileHandle = ExecuteCreateFile(m_DestinationPathInfo.InternalPath(false), SPIEnums.AccessFlags.GENERIC_WRITE | SPIEnums.AccessFlags.GENERIC_READ, SPIEnums.ShareFlags.FILE_SHARE_READ | SPIEnums.ShareFlags.FILE_SHARE_WRITE, IntPtr.Zero, SPIEnums.CreationFlags.OPEN_EXISTING, (int)SPIEnums.AttributeFlags.BACKUP_SEMANTICS, IntPtr.Zero);
                    // A failed reopen sets m_LastError, and that error fails the close even though
                    // the rename already succeeded.
                    if (m_FileHandle.IsInvalid)
                    {
                        m_LastError = (WinAPIs.APIErrors)Marshal.GetLastWin32Error();
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("MELRADEXFileIO::SetFileAttributes Unable to open file to set Compression. error={0} {1}", m_LastError, SPIBaseW.DecodeAPIError((int)m_LastError)), true, true);
                    }
                    else
                    {
                        SetNTFSCompression(m_FileRequest2.NewIOAttributes);
                        m_FileHandle.Close();
                        m_FileHandle = null;
                    }
                }
                #endregion
                #region Synchronize Access and Write Times (Last) on the destination
                // SetFileTimes returns a nonzero error code on failure, which is stored in
                // m_LastError and categorised as a timestamp failure.
                int Res = SetFileTimes(m_DestinationPathInfo, m_FileRequest2);
                if (Res != 0)
                {
                    m_LastError = (WinAPIs.APIErrors)Res;
                    RequestInfo.EventCategory = SPIBase.EventCategory.FILE_TIMESTAMPS;
                }
                #endregion
                #region Set File Attributes

                // Sets the final attributes last, after times, security and compression, including
                // any Compressed or NotContentIndexed changes made above.
                if (!WinAPIs.SetFileAttributes(m_DestinationPathInfo.InternalPath(false), m_FileRequest2.NewIOAttributes))
                {
                    m_LastError = (WinAPIs.APIErrors)Marshal.GetLastWin32Error();
                    RequestInfo.EventCategory = SPIBase.EventCategory.FILEIO_FILEASSIGN_I;
                }
                else
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("SetFileAttributes successful on destination file.", true, true);
                }
                #endregion
                // Collects the error from the last few steps: any of compression reopen, times or
                // attributes failing gives false.
                retval = (m_LastError == 0);
            }
            catch (RequestFailedException CSmoEx)
            {
                // An Azure request failure is recorded as ERROR_CANCELLED. While the object is not
                // disposed, it is rethrown, as the enriched exception when
                // AddAzureStorageExceptionData returns true and as the original otherwise.
                m_LastError = WinAPIs.APIErrors.ERROR_CANCELLED;
                if (!disposedValue)
                {
                    SPIBaseSource.SPI_AssertErrAttach(CSmoEx);
                    SPIException CSPIErr = SPIBaseSource.cSPI.SPIErr_LastException;
                    if (AddAzureStorageExceptionData(CSmoEx, CSPIErr))
                        throw CSPIErr;
                    throw;
                }
                // After disposal, the exception is swallowed and the close simply reports failure.
                retval = false;
            }
            catch (Exception ex)
            {
                // Other exceptions follow the same rule: rethrown while the object is not
                // disposed, and turned into a false result after disposal.
                m_LastError = WinAPIs.APIErrors.ERROR_CANCELLED;
                if (!disposedValue)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    throw;
                }
                retval = false;
            }
            finally
            {
                // Runs on every exit, including each goto to Done, so the request always receives
                // the final m_LastError and the log buffer size is put back.
                RequestInfo.ErrorCode = (int)m_LastError;
                SPIBaseSource.cSPI.SPIExit(Now);
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = TimeOut;
            }
            // Each early exit lands here after the finally block has run.
            Done:
            return retval;
        }
        /// <summary>
        /// Copies the hash and the data-stream and all-streams byte totals into the request. It
        /// returns true unless an exception is thrown after the object has been disposed, in which
        /// case it returns false.
        /// </summary>
        bool GetStatistics(SPIFileUtility RequestInfo)
        {
            bool retval = false;
            int Now = 0;
            retval = false;
            try
            {
                Now = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetStatistics", SPIBase.EnterExitTraceLevels.Entry);
                // These values come from counters on the instance, so they reflect whatever was
                // written before this call.
                RequestInfo.HashValue = HashValue;
                RequestInfo.cbDataStream = m_DataStreamBytesWritten;
                RequestInfo.cbAllStreams = m_AllStreamsBytesWritten;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"HashValue={HashValueString}, DataStreamSum={m_DataStreamBytesWritten:n0}, AllStreamSum={m_AllStreamsBytesWritten:n0}", true, true);
                retval = true;
            }
            catch (Exception ex)
            {
                // As in CloseSuccess, exceptions propagate unless the object has been disposed.
                if (!disposedValue)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                    throw;
                }
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Now);
            }
            return retval;
        }
    }
}
