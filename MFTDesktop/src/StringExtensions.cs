namespace MFTDesktop
{
    using LandaRia;

    /// <summary>
    /// SPIBase's string helpers (Left, Mid, Right, SPILike) in the extension form RuleMasks calls them.
    /// </summary>
    internal static class StringExtensions
    {
        internal static string Left(this string str, int Length) => SPIBase.Left(str, Length);
        internal static string Mid(this string str, int Start, int Length = 0) => SPIBase.Mid(str, Start, Length);
        internal static string Right(this string str, int Length) => SPIBase.Right(str, Length);
        internal static bool SPILike(this string text, string pattern) => SPIBase.SPILike(text, pattern);
    }
}
