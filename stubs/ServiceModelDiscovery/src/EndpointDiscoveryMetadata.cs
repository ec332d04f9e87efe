// Stand-in for System.ServiceModel.Discovery (see ServiceModelDiscovery.csproj): what an endpoint
// tells of itself in announcements and probe matches, and what a probe looks for.
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel.Description;
using System.Xml;
using System.Xml.Linq;

namespace System.ServiceModel.Discovery
{
    /// <summary>An endpoint as announced or found: its address, contract names and extension elements.</summary>
    public class EndpointDiscoveryMetadata
    {
        public EndpointAddress Address { get; set; } = new EndpointAddress(EndpointAddress.AnonymousUri);
        public Collection<XmlQualifiedName> ContractTypeNames { get; } = new Collection<XmlQualifiedName>();
        public Collection<XElement> Extensions { get; } = new Collection<XElement>();
    }

    /// <summary>The endpoints a probe looks for: those with all these contract names.</summary>
    public class FindCriteria
    {
        /// <summary>Criteria with the contract names a received probe asks for.</summary>
        internal FindCriteria() { }

        public FindCriteria(Type contractType)
        {
            ContractDescription Contract = ContractDescription.GetContract(contractType);
            ContractTypeNames.Add(new XmlQualifiedName(Contract.Name, Contract.Namespace));
        }

        public Collection<XmlQualifiedName> ContractTypeNames { get; } = new Collection<XmlQualifiedName>();

        /// <summary>How long a find waits for matches (20 seconds unless set).</summary>
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(20);

        public bool IsMatch(EndpointDiscoveryMetadata endpointDiscoveryMetadata)
        {
            return ContractTypeNames.All(endpointDiscoveryMetadata.ContractTypeNames.Contains);
        }
    }

    /// <summary>The endpoints that answered a find.</summary>
    public class FindResponse
    {
        public Collection<EndpointDiscoveryMetadata> Endpoints { get; } = new Collection<EndpointDiscoveryMetadata>();
    }

    public class AnnouncementEventArgs : EventArgs
    {
        internal AnnouncementEventArgs(EndpointDiscoveryMetadata Metadata)
        {
            EndpointDiscoveryMetadata = Metadata;
        }

        public EndpointDiscoveryMetadata EndpointDiscoveryMetadata { get; }
    }
}
