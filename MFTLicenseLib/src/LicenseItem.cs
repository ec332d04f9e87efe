using LandaRia;

namespace MFTLicenseLib
{
    /// <summary>
    /// One row of the licence form's grid: a product's licence summary as display text.
    /// </summary>
    public class LicenseItem
    {
        public SPIBase.ProductIds ProductId { get; set; }
        public string ProductName { get; set; }
        public string Servers { get; set; }
        public string TrialServers { get; set; }
        public string UsedServers { get; set; }
        public string WorkStations { get; set; }
        public string TrialWorkStations { get; set; }
        public string UsedWorkStations { get; set; }
        public string UsedUndetermined { get; set; }
        public string BytesLeft { get; set; }
        public string Expiration { get; set; }
        public bool DisplayAlertIcon { get; set; }
    }
}
