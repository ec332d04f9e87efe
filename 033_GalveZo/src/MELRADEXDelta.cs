using System;
using JalmeDor;
using LandaRia;

namespace GalveZo
{
    /// <summary>
    /// Delta (RDC) signatures of one file: generated on the source, received and matched against
    /// a seed file on the destination. Plain, as the RDCInterop stand-in: the signature header
    /// carries the file length only, and the needs list names the whole file as data from the
    /// source.
    /// </summary>
    internal class MELRADEXDelta : IDisposable
    {
        private FileIOItem m_SourceFile;                                        // Source the signatures are generated for.
        private long m_SourceLength;                                            // Length of the source, from the header.

        internal MELRADEXDelta(FileIOItem SeedFile)
        {
            this.SeedFile = SeedFile;
        }

        internal FileIOItem SeedFile { get; }
        internal SPIException GenerateSignatureError { get; private set; }

        internal void StartSignatureGeneration(FileIOItem SourceFile, FileTask Task)
        {
            m_SourceFile = SourceFile;
        }

        /// <summary>
        /// The header block sent ahead of the signatures: the source length; null when the source
        /// can not be read.
        /// </summary>
        internal FileBuffer GetSignatureHeaders()
        {
            try
            {
                m_SourceLength = m_SourceFile.FileStream.Length;
            }
            catch (Exception ex)
            {
                GenerateSignatureError = new SPIException(SPIBaseSource.cSPI, ex);
                return null;
            }
            return new FileBuffer() { BlockType = FileBuffer.sectDescFlags.DeltaHeaders | FileBuffer.sectDescFlags.FirstSourceSignature, Buffer = BitConverter.GetBytes(m_SourceLength), DataInBuffer = 8 };
        }

        /// <summary>
        /// Takes the source's header; one signature level (its needs list is the data at level 0).
        /// </summary>
        internal int SetSourceSignatures(FileBuffer HeaderBuffer, FileTask Task)
        {
            if (HeaderBuffer != null && HeaderBuffer.Buffer != null && HeaderBuffer.DataInBuffer >= 8)
                m_SourceLength = BitConverter.ToInt64(HeaderBuffer.Buffer, 0);
            return 1;
        }

        internal int ReceiveSourceSignatures(FileBuffer Buffer)
        {
            return Buffer == null ? 0 : Buffer.DataInBuffer;
        }

        /// <summary>
        /// The whole source file as one data need.
        /// </summary>
        internal bool GenerateNeedsList(int SignatureLevel, ref System.Collections.Generic.Queue<RDCInterop.RdcNeed> Needs)
        {
            Needs = new System.Collections.Generic.Queue<RDCInterop.RdcNeed>();
            if (m_SourceLength > 0)
                Needs.Enqueue(new RDCInterop.RdcNeed() { blockType = RDCInterop.RdcNeedType.data, fileOffset = 0, blockLength = m_SourceLength });
            return true;
        }

        internal bool CopySeedSignaturesForNeed(int SignatureLevel, long FileOffset, long BlockLength, bool LastNeed)
        {
            return true;
        }

        public void Dispose()
        {
            m_SourceFile = null;
        }
    }
}
