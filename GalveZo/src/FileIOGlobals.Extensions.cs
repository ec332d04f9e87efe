global using SerializeHelper = TallaRen.SerializeHelper;
using System.Collections.Generic;
using LandaRia;

namespace GalveZo
{
    /// <summary>
    /// Collections written into the service's trace as SPIBase.DisplayIEnumerable shows them.
    /// </summary>
    internal static class FileIOExtensions
    {
        internal static string DisplayIEnumerable<T>(this IEnumerable<T> Collection, bool SingleLine = false)
        {
            return SPIBase.DisplayIEnumerable(Collection, SingleLine);
        }
    }
}
