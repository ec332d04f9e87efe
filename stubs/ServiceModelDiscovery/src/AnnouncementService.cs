// Stand-in for System.ServiceModel.Discovery (see ServiceModelDiscovery.csproj): receiving and sending
// announcements (Hello, Bye) on the WS-Discovery multicast group.
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Xml.Linq;

namespace System.ServiceModel.Discovery
{
    /// <summary>What the announcement endpoint receives: every message sent to the group.</summary>
    [ServiceContract(Namespace = "http://docs.oasis-open.org/ws-dd/ns/discovery/2009/01")]
    internal interface IAnnouncementContract
    {
        [OperationContract(IsOneWay = true, Action = "*")]
        void Receive(Message message);
    }

    /// <summary>The announcement endpoint on the WS-Discovery group (239.255.255.250:3702).</summary>
    public class UdpAnnouncementEndpoint : ServiceEndpoint
    {
        public UdpAnnouncementEndpoint()
            : base(ContractDescription.GetContract(typeof(IAnnouncementContract)),
                new CustomBinding(new TextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8), new UdpTransportBindingElement()),
                new EndpointAddress(DiscoveryMessages.To))
        {
            ListenUri = DiscoveryMessages.MulticastUri;
        }
    }

    /// <summary>
    /// Hosted on a UdpAnnouncementEndpoint, raises an event for each Hello (online) and Bye (offline)
    /// received; other messages on the group (probes and the like) are left.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AnnouncementService : IAnnouncementContract
    {
        public event EventHandler<AnnouncementEventArgs> OnlineAnnouncementReceived;
        public event EventHandler<AnnouncementEventArgs> OfflineAnnouncementReceived;

        void IAnnouncementContract.Receive(Message message)
        {
            string Action = message.Headers.Action;
            if ((Action != DiscoveryMessages.HelloAction && Action != DiscoveryMessages.ByeAction) || message.IsEmpty) return;
            var Body = (XElement)XNode.ReadFrom(message.GetReaderAtBodyContents());
            var Args = new AnnouncementEventArgs(DiscoveryMessages.ReadMetadata(Body));
            (Action == DiscoveryMessages.HelloAction ? OnlineAnnouncementReceived : OfflineAnnouncementReceived)?.Invoke(this, Args);
        }
    }

    /// <summary>Sends an endpoint's Hello and Bye to the group of an announcement endpoint.</summary>
    public class AnnouncementClient : IDisposable
    {
        private readonly UdpClient m_Client = new UdpClient(AddressFamily.InterNetwork);

        public AnnouncementClient(UdpAnnouncementEndpoint announcementEndpoint) { }

        public void AnnounceOnline(EndpointDiscoveryMetadata discoveryMetadata) => Send(DiscoveryMessages.HelloAction, DiscoveryMessages.Disc + "Hello", discoveryMetadata);

        public void AnnounceOffline(EndpointDiscoveryMetadata discoveryMetadata) => Send(DiscoveryMessages.ByeAction, DiscoveryMessages.Disc + "Bye", discoveryMetadata);

        private void Send(string Action, XName Name, EndpointDiscoveryMetadata Metadata)
        {
            byte[] Datagram = DiscoveryMessages.Create(Action, DiscoveryMessages.Write(Name, Metadata), "urn:uuid:" + Guid.NewGuid());
            m_Client.Send(Datagram, Datagram.Length, DiscoveryMessages.Multicast);
        }

        public void Close() => m_Client.Close();

        public void Dispose() => Close();
    }
}
