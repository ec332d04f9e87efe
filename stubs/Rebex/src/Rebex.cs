// Stands in for Rebex FTP/SFTP (Rebex.Net.Ftp, Rebex.Net.Sftp, Rebex.IO.TraversalMode), which
// cannot be had here: only the types and members the project uses, handing on to FluentFTP (FTP,
// FTPS) and SSH.NET (SFTP).
using System;
using FluentFTP;
using Renci.SshNet;

namespace Rebex.IO
{
    /// <summary>How far an operation on a folder reaches.</summary>
    public enum TraversalMode
    {
        NonRecursive = 0,
        Recursive = 1
    }
}

namespace Rebex.Net
{
    /// <summary>An FTP or FTPS client (FluentFTP's FtpClient).</summary>
    public class Ftp : IDisposable
    {
        private FtpClient m_Client = new FtpClient();

        public bool Passive { get; set; } = true;

        /// <summary>
        /// Unlike Rebex's Connect, which opens the connection to the server, this one only records
        /// host and port; the FTP connection is opened later, in Login.
        /// </summary>
        public void Connect(string ServerName, int ServerPort)
        {
            m_Client.Host = ServerName;
            m_Client.Port = ServerPort;
        }

        public void Login(string UserName, string Password)
        {
            m_Client.Credentials = new System.Net.NetworkCredential(UserName, Password);
            m_Client.Config.DataConnectionType = Passive ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            m_Client.Connect();
        }

        public bool DirectoryExists(string RemotePath) => m_Client.DirectoryExists(RemotePath);

        public void RemoveDirectory(string RemotePath) => m_Client.DeleteDirectory(RemotePath);

        public void Delete(string RemotePath, Rebex.IO.TraversalMode Mode)
        {
            if (Mode == Rebex.IO.TraversalMode.Recursive)
                m_Client.DeleteDirectory(RemotePath);
            else
                m_Client.DeleteFile(RemotePath);
        }

        public void Rename(string FromPath, string ToPath) => m_Client.Rename(FromPath, ToPath);

        public void Disconnect() => m_Client.Disconnect();

        public void Dispose()
        {
            m_Client?.Dispose();
            m_Client = null;
        }
    }

    /// <summary>An SFTP client (SSH.NET's SftpClient).</summary>
    public class Sftp : IDisposable
    {
        private string m_Host;
        private int m_Port;
        private SftpClient m_Client;

        /// <summary>
        /// As with Ftp, no connection is made here, unlike Rebex's Connect; the SSH.NET client is
        /// built and connected in Login, so every other member needs Login first.
        /// </summary>
        public void Connect(string ServerName, int ServerPort)
        {
            m_Host = ServerName;
            m_Port = ServerPort;
        }

        public void Login(string UserName, string Password)
        {
            m_Client = new SftpClient(m_Host, m_Port, UserName, Password);
            m_Client.Connect();
        }

        public bool DirectoryExists(string RemotePath) => m_Client.Exists(RemotePath) && m_Client.GetAttributes(RemotePath).IsDirectory;

        public void RemoveDirectory(string RemotePath) => m_Client.DeleteDirectory(RemotePath);

        public void Delete(string RemotePath, Rebex.IO.TraversalMode Mode)
        {
            if (Mode == Rebex.IO.TraversalMode.Recursive)
            {
                foreach (var Entry in m_Client.ListDirectory(RemotePath))
                {
                    if (Entry.Name == "." || Entry.Name == "..") continue;
                    Delete(Entry.FullName, Entry.IsDirectory ? Rebex.IO.TraversalMode.Recursive : Rebex.IO.TraversalMode.NonRecursive);
                }
                m_Client.DeleteDirectory(RemotePath);
            }
            else
                m_Client.DeleteFile(RemotePath);
        }

        public void Rename(string FromPath, string ToPath) => m_Client.RenameFile(FromPath, ToPath);

        public void Disconnect() => m_Client?.Disconnect();

        public void Dispose()
        {
            m_Client?.Dispose();
            m_Client = null;
        }
    }
}
