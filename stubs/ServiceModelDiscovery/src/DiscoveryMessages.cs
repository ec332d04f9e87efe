// Stand-in for System.ServiceModel.Discovery (see ServiceModelDiscovery.csproj): the WS-Discovery 1.1
// SOAP 1.2 messages (Hello, Bye, Probe, ProbeMatches) as sent over UDP.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace System.ServiceModel.Discovery
{
    internal static class DiscoveryMessages
    {
        internal static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        internal static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
        internal static readonly XNamespace Disc = "http://docs.oasis-open.org/ws-dd/ns/discovery/2009/01";
        internal const string To = "urn:docs-oasis-open-org:ws-dd:ns:discovery:2009:01";
        internal const string HelloAction = "http://docs.oasis-open.org/ws-dd/ns/discovery/2009/01/Hello";
        internal const string ByeAction = "http://docs.oasis-open.org/ws-dd/ns/discovery/2009/01/Bye";
        internal const string ProbeAction = "http://docs.oasis-open.org/ws-dd/ns/discovery/2009/01/Probe";
        internal const string ProbeMatchesAction = "http://docs.oasis-open.org/ws-dd/ns/discovery/2009/01/ProbeMatches";

        /// <summary>The WS-Discovery multicast group and port.</summary>
        internal static readonly IPEndPoint Multicast = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);
        internal static readonly Uri MulticastUri = new Uri("soap.udp://239.255.255.250:3702/");

        private static readonly long s_InstanceId = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static long s_MessageNumber;

        /// <summary>An envelope with its addressing headers (and, for announcements, the sequence) as UTF-8.</summary>
        internal static byte[] Create(string Action, XElement Body, string MessageId, string RelatesTo = null)
        {
            var Header = new XElement(Soap + "Header",
                new XElement(Wsa + "Action", new XAttribute(Soap + "mustUnderstand", "1"), Action),
                new XElement(Wsa + "MessageID", MessageId),
                new XElement(Wsa + "To", new XAttribute(Soap + "mustUnderstand", "1"), RelatesTo == null ? To : Wsa.NamespaceName + "/anonymous"));
            if (RelatesTo != null) Header.Add(new XElement(Wsa + "RelatesTo", RelatesTo));
            if (Action == HelloAction || Action == ByeAction || RelatesTo != null)
                Header.Add(new XElement(Disc + "AppSequence", new XAttribute("InstanceId", s_InstanceId),
                    new XAttribute("MessageNumber", Interlocked.Increment(ref s_MessageNumber))));
            var Envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "a", Wsa),
                new XAttribute(XNamespace.Xmlns + "d", Disc), Header, new XElement(Soap + "Body", Body));
            return new UTF8Encoding(false).GetBytes(Envelope.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>An envelope read from a datagram, or null when it is not one.</summary>
        internal static XElement Read(byte[] Datagram, int Count)
        {
            try
            {
                XElement Envelope = XElement.Load(new MemoryStream(Datagram, 0, Count));
                return Envelope.Name == Soap + "Envelope" ? Envelope : null;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        internal static string Header(XElement Envelope, XName Name)
        {
            return (string)Envelope.Element(Soap + "Header")?.Element(Name);
        }

        internal static XElement Body(XElement Envelope)
        {
            return Envelope.Element(Soap + "Body")?.Elements().FirstOrDefault();
        }

        /// <summary>Hello, Bye or ProbeMatch: endpoint reference, types, metadata version, extensions.</summary>
        internal static XElement Write(XName Name, EndpointDiscoveryMetadata Metadata)
        {
            // The metadata version is always written as 1, and no Scopes or XAddrs elements are
            // written; WCF's EndpointDiscoveryMetadata has Version, Scopes and ListenUris
            // properties that its Hello, Bye and ProbeMatch messages carry.
            return new XElement(Name,
                new XElement(Wsa + "EndpointReference", new XElement(Wsa + "Address", Metadata.Address.Uri.AbsoluteUri)),
                WriteTypes(Metadata.ContractTypeNames), new XElement(Disc + "MetadataVersion", 1), Metadata.Extensions.Select(e => new XElement(e)));
        }

        /// <summary>The Types element: the qualified names, each with its namespace's prefix declared.</summary>
        internal static XElement WriteTypes(IEnumerable<XmlQualifiedName> TypeNames)
        {
            var Types = new XElement(Disc + "Types");
            var Names = new StringBuilder();
            int I = 0;
            foreach (XmlQualifiedName TypeName in TypeNames)
            {
                string Prefix = "t" + I++;
                Types.Add(new XAttribute(XNamespace.Xmlns + Prefix, TypeName.Namespace));
                Names.Append(Names.Length > 0 ? " " : "").Append(Prefix).Append(':').Append(TypeName.Name);
            }
            Types.Add(Names.ToString());
            return Types;
        }

        internal static IEnumerable<XmlQualifiedName> ReadTypes(XElement Types)
        {
            if (Types == null) yield break;
            foreach (string TypeName in Types.Value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int Colon = TypeName.IndexOf(':');
                XNamespace Ns = Colon > 0 ? Types.GetNamespaceOfPrefix(TypeName.Substring(0, Colon)) : Types.GetDefaultNamespace();
                yield return new XmlQualifiedName(TypeName.Substring(Colon + 1), Ns?.NamespaceName ?? "");
            }
        }

        internal static EndpointDiscoveryMetadata ReadMetadata(XElement Element)
        {
            var Metadata = new EndpointDiscoveryMetadata();
            string Address = (string)Element.Element(Wsa + "EndpointReference")?.Element(Wsa + "Address");
            if (!string.IsNullOrEmpty(Address)) Metadata.Address = new EndpointAddress(Address);
            foreach (XmlQualifiedName TypeName in ReadTypes(Element.Element(Disc + "Types")))
                Metadata.ContractTypeNames.Add(TypeName);
            // Only children outside the discovery and addressing namespaces are kept, as
            // extensions, so a received Scopes, XAddrs or MetadataVersion element is dropped here;
            // WCF fills the Scopes, ListenUris and Version of the metadata from them.
            foreach (XElement Extension in Element.Elements().Where(e => e.Name.Namespace != Disc && e.Name.Namespace != Wsa))
                Metadata.Extensions.Add(new XElement(Extension));
            return Metadata;
        }
    }
}
