// Stand-in for the hub engine (MFTHubLib.MFTHub). The real hub is not in the commit and commands
// other machines; this one only answers the gRPC-Web and WCF requests the project's clients send and announces itself by WS-Discovery.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using JalmeDor;
using MELRADEXComServiceBaseLib;
using SPIComConfigLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;

namespace MFTHubLib
{
    /// <summary>
    /// Stand-in hub: hosts the SPIAgent_gRPC service over gRPC-Web (HTTP/1.1 over TLS, as the gRPC
    /// communicator connects with https) on one port, with a self-signed certificate for localhost,
    /// and ISPIHub over WCF on this computer's configured endpoints.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MFTHub : SPIServiceBase, ISPIHub, IDisposable
    {
        private readonly TcpListener m_Listener;
        private readonly X509Certificate2 m_Certificate;
        private readonly SPIAgentService m_Service = new SPIAgentService();
        private readonly DateTime m_StartTime = DateTime.UtcNow;
        private bool m_Disposed;
        private EndpointDiscoveryMetadata m_Announced;
        private DiscoveryResponder m_Responder;

        public MFTHub(int GrpcPort)
        {
            m_Listener = new TcpListener(IPAddress.Any, GrpcPort);
            m_Listener.Start();
            m_Certificate = CreateCertificate(this.GrpcPort);
            // One left by a stand-in on this port that was killed before Dispose is dropped first.
            foreach (Mono.Security.X509.X509Certificate Old in new ArrayList(TrustedRoots.Certificates))
                if (Old.SubjectName == new Mono.Security.X509.X509Certificate(m_Certificate.RawData).SubjectName) TrustedRoots.Remove(Old);
            TrustedRoots.Import(new Mono.Security.X509.X509Certificate(m_Certificate.RawData));
            new Thread(AcceptLoop) { IsBackground = true, Name = "MFTHub" }.Start();
        }

        /// <summary>Also hosts ISPIHub as the hub service on the listening configurations of ComConfig.</summary>
        public MFTHub(SPIComConfig ComConfig, int GrpcPort) : this(GrpcPort)
        {
            StartService(typeof(ISPIHub), ComConfig.ServiceName_HubService, ComConfig);
            ServiceEndpoint Endpoint = m_ServiceHost.Description.Endpoints.FirstOrDefault();
            if (Endpoint == null) return;
            m_Announced = Announcement(ComConfig, Endpoint);
            m_Responder = new DiscoveryResponder(m_Announced);
            using (var Client = new AnnouncementClient(new UdpAnnouncementEndpoint())) Client.AnnounceOnline(m_Announced);
        }

        /// <summary>
        /// What the hub announces of its first WCF endpoint (online at start, offline at Dispose, and
        /// in answer to probes for ISPIHub): the extension elements the communicator set reads.
        /// </summary>
        private static EndpointDiscoveryMetadata Announcement(SPIComConfig ComConfig, ServiceEndpoint Endpoint)
        {
            ServiceConfig Local = ComConfig.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "", MFTEnums.AgentConfig_Flags.IsLocalAgent);
            ConnectionConfig Listen = Local.DestinationConfigs.First(c => c.BindingType == MFTEnums.BindingTypes.TCP || c.BindingType == MFTEnums.BindingTypes.NamedPipe);
            var Metadata = new EndpointDiscoveryMetadata { Address = Endpoint.Address };
            Metadata.ContractTypeNames.Add(new System.Xml.XmlQualifiedName(Endpoint.Contract.Name, Endpoint.Contract.Namespace));
            // One extension element: the communicator set reads the elements within it.
            Metadata.Extensions.Add(new XElement("HubService",
                new XElement("ComServerName", Local.ComputerName),
                new XElement("AccessName", Listen.AccessName),
                new XElement("BindingType", Listen.BindingType),
                new XElement("EncryptionType", Listen.EncryptionTypeResolved),
                new XElement("Port", Listen.PortResolved),
                new XElement("ServiceConfigFlags", Local.Flags | MFTEnums.Server_ServiceConfigsFlags.MFTHub),
                new XElement("AssemblyVersion", typeof(MFTHub).Assembly.GetName().Version),
                new XElement("ProductId", LandaRia.SPIBase.ProductIds.IMSvrBrkr),
                new XElement("AgentConfigFlags", MFTEnums.AgentConfig_Flags.NotSet),
                new XElement("LocalMachineSid", "")));
            return Metadata;
        }

        /// <summary>The port the gRPC-Web service listens on (the one asked for, or the one given for 0).</summary>
        public int GrpcPort { get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; } }

        private void AcceptLoop()
        {
            while (!m_Disposed)
            {
                TcpClient Client;
                try { Client = m_Listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(Client));
            }
        }

        /// <summary>
        /// Answers the requests of one kept-alive connection: request line and headers, a body of
        /// Content-Length or chunked, then one gRPC-Web reply each.
        /// </summary>
        private void Serve(TcpClient Client)
        {
            try
            {
                using (Client)
                using (var Ssl = new SslStream(Client.GetStream(), false))
                {
                    Ssl.AuthenticateAsServer(m_Certificate, false, SslProtocols.Tls12, false);
                    while (true)
                    {
                        string RequestLine = ReadLine(Ssl);
                        // A disposed hub answers no more requests on the connections it kept.
                        if (string.IsNullOrEmpty(RequestLine) || m_Disposed) return;
                        var Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (string Line = ReadLine(Ssl); !string.IsNullOrEmpty(Line); Line = ReadLine(Ssl))
                        {
                            int Colon = Line.IndexOf(':');
                            if (Colon > 0) Headers[Line.Substring(0, Colon).Trim()] = Line.Substring(Colon + 1).Trim();
                        }
                        string Value;
                        if (Headers.TryGetValue("Expect", out Value) && Value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                            Write(Ssl, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                        byte[] Body = ReadBody(Ssl, Headers);
                        string ContentType;
                        Headers.TryGetValue("Content-Type", out ContentType);
                        bool Text = (ContentType ?? "").StartsWith("application/grpc-web-text", StringComparison.OrdinalIgnoreCase);
                        if (Text) Body = Convert.FromBase64String(Encoding.ASCII.GetString(Body));

                        // Path: /GRPCContracts.SPIAgent_gRPC/<Method>
                        string Path = RequestLine.Split(' ')[1];
                        string Method = Path.Substring(Path.LastIndexOf('/') + 1);
                        byte[] Message = Body.Length >= 5 ? SubArray(Body, 5, Body.Length - 5) : new byte[0];
                        byte[] Reply = m_Service.Answer(Method, Message);

                        var Out = new MemoryStream();
                        if (Reply != null) WriteFrame(Out, 0x00, Reply);
                        WriteFrame(Out, 0x80, Encoding.ASCII.GetBytes(Reply != null
                            ? "grpc-status: 0\r\ngrpc-message: \r\n"
                            : "grpc-status: 12\r\ngrpc-message: Method not found\r\n"));
                        byte[] ResponseBody = Out.ToArray();
                        if (Text) ResponseBody = Encoding.ASCII.GetBytes(Convert.ToBase64String(ResponseBody));
                        Write(Ssl, Encoding.ASCII.GetBytes(string.Format(
                            "HTTP/1.1 200 OK\r\nContent-Type: {0}\r\nContent-Length: {1}\r\n\r\n",
                            Text ? "application/grpc-web-text+proto" : "application/grpc-web+proto", ResponseBody.Length)));
                        Write(Ssl, ResponseBody);
                    }
                }
            }
            catch (Exception)
            {
                // The client went away; its connection is closed.
            }
        }

        private static byte[] ReadBody(Stream S, Dictionary<string, string> Headers)
        {
            string Value;
            if (Headers.TryGetValue("Content-Length", out Value))
                return ReadExactly(S, int.Parse(Value));
            var Body = new MemoryStream();
            if (Headers.TryGetValue("Transfer-Encoding", out Value) && Value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                while (true)
                {
                    int Size = Convert.ToInt32(ReadLine(S).Split(';')[0].Trim(), 16);
                    if (Size == 0)
                    {
                        while (!string.IsNullOrEmpty(ReadLine(S))) { }
                        break;
                    }
                    byte[] Chunk = ReadExactly(S, Size);
                    Body.Write(Chunk, 0, Chunk.Length);
                    ReadLine(S);
                }
            }
            return Body.ToArray();
        }

        private static string ReadLine(Stream S)
        {
            var Line = new StringBuilder();
            int B;
            while ((B = S.ReadByte()) >= 0)
            {
                if (B == '\n') return Line.ToString().TrimEnd('\r');
                Line.Append((char)B);
            }
            return Line.Length > 0 ? Line.ToString() : null;
        }

        private static byte[] ReadExactly(Stream S, int Count)
        {
            byte[] Buffer = new byte[Count];
            int Done = 0;
            while (Done < Count)
            {
                int N = S.Read(Buffer, Done, Count - Done);
                if (N <= 0) throw new EndOfStreamException();
                Done += N;
            }
            return Buffer;
        }

        private static void WriteFrame(Stream S, byte Flags, byte[] Data)
        {
            S.WriteByte(Flags);
            S.WriteByte((byte)(Data.Length >> 24));
            S.WriteByte((byte)(Data.Length >> 16));
            S.WriteByte((byte)(Data.Length >> 8));
            S.WriteByte((byte)Data.Length);
            S.Write(Data, 0, Data.Length);
        }

        private static void Write(Stream S, byte[] Data)
        {
            S.Write(Data, 0, Data.Length);
            S.Flush();
        }

        private static byte[] SubArray(byte[] Data, int Start, int Count)
        {
            byte[] Result = new byte[Count];
            Array.Copy(Data, Start, Result, 0, Count);
            return Result;
        }

        /// <summary>
        /// The current user's trusted roots as Mono's TLS reads them: the stand-in's certificate is
        /// trusted there while the hub runs, so the communicator's plain HttpClientHandler accepts it.
        /// Its subject names the port, so each running stand-in has its own.
        /// </summary>
        private const string SubjectName = "CN=localhost, O=MFTHub stand-in, OU=port {0}";

        private static Mono.Security.X509.X509Store TrustedRoots
        {
            get { return Mono.Security.X509.X509StoreManager.NewCurrentUser.TrustedRoot; }
        }

        /// <summary>
        /// A self-signed certificate for localhost with its private key, made at start through
        /// Mono.Security (Mono's runtime has no CertificateRequest).
        /// </summary>
        private static X509Certificate2 CreateCertificate(int Port)
        {
            RSA Key = new RSACryptoServiceProvider(2048);
            var Builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = string.Format(SubjectName, Port),
                SubjectName = string.Format(SubjectName, Port),
                SubjectPublicKey = Key,
                NotBefore = DateTime.UtcNow.AddDays(-1),
                NotAfter = DateTime.UtcNow.AddYears(1),
                Hash = "SHA256"
            };
            Builder.Extensions.Add(new Mono.Security.X509.Extensions.SubjectAltNameExtension(null,
                new[] { "localhost", Environment.MachineName }, new[] { "127.0.0.1" }, null));
            byte[] Der = Builder.Sign(Key);
            var Pfx = new Mono.Security.X509.PKCS12() { Password = "" };
            Pfx.AddCertificate(new Mono.Security.X509.X509Certificate(Der));
            Pfx.AddPkcs8ShroudedKeyBag(Key);
            return new X509Certificate2(Pfx.GetBytes(), "", X509KeyStorageFlags.Exportable);
        }

        public MELRADEXExceptionData TraceRequest(MFTTraceRequest Request) { return null; }

        public MELRADEXExceptionData FileStatusRequest(MFTFileStatusRequest Request) { return null; }

        public MELRADEXExceptionData UIUpdates(MFTDBUpdates MFTDBUpdates) { return null; }

        public MFTServiceStatus GetServiceStatus(Guid JobId, int RequesterProgramType, string RequesterMachine, string ClientVersionString, int ClientFlags)
        {
            return new MFTServiceStatus
            {
                ServiceVersionString = typeof(MFTHub).Assembly.GetName().Version.ToString(),
                CurrentUTCTime = DateTime.UtcNow,
                ServiceStartTime = m_StartTime
            };
        }

        /// <summary>
        /// Accepts the request (a null reply) and answers it on the caller's callback with a response
        /// carrying its request id, as the connector waits for.
        /// </summary>
        public MELRADEXExceptionData HubRequest(MFTHubRequest Request)
        {
            ISPIHubCallback Callback = OperationContext.Current.GetCallbackChannel<ISPIHubCallback>();
            Task.Run(() => Callback.CallbackHubResponse(new MFTHubResponse
            {
                RequestId = Request.RequestId,
                RequestType = Request.RequestType,
                RequesterConnectorId = Request.RequesterConnectorId,
                HubVersionString = typeof(MFTHub).Assembly.GetName().Version.ToString(),
                Message = ""
            }));
            return null;
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (m_Announced != null)
            {
                m_Responder.Dispose();
                using (var Client = new AnnouncementClient(new UdpAnnouncementEndpoint())) Client.AnnounceOffline(m_Announced);
            }
            if (m_ServiceHost != null) m_ServiceHost.Abort();
            m_Listener.Stop();
            TrustedRoots.Remove(new Mono.Security.X509.X509Certificate(m_Certificate.RawData));
        }
    }
}
