/// <summary>
/// This assembly's part of the shared-source SPIBaseSource (SyncSQLDBLib's file, linked).
/// </summary>
internal static partial class SPIBaseSource
{
  /// <summary>
  /// Message numbers of the licence forms' texts, looked up with SPI_Msg((int)...).
  /// </summary>
  internal enum SPI_MsgNbrs
  {
    BusyPleaseWait = 4300,
    BusyExportingLicense,
    LSC_licensed,
    LSC_Deactivated,
    LSC_needactiv,
    LSC_needactiv2,
    LSC_needactiv3,
    LSC_expired,
    LSC_expired3,
    LSC_expiresdays2,
    LSC_limitreached,
    LSC_MachinesActivated,
    LSC_activationcomplete,
    LSC_sentrequest,
    LSC_refreshtomonitor,
    LSC_Error,
    LSC_Exportnotsupported,
    LSC_Exportsucceeded
  }
}
