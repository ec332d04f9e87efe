using System;
using JalmeDor;
using LandaRia;
using Rebex.IO;
using Rebex.Net;
using static SPIBaseSource;

namespace GalveZo
{
    /// <summary>
    /// A connection to an FTP, FTPS or SFTP server for the file tasks of FTP action paths:
    /// folder checks, deletes and renames.
    /// </summary>
    internal class MELRADEXFtp : IDisposable
    {
        private const string ModuleName = "MELRADEXFtp";
        private Ftp m_Ftp;                                                      // FTP/FTPS connection, or
        private Sftp m_Sftp;                                                    // SFTP connection.

        private MELRADEXFtp(MELRADEXFtpProperties FtpProperties)
        {
            string Password = FileIOGlobals.g_cFileIOService.ProcessValue(FtpProperties.UserPassword);
            if (FtpProperties.IsSftp)
            {
                m_Sftp = new Sftp();
                m_Sftp.Connect(FtpProperties.HostName, FtpProperties.PortNumber);
                m_Sftp.Login(FtpProperties.UserName, Password);
            }
            else
            {
                m_Ftp = new Ftp() { Passive = FtpProperties.UsePassive };
                m_Ftp.Connect(FtpProperties.HostName, FtpProperties.PortNumber);
                m_Ftp.Login(FtpProperties.UserName, Password);
            }
        }

        /// <summary>
        /// Opens a connection to the server of an FTP action path.
        /// </summary>
        internal static MELRADEXFtp GetFTPConnection(MELRADEXFtpProperties FtpProperties)
        {
            return new MELRADEXFtp(FtpProperties);
        }

        internal static void ReleaseFTPConnection(MELRADEXFtp FtpConnection)
        {
            FtpConnection.Dispose();
        }

        internal bool FolderExists(string FolderPath, JobStateItem JobState)
        {
            return m_Ftp != null ? m_Ftp.DirectoryExists(ServerPath(FolderPath)) : m_Sftp.DirectoryExists(ServerPath(FolderPath));
        }

        /// <summary>
        /// Removes a folder, with its contents when DeleteContents is set; false if it fails.
        /// </summary>
        internal bool RemoveDirectory(string FolderPath, bool DeleteContents, CopyStats CopyStats, JobStateItem JobState)
        {
            try
            {
                TraversalMode Mode = DeleteContents ? TraversalMode.Recursive : TraversalMode.NonRecursive;
                if (m_Ftp != null)
                {
                    if (DeleteContents) m_Ftp.Delete(ServerPath(FolderPath), Mode); else m_Ftp.RemoveDirectory(ServerPath(FolderPath));
                }
                else
                {
                    if (DeleteContents) m_Sftp.Delete(ServerPath(FolderPath), Mode); else m_Sftp.RemoveDirectory(ServerPath(FolderPath));
                }
                return true;
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                return false;
            }
        }

        internal bool RenameFile(string ExistingName, string NewName, JobStateItem JobState)
        {
            try
            {
                if (m_Ftp != null) m_Ftp.Rename(ServerPath(ExistingName), ServerPath(NewName));
                else m_Sftp.Rename(ServerPath(ExistingName), ServerPath(NewName));
                return true;
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                return false;
            }
        }

        /// <summary>
        /// Ends the transfer of a file; no transfer is held open on this connection.
        /// </summary>
        internal void CloseFile(bool Success, CopyStats CopyStats, JobStateItem JobState, bool DeleteFile)
        {
        }

        // FTP paths of action paths use backslashes; servers take slashes.
        private static string ServerPath(string FtpPath)
        {
            return FtpPath.Replace('\\', '/');
        }

        public void Dispose()
        {
            m_Ftp?.Disconnect();
            m_Ftp?.Dispose();
            m_Sftp?.Disconnect();
            m_Sftp?.Dispose();
        }
    }
}
