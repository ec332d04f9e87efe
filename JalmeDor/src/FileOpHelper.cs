using System;

namespace JalmeDor
{
    /// <summary>
    /// Helper classes of the file task code, named there by alias. The flags the file task
    /// code tests are ActionPath.ActionPathFlags and MELRADEXFileRequest.MELRADEX_File_Request_Flags.
    /// </summary>
    public static class FileOpHelper
    {
    }

    public static class FileReqResHelper
    {
    }

    public static class ComMessages
    {
    }

    public static class ComPath
    {
    }

    public static class ComFilters
    {
    }

    public class FileFilter
    {
    }
}
