/*
 * Removes directories, tests whether folders exist, and renames files or folders for a task's
 * action paths. Each operation is routed to an FTP connection, Amazon S3, Azure Blob Storage or
 * local file I/O through FileIOItem, depending on the action path. The methods share
 * m_CurActionPath and m_TaskRequest, and report outcomes through ActionResult, CopyStats and
 * CreatePathEvent rather than by throwing. ProcessRename walks the request's action paths, guards
 * each one with existence and attribute checks, and calls RenameFile. Every method pairs SPIEnter
 * with SPIExit in a finally block that also releases its FTP connection or FileIOItem.
 */
using System;
using System.IO;
using LandaRia;
using JalmeDor;
using VelvaTec;
using SPIStdEnumLib;
using static SPIBaseSource;

namespace GalveZo
{
    internal partial class FileTask : IDisposable
    {
        #region RemoveDirectory
        /// <summary>
        /// Deletes the directory named by m_CurActionPath, so the caller must set that field first.
        /// Returns true on success. SuccessDueToNotFound is set true only in the local-storage
        /// branch, when the directory was already gone; the caller can use it to tell that case
        /// apart from a real deletion.
        /// </summary>
        private bool RemoveDirectory(out bool SuccessDueToNotFound)
        {
            bool RetVal = false;
            // Starts at 0 so the finally block passes a defined id to SPIExit even if the try
            // block exits before SPIEnter's result is stored.
            int LocalEntryID = 0;
            FileIOItem fileIOItem = null;
            MELRADEXFtp ftpClient = null;

            SuccessDueToNotFound = false;
            try
            {
                LocalEntryID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RemoveDirectory");
                // The FileIOItem is created for every storage type but used only by the local
                // branch; the finally block disposes it through a ref argument.
                fileIOItem = FileIOItem.CreateFileIOItem(JobState, this.m_TaskId, DataBlockSize);
                var DirSpec = new MELRADEXPathInfo(this.FullPath(this.m_CurActionPath));

                // CopyStats is created lazily so that each back end receives a non-null statistics
                // object to update.
                if (this.m_CurActionPath.CopyStats == null) this.m_CurActionPath.CopyStats = new CopyStats();
                if (this.m_CurActionPath.IsFTP)
                {
                    ftpClient = MELRADEXFtp.GetFTPConnection(this.m_CurActionPath.FtpProperties);
                    // The DeleteContents flag bit decides whether contents are removed along with
                    // the directory. Any false result from the FTP client is recorded as
                    // Failure_DirNotEmpty, whatever the actual cause.
                    RetVal = ftpClient.RemoveDirectory(FullPath(this.m_CurActionPath), (this.m_CurActionPath.Flags & ActionPath.ActionPathFlags.DeleteContents) != 0, m_CurActionPath.CopyStats, JobState);
                    if (RetVal)
                        this.m_CurActionPath.ActionResult = ActionPath.ActionResults.Success;
                    else
                        this.m_CurActionPath.ActionResult = ActionPath.ActionResults.Failure_DirNotEmpty;
                }
                else if (m_CurActionPath.StorageType == PathStorageTypes.AmazonS3)
                {
                    // The credentials come from the action path after ProcessValue is applied: the
                    // password becomes AccessKey and the user id becomes AccessKeyId.
                    var AmazonProfile = new MELRADEXCloudServices.AmazonS3Profile{AccessKey = FileIOGlobals.g_cFileIOService.ProcessValue(m_CurActionPath.PathPassword), AccessKeyId = FileIOGlobals.g_cFileIOService.ProcessValue(m_CurActionPath.PathUserId), RegionName = this.m_CurActionPath.AmazonRegionName };
                    MELRADEXCloudServices.AmazonS3 amazonS3 = new MELRADEXCloudServices.AmazonS3(AmazonProfile, SPIBaseSource.cSPI);
                    string BucketName = "";
                    // The bucket is the text before the first backslash, with any trailing colons
                    // trimmed. For example, RootPath "bucket:\data" gives index 7, then "bucket:",
                    // then "bucket". RootPath "bucket:" with no backslash gives "bucket" as well.
                    int PathSepIndex = this.m_CurActionPath.RootPath.IndexOf('\\');
                    if (PathSepIndex == -1)
                        BucketName = this.m_CurActionPath.RootPath;
                    else
                        BucketName = this.m_CurActionPath.RootPath.Substring(0, PathSepIndex);
                    BucketName = BucketName.TrimEnd(':');
                    // Leading backslashes are trimmed from Subfolder before it is used as the S3
                    // folder key. RetVal becomes true once DeleteFolder returns, and ActionResult
                    // is left unchanged. An exception from DeleteFolder goes to the catch block,
                    // and the method then returns false.
                    amazonS3.DeleteFolder(BucketName, this.m_TaskRequest.Subfolder.TrimStart('\\'), (this.m_CurActionPath.Flags & ActionPath.ActionPathFlags.DeleteContents) != 0);
                    RetVal = true;

                }
                else if (m_CurActionPath.StorageType == PathStorageTypes.AzureBlobStorage)
                {
                    var AccountProfile = new MELRADEXCloudServices.AzureStorageAccountProfile();
                    AccountProfile.AccessName = this.m_CurActionPath.ServerName;
                    AccountProfile.AccountName = "";
                    AccountProfile.AccountType = MELRADEXCloudServices.AzureStorageAccountProfile.AccountTypes.BlobStore;
                    // Reg1 and Reg2 carry the processed user id and password, while ServerName is
                    // used as the access name.
                    AccountProfile.Reg1 = FileIOGlobals.g_cFileIOService.ProcessValue(m_CurActionPath.PathUserId);
                    AccountProfile.Reg2 = FileIOGlobals.g_cFileIOService.ProcessValue(m_CurActionPath.PathPassword);
                    var AzureInterface = new MELRADEXCloudServices.AzureBlobStorage(SPIBaseSource.cSPI, AccountProfile);
                    string StorageAccountName = "";
                    // The account name drops one character before the backslash, or the last
                    // character when there is no backslash. For example, "acct:\dir" gives index 5
                    // and Substring(0, 4) gives "acct"; "acct:" alone also gives "acct".
                    int PathSepIndex = this.m_CurActionPath.RootPath.IndexOf('\\');
                    if (PathSepIndex == -1)
                        StorageAccountName = this.m_CurActionPath.RootPath.Substring(0, this.m_CurActionPath.RootPath.Length - 1);
                    else
                        StorageAccountName = this.m_CurActionPath.RootPath.Substring(0, PathSepIndex - 1);

                    // The delete call sets this flag by ref when it stops early. A stopped
                    // deletion is logged as a warning and counts as Failure, even though some
                    // blobs may already be gone.
                    var DeleteTimeAllowedReached = false;
                    AzureInterface.DeleteBlobsInFolder(StorageAccountName, m_TaskRequest.Subfolder, ref DeleteTimeAllowedReached);
                    if (DeleteTimeAllowedReached)
                    {
                        this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.LogEntryWarn, SPIBase.EventCategory.ERR_RUNTIME, "Truncate delete interrupted due to long duration. ", null);
                        RetVal = false;
                        this.m_CurActionPath.ActionResult = ActionPath.ActionResults.Failure;
                    }
                    else
                    {
                        RetVal = true;
                    }
                }
                else
                {
                    bool ExceededTimeraLimit = false;
                    // The local delete gets a deadline five minutes from now in UTC. If the
                    // deadline passes, the callee sets ExceededTimeraLimit instead of finishing.
                    DateTime DirectoryProcessThresholdTime = DateTime.UtcNow.AddMinutes(5);
                    // The two long-path request flags are passed through separately, one forcing
                    // long-path handling at MAX_PATH and one marking the name as already
                    // long-path.
                    bool isLongPathFilename = (this.m_TaskRequest.FileActnFlags & FileTaskRequest.FileActionsFlags.IsLongPathFileName) != 0;
                    RetVal = fileIOItem.RemoveDirectory(DirSpec,
                                                        (this.m_CurActionPath.Flags & ActionPath.ActionPathFlags.DeleteContents) != 0,
                                                        this.m_CurActionPath.CopyStats,
                                                        ref ExceededTimeraLimit,
                                                        DirectoryProcessThresholdTime,
                                                        (this.m_TaskRequest.FileActnFlags & FileTaskRequest.FileActionsFlags.ForceMaxPathToLongPathFileName) != 0,
                                                        isLongPathFilename,
                                                        false,
                                                        m_CurActionPath,
                                                        m_TaskRequest);

                    // A timeout is checked before RetVal, so an interrupted delete is reported as
                    // Failure even if the callee returned true.
                    if (ExceededTimeraLimit)
                    {
                        this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.LogEntryWarn, SPIBase.EventCategory.ERR_RUNTIME, "Truncate delete interrupted due to long duration. ", null);
                        RetVal = false;
                        this.m_CurActionPath.ActionResult = ActionPath.ActionResults.Failure;
                    }
                    else if (!RetVal)
                    {
                        // A directory that is already missing counts as success: the result is
                        // logged, SuccessDueToNotFound is set, and ActionResult becomes Success.
                        if (fileIOItem.LastError == MELRADEXExceptionCode.FILE_NOT_FOUND ||
                            fileIOItem.LastError == MELRADEXExceptionCode.PATH_NOT_FOUND
                            )
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Folder was not deleted because it no longer exists. ", true);
                            SuccessDueToNotFound = true;
                            RetVal = true;
                            this.m_CurActionPath.ActionResult = ActionPath.ActionResults.Success;
                        }
                        else
                        {
                            // The attached message text depends on whether the directory was not
                            // empty (5812) or failed for another reason (5813). The path event
                            // that follows reports SPIErr_LastException, which is the error just
                            // attached.
                            if (fileIOItem.LastError == MELRADEXExceptionCode.DIR_NOT_EMPTY)
                            {
                                SPIBaseSource.cSPI.SPI_ErrAttach(0, SPIBaseSource.SPI_Msg(5812), false, fileIOItem.LastError);
                            }
                            else
                            {
                                SPIBaseSource.cSPI.SPI_ErrAttach(0, SPIBaseSource.SPI_Msg(5813), false, fileIOItem.LastError);
                            }
                            this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.MessageBoxError, SPIBase.EventCategory.ERR_DELETE, "", SPIBaseSource.cSPI.SPIErr_LastException);
                            RetVal = false;
                            this.m_CurActionPath.ActionResult = ActionPath.ActionResults.Failure;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // An unexpected exception is reported as a critical path event and is not
                // rethrown. RetVal keeps whatever value it had, which is false unless a branch had
                // already set it.
                this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ProgrammingBug, "", Ex);
            }
            finally
            {
                // Cleanup runs on every exit path: the FTP connection is released, the FileIOItem
                // is disposed, and the SPIEnter call is balanced.
                if (ftpClient != null) MELRADEXFtp.ReleaseFTPConnection(ftpClient);
                FileIOItem.DisposeFileIOClass(ref fileIOItem);
                SPIBaseSource.cSPI.SPIExit(LocalEntryID);
            }

            return RetVal;
        }

        /// <summary>
        /// Returns whether FolderPath exists, using FTP when ActnPath is an FTP path and local file
        /// I/O otherwise. Lookup errors give false rather than an exception.
        /// </summary>
        private bool FolderExists(MELRADEXPathInfo FolderPath, ActionPath ActnPath)
        {
            bool RetVal = false;
            int LocalEntryID = 0;
            MELRADEXFtp ftpClient = null;

            RetVal = false;
            try
            {
                // LogTaskId is set before SPIEnter so that the entry and any later log lines are
                // tagged with the job's display id.
                SPIBaseSource.cSPI.LogTaskId = m_TaskRequest.JobDisplayId;
                LocalEntryID = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FolderExists");
                if (ActnPath.IsFTP)
                {
                    ftpClient = MELRADEXFtp.GetFTPConnection(ActnPath.FtpProperties);
                    RetVal = ftpClient.FolderExists(FolderPath.FullPath, JobState);
                }
                else
                {
                    FileIOItem fileIOItem = null;

                    try
                    {
                        fileIOItem = FileIOItem.CreateFileIOItem(this.JobState, this.m_TaskId, DataBlockSize);
                        RetVal = fileIOItem.FolderExists(FolderPath);
                        // FolderExists can return false with a non-OK LastError. Not-found and
                        // invalid-name codes just mean the folder is absent and are not reported.
                        // Any other code raises a critical event showing the code in lowercase
                        // hex; for example, 32 appears as "ErrorCode=0x20".
                        if (fileIOItem.LastError != MELRADEXExceptionCode.OK)
                        {
                            switch ((uint)fileIOItem.LastError)
                            {
                                case MELRADEXExceptionCode.FILE_NOT_FOUND:
                                case MELRADEXExceptionCode.PATH_NOT_FOUND:
                                case MELRADEXExceptionCode.INVALID_NAME:
                                    break;
                                default:
                                    SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, fileIOItem.LastError);
                                    CreatePathEvent(ActnPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ERR_FOLDER, "Error trying to find folder. " +
                                                                    $"ErrorCode=0x{fileIOItem.LastError:x} {SPIBase.DecodeAPIError(fileIOItem.LastError)}"
                                                   );
                                    break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The exception is rethrown after the inner finally disposes the
                        // FileIOItem, so the outer catch reports it and the method returns false.
                        throw;
                    }
                    finally
                    {
                        FileIOItem.DisposeFileIOClass(ref fileIOItem);
                    }

                }
            }
            catch (Exception Ex)
            {
                this.CreatePathEvent(ActnPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ProgrammingBug, "", Ex);
            }
            finally
            {
                if (ftpClient != null) MELRADEXFtp.ReleaseFTPConnection(ftpClient);
                SPIBaseSource.cSPI.SPIExit(LocalEntryID);
            }
            return RetVal;
        }
        #endregion

        #region Rename
        /// <summary>
        /// Renames the file or folder of each pending action path to RootPath plus NewFileName.
        /// Results are recorded on each ActionPath and as path events. Nothing is returned.
        /// </summary>
        private void ProcessRename()
        {
            int ProcessEntryID = 0;
            MELRADEXPathInfo ExistingFolderName = null;
            MELRADEXPathInfo NewFolderName = null;
            bool FolderToBeRenamedToSameName = false;
            FileIOItem fileIOItem = null;

            try
            {
                ProcessEntryID = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.ProcessRename");
                fileIOItem = FileIOItem.CreateFileIOItem(this.JobState, this.m_TaskId, DataBlockSize);
                // m_CurActionPath is reassigned on each pass because FullPath, CreatePathEvent and
                // the catch block rely on it. An exception stops the remaining paths and is logged
                // against the path being processed at the time. Paths that are null, source paths
                // or no longer Incomplete are skipped.
                for (int I = 0; I < this.m_TaskRequest.ActionPaths.Length; I++)
                {
                    this.m_CurActionPath = this.m_TaskRequest.ActionPaths[I];
                    if (this.m_CurActionPath != null && this.m_CurActionPath.ActionResult == ActionPath.ActionResults.Incomplete && !this.m_CurActionPath.IsSourcePath)
                    {
                        ExistingFolderName = new MELRADEXPathInfo(this.FullPath(this.m_CurActionPath));
                        // The new name is built by plain concatenation with no separator added.
                        // For example, RootPath "C:\data\" and NewFileName "b" give "C:\data\b".
                        NewFolderName = new MELRADEXPathInfo($"{this.m_CurActionPath.RootPath}{this.m_CurActionPath.NewFileName}");
                        FolderToBeRenamedToSameName = false;
                        // A case-insensitive match means only the letter case changes. In that
                        // case the existence checks below are skipped, because both names resolve
                        // to the same folder.
                        if (String.Compare(ExistingFolderName.FullPath, NewFolderName.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            //the check to see if the folder exists will fail if the 
                            //folder names are the same so avoid that problem
                            FolderToBeRenamedToSameName = true;
                        }

                        // An empty source path raises event 4313, and no rename is attempted for
                        // that path.
                        if (String.IsNullOrEmpty(ExistingFolderName.FullPath))
                        {
                            this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ERR_PATH, SPIBaseSource.SPI_Msg(4313));
                        }
                        else
                        {
                            if (m_CurActionPath.IsFTP)
                            {
                                // For FTP, the existing and new final name components must match
                                // ignoring case. Otherwise an error event is raised and the path
                                // is skipped with its ActionResult unchanged.
                                if (String.Compare(ExistingFolderName.FileNameAndExt, NewFolderName.FileNameAndExt, StringComparison.OrdinalIgnoreCase) != 0)
                                {
                                    this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ERR_PATH, SPIBaseSource.SPI_Msg(4314) + SPIBaseSource.SPI_Msg(4315));
                                    continue;
                                }
                            }
                            else if (m_CurActionPath.StorageType != PathStorageTypes.AzureBlobStorage && m_CurActionPath.StorageType != PathStorageTypes.AmazonS3)
                            {
                                if (FolderToBeRenamedToSameName == false)
                                {//do these checks only if the same folder isnt being renamed
                                 //In such a situation the below checks are not needed
                                 //The entire purpose of doing such a rename is to just alter the case of the dir 
                                 //which will come out to be same anyways in the code below
                                    if (m_TaskRequest.TaskQueueTime.AddSeconds(10) < DateTime.UtcNow)
                                    {
                                        if (m_TaskRequest.IsFolder)
                                        {
                                            // test to see if we should proceed
                                            if (fileIOItem.FolderExists(NewFolderName))
                                            {
                                                if (!fileIOItem.FolderExists(ExistingFolderName))
                                                {
                                                    continue;   // folder no longer exists so complete folder rename no longer possible   
                                                }
                                                // must check for existence of both before failure
                                                this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.MessageBoxError, SPIBase.EventCategory.ERR_FILE, $"Unable to rename folder because the New folder name already exists. Path={NewFolderName.FullPath}");
                                                m_CurActionPath.ActionResult = ActionPath.ActionResults.Failure;
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // test to see if we should proceed
                                            if (fileIOItem.FileExists(NewFolderName))
                                            {
                                                if (!fileIOItem.FileExists(ExistingFolderName))
                                                {
                                                    continue;   // file no longer exists so complete file rename no longer possible   
                                                }
                                                // must check for existence of both before failure
                                                this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.MessageBoxError, SPIBase.EventCategory.ERR_FILE, $"Unable to rename file because the New file name already exists. Path={NewFolderName.FullPath}");
                                                m_CurActionPath.ActionResult = ActionPath.ActionResults.Failure;
                                                continue;
                                            }
                                        }
                                    }
                                }

                                // A read-only item has that attribute cleared before the rename.
                                // If clearing fails, message 450 is prefixed to the result and the
                                // path is skipped.
                                if ((this.m_CurActionPath.SuperOpenParams.CurIOAttributes & FileAttributes.ReadOnly) != 0)
                                {
                                    if (!this.AlterFileAttributes(ExistingFolderName, this.m_CurActionPath.SuperOpenParams.CurIOAttributes & (~FileAttributes.ReadOnly), this.m_CurActionPath, false))
                                    {
                                        m_CurActionPath.ResultEx.AddMessagePrefix(SPIBaseSource.SPI_Msg(450, NewFolderName.FullPath));
                                        continue;   //cant alter attributes on existing folder so cant rename  
                                    }
                                }
                            }
                            //proceed with rename
                            if (this.RenameFile(ExistingFolderName, NewFolderName, this.m_CurActionPath))
                            {
                                // After a successful rename, a reporting-only event records the
                                // new path, using message 4979 for folders and 4980 for files.
                                if (m_TaskRequest.IsFolder) this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.ReportingOnly, SPIBase.EventCategory.ERR_FILE, string.Format(SPIBaseSource.SPI_Msg(4979), NewFolderName.FullPath));
                                else this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.ReportingOnly, SPIBase.EventCategory.ERR_FILE, string.Format(SPIBaseSource.SPI_Msg(4980), NewFolderName.FullPath));
                                // The original attributes, including ReadOnly, are restored on the
                                // new name. If that fails, only a message prefix is added and the
                                // rename still stands.
                                if ((this.m_CurActionPath.SuperOpenParams.CurIOAttributes & FileAttributes.ReadOnly) != 0)
                                {
                                    if (!this.AlterFileAttributes(NewFolderName, this.m_CurActionPath.SuperOpenParams.CurIOAttributes, this.m_CurActionPath))
                                    {
                                        this.m_CurActionPath.ResultEx.AddMessagePrefix(string.Format(SPIBaseSource.SPI_Msg(4317), NewFolderName));   //cant alter attributes on new folder 
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // The exception is logged against whichever action path was current when it was
                // thrown.
                this.CreatePathEvent(this.m_CurActionPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ProgrammingBug, "", Ex);
            }
            finally
            {
                FileIOItem.DisposeFileIOClass(ref fileIOItem);
                SPIBaseSource.cSPI.SPIExit(ProcessEntryID);
            }
        }

        /// <summary>
        /// Renames ExistingName to NewName through FTP, Azure Blob Storage or local file I/O. It
        /// returns true on success, or when a local rename is found to have already happened.
        /// Failures raise path events and, for blocked names, set ActionResult.
        /// </summary>
        private bool RenameFile(MELRADEXPathInfo ExistingName, MELRADEXPathInfo NewName, ActionPath ActnPath)
        {
            bool RetVal = false;
            int ProcessEntryID = 0;
            MELRADEXFtp ftpClient = null;
            string LocalLogTaskId;
            RetVal = false;
            try
            {
                ProcessEntryID = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}.RenameFile");
                // CopyStats is created lazily so that the local rename call receives a non-null
                // statistics object.
                if (ActnPath.CopyStats == null) ActnPath.CopyStats = new CopyStats();
                if (ActnPath.IsFTP)
                {
                    ftpClient = MELRADEXFtp.GetFTPConnection(ActnPath.FtpProperties);
                    // The FTP client's boolean result decides success. A failure raises critical
                    // event 4981 and leaves RetVal false.
                    if (!ftpClient.RenameFile(ExistingName.FullPath, NewName.FullPath, this.JobState))
                    {
                        this.CreatePathEvent(ActnPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ERR_FTPCOM, SPIBaseSource.SPI_Msg(4981));
                    }
                    else
                    {
                        RetVal = true;
                    }
                }
                else if (ActnPath.StorageType == PathStorageTypes.AzureBlobStorage)
                {
                    // since you cant rename a blob, this not only renames the blob to the new name but also renames all the blobs inside this blob
                    // hence need a async call
                    LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                    // The current LogTaskId is captured into a local and reapplied inside the
                    // delegate, so that logging from ProcessAzureBlobRenameAsync carries the same
                    // task id. The delegate's boolean result decides success.
                    if (SPIBaseSource.cSPI.ExecuteAsyncFunction<bool>(() =>
                                                                {
                                                                    SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                                                                    return ProcessAzureBlobRenameAsync(ExistingName, NewName, ActnPath);
                                                                }
                                                                ))
                    {
                        RetVal = true;
                    }
                    else
                    {
                        this.CreatePathEvent(ActnPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ERR_FTPCOM, $"Rename of Azure blob failed. ");
                    }
                }
                else
                {
                    FRN frnFile;
                    bool ExistsInCmprFldr;
                    bool WasDir;
                    long DateCreated;
                    FileIOItem fileIOItem = null;
                    bool ProcessingDone = false;

                    try
                    {
                        fileIOItem = FileIOItem.CreateFileIOItem(this.JobState, this.m_TaskId, DataBlockSize);
                        // moves a file of any attributes; this may change atttibutes such as ReadOnly
                        var MoveOptions = SPIStdEnumLib.WinAPIs.MoveFileOptions.MOVEFILE_REPLACE_EXISTING;
                        // The local move defaults to MOVEFILE_REPLACE_EXISTING, but no options are
                        // passed when the current attributes mark a directory.
                        if ((ActnPath.SuperOpenParams.CurIOAttributes & FileAttributes.Directory) != 0)
                        {
                            //the underlying abse impl checks if this is true and does a dir rename using movefile
                            //so we we, do not specify any options if its a folder being renamed
                            MoveOptions = SPIStdEnumLib.WinAPIs.MoveFileOptions.None;
                        }
                        ExistsInCmprFldr = false;
                        WasDir = false;
                        // The FRN and backup creation date are passed by ref. The values the
                        // callee returns are written back to ActnPath whether the rename succeeds
                        // or fails.
                        frnFile = ActnPath.FRN;
                        DateCreated = ActnPath.SuperOpenParams.BkupFileCreateDate;
                        if (!fileIOItem.RenameFile(ExistingName, NewName, MoveOptions,
                                                  false, true, ActnPath.CopyStats, null, ref frnFile, ref ExistsInCmprFldr, ref DateCreated, ref WasDir))
                        {

                            ActnPath.SuperOpenParams.BkupFileCreateDate = DateCreated;
                            ActnPath.FRN = frnFile;
                            // LastError is attached so that SPIErr_Number and SPIErr_LastException
                            // describe this rename failure for the checks below.
                            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, fileIOItem.LastError);
                            bool AlreadyRenamed = false;
                            // A source-equals-destination error is ignored when the source no
                            // longer exists and the target does, since the item appears to be
                            // renamed already. Files and folders are checked with the matching
                            // existence test, chosen by IsFolder.
                            if (SPIBaseSource.cSPI.SPIErr_Number == MELRADEXExceptionCode.SOURCE_EQ_DEST)
                            {
                                // The original exception is saved before the existence checks so
                                // that it can be attached again below if the item was not in fact
                                // already renamed.
                                SPIException ExToAttach = SPIBaseSource.cSPI.SPIErr_LastException;
                                if (m_TaskRequest.IsFolder == true)
                                {
                                    //do extra checks to prevent the wrapping of error by the caller
                                    //perhaps the check of the containing folder code has incorrectly reported fine
                                    //by doing the recheck we can later contiue execution going forward
                                    if (fileIOItem.FolderExists(ExistingName) == false && fileIOItem.FolderExists(NewName) == true)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Ignoring error on rename because the folder appears to already have been renamed. ", true);
                                        AlreadyRenamed = true;
                                    }
                                }
                                else
                                {
                                    if(fileIOItem.FileExists(ExistingName) == false && fileIOItem.FileExists(NewName) == true)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Ignoring error on rename because the folder appears to already have been renamed. ", true);
                                        AlreadyRenamed = true;
                                    }
                                }
                                if (!AlreadyRenamed)
                                    SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ExToAttach);
                            }
                            // A blocked or not-fully-valid filename is marked
                            // Failure_FilenameBlocked. Access-denied and other errors only raise
                            // critical events and leave ActionResult as it was.
                            if (!AlreadyRenamed)
                            {
                                if (SPIBaseSource.cSPI.SPIErr_Number == MELRADEXExceptionCode.NO_FILE_EXTENSION_ALLOWED ||
                                    SPIBaseSource.cSPI.SPIErr_Number == MELRADEXExceptionCode.FILENAME_NOT_COMPLETELY_VALID)
                                {
                                    this.CreatePathEvent(ActnPath, SPIBase.EventSeverity.MessageBoxError, SPIBase.EventCategory.ERR_UNDEMUX, SPIBaseSource.SPI_Msg(4982), SPIBaseSource.cSPI.SPIErr_LastException);
                                    ActnPath.ActionResult = ActionPath.ActionResults.Failure_FilenameBlocked;
                                }
                                else if (SPIBaseSource.cSPI.SPIErr_Number == MELRADEXExceptionCode.ACCESS_DENIED)
                                {
                                    this.CreatePathEvent(ActnPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ProgrammingBug, SPIBaseSource.SPI_Msg(4983), SPIBaseSource.cSPI.SPIErr_LastException);
                                }
                                else
                                {
                                    this.CreatePathEvent(ActnPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ProgrammingBug, "", SPIBaseSource.cSPI.SPIErr_LastException);
                                }
                                // ProcessingDone marks a real failure. When it stays false,
                                // including the already-renamed case, RetVal becomes true after
                                // disposal.
                                ProcessingDone = true;
                            }
                        }
                        else
                        {
                            ActnPath.SuperOpenParams.BkupFileCreateDate = DateCreated;
                            ActnPath.FRN = frnFile;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        FileIOItem.DisposeFileIOClass(ref fileIOItem);
                    }
                    if (!ProcessingDone) RetVal = true;
                }
            }
            catch (Exception Ex)
            {
                // An unexpected exception becomes a critical event and the method returns false.
                // The finally block still releases the FTP connection and calls SPIExit.
                this.CreatePathEvent(ActnPath, SPIBase.EventSeverity.Critical, SPIBase.EventCategory.ProgrammingBug, "", Ex);
            }
            finally
            {
                if (ftpClient != null) MELRADEXFtp.ReleaseFTPConnection(ftpClient);
                SPIBaseSource.cSPI.SPIExit(ProcessEntryID);
            }
            return RetVal;
        }
        #endregion
    }
}
