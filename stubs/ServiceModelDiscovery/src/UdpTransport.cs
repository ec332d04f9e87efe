// Stand-in for System.ServiceModel.Discovery (see ServiceModelDiscovery.csproj): the UDP multicast
// transport the announcement endpoint listens on, a WCF input channel over one UdpClient that has
// joined the endpoint's multicast group.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace System.ServiceModel.Discovery
{
    internal sealed class UdpTransportBindingElement : TransportBindingElement
    {
        public override string Scheme => "soap.udp";

        public override BindingElement Clone() => new UdpTransportBindingElement();

        public override bool CanBuildChannelListener<TChannel>(BindingContext context) => typeof(TChannel) == typeof(IInputChannel);

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            return (IChannelListener<TChannel>)(object)new UdpChannelListener(context);
        }

        /// <summary>A socket on the group's port, shared with other listeners there, that has joined the group.</summary>
        internal static UdpClient JoinGroup(IPEndPoint Group)
        {
            // IPv4 only here: the socket is made for InterNetwork and bound to IPAddress.Any, so
            // an IPv6 group cannot be joined, whereas WCF's UDP transport and announcement
            // endpoint also work over IPv6.
            var Client = new UdpClient(AddressFamily.InterNetwork);
            Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Client.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
            Client.JoinMulticastGroup(Group.Address);
            return Client;
        }
    }

    /// <summary>Accepts one input channel, which receives the datagrams sent to the group.</summary>
    internal sealed class UdpChannelListener : ChannelListenerBase<IInputChannel>
    {
        private readonly Uri m_Uri;
        private readonly MessageEncoder m_Encoder;
        private readonly ManualResetEvent m_Closed = new ManualResetEvent(false);
        private UdpClient m_Client;
        private bool m_Accepted;

        internal UdpChannelListener(BindingContext Context) : base(Context.Binding)
        {
            m_Uri = new Uri(Context.ListenUriBaseAddress, Context.ListenUriRelativeAddress);
            MessageEncodingBindingElement Encoding = Context.Binding.Elements.Find<MessageEncodingBindingElement>() ?? new TextMessageEncodingBindingElement();
            m_Encoder = Encoding.CreateMessageEncoderFactory().Encoder;
        }

        public override Uri Uri => m_Uri;

        protected override void OnOpen(TimeSpan timeout)
        {
            m_Client = UdpTransportBindingElement.JoinGroup(new IPEndPoint(IPAddress.Parse(m_Uri.Host), m_Uri.Port));
        }

        protected override void OnClose(TimeSpan timeout) => OnAbort();

        protected override void OnAbort()
        {
            m_Closed.Set();
            m_Client?.Close();
        }

        protected override IInputChannel OnAcceptChannel(TimeSpan timeout)
        {
            lock (m_Closed)
            {
                if (!m_Accepted)
                {
                    m_Accepted = true;
                    return new UdpInputChannel(this, m_Client, m_Encoder);
                }
            }
            // One channel only: later accepts wait for the listener to close.
            m_Closed.WaitOne(timeout);
            return null;
        }

        protected override bool OnWaitForChannel(TimeSpan timeout) => !m_Accepted || m_Closed.WaitOne(timeout);

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => OnAcceptChannel(timeout), callback, state);
        protected override IInputChannel OnEndAcceptChannel(IAsyncResult result) => UdpAsync.End<IInputChannel>(result);
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => OnWaitForChannel(timeout), callback, state);
        protected override bool OnEndWaitForChannel(IAsyncResult result) => UdpAsync.End<bool>(result);
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => { OnOpen(timeout); return true; }, callback, state);
        protected override void OnEndOpen(IAsyncResult result) => UdpAsync.End<bool>(result);
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => { OnClose(timeout); return true; }, callback, state);
        protected override void OnEndClose(IAsyncResult result) => UdpAsync.End<bool>(result);
    }

    internal sealed class UdpInputChannel : ChannelBase, IInputChannel
    {
        private readonly UdpClient m_Client;
        private readonly MessageEncoder m_Encoder;
        private readonly EndpointAddress m_LocalAddress;
        private Task<UdpReceiveResult> m_Pending;

        internal UdpInputChannel(UdpChannelListener Listener, UdpClient Client, MessageEncoder Encoder) : base(Listener)
        {
            m_Client = Client;
            m_Encoder = Encoder;
            m_LocalAddress = new EndpointAddress(Listener.Uri);
        }

        public EndpointAddress LocalAddress => m_LocalAddress;

        /// <summary>
        /// The next datagram that reads as a message; false when none came in time, true with null
        /// once the socket is closed.
        /// </summary>
        public bool TryReceive(TimeSpan timeout, out Message message)
        {
            DateTime Deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            message = null;
            while (true)
            {
                UdpReceiveResult Datagram;
                try
                {
                    TimeSpan Left = Deadline == DateTime.MaxValue ? Timeout.InfiniteTimeSpan : Deadline - DateTime.UtcNow;
                    Task<UdpReceiveResult> Receiving = Pending();
                    if (Left < TimeSpan.Zero || !Receiving.Wait(Left)) return false;
                    Datagram = Receiving.Result;
                    lock (m_Client)
                    {
                        if (m_Pending == Receiving) m_Pending = null;
                    }
                }
                catch (Exception ex) when (ex is AggregateException || ex is ObjectDisposedException || ex is SocketException)
                {
                    return true;
                }
                try
                {
                    // No size limit is applied beyond the datagram itself: the binding's
                    // MaxReceivedMessageSize is never read in this stub, and the header limit
                    // passed is int.MaxValue, while WCF's transports refuse messages larger than
                    // MaxReceivedMessageSize.
                    message = m_Encoder.ReadMessage(new MemoryStream(Datagram.Buffer), int.MaxValue);
                    message.Properties.Add(RemoteEndpointMessageProperty.Name,
                        new RemoteEndpointMessageProperty(Datagram.RemoteEndPoint.Address.ToString(), Datagram.RemoteEndPoint.Port));
                    return true;
                }
                catch (Exception)
                {
                    // Not a SOAP message: the next datagram.
                }
            }
        }

        /// <summary>The receive under way, started when there is none: a datagram no wait took is kept for the next.</summary>
        private Task<UdpReceiveResult> Pending()
        {
            lock (m_Client)
            {
                if (m_Pending == null) m_Pending = m_Client.ReceiveAsync();
                return m_Pending;
            }
        }

        public Message Receive(TimeSpan timeout)
        {
            Message Message;
            if (!TryReceive(timeout, out Message)) throw new TimeoutException();
            return Message;
        }

        public Message Receive() => Receive(DefaultReceiveTimeout);

        public bool WaitForMessage(TimeSpan timeout)
        {
            try { return Pending().Wait(timeout); }
            catch (AggregateException) { return true; }
        }

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return UdpAsync.Begin(() => { Message M; bool Done = TryReceive(timeout, out M); return Tuple.Create(Done, M); }, callback, state);
        }

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            Tuple<bool, Message> Result = UdpAsync.End<Tuple<bool, Message>>(result);
            message = Result.Item2;
            return Result.Item1;
        }

        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => Receive(timeout), callback, state);
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) => BeginReceive(DefaultReceiveTimeout, callback, state);
        public Message EndReceive(IAsyncResult result) => UdpAsync.End<Message>(result);
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => WaitForMessage(timeout), callback, state);
        public bool EndWaitForMessage(IAsyncResult result) => UdpAsync.End<bool>(result);

        protected override void OnOpen(TimeSpan timeout) { }
        protected override void OnClose(TimeSpan timeout) { }
        protected override void OnAbort() { }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => true, callback, state);
        protected override void OnEndOpen(IAsyncResult result) => UdpAsync.End<bool>(result);
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => UdpAsync.Begin(() => true, callback, state);
        protected override void OnEndClose(IAsyncResult result) => UdpAsync.End<bool>(result);
    }

    /// <summary>The Begin/End pairs of the channel and listener, over tasks.</summary>
    internal static class UdpAsync
    {
        internal static IAsyncResult Begin<T>(Func<T> Work, AsyncCallback Callback, object State)
        {
            Task<T> Task = System.Threading.Tasks.Task.Factory.StartNew(_ => Work(), State);
            if (Callback != null) Task.ContinueWith(t => Callback(t));
            return Task;
        }

        internal static T End<T>(IAsyncResult Result) => ((Task<T>)Result).GetAwaiter().GetResult();
    }
}
