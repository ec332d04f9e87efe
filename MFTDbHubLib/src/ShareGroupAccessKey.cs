namespace MFTDbHubLib {

  /// <summary>
  /// ShareGroupAccessKey database record.
  /// </summary>
  public partial class ShareGroupAccessKey {

  } //class ShareGroupAccessKey

} //MFTDbHubLib
