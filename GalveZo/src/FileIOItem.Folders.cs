/*
 * Deletes a folder from disk, either refusing when it holds anything or first emptying it by
 * calling itself for each subfolder and deleting each file. The recursive calls share one deadline
 * and one ExceededTimeLimit flag, so a stop deep in the tree unwinds every level with false.
 * FileExists and FolderExists only check whether the full path exists.
 */
using System;
using System.IO;
using JalmeDor;
using SPIStdEnumLib;
using VelvaTec;
using static SPIBaseSource;

namespace GalveZo
{
    internal partial class FileIOItem
    {
        internal bool FileExists(MELRADEXPathInfo FilePath)
        {
            return File.Exists(FilePath.FullPath);
        }

        internal bool FolderExists(MELRADEXPathInfo FolderPath)
        {
            return Directory.Exists(FolderPath.FullPath);
        }

        /// <summary>
        /// Removes a folder, with its files and subfolders when DeleteContents is set; stops with
        /// ExceededTimeLimit when ThresholdTime passes. False on failure, with LastError set.
        /// </summary>
        internal bool RemoveDirectory(MELRADEXPathInfo FolderPath, bool DeleteContents, CopyStats CopyStats, ref bool ExceededTimeLimit, DateTime ThresholdTime,
            bool ForceMaxPathToLongPathFileName, bool IsLongPathFileName, bool LogErrors, ActionPath ActnPath, FileTaskRequest TaskRequest)
        {
            int EnterId = 0;
            // Cleared first so a true result leaves LastError at 0; each false return except the
            // deadline stop sets it.
            m_LastError = 0;
            try
            {
                EnterId = cSPI.SPIEnter(ModuleName + "." + nameof(RemoveDirectory));
                string Folder = FolderPath.FullPath;
                if (!Directory.Exists(Folder))
                {
                    m_LastError = WinAPIs.APIErrors.ERROR_PATH_NOT_FOUND;
                    return false;
                }
                if (DeleteContents)
                {
                    foreach (string Entry in Directory.EnumerateFileSystemEntries(Folder))
                    {
                        // Checked in UTC before each entry, so ThresholdTime must be a UTC time;
                        // entries already removed stay removed.
                        if (DateTime.UtcNow > ThresholdTime)
                        {
                            ExceededTimeLimit = true;
                            return false;
                        }
                        if (Directory.Exists(Entry))
                        {
                            // A failed nested call returns false at once, keeping the LastError
                            // that call set.
                            if (!RemoveDirectory(new MELRADEXPathInfo(Entry), true, CopyStats, ref ExceededTimeLimit, ThresholdTime, ForceMaxPathToLongPathFileName, IsLongPathFileName, LogErrors, ActnPath, TaskRequest))
                                return false;
                        }
                        else
                        {
                            // Clearing attributes first lets read-only files be deleted.
                            File.SetAttributes(Entry, FileAttributes.Normal);
                            File.Delete(Entry);
                            if (CopyStats != null) CopyStats.NumFiles++;
                        }
                    }
                }
                else if (Directory.EnumerateFileSystemEntries(Folder).GetEnumerator().MoveNext())
                {
                    m_LastError = (WinAPIs.APIErrors)145;                       // ERROR_DIR_NOT_EMPTY
                    return false;
                }
                // Reached only once the folder is empty, because its contents were removed above
                // or none were found.
                Directory.Delete(Folder);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Only access denials become LastError; other exceptions reach the caller.
                m_LastError = WinAPIs.APIErrors.ERROR_ACCESS_DENIED;
                return false;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }
    }
}
