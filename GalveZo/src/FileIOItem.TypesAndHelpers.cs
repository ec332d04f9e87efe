using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using MELRADEXBrowseLib;
using SPIComConfigLib;
using JalmeDor;
using MELRADEXComServiceBaseLib;
using SPICryptoLib;
using VelvaTec;
using MELRADEXServiceBusLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using MELRADEXSqlLib;
using JalviLia;
using MELRADEXVssLibInterface;
using static JalmeDor.MELRADEXSecurityDescriptor;
using static SPIStdEnumLib.SPIEnums;
using static SPIStdEnumLib.WinAPIs;
using Directory = System.IO.Directory;
using File = System.IO.File;
using FileAttributes = SPIStdEnumLib.WinAPIs.FileAttributes;
using FileInfo = System.IO.FileInfo;

namespace GalveZo
{
    internal partial class FileIOItem : IDisposable
    {
        #region REPARSE_DATA_BUFFER structure related parts

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct REPARSE_DATA_BUFFER
        {
            public uint ReparseTag;
            public short ReparseDataLength;
            public short Reserved;       // Not used
            public short SubstituteNameOffset;   // Offset, in bytes, of symbolic link target name from beginning of PathBuffer
            public short SubstituteNameLength;   // Length, in bytes, of symbolic link target name
            public short PrintNameOffset;    // Offset, in bytes, of print name from beginning of PathBuffer
            public short PrintNameLength;    // Length, in bytes, of print name
            /// <summary>
            /// Fixed buffer of 0x4000 chars; SubstituteName and PrintName offsets and lengths index
            /// into it in bytes, so divide by 2 for char positions.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x4000)]
            public char[] ReparseTarget;   // PathBuffer used to retrieve actual path
        }

        #endregion

        #region Private Constants

        
        /// <summary>
        /// Guarded by s_FileIOClassesLock; access from multiple threads must hold that lock.
        /// </summary>
        private static Dictionary<Guid, FileIOItem> s_FileIOClasses = new Dictionary<Guid, FileIOItem>();
        private static object s_FileIOClassesLock = new object();

        private static MELRADEXMutexTraced s_LockCreateFolder = new MELRADEXMutexTraced("s_LockCreateFolder");
        /// <summary>
        /// Shared by all instances: at most 30 CreateFile calls run in parallel, used by
        /// ExecuteCreateFile.
        /// </summary>
        static SemaphoreSlim s_LimitOpenCloses = new SemaphoreSlim(30, 30);
        private static bool m_RDCSupported = true;
        private static SPICrypto.Hash.Provider _BestHashProvider =
            SPICrypto.Hash.Provider.MicrosoftCryptoAPIProviderHash;
        private static Dictionary<string, double> s_DestThrottles = new Dictionary<string, double>();


        private class StreamState
        {
            public byte[] Buffer { get; set; }
            public int Offset { get; set; }
            public int BytesToProcess { get; set; }
            public bool LastBlock { get; set; }
        }

        internal class WriteResult
        {
            public bool Success { get; set; }
            public SPIException MELRADEXEx { get; set; }
            public int NumBytesWritten { get; set; }
            public int DataBytesWritten { get; set; }
        }

        /// <summary>
        /// pad keeps the structure at the size the native call expects for the hint value.
        /// </summary>
        private struct FILE_IO_PRIORITY_HINT_INFO
        {
            public PRIORITY_HINT PriorityHint;
            public int pad;
        }
        private enum PRIORITY_HINT
        {
            IoPriorityHintVeryLow = 0,     // Defragging, content indexing and other background I/Os.
            IoPriorityHintLow = 1,     // Prefetching for applications.
            IoPriorityHintNormal = 2,  // Normal I/Os.
            MaximumIoPriorityHintType
        }

        /// <summary>
        /// http://pinvoke.net/default.aspx/kernel32/GetFileInformationByHandleEx.html
        /// </summary>
        private enum FILE_INFO_BY_HANDLE_CLASS
        {
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_BASIC_INFO structure will be used to store the information.
            /// </summary>
            FileBasicInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_STANDARD_INFO structure will be used to store the information.
            /// </summary>
            FileStandardInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_NAME_INFO structure will be used to store the information.
            /// </summary>
            FileNameInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_RENAME_INFO structure will be used to store the information.
            /// </summary>
            FileRenameInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_DISPOSITION_INFO structure will be used to store the information.
            /// </summary>
            FileDispositionInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_ALLOCATION_INFO structure will be used to store the information.
            /// </summary>
            FileAllocationInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_END_OF_FILE_INFO structure will be used to store the information.
            /// </summary>
            FileEndOfFileInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The file stream information will be used to store the information.
            /// </summary>
            FileStreamInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The file compression information will be used to store the information.
            /// </summary>
            FileCompressionInfo,
            /// <summary>
            /// Used with SetFileInformationByHandle. The FILE_ATTRIBUTE_TAG_INFO structure will be used to store the information.
            /// </summary>
            FileAttributeTagInfo,
            /// <summary>
            /// The FILE_ID_BOTH_DIR_INFO structure will be used to store the information.
            /// </summary>
            FileIdBothDirectoryInfo,
            /// <summary>
            /// The FILE_ID_BOTH_DIR_INFO structure will be used to store the information. 
            /// The SL_RETURN_SINGLE_ENTRY flag may be specified in the dwFlags parameter
            /// </summary>
            FileIdBothDirectoryRestartInfo,

            //These values are available from Windows Vista
            /// <summary>
            /// The FILE_IO_PRIORITY_HINT_INFO structure will be used to store the information.
            /// This value cannot be used in SetFileInformationByHandle before windows 10
            /// </summary>
            FileIoPriorityHintInfo,

            //These values are available from Windows Server 2008 R2 and Windows 7 onwards
            /// <summary>
            /// The FILE_REMOTE_PROTOCOL_INFO structure will be used to store the information.
            /// This value cannot be used in SetFileInformationByHandle.
            /// </summary>
            FileRemoteProtocolInfo,

            //These values are available from Windows 8 and Windows Server 2012 onwards

            FileFullDirectoryInfo,
            FileFullDirectoryRestartInfo,

            //These values are available from Windows 8.1 and Windows Server 2012 R2 onwards

            FileStorageInfo,
            FileAlignmentInfo,

            //These values are available from Windows 10 and Windows Server 2016 onwards

            FileIdInfo,
            FileIdExtdDirectoryInfo,
            FileIdExtdDirectoryRestartInfo,

            MaximumFileInfoByHandlesClass
        };

        #endregion
        #region private monitor methods
        /// <summary>
        /// Returns true when the rule covers the item. SubFolderUpper and FileNameUpper are
        /// expected upper-cased, and SubFolderUpper ends with a backslash since the folder name is
        /// appended directly to it.
        /// </summary>
        private bool DoesRuleApply(
            JalmeDor.MonitorRule Rule,
            string SubFolderUpper,
            string FileNameUpper,
            bool IsFolder)
        {
            bool retVal = false;

            retVal = false;

            // A folder is checked twice: once by its parent path and once by its own path with a
            // trailing backslash, so a mask naming the folder itself still covers it. A file only
            // gets the parent-path check.
            if (!this.MaskIncludesSubfolder(SubFolderUpper, Rule))
            {
                if (IsFolder)
                {
                    if (!this.MaskIncludesSubfolder(SubFolderUpper + FileNameUpper + @"\", Rule))
                        return retVal;
                }
                else
                    return retVal;
            }

            // A rule with Skip set only applies when the attribute bits in 135 are all included
            // and none excluded; if any of them is missing after removing ExcludeAttr, the rule is
            // treated as not covering the item.
            if (Rule.Skip
                && ((int)Rule.IncludeAttr & ~(int)Rule.ExcludeAttr & 135) != 135)
                return retVal; // Known unsupported attributes

            // With Skip set, a single subfolder mask that prefixes the path, plus a folder or a
            // match-all file mask, needs no further matching, so the rule is reported as not
            // applying.
            if (Rule.Skip && Rule.Subfolders.Length == 1 && SubFolderUpper.StartsWith(Rule.Subfolders[0].SubfolderMask))
                if (IsFolder
                    || Rule.FileMasks.Length == 1 && (Rule.FileMasks[0].Mask == "*" || Rule.FileMasks[0].Mask == "*.*"))
                    return retVal; // No explicit match required
            if (!IsFolder)
            {
                bool bOK = false;
                // Every mask is evaluated and the last one that matches decides, so later masks
                // override earlier ones; an exclude listed after an include wins. With no masks,
                // or no match, the file is not covered.
                foreach (MonitorRule.TFileMask FileMask in Rule.FileMasks)
                {
                    string Mask = FileMask.Mask;
                    // "*.*" is treated as "*" so names without an extension also match.
                    if (Mask == "*.*")
                        Mask = "*";

                    if (SPIBase.SPILike(FileNameUpper, Mask))
                        bOK = !FileMask.Exclude;
                }
                if (!bOK)
                    return retVal; // No File match
            }

            retVal = true;
            return retVal;
        }

        /// <summary>
        /// As with file masks, the last matching subfolder entry decides inclusion; an empty
        /// Subfolders list means nothing is included.
        /// </summary>
        private bool MaskIncludesSubfolder(String SubfolderToTest, JalmeDor.MonitorRule Rule)
        {
            bool retVal = false;

            for (int i = 0; i < Rule.Subfolders.Count(); i++)
            {
                MonitorRule.TSubfolder Subfolder = Rule.Subfolders[i];
                // With ProcessSubfolders the mask also matches anything beneath it through the
                // appended "*"; otherwise the path must match the mask exactly.
                if (Rule.ProcessSubfolders)
                {
                    if (SPIBase.SPILike(SubfolderToTest, Subfolder.SubfolderMask + "*"))
                        retVal = !Subfolder.Exclude;
                }
                else
                {
                    if (SPIBase.SPILike(SubfolderToTest, Subfolder.SubfolderMask))
                        retVal = !Subfolder.Exclude;
                }
            }
            return retVal;
        }
        #endregion
        #region process methods
        // Supplies class members, as well as performing the actual file operations

        #region private methods
        private void SetInheritPermissions(MELRADEXPathInfo FilePath, bool IsCloudPath, bool IsFolder)
        {
            int id = 0;

            try
            {
                id = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetInheritPermissions", SPIBase.EnterExitTraceLevels.Default);

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Setting Inherit permissions on {FilePath.FullPath}");

                MELRADEXSecurityDescriptor TSD = new MELRADEXSecurityDescriptor();

                TSD.FilePath = FilePath;
                TSD.Flags = MELRADEXSecurityDescriptor.MELRADEX_SecurityDescriptor_Flags.None;
                TSD.NetType = 0;
                TSD.SecInfo = SECURITY_INFORMATION.DACL_SECURITY_INFORMATION;

                // The below creates a security descriptor with an empty DACL (not null) flagged as auto-inherited.
                DiscretionaryAcl InheritedDacl = new DiscretionaryAcl(false, false, 1);
                // An empty but present DACL with the auto-inherited flags makes Windows recompute
                // access from the parent; a null DACL here would instead grant everyone full
                // access.
                TSD.SecurityDescriptor = new CommonSecurityDescriptor(false, false, ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclAutoInherited | ControlFlags.SystemAclAutoInherited, null, null, null, InheritedDacl);

                // The error text reports m_DestinationPathInfo rather than FilePath, and uses
                // m_LastError as left by SetSecurityDescriptor.
                if (!SetSecurityDescriptor(TSD, IsFolder, IsCloudPath) && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Unable to set Inherit permissions on '{0}'. {3}Error=0x{1:x}, {2}", m_DestinationPathInfo.InternalPath(false), m_LastError, SPIBaseW.DecodeAPIError((int) m_LastError), Environment.NewLine));
            }
            catch (Exception E)
            {
                SPIBaseSource.SPI_AssertErrAttach(E);
            }
            finally
            {
                // m_LastError is cleared on every path so a failure here does not leak into the
                // caller's error handling.
                m_LastError = APIErrors.S_OK;
                SPIBaseSource.cSPI.SPIExit(id);
            }
        }
        /// <summary>
        /// Wraps CreateFile so that at most 30 opens run at once across all instances, since the
        /// semaphore is static.
        /// </summary>
        private SafeFileHandle ExecuteCreateFile(
            string lpFileName,
            SPIEnums.AccessFlags dwDesiredAccess,
            SPIEnums.ShareFlags dwShareMode,
            IntPtr lpSecurityAttributes,
            SPIEnums.CreationFlags dwCreationDisposition,
            int dwFlagsAndAttributes,
            IntPtr hTemplateFile)
        {
            // Don't allow too many Opens in parallel, as it can cause lock contention in the NTFS driver
            // May also prevent contention in Az File driver
            s_LimitOpenCloses.Wait();
            Interlocked.Increment(ref m_NumActiveFileOpens);

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"Incremented open m_NumActiveFileOpens={m_NumActiveFileOpens:n0}, m_NumActiveFileCloses={m_NumActiveFileCloses:n0}");

            SafeFileHandle Handle;

            try
            {
                // The returned handle may be invalid; callers must check it, as no error is raised
                // here.
                Handle = CreateFile(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
            }
            finally
            {
                // The slot is freed as soon as the open completes or throws, not when the handle
                // is closed, so this limits concurrent open calls rather than open handles.
                s_LimitOpenCloses.Release();
                Interlocked.Decrement(ref m_NumActiveFileOpens);
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"Decremented open m_NumActiveFileOpens={m_NumActiveFileOpens:n0}, m_NumActiveFileCloses={m_NumActiveFileCloses:n0}");

            return Handle;
        }
        #endregion
        #endregion
    }
}
