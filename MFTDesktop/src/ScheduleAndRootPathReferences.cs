/*
 * Builds display values for schedules and root paths. ScheduleReference looks up its image in the
 * application's resources by key on every read. RootPathRef joins agent, server, volume and path
 * into one label, and its form depends on whether the root path's storage type is FTP or FTPS.
 */
using System;

namespace MFTDesktop
{
    public class ScheduleReference
    {
        public string DisplayName { get; set; } = null;
        public string DisplayImageName { get; set; } = null;
        public string IconDescription  { get; set; } = null;

        public System.Windows.Controls.Viewbox DisplayImage
        {
            get
            {
                // A null or empty image name gives no image instead of a resource lookup with an
                // empty key.
                if ((this.DisplayImageName ?? "").Length == 0)
                {
                    return null;
                }
                return (System.Windows.Controls.Viewbox)System.Windows.Application.Current.Resources[this.DisplayImageName];
            }
        }
    }

    public class RootPathRef
    {
        public MFTDbHubLib.RootPath RootPathReference { get; set; } = null;

        public string VolumePath { get; set; } = null;

        public string ServerName { get; set; } = null;

        public string AgentName { get; set; } = null;

        public string RootPathDisplayText
        {
            get
            {
                string RetVal = null;
                string serverName = "";
                if (this.RootPathReference.StorageType == (int)SPIStdEnumLib.MFTEnums.StorageTypes.FTP
                    || this.RootPathReference.StorageType == (int)SPIStdEnumLib.MFTEnums.StorageTypes.FTPS)
                {
                    if (this.AgentName != this.ServerName)
                        serverName = string.Format("[{0}] ftp://{1}", this.AgentName, this.ServerName);
                    else
                        serverName = string.Format("ftp://{0}", this.ServerName);

                    RetVal = string.Format("{0}{1}{2}", serverName, this.VolumePath, this.RootPathReference.Path);
                    // Backslashes in every part, including the stored path, become forward slashes
                    // so the text reads as an FTP URL.
                    RetVal = RetVal.Replace("\\", "/");
                }
                else
                {
                    if (this.AgentName != this.ServerName)
                        serverName = string.Format("[{0}][{1}]", this.AgentName, this.ServerName);
                    else
                        serverName = string.Format("[{0}]", this.ServerName);

                    // Other storage types keep backslashes and put a space after the bracketed
                    // names. For example, server S, volume "C:" and path "\data" give "[S]
                    // C:\data".
                    RetVal = string.Format("{0} {1}{2}", serverName, this.VolumePath, this.RootPathReference.Path);
                }
                return RetVal;
            }

        }
    }
}
