// Stand-in for System.ServiceModel.Discovery (see ServiceModelDiscovery.csproj): finding endpoints by
// a multicast Probe, and answering probes for an endpoint.
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace System.ServiceModel.Discovery
{
    /// <summary>The discovery endpoint on the WS-Discovery group (239.255.255.250:3702).</summary>
    public class UdpDiscoveryEndpoint
    {
        /// <summary>
        /// The group is fixed to the WS-Discovery address here, whereas .NET's UdpDiscoveryEndpoint
        /// is a ServiceEndpoint whose multicast address can be set.
        /// </summary>
        internal IPEndPoint Group { get; } = DiscoveryMessages.Multicast;
    }

    /// <summary>Sends a Probe to the group and gathers the matches that come back to it.</summary>
    public sealed class DiscoveryClient : IDisposable
    {
        private readonly UdpDiscoveryEndpoint m_Endpoint;
        private readonly UdpClient m_Client = new UdpClient(0, AddressFamily.InterNetwork);

        public DiscoveryClient(UdpDiscoveryEndpoint discoveryEndpoint)
        {
            m_Endpoint = discoveryEndpoint;
        }

        /// <summary>The endpoints that matched within the criteria's duration, each address once.</summary>
        public FindResponse Find(FindCriteria criteria)
        {
            string MessageId = "urn:uuid:" + Guid.NewGuid();
            byte[] Probe = DiscoveryMessages.Create(DiscoveryMessages.ProbeAction,
                new XElement(DiscoveryMessages.Disc + "Probe", DiscoveryMessages.WriteTypes(criteria.ContractTypeNames)), MessageId);
            m_Client.Send(Probe, Probe.Length, m_Endpoint.Group);

            var Response = new FindResponse();
            DateTime Deadline = DateTime.UtcNow + criteria.Duration;
            Task<UdpReceiveResult> Pending = m_Client.ReceiveAsync();
            // Matches are gathered until the criteria's Duration has passed; unlike .NET's
            // DiscoveryClient.Find, which returns once MaxResults matches have arrived, this stub
            // never reads MaxResults.
            while (Pending.Wait(Max(Deadline - DateTime.UtcNow)))
            {
                UdpReceiveResult Datagram = Pending.Result;
                XElement Envelope = DiscoveryMessages.Read(Datagram.Buffer, Datagram.Buffer.Length);
                if (Envelope != null && DiscoveryMessages.Header(Envelope, DiscoveryMessages.Wsa + "RelatesTo") == MessageId)
                {
                    foreach (XElement Match in DiscoveryMessages.Body(Envelope).Elements(DiscoveryMessages.Disc + "ProbeMatch"))
                    {
                        EndpointDiscoveryMetadata Metadata = DiscoveryMessages.ReadMetadata(Match);
                        if (criteria.IsMatch(Metadata) && !Response.Endpoints.Any(e => e.Address == Metadata.Address))
                            Response.Endpoints.Add(Metadata);
                    }
                }
                Pending = m_Client.ReceiveAsync();
            }
            return Response;
        }

        private static TimeSpan Max(TimeSpan Left) => Left > TimeSpan.Zero ? Left : TimeSpan.Zero;

        public void Close() => m_Client.Close();

        public void Dispose() => Close();
    }

    /// <summary>
    /// Answers the probes on the group that the endpoint matches with a ProbeMatches sent back to
    /// the prober (what a host's discovery endpoint does for the hub stand-in).
    /// </summary>
    internal sealed class DiscoveryResponder : IDisposable
    {
        private readonly EndpointDiscoveryMetadata m_Metadata;
        private readonly UdpClient m_Client = UdpTransportBindingElement.JoinGroup(DiscoveryMessages.Multicast);

        internal DiscoveryResponder(EndpointDiscoveryMetadata Metadata)
        {
            m_Metadata = Metadata;
            new Thread(Listen) { IsBackground = true, Name = "DiscoveryResponder" }.Start();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    IPEndPoint Sender = null;
                    byte[] Datagram = m_Client.Receive(ref Sender);
                    XElement Envelope = DiscoveryMessages.Read(Datagram, Datagram.Length);
                    if (Envelope == null || DiscoveryMessages.Header(Envelope, DiscoveryMessages.Wsa + "Action") != DiscoveryMessages.ProbeAction) continue;
                    var Wanted = new FindCriteria();
                    foreach (System.Xml.XmlQualifiedName TypeName in DiscoveryMessages.ReadTypes(DiscoveryMessages.Body(Envelope)?.Element(DiscoveryMessages.Disc + "Types")))
                        Wanted.ContractTypeNames.Add(TypeName);
                    if (!Wanted.IsMatch(m_Metadata)) continue;
                    byte[] Reply = DiscoveryMessages.Create(DiscoveryMessages.ProbeMatchesAction,
                        new XElement(DiscoveryMessages.Disc + "ProbeMatches", DiscoveryMessages.Write(DiscoveryMessages.Disc + "ProbeMatch", m_Metadata)),
                        "urn:uuid:" + Guid.NewGuid(), DiscoveryMessages.Header(Envelope, DiscoveryMessages.Wsa + "MessageID"));
                    m_Client.Send(Reply, Reply.Length, Sender);
                }
            }
            catch (Exception)
            {
                // Closed.
            }
        }

        public void Dispose() => m_Client.Close();
    }
}
