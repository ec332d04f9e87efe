// Stands in for RDCInterop's IRdcLibrary/RdcLibrary (the COM interop of Windows Remote
// Differential Compression, msrdc.dll), which cannot be had here. Plain: it reports the RDC
// version and holds the needs list's types (RdcNeed). The signatures and needs lists themselves are
// GalveZo's MELRADEXDelta: the MD5 hash of each fixed-size block (4 KB) of the file; a block of the
// source that the seed (the destination's former file) also has is a need from the seed
// (sourceOffset), any other a need of data from the source.
namespace RDCInterop
{
  /// <summary>
  /// The RDC library object.
  /// </summary>
  public interface IRdcLibrary
  {
    void GetRDCVersion(out int currentVersion, out int minimumCompatibleAppVersion);
  }

  /// <summary>
  /// Plain RDC library: version 1.0 (MSRDC_VERSION 0x010000), compatible down to 1.0.
  /// </summary>
  public class RdcLibrary : IRdcLibrary
  {
    public void GetRDCVersion(out int currentVersion, out int minimumCompatibleAppVersion)
    {
      currentVersion = 0x010000;
      minimumCompatibleAppVersion = 0x010000;
    }
  }

  /// <summary>
  /// Where the bytes of a need come from: data from the source, or a range of the seed file.
  /// </summary>
  public enum RdcNeedType
  {
    data = 0,
    target = 1,
    sourceOffset = 2
  }

  /// <summary>
  /// One entry of a needs list: a block of the file to build and where its bytes come from.
  /// </summary>
  public struct RdcNeed
  {
    public RdcNeedType blockType;
    public long fileOffset;
    public long blockLength;
  }
}
