using JalmeDor;

namespace GalveZo
{
    /// <summary>
    /// Block type names the service uses for the blocks of a copy.
    /// </summary>
    internal static class FileBlock
    {
        internal static class BlockTypes
        {
            internal const FileBuffer.sectDescFlags PartOfZipBytes = FileBuffer.sectDescFlags.Compressed;   // Block holds part of the compressed bytes.
        }
    }

    /// <summary>
    /// Block markers of block writes to a file.
    /// </summary>
    internal static class BlockType
    {
        internal const FileBuffer.sectDescFlags CloseAfterSendingBlock = FileBuffer.sectDescFlags.EndCopyOnFile;   // Last block: the file is closed after it.
    }
}
