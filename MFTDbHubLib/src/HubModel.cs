namespace MFTDbHubLib
{
    /// <summary>
    /// Ids of the hub database layout: hubN is the DbId of the history database created with a new
    /// hub database, the id OpenAllHistoryDatabasesAsync opens the hub's own history with (further
    /// history databases are numbered from 1).
    /// </summary>
    internal static class HubModel
    {
        internal const int hubN = 0;
    }
}
