namespace MFTDbHubLib
{
    /// <summary>
    /// Ids of the hub database layout: hubN is the DbId of the history database created with a new
    /// hub database.
    /// </summary>
    internal static class HubModel
    {
        internal const int hubN = 1;
    }
}
