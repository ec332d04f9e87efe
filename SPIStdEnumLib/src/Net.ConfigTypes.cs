using System;

namespace SPIStdEnumLib.Net
{
  /// <summary>
  /// How a computer's configuration is held: on its own or from a hub.
  /// </summary>
  public enum ConfigTypes
  {
    StandAlone = 0
  }
}
