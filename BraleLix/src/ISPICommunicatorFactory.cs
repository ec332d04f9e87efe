using SPIComConfigLib;
using LandaRia;
using SPIStdEnumLib;

namespace BraleLix
{
    /// <summary>
    /// Creates communicators and communicator sets for a given binding type
    /// </summary>
    public interface ISPICommunicatorFactory
    {
        /// <summary>
        /// Both connector and connector set are passed, so the communicator belongs to one
        /// connector within its set.
        /// </summary>
        ISPICommunicator GetCommunicator(SPIConnector Connector, MELRADEXConnectorSet ConnectorSet, MFTEnums.BindingTypes BindingType, SPIComConfig ComConfig);
        /// <summary>
        /// The set is built for one binding type and connector set.
        /// </summary>
        ISPICommunicatorSet GetCommunicatorSet(SPIBase clsSPI, MFTEnums.BindingTypes BindingType, MELRADEXConnectorSet ConnectorSet);
    }
}
