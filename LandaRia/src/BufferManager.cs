using System.Collections.Generic;

namespace LandaRia
{
    /// <summary>
    /// Pool of byte buffers for file transfers: GetBuffer hands out a released buffer of the same
    /// size when there is one, ReleaseBuffer takes it back.
    /// </summary>
    public static class BufferManager
    {
        private static readonly Dictionary<int, Stack<byte[]>> s_BufferList = new Dictionary<int, Stack<byte[]>>();

        /// <summary>
        /// Bytes held in released buffers waiting to be reused.
        /// </summary>
        public static long BytesInBufferList { get; private set; }

        public static byte[] GetBuffer(int Size, bool ClearBuffer = true)
        {
            lock (s_BufferList)
            {
                Stack<byte[]> Buffers;
                if (s_BufferList.TryGetValue(Size, out Buffers) && Buffers.Count > 0)
                {
                    byte[] Buffer = Buffers.Pop();
                    BytesInBufferList -= Size;
                    if (ClearBuffer)
                    {
                        System.Array.Clear(Buffer, 0, Size);
                    }
                    return Buffer;
                }
            }
            return new byte[Size];
        }

        /// <summary>
        /// Takes the buffer back and sets the caller's reference to null.
        /// </summary>
        public static void ReleaseBuffer(ref byte[] Buffer)
        {
            if (Buffer == null)
            {
                return;
            }
            lock (s_BufferList)
            {
                Stack<byte[]> Buffers;
                if (!s_BufferList.TryGetValue(Buffer.Length, out Buffers))
                {
                    Buffers = new Stack<byte[]>();
                    s_BufferList.Add(Buffer.Length, Buffers);
                }
                Buffers.Push(Buffer);
                BytesInBufferList += Buffer.Length;
            }
            Buffer = null;
        }
    }
}
