using System;
using System.ServiceModel;
using System.Text;
using System.Runtime.Serialization;
using System.Linq;

namespace JalmeDor
{
/// <summary>
/// The CopyStats object encapulates the copy progress as passed from the copy engine.
/// 
/// <para>The ideal repacement for this class is to use the ComProgressData class instead</para>
/// 
/// </summary>
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
public partial class CopyStats
{
    [DataMember(Order = 1)]
    public long BytesCopied { get; set; }
    [DataMember(Order = 2)]
    public int BlocksCopied { get; set; }
    [DataMember(Order = 3)]
    public int DeltaBlocks { get; set; }
    [DataMember(Order = 4)]
    public int DataBlocks { get; set; }
    [DataMember(Order = 5)]
    public long DeltaBytes { get; set; }
    [DataMember(Order = 6)]
    public long DataBytes { get; set; }
    [DataMember(Order = 7)]
    public long BytesFromLocal { get; set; }
    /// <summary>
    /// Raw hash bytes; null when no hash was computed, which ToString shows as "Nothing".
    /// </summary>
    [DataMember(Order = 8)]
    public byte[] HashValue { get; set; }
    /// <summary>
    /// The number of bytes of local data 
    /// processed.  Bytes Copied acutally represents the number of bytes "sent", but with 
    /// smart copies, we might not actually have to send as many bytes as we are processing.
    /// </summary>
    /// <remarks></remarks>
    [DataMember(Order = 9)]
    public long BytesProcessedAllStreams { get; set; }
    /// <summary>
    /// The number of bytes of data stream
    /// (the actual payload for the file) processed, regardless of copy optimization used.
    /// (So, more-or-less this is the file content size, or how much data represents it
    /// when addition NTFS streams are included.)
    /// </summary>
    [DataMember(Order = 10)]
    public long BytesProcessedDataStream { get; set; }
    /// <summary>
    /// The number of folders processed
    /// </summary>
    [DataMember(Order = 11)]
    public int NumFolders { get; set; }
    /// <summary>
    /// The number of files procesed
    /// </summary>
    [DataMember(Order = 12)]
    public int NumFiles { get; set; }
    /// <summary>
    /// The hash provider used by the source machine to calculate the hash value if the hash replay "optimization" was enabled
    /// </summary>
    [DataMember(Order = 13)]
    public int HashProvider { get; set; }
    /// <summary>
    /// Return a string suitable for debugging structure content
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Same as ToString(0), meaning no prefix.
        return ToString(0);
    }
    /// <summary>
    /// Return a string suitable for debugging structure content
    /// </summary>
    /// <param name="Indent"></param>
    /// <returns></returns>
    public string ToString(int Indent)
    {
        // Indent counts spaces; zero or a negative value gives no prefix.
        string Prefix = "";
        if (Indent > 0)
        {
            Prefix = new string(' ', Indent);
        }
        StringBuilder s = new StringBuilder(512);
        s.Append(Prefix);
        s.AppendFormat("CopyStats: BytesCopied={0:n0}", BytesCopied);
        s.AppendFormat(", BlocksCopied={0:n0}", BlocksCopied);
        s.AppendFormat(", DeltaBlocks={0:n0}", DeltaBlocks);
        s.AppendFormat(", DataBlocks={0:n0}", DataBlocks);
        s.AppendFormat(Environment.NewLine);
        s.Append(Prefix);
        s.AppendFormat("    DeltaBytes={0:n0}", DeltaBytes);
        s.AppendFormat(", DataBytes={0:n0}", DataBytes);
        s.AppendFormat(", BytesFromLocal={0:n0}", BytesFromLocal);
        s.AppendFormat(", NumFolders={0:n0}, NumFiles={1:n0}", NumFolders, NumFiles);
        s.AppendFormat(Environment.NewLine);
        s.Append(Prefix);
        s.AppendFormat("    BytesProcessedAllStreams={0:n0}", BytesProcessedAllStreams);
        s.AppendFormat(", BytesProcssedDataStream={0:n0}", BytesProcessedDataStream);
        if (HashValue != null)
        {
            // BitConverter.ToString gives dash-separated hex such as "0A-1B"; the Replace removes
            // spaces only, so the dashes stay.
            s.AppendFormat(", HashValue={0}", BitConverter.ToString(HashValue).Replace(" ", ""));
        }
        else
        {
            s.Append(", HashValue=Nothing");
        }
        s.AppendFormat(", HashProvider={0}", HashProvider);
        return s.ToString();
    }

    /// <summary>
    /// Send back a carbon copy
    /// </summary>
    public CopyStats Clone()
    {
        CopyStats Result = null;
        Result = (CopyStats)this.MemberwiseClone();
        if (HashValue != null)
        {
            // The hash array is copied so the clone and the original never share one buffer.
            Result.HashValue = new byte[HashValue.Length];
            Array.Copy(HashValue, Result.HashValue, HashValue.Length);
        }
        return Result;
    }
}

}
