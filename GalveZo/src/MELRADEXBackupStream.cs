using System;
using System.IO;

namespace GalveZo
{
    /// <summary>
    /// Reads a file in backup format (the data BackupRead returns): a series of streams, each
    /// behind a WIN32_STREAM_ID header (id, attributes, size, name size, name). Reads return the
    /// bytes of the current stream; SkipToNextStream moves past what is left of it.
    /// </summary>
    internal class MELRADEXBackupStream : Stream
    {
        private const int HeaderSize = 20;                                      // WIN32_STREAM_ID up to the name.
        private readonly Stream m_Inner;
        private long m_LeftInStream;                                            // Bytes of the current stream not yet read.

        internal MELRADEXBackupStream(Stream Inner)
        {
            m_Inner = Inner;
        }

        internal uint CurrentStreamId { get; private set; }
        internal string CurrentStreamName { get; private set; }

        /// <summary>
        /// Moves past the rest of the current stream and reads the next header; false at the end.
        /// </summary>
        internal bool SkipToNextStream()
        {
            byte[] Skip = new byte[64 * 1024];
            while (m_LeftInStream > 0)
            {
                int Read = m_Inner.Read(Skip, 0, (int)Math.Min(Skip.Length, m_LeftInStream));
                if (Read <= 0) return false;
                m_LeftInStream -= Read;
            }
            byte[] Header = new byte[HeaderSize];
            if (m_Inner.Read(Header, 0, HeaderSize) < HeaderSize) return false;
            CurrentStreamId = BitConverter.ToUInt32(Header, 0);
            int NameSize = BitConverter.ToInt32(Header, 16);
            byte[] Name = new byte[NameSize];
            m_Inner.Read(Name, 0, NameSize);
            CurrentStreamName = System.Text.Encoding.Unicode.GetString(Name);
            m_LeftInStream = BitConverter.ToInt64(Header, 8);
            return true;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_LeftInStream <= 0) return 0;
            int Read = m_Inner.Read(buffer, offset, (int)Math.Min(count, m_LeftInStream));
            m_LeftInStream -= Read;
            return Read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
