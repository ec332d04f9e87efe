namespace VelvaTec
{
  /// <summary>
  /// Copy helpers. Callers name it only in a using static directive and use none of its members.
  /// </summary>
  public static class Copy
  {
  }
}
