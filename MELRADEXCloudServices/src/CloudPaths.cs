using System;
using JalmeDor;

namespace MELRADEXCloudServices
{
    /// <summary>
    /// Cloud root paths are written "name:\folder\...", where name is the bucket or container.
    /// Object keys are the part after that prefix, with '/' separators.
    /// </summary>
    internal static class CloudPaths
    {
        /// <summary>
        /// The key of FileName: a name with its own "name:" prefix gives the part after it; a plain
        /// name goes under the action path's root folder and Subfolder.
        /// </summary>
        internal static string ObjectKey(ActionPath ActnPath, string Subfolder, string FileName)
        {
            if ((FileName ?? "").IndexOf(':') >= 0)
                return FolderKey(FileName.Substring(FileName.IndexOf(':') + 1));
            string lRoot = ActnPath?.RootPath ?? "";
            lRoot = lRoot.IndexOf(':') >= 0 ? lRoot.Substring(lRoot.IndexOf(':') + 1) : "";
            return FolderKey(lRoot + "\\" + (Subfolder ?? "") + "\\" + FileName);
        }

        /// <summary>A backslash path as a key: '/' separators, no empty parts, none leading.</summary>
        internal static string FolderKey(string Path)
        {
            return string.Join("/", (Path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
