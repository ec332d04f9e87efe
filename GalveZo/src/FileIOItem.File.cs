using System;
using System.IO;
using System.Security.Cryptography;
using JalmeDor;
using LandaRia;
using SPICryptoLib;
using SPIStdEnumLib;
using VelvaTec;
using static SPIBaseSource;

namespace GalveZo
{
    /// <summary>
    /// The open file of a file I/O item: opened as a managed FileStream, read and written in blocks,
    /// positioned, hashed as it is written, timestamped and closed.
    /// </summary>
    internal partial class FileIOItem
    {
        private HashAlgorithm m_Hash;                                           // Hash of the data written, per file.
        private bool m_EndOfStream;                                             // Last read reached the end of the file.

        internal Stream FileStream => m_FileStream;
        internal bool UsingBackupRead => m_FileStream is MELRADEXBackupStream;
        internal bool EndOfStream => m_EndOfStream;

        /// <summary>
        /// Opens FilePath: for reading when DesiredAccess has no GENERIC_WRITE, else created or
        /// opened for writing as CreationDisposition says. An ioDelta open also loads the file's
        /// delta signatures; opened for writing, the file there is set aside (".~seed") as the
        /// seed of the delta copy. False with LastError set when the file can not be opened.
        /// </summary>
        internal bool OpenFile(MELRADEXPathInfo FilePath, SPIEnums.AccessFlags DesiredAccess, SPIEnums.ShareFlags ShareMode, SPIEnums.CreationFlags CreationDisposition,
            MELRADEXFileRequest.MELRADEX_File_Request_Flags Flags, ActionPath ActnPath)
        {
            int EnterId = cSPI.SPIEnter(ModuleName + ".OpenFile");
            try
            {
                m_LastError = 0;
                m_FilePathInfo = FilePath;
                m_FilePathInfo_PreVSS = FilePath;
                m_DestinationPathInfo = FilePath;
                m_OpenDesiredAccess = DesiredAccess;
                m_FileRequest2 = ActnPath?.SuperOpenParams ?? new SPIFileRequest2();
                m_EndOfStream = false;
                bool ForWrite = (DesiredAccess & SPIEnums.AccessFlags.GENERIC_WRITE) != 0;
                FileMode Mode = !ForWrite ? FileMode.Open : CreationDisposition == SPIEnums.CreationFlags.CreateAlways ? FileMode.Create : CreationDisposition == SPIEnums.CreationFlags.OpenAlways ? FileMode.OpenOrCreate : FileMode.Open;
                FileShare Share = (ShareMode & SPIEnums.ShareFlags.FILE_SHARE_WRITE) != 0 ? FileShare.ReadWrite : (ShareMode & SPIEnums.ShareFlags.FILE_SHARE_READ) != 0 || !ForWrite ? FileShare.Read : FileShare.None;
                string SeedPath = FilePath.FullPath + ".~seed";
                bool HasSeed = ForWrite && (Flags & MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta) != 0 && File.Exists(FilePath.FullPath);
                if (HasSeed)
                {
                    File.Delete(SeedPath);
                    File.Move(FilePath.FullPath, SeedPath);
                }
                FileStream Fs = new FileStream(FilePath.FullPath, Mode, ForWrite ? FileAccess.ReadWrite : FileAccess.Read, Share, m_DataBlockSize > 0 ? m_DataBlockSize : 4096);
                m_FileStream = Fs;
                m_FileHandle = Fs.SafeFileHandle;
                m_TimeOfOpen = SPIStdBaseWLib.SPIBaseW.HighResTimer();
                if ((Flags & MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta) != 0)
                {
                    FileIOItem Seed = this;
                    if (HasSeed)
                    {
                        Seed = CreateFileIOItem(JobState, m_FileTaskId, m_DataBlockSize, m_ThreadPool);
                        Seed.OpenFile(new MELRADEXPathInfo(SeedPath), SPIEnums.AccessFlags.GenericRead, SPIEnums.ShareFlags.FileShareRead, SPIEnums.CreationFlags.OPEN_EXISTING, 0, null);
                    }
                    m_MELRADEXDelta = new MELRADEXDelta(Seed);
                }
                return true;
            }
            catch (Exception ex)
            {
                m_LastError = ex is FileNotFoundException ? WinAPIs.APIErrors.ERROR_FILE_NOT_FOUND : (WinAPIs.APIErrors)(System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF);
                SPI_AssertErrAttach(ex);
                LastMELRADEXException = new SPIException(cSPI, ex, (int)m_LastError, FilePath.FullPath);
                return false;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        /// <summary>
        /// Reads up to Count bytes at the current position; 0 at the end of the file.
        /// </summary>
        internal int Read(byte[] Buffer, int Offset, int Count)
        {
            double Start = SPIStdBaseWLib.SPIBaseW.HighResTimer();
            int Num = m_FileStream.Read(Buffer, Offset, Count);
            m_TotalIOMilliSeconds += SPIStdBaseWLib.SPIBaseW.HighResTimer() - Start;
            m_TotalReads++;
            m_TotalReadBytes += Num;
            m_EndOfStream = Num == 0 || (m_FileStream.CanSeek && m_FileStream.Position >= m_FileStream.Length);
            return Num;
        }

        /// <summary>
        /// Writes one copy block: the bytes after its header bytes go to the file and the hash.
        /// IsWriteComplete ends the file's hash into HashValue.
        /// </summary>
        internal WriteResult Write(byte[] Buffer, int DataInBuffer, FileBuffer.sectDescFlags BlockType, int SequenceNumber, int HeaderBytesInBuffer,
            bool IsWriteComplete, float DestLimitBytesPerMS, string DestMachineUpper)
        {
            WriteResult Result = new WriteResult();
            try
            {
                int DataBytes = DataInBuffer - HeaderBytesInBuffer;
                if (DataBytes > 0 && Buffer != null)
                {
                    if (!WriteBlockInternal(Buffer, HeaderBytesInBuffer, DataBytes, (BlockType & FileBuffer.sectDescFlags.FileData) != 0, false))
                        throw LastMELRADEXException ?? new SPIException(cSPI, null, (int)m_LastError, "Write failed.", SPIBase.EventSeverity.Error, SPIBase.EventCategory.ERR_FILE);
                    Result.DataBytesWritten = DataBytes;
                }
                Result.NumBytesWritten = DataInBuffer;
                LastWriteBlockSeqNumber = SequenceNumber;
                if (IsWriteComplete)
                {
                    if (m_Hash == null) InitializeNewHash(SPICrypto.Hash.Provider.SHA1);
                    m_Hash.TransformFinalBlock(new byte[0], 0, 0);
                    HashValue = m_Hash.Hash;
                    m_Hash.Dispose();
                    m_Hash = null;
                }
                Result.Success = true;
            }
            catch (Exception ex)
            {
                Result.MELRADEXEx = ex as SPIException ?? new SPIException(cSPI, ex);
            }
            return Result;
        }

        /// <summary>
        /// Writes Count bytes of Buffer from Offset; data stream bytes are hashed and counted.
        /// </summary>
        private bool WriteBlockInternal(byte[] Buffer, int Offset, int Count, bool IsDataStream, bool IsSecurityStream)
        {
            try
            {
                double Start = SPIStdBaseWLib.SPIBaseW.HighResTimer();
                m_FileStream.Write(Buffer, Offset, Count);
                m_TotalIOMilliSeconds += SPIStdBaseWLib.SPIBaseW.HighResTimer() - Start;
                m_TotalWrites++;
                m_AllStreamsBytesWritten += Count;
                if (IsDataStream)
                {
                    m_DataStreamBytesWritten += Count;
                    if (m_Hash == null) InitializeNewHash(SPICrypto.Hash.Provider.SHA1);
                    m_Hash.TransformBlock(Buffer, Offset, Count, null, 0);
                }
                return true;
            }
            catch (Exception ex)
            {
                m_LastError = (WinAPIs.APIErrors)(System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF);
                LastMELRADEXException = new SPIException(cSPI, ex, (int)m_LastError);
                return false;
            }
        }

        /// <summary>
        /// Starts a new hash of the data written, with the provider's algorithm.
        /// </summary>
        internal void InitializeNewHash(SPICrypto.Hash.Provider HashProvider)
        {
            m_Hash?.Dispose();
            switch (HashProvider)
            {
                case SPICrypto.Hash.Provider.MD5: m_Hash = MD5.Create(); break;
                case SPICrypto.Hash.Provider.SHA256: m_Hash = SHA256.Create(); break;
                default: m_Hash = SHA1.Create(); break;
            }
            m_DataStreamBytesWritten = 0;
            m_AllStreamsBytesWritten = 0;
        }

        internal bool SetFilePosition(long Offset, SeekOrigin Origin)
        {
            try
            {
                m_FileStream.Seek(Offset, Origin);
                m_TotalRepositions++;
                return true;
            }
            catch (Exception ex)
            {
                m_LastError = WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
                LastMELRADEXException = new SPIException(cSPI, ex);
                return false;
            }
        }

        internal void PrepareFtpForCopy(long ResumeOffset)
        {
            if (ResumeOffset != 0)
                SetFilePosition(ResumeOffset, SeekOrigin.Begin);
        }

        /// <summary>
        /// Sets the path's creation, last write and (when given) last access times from the
        /// request; 0, or the error number.
        /// </summary>
        internal int SetFileTimes(MELRADEXPathInfo FilePath, SPIFileRequest2 FileRequest)
        {
            try
            {
                string Path = FilePath.FullPath;
                bool IsDir = Directory.Exists(Path);
                if (FileRequest.NewCreationTime != 0)
                {
                    if (IsDir) Directory.SetCreationTimeUtc(Path, DateTime.FromFileTimeUtc(FileRequest.NewCreationTime));
                    else File.SetCreationTimeUtc(Path, DateTime.FromFileTimeUtc(FileRequest.NewCreationTime));
                }
                if (FileRequest.NewLastWriteTime != 0)
                {
                    if (IsDir) Directory.SetLastWriteTimeUtc(Path, DateTime.FromFileTimeUtc(FileRequest.NewLastWriteTime));
                    else File.SetLastWriteTimeUtc(Path, DateTime.FromFileTimeUtc(FileRequest.NewLastWriteTime));
                }
                if (FileRequest.NewLastAccessTime > 0)
                {
                    if (IsDir) Directory.SetLastAccessTimeUtc(Path, DateTime.FromFileTimeUtc(FileRequest.NewLastAccessTime));
                    else File.SetLastAccessTimeUtc(Path, DateTime.FromFileTimeUtc(FileRequest.NewLastAccessTime));
                }
                return 0;
            }
            catch (Exception ex)
            {
                m_LastError = ex is FileNotFoundException ? WinAPIs.APIErrors.ERROR_FILE_NOT_FOUND : WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
                LastMELRADEXException = new SPIException(cSPI, ex, (int)m_LastError);
                return (int)m_LastError;
            }
        }

        /// <summary>
        /// Sets the archive file's creation and last write dates.
        /// </summary>
        private bool SetArchiveDates(MELRADEXPathInfo FilePath, bool IsCloudPath, DateTime CreateDate, DateTime EventDate)
        {
            if (IsCloudPath) return true;
            try
            {
                File.SetCreationTimeUtc(FilePath.FullPath, CreateDate);
                File.SetLastWriteTimeUtc(FilePath.FullPath, EventDate);
                return true;
            }
            catch (Exception ex)
            {
                m_LastError = WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
                LastMELRADEXException = new SPIException(cSPI, ex);
                return false;
            }
        }

        /// <summary>
        /// A ".zip" name is extracted as a ZIP archive; anything else is a plain file transfer.
        /// </summary>
        private static SPIEnums.ArchInternalTypes ArchiveExtractType(string FileNameAndExt)
        {
            return string.Equals(Path.GetExtension(FileNameAndExt ?? ""), ".zip", StringComparison.OrdinalIgnoreCase) ? SPIEnums.ArchInternalTypes.ZIP : SPIEnums.ArchInternalTypes.Arch_FileTransfer;
        }

        /// <summary>
        /// Checks the file exists; returns its size. Attributes are not checked here.
        /// </summary>
        private bool VerifyFile(MELRADEXPathInfo Unused, string FilePath, ref long FileSize, ref long CheckSum, FileAttributes AcceptAttributes)
        {
            FileInfo Info = new FileInfo(FilePath);
            if (!Info.Exists)
            {
                m_LastError = WinAPIs.APIErrors.ERROR_FILE_NOT_FOUND;
                return false;
            }
            FileSize = Info.Length;
            return true;
        }

        /// <summary>
        /// Windows security descriptors are not read here: false with ERROR_NOT_SUPPORTED.
        /// </summary>
        private bool GetSecurityDescriptor(MELRADEXSecurityDescriptor SecInfo, bool IsFolder, bool OwnerOnly)
        {
            m_LastError = WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
            return false;
        }

        /// <summary>
        /// Windows security descriptors are not written here: false with ERROR_NOT_SUPPORTED.
        /// </summary>
        private bool SetSecurityDescriptor(MELRADEXSecurityDescriptor SecInfo, bool IsFolder, bool IsCloudPath, MELRADEXPathInfo FilePath = null)
        {
            m_LastError = WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
            return false;
        }

        /// <summary>
        /// Moves the existing destination into the backup folder, returning its creation date.
        /// </summary>
        private bool MoveToBackupFolder(MELRADEXPathInfo BackupFolderPath, ref long BkupCreateDate)
        {
            try
            {
                string Existing = m_DestinationPathInfo.FullPath;
                Directory.CreateDirectory(BackupFolderPath.FullPath);
                string Target = Path.Combine(BackupFolderPath.FullPath, Path.GetFileName(Existing));
                BkupCreateDate = File.GetCreationTimeUtc(Existing).ToFileTimeUtc();
                if (File.Exists(Target)) File.Delete(Target);
                File.Move(Existing, Target);
                return true;
            }
            catch (Exception ex)
            {
                m_LastError = WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
                LastMELRADEXException = new SPIException(cSPI, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes the file with kernel32's DeleteFile on Windows, elsewhere with the framework's
        /// call; false with LastError set (ERROR_FILE_NOT_FOUND when there is no such file).
        /// </summary>
        private bool DeleteFileByName(MELRADEXPathInfo FilePath)
        {
            if (SPIBase.IsWindows)
            {
                if (WinAPIs.DeleteFile(FilePath.InternalPath(false))) return true;
                m_LastError = (WinAPIs.APIErrors)System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return false;
            }
            try
            {
                if (!File.Exists(FilePath.FullPath))
                {
                    m_LastError = WinAPIs.APIErrors.ERROR_FILE_NOT_FOUND;
                    return false;
                }
                File.Delete(FilePath.FullPath);
                return true;
            }
            catch (Exception ex)
            {
                m_LastError = (WinAPIs.APIErrors)(System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF);
                return false;
            }
        }

        /// <summary>
        /// Renames a file or folder with kernel32's MoveFile on Windows, elsewhere with the
        /// framework's calls; neither replaces an existing new name. False with LastError set.
        /// </summary>
        private bool MoveFileByName(MELRADEXPathInfo ExistingFileName, MELRADEXPathInfo NewFileName)
        {
            if (SPIBase.IsWindows)
            {
                if (WinAPIs.MoveFile(ExistingFileName.InternalPath(false), NewFileName.InternalPath(false))) return true;
                m_LastError = (WinAPIs.APIErrors)System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return false;
            }
            try
            {
                if (Directory.Exists(ExistingFileName.FullPath)) Directory.Move(ExistingFileName.FullPath, NewFileName.FullPath);
                else File.Move(ExistingFileName.FullPath, NewFileName.FullPath);
                return true;
            }
            catch (Exception ex)
            {
                m_LastError = (WinAPIs.APIErrors)(System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF);
                return false;
            }
        }

        /// <summary>
        /// Carries out a file utility request on the open file: position, close, set dates,
        /// statistics (sizes and hash), or the hash of the named file.
        /// </summary>
        internal bool ExecuteFileUtility(SPIFileUtility FileUtility, CopyStats CopyStats, SPICrypto.Hash.Provider HashProvider, FileActionStatus FileCopyStatus)
        {
            int EnterId = cSPI.SPIEnter(ModuleName + ".ExecuteFileUtility");
            try
            {
                m_LastError = 0;
                switch (FileUtility.Request)
                {
                    case SPIFileUtility.SPI_File_Utility_Req.ioReqPosition:
                    case SPIFileUtility.SPI_File_Utility_Req.REQ_OPEN_LOCAL_COPY:
                        if (!SetFilePosition(FileUtility.FileOffset, FileUtility.MoveMethod)) break;
                        break;
                    case SPIFileUtility.SPI_File_Utility_Req.ioReqClose:
                        CloseFile(CopyStats);
                        break;
                    case SPIFileUtility.SPI_File_Utility_Req.ioReqSetDates:
                        SetFileTimes(m_FilePathInfo, new SPIFileRequest2() { NewCreationTime = FileUtility.CreationTime, NewLastWriteTime = FileUtility.LastWriteTIme, NewLastAccessTime = FileUtility.LastAccessTime });
                        break;
                    case SPIFileUtility.SPI_File_Utility_Req.ioReqGetStatstics:
                        FileUtility.cbDataStream = m_DataStreamBytesWritten;
                        FileUtility.cbAllStreams = m_AllStreamsBytesWritten;
                        FileUtility.HashValue = HashValue;
                        break;
                    case SPIFileUtility.SPI_File_Utility_Req.CalculateHashForName:
                    case SPIFileUtility.SPI_File_Utility_Req.ioReqReComputeCRC:
                        InitializeNewHash(HashProvider);
                        using (FileStream Fs = new FileStream(m_FilePathInfo.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            HashValue = m_Hash.ComputeHash(Fs);
                        FileUtility.HashValue = HashValue;
                        if (CopyStats != null) CopyStats.HashValue = HashValue;
                        break;
                }
            }
            catch (Exception ex)
            {
                if (m_LastError == 0) m_LastError = WinAPIs.APIErrors.ERROR_NOT_SUPPORTED;
                LastMELRADEXException = new SPIException(cSPI, ex);
            }
            finally
            {
                FileUtility.ErrorCode = (int)m_LastError;
                cSPI.SPIExit(EnterId);
            }
            return m_LastError == 0;
        }

        /// <summary>
        /// Closes an Azure blob destination: the blob stream is closed like a file.
        /// </summary>
        private void CloseAzureBlob(bool IsArchiveSource, SPIFileUtility RequestInfo, CopyStats CopyStats, FileTaskRequest FileTask, ActionPath ActnPath, bool DeleteFile)
        {
            if (!CloseFile(CopyStats, DeleteFile, ActnPath) && m_LastError == 0)
                m_LastError = WinAPIs.APIErrors.ERROR_CANCELLED;
        }

        /// <summary>
        /// Closes an Amazon S3 destination: CloseFile completes (or aborts) the upload.
        /// </summary>
        private void CloseAmazon(bool IsArchiveSource, SPIFileUtility RequestInfo, CopyStats CopyStats, FileTaskRequest FileTask, ActionPath ActnPath, bool DeleteFile)
        {
            if (!CloseFile(CopyStats, DeleteFile, ActnPath) && m_LastError == 0)
                m_LastError = WinAPIs.APIErrors.ERROR_CANCELLED;
        }

        /// <summary>
        /// Adds an Azure storage failure's status and error code to the exception's data; true when
        /// the exception was an Azure storage failure.
        /// </summary>
        private static bool AddAzureStorageExceptionData(Exception Ex, SPIException SPIEx)
        {
            if (!(Ex is Azure.RequestFailedException Rfe) || SPIEx == null) return false;
            SPIEx.Data["AzureStatus"] = Rfe.Status;
            SPIEx.Data["AzureErrorCode"] = Rfe.ErrorCode;
            return true;
        }
    }
}
