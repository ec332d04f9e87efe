using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using JalmeDor;
using LandaRia;

namespace GalveZo
{
    /// <summary>
    /// Delta (RDC) signatures of one file: generated on the source, received and matched against
    /// a seed file on the destination. Plain, as the RDCInterop stand-in: the file is cut in
    /// blocks of SignatureBlockSize bytes and a block's signature is its MD5 hash. The source
    /// sends the signatures of its blocks; the destination hashes the blocks of its seed (the file
    /// it had) and makes the needs list, in the order of the source's blocks: a block the seed
    /// also has comes from the seed, any other from the source.
    /// </summary>
    internal class MELRADEXDelta : IDisposable
    {
        internal const int SignatureBlockSize = 4096;                           // Bytes of the file under one signature.
        private const int SignatureSize = 16;                                   // Bytes of one signature (MD5).

        private FileIOItem m_SourceFile;                                        // Source the signatures are generated for.
        private long m_SourceLength;                                            // Length of the source, from the header.
        private MemoryStream m_SourceSignatures = new MemoryStream();           // Signatures received from the source.
        private Dictionary<Guid, long> m_SeedBlocks = new Dictionary<Guid, long>();   // Seed offset of each block signature.

        internal MELRADEXDelta(FileIOItem SeedFile)
        {
            this.SeedFile = SeedFile;
        }

        internal FileIOItem SeedFile { get; }
        internal SPIException GenerateSignatureError { get; private set; }
        internal long DeltaBytes { get; private set; }                          // Bytes the needs list takes from the source.
        internal int DeltaBlocks { get; private set; }                          // Blocks the needs list takes from the source.
        internal long BytesFromLocal { get; private set; }                      // Bytes the needs list takes from the seed.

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
        /// The signatures of the source's blocks, in buffers of up to BufferSize bytes numbered
        /// from 1; the last carries FirstSourceSignature.
        /// </summary>
        internal IEnumerable<FileBuffer> GetSourceSignatures(int BufferSize)
        {
            byte[] Block = new byte[SignatureBlockSize];
            int SequenceNumber = 1;
            bool Last = false;
            m_SourceFile.SetFilePosition(0, SeekOrigin.Begin);
            using (MD5 Hash = MD5.Create())
            {
                while (!Last)
                {
                    MemoryStream Signatures = new MemoryStream();
                    while (!Last && Signatures.Length + SignatureSize <= Math.Max(BufferSize, SignatureSize))
                    {
                        int Num = ReadBlock(m_SourceFile, Block);
                        if (Num > 0) Signatures.Write(Hash.ComputeHash(Block, 0, Num), 0, SignatureSize);
                        Last = Num < SignatureBlockSize;
                    }
                    FileBuffer.sectDescFlags BlockType = FileBuffer.sectDescFlags.DeltaSignatures;
                    if (Last) BlockType |= FileBuffer.sectDescFlags.FirstSourceSignature | FileBuffer.sectDescFlags.LastOfSequence;
                    yield return new FileBuffer() { BlockType = BlockType, SequenceNumber = SequenceNumber++, Buffer = Signatures.ToArray(), DataInBuffer = (int)Signatures.Length };
                }
            }
        }

        /// <summary>
        /// Takes the source's header and hashes the seed's blocks; one signature level (its needs
        /// list is the data at level 0).
        /// </summary>
        internal int SetSourceSignatures(FileBuffer HeaderBuffer, FileTask Task)
        {
            if (HeaderBuffer != null && HeaderBuffer.Buffer != null && HeaderBuffer.DataInBuffer >= 8)
                m_SourceLength = BitConverter.ToInt64(HeaderBuffer.Buffer, 0);
            byte[] Block = new byte[SignatureBlockSize];
            SeedFile.SetFilePosition(0, SeekOrigin.Begin);
            using (MD5 Hash = MD5.Create())
            {
                for (long Offset = 0; ; Offset += SignatureBlockSize)
                {
                    int Num = ReadBlock(SeedFile, Block);
                    if (Num == 0) break;
                    Guid Signature = new Guid(Hash.ComputeHash(Block, 0, Num));
                    if (!m_SeedBlocks.ContainsKey(Signature)) m_SeedBlocks.Add(Signature, Offset);
                    if (Num < SignatureBlockSize) break;
                }
            }
            return 1;
        }

        internal int ReceiveSourceSignatures(FileBuffer Buffer)
        {
            if (Buffer == null || Buffer.Buffer == null) return 0;
            m_SourceSignatures.Write(Buffer.Buffer, Buffer.BufferOffset, Buffer.DataInBuffer);
            return Buffer.DataInBuffer;
        }

        /// <summary>
        /// One need for each run of source blocks: from the seed (sourceOffset, at the seed's
        /// offset) where the seed has a block of that signature, else from the source (data).
        /// False when signatures of the source are missing.
        /// </summary>
        internal bool GenerateNeedsList(int SignatureLevel, ref Queue<RDCInterop.RdcNeed> Needs)
        {
            Needs = new Queue<RDCInterop.RdcNeed>();
            byte[] Signatures = m_SourceSignatures.ToArray();
            byte[] Signature = new byte[SignatureSize];
            RDCInterop.RdcNeed Need = new RDCInterop.RdcNeed();
            for (long Offset = 0; Offset < m_SourceLength; Offset += SignatureBlockSize)
            {
                long Length = Math.Min(SignatureBlockSize, m_SourceLength - Offset);
                int SignatureOffset = (int)(Offset / SignatureBlockSize * SignatureSize);
                if (SignatureOffset + SignatureSize > Signatures.Length)
                {
                    GenerateSignatureError = new SPIException(SPIBaseSource.cSPI, null, 0, "Source signatures missing.", SPIBase.EventSeverity.Error, SPIBase.EventCategory.InvalidRequest);
                    return false;
                }
                Array.Copy(Signatures, SignatureOffset, Signature, 0, SignatureSize);
                long SeedOffset;
                RDCInterop.RdcNeed BlockNeed = m_SeedBlocks.TryGetValue(new Guid(Signature), out SeedOffset)
                    ? new RDCInterop.RdcNeed() { blockType = RDCInterop.RdcNeedType.sourceOffset, fileOffset = SeedOffset, blockLength = Length }
                    : new RDCInterop.RdcNeed() { blockType = RDCInterop.RdcNeedType.data, fileOffset = Offset, blockLength = Length };
                if (BlockNeed.blockType == RDCInterop.RdcNeedType.data)
                {
                    DeltaBytes += Length;
                    DeltaBlocks++;
                }
                else
                    BytesFromLocal += Length;
                // A block that goes on from the last need, from the same file, lengthens it.
                if (Need.blockLength > 0 && Need.blockType == BlockNeed.blockType && Need.fileOffset + Need.blockLength == BlockNeed.fileOffset)
                    Need.blockLength += Length;
                else
                {
                    if (Need.blockLength > 0) Needs.Enqueue(Need);
                    Need = BlockNeed;
                }
            }
            if (Need.blockLength > 0) Needs.Enqueue(Need);
            return true;
        }

        internal bool CopySeedSignaturesForNeed(int SignatureLevel, long FileOffset, long BlockLength, bool LastNeed)
        {
            return true;
        }

        /// <summary>
        /// Reads a whole block, or what is left of the file; 0 at its end.
        /// </summary>
        private static int ReadBlock(FileIOItem File, byte[] Block)
        {
            int Num = 0, Read;
            while (Num < Block.Length && (Read = File.Read(Block, Num, Block.Length - Num)) > 0)
                Num += Read;
            return Num;
        }

        /// <summary>
        /// A seed of its own (the file the destination had, set aside when it was opened) is
        /// closed and removed.
        /// </summary>
        public void Dispose()
        {
            m_SourceFile = null;
            if (SeedFile.DeltaClass == null)
            {
                string SeedPath = SeedFile.FilePath;
                FileIOItem Seed = SeedFile;
                FileIOItem.DisposeFileIOClass(ref Seed);
                File.Delete(SeedPath);
            }
        }
    }
}
