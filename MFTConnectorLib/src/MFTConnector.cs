/*
 * Wraps one SPIConnector as the hub handle a program works with: each property and call passes
 * straight through to that connector, so state such as HubConnected is read live from it.
 * MFTConnectorSet.ConnectorOf creates one per ConnectorId and hands back the same instance
 * afterwards.
 */
using System;
using BraleLix;
using JalmeDor;
using LandaRia;
using SPIStdEnumLib;

namespace MFTConnectorLib
{
    /// <summary>
    /// A program's connection to one hub: the hub requests, UI updates and trace requests go
    /// through the hub's connector and its communicator.
    /// </summary>
    public class MFTConnector
    {
        /// <summary>The connector this hub is reached through.</summary>
        public SPIConnector Connector { get; }

        internal MFTConnector(MFTConnectorSet ConnectorSet, SPIConnector Connector)
        {
            this.Connector = Connector;
        }

        public string ComputerName => Connector.ComputerName;
        public string ComputerNameUpper => Connector.ComputerNameUpper;
        public string AccessName => Connector.AccessName;
        public int PortNumber => Connector.PortNumber;
        public MFTEnums.BindingTypes BindingType => Connector.BindingType;
        public MFTEnums.EncryptionTypes EncryptionType => Connector.EncryptionType;
        public bool HubConnected => Connector.HubConnected;

        /// <summary>
        /// ExConnect is overwritten with the connector's result for Guid.Empty, null on success,
        /// and the return value is true exactly when it is null.
        /// </summary>
        public bool HubConnectToService(ref SPIException ExConnect)
        {
            ExConnect = Connector.HubConnectToService(Guid.Empty);
            return ExConnect == null;
        }

        public MFTHubResponse HubRequest(MFTHubRequest Request) { return Connector.HubRequest(Request); }
        public MELRADEXExceptionData HubUIUpdates(MFTDBUpdates MFTDBUpdates) { return Connector.HubUIUpdates(MFTDBUpdates); }
        public SPIException HubTraceRequest(MFTTraceRequest Request) { return Connector.HubTraceRequest(Request); }
        public void DropConnections() { Connector.DropConnections(); }

        /// <summary>
        /// Traces and string formatting of a hub show its connector's trace name.
        /// </summary>
        public override string ToString()
        {
            return Connector.DisplayTraceName;
        }
    }
}
