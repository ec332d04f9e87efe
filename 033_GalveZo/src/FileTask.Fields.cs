using System;

namespace GalveZo
{
    internal partial class FileTask : IDisposable
    {
        private bool disposedValue;                                             // True once the task has been disposed.

        public void Dispose()
        {
            disposedValue = true;
        }
    }
}
