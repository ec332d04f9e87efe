// Stands in for the Volume Shadow Copy Service (VSS) interface library, a Windows facility that
// cannot be had here. Plain: no shadow copy is ever made, so files are read in place.
using System;

namespace MELRADEXVssLibInterface
{
    /// <summary>
    /// The shadow copy functions of the file I/O service; holds no snapshots.
    /// </summary>
    public class SPIVSS : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
