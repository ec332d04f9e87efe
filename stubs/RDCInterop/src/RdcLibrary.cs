// Stands in for RDCInterop's IRdcLibrary/RdcLibrary (the COM interop of Windows Remote
// Differential Compression, msrdc.dll), which cannot be had here. Plain: it reports the RDC
// version only; the rest of the library is added by the callers that need it.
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
}
