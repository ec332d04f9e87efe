namespace MFTDbHubLib {

  /// <summary>
  /// StagingArea database record.
  /// </summary>
  public partial class StagingArea {

  } //class StagingArea

} //MFTDbHubLib
