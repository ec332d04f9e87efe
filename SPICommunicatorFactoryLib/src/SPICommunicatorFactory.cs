/*
 * Picks a transport implementation from the binding type. The HTTP, IPC and named-pipe bindings
 * all map to the WCF-based types, gRPC maps to the gRPC types, and any other value throws
 * NotImplementedException. Communicators are built fresh on each call, while communicator sets are
 * created lazily and cached per transport family for the factory's lifetime.
 */
using System;
using SPICommunicatorgRPCLib;
using TallaRen;
using BraleLix;
using LandaRia;
using SPIStdEnumLib;

namespace SPICommunicatorFactoryLib
{
	public class SPICommunicatorFactory : ISPICommunicatorFactory
	{
		/// <summary>
		/// One instance is shared by the HTTP, IPC and named-pipe cases.
		/// </summary>
		private MELRADEXCommunicatorSetWCF m_CommunicatorSetWCF;

		private SPICommunicatorSetgRPC m_CommunicatorSetgRPC;

		/// <summary>
		/// Nothing is cached here, so each call returns a new communicator.
		/// </summary>
		public ISPICommunicator GetCommunicator(SPIConnector Connector, MELRADEXConnectorSet ConnectorSet, MFTEnums.BindingTypes BindingType, SPIComConfigLib.SPIComConfig ComConfig)
		{
			switch (BindingType)
			{
			case MFTEnums.BindingTypes.BindBasicHttpBinding:
				return new SPICommunicatorWCF(Connector, ConnectorSet, ComConfig);
			case MFTEnums.BindingTypes.BindBasicIPCBinding:
				return new SPICommunicatorWCF(Connector, ConnectorSet, ComConfig);
			case MFTEnums.BindingTypes.BindBasicNamedPipeBinding:
				return new SPICommunicatorWCF(Connector, ConnectorSet, ComConfig);
			case MFTEnums.BindingTypes.BindBasicGrpcBinding:
				return new SPICommunicatorgRPC(Connector, ConnectorSet, ComConfig);
			default:
				throw new NotImplementedException();
			}
		}

		public ISPICommunicatorSet GetCommunicatorSet(SPIBase clsSPI, MFTEnums.BindingTypes BindingType, MELRADEXConnectorSet ConnectorSet)
		{
			switch (BindingType)
			{
			case MFTEnums.BindingTypes.BindBasicHttpBinding:
				// Once set, later calls ignore clsSPI and ConnectorSet; for example, a named-pipe
				// call after an HTTP call returns the set built for HTTP.
				if (m_CommunicatorSetWCF == null)
				{
					m_CommunicatorSetWCF = new MELRADEXCommunicatorSetWCF(clsSPI, ConnectorSet);
				}
				return m_CommunicatorSetWCF;
			case MFTEnums.BindingTypes.BindBasicIPCBinding:
				if (m_CommunicatorSetWCF == null)
				{
					m_CommunicatorSetWCF = new MELRADEXCommunicatorSetWCF(clsSPI, ConnectorSet);
				}
				return m_CommunicatorSetWCF;
			case MFTEnums.BindingTypes.BindBasicNamedPipeBinding:
				if (m_CommunicatorSetWCF == null)
				{
					m_CommunicatorSetWCF = new MELRADEXCommunicatorSetWCF(clsSPI, ConnectorSet);
				}
				return m_CommunicatorSetWCF;
			case MFTEnums.BindingTypes.BindBasicGrpcBinding:
				if (m_CommunicatorSetgRPC == null)
				{
					m_CommunicatorSetgRPC = new SPICommunicatorSetgRPC(clsSPI, ConnectorSet);
				}
				return m_CommunicatorSetgRPC;
			default:
				throw new NotImplementedException();
			}
		}
	}
}
