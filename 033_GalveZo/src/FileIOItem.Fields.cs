using System;

namespace GalveZo
{
    internal partial class FileIOItem : IDisposable
    {
        private bool disposedValue;                                             // True once the item has been disposed.

        public void Dispose()
        {
            disposedValue = true;
        }
    }
}
