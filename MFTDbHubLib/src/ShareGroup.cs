namespace MFTDbHubLib {

  /// <summary>
  /// ShareGroup database record.
  /// </summary>
  public partial class ShareGroup {

  } //class ShareGroup

} //MFTDbHubLib
