namespace StatusWebConfig
{
    /// <summary>
    /// Names of the MFT Hub service's configuration: its element name is the hub service name
    /// (SPIComConfig.ServiceName_HubService).
    /// </summary>
    internal static class MFTHubSvcConfig
    {
        public const string MFTHubConfigName = "MFTHub";
    }
}
