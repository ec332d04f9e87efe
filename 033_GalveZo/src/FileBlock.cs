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
}
