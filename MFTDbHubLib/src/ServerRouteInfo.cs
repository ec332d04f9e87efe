namespace MFTDbHubLib
{
    /// <summary>
    /// A server with the agent connection that routes to it (null when it has none), as the hub's
    /// server-view queries project them.
    /// </summary>
    public class ServerRouteInfo
    {
        public Server ServerInfo { get; set; }
        public AgentConnection ConnectInfo { get; set; }
    }
}
