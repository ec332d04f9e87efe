using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using LandaRia;
using SPIComConfigLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;

namespace MELRADEXComServiceBaseLib
{
    /// <summary>
    /// Base of the communication services (file I/O, file journal, status). StartService hosts
    /// the service instance for its contract on every listening configuration of this computer,
    /// each endpoint named as clients address it: the service name followed by the encryption type.
    /// </summary>
    public abstract class SPIServiceBase
    {
        public string ModuleName { get; protected set; } = "SPIServiceBase";

        /// <summary>The certificate keys of this server, used to decrypt what clients encrypt for it; empty when none.</summary>
        public static string ServerCertPrivateKey { get; set; } = "";
        public static string ServerCertPublicKey { get; set; } = "";

        protected ServiceHost m_ServiceHost;
        /// <summary>The host of this service, null before StartService.</summary>
        public ServiceHost ServiceHost => m_ServiceHost;
        /// <summary>This computer's configuration, set by StartService.</summary>
        public ComputerConfig ComputerConfig { get; protected set; }

        /// <summary>Opens a ServiceHost on this instance for ContractType on this computer's listening configurations.</summary>
        public void StartService(Type ContractType, string ServiceName, SPIComConfig ComConfig)
        {
            SPIBase cSPI = ComConfig.Spi;
            int RoutineIdx = cSPI.SPIEnter(ModuleName + ".StartService");
            try
            {
                string LocalName = MachineName.LocalMachine.ComputerName;
                ServiceConfig LocalConfig = ComConfig.FindOrCreateServiceConfig(LocalName, "", MFTEnums.AgentConfig_Flags.IsLocalAgent);
                ComputerConfig = ComConfig.FindOrCreateComputerConfig(LocalName);

                m_ServiceHost = new ServiceHost(this);
                ServiceBehaviorAttribute Behavior = m_ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
                Behavior.InstanceContextMode = InstanceContextMode.Single;
                Behavior.ConcurrencyMode = ConcurrencyMode.Multiple;
                Behavior.IncludeExceptionDetailInFaults = true;

                bool IsUdpContract = ContractType.Name.IndexOf("Udp", StringComparison.OrdinalIgnoreCase) >= 0;
                var Addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ConnectionConfig Listen in LocalConfig.DestinationConfigs)
                {
                    if ((Listen.BindingType == MFTEnums.BindingTypes.UDP) != IsUdpContract) continue;
                    MFTEnums.EncryptionTypes EncryptionType = Listen.EncryptionTypeResolved;
                    string EndPointName = ServiceName + Convert.ToInt32(EncryptionType).ToString();
                    string Address;
                    switch (Listen.BindingType)
                    {
                        case MFTEnums.BindingTypes.TCP: Address = string.Format("net.tcp://localhost:{0}/{1}", Listen.PortResolved, EndPointName); break;
                        case MFTEnums.BindingTypes.NamedPipe: Address = string.Format("net.pipe://localhost/{0}", EndPointName); break;
                        case MFTEnums.BindingTypes.UDP: Address = string.Format("soap.udp://localhost:{0}/{1}", Listen.PortResolved, EndPointName); break;
                        default: continue;
                    }
                    if (!Addresses.Add(Address)) continue;

                    int MaxBuffSize = ServiceName == ComConfig.ServiceName_FileIOService ? ComConfig.DefaultIOMaxBuffSize : ComConfig.DefaultMaxBuffSize;
                    if (Listen.BindingType == MFTEnums.BindingTypes.UDP) MaxBuffSize = 65507;
                    var Binding = new CustomBinding(ComConfig.CreateBinding(Listen.BindingType, EncryptionType, MaxBuffSize, false, Listen.TimeoutSeconds));
                    ComConfig.UpdateBinding(Binding, Listen.BindingType, EndPointName);
                    for (int I = 0; I < Binding.Elements.Count; I++)
                    {
                        if (Binding.Elements[I] is MessageEncodingBindingElement Encoder && CountingEncoderBindingElement.CanWrap(Listen.BindingType))
                            Binding.Elements[I] = new CountingEncoderBindingElement(cSPI, Encoder, new Uri(Address).Authority, ServiceName, MaxBuffSize);
                    }
                    ServiceEndpoint Endpoint = m_ServiceHost.AddServiceEndpoint(ContractType, Binding, Address);
                    // Mono has no Net.TCP Port Sharing Service: its stand-in shares the port among this process's hosts.
                    if (Listen.BindingType == MFTEnums.BindingTypes.TCP && Type.GetType("Mono.Runtime") != null)
                        Endpoint.ListenUri = NetTcpPortSharing.PortSharing.Share(new Uri(Address));
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg("Listening on " + Address, true, true);
                }
                m_ServiceHost.Open();
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }
    }

    /// <summary>The communication service classes' common name space entry (referenced by alias).</summary>
    public static class ComService
    {
    }

    /// <summary>Helpers of the communication services (referenced by alias).</summary>
    public static class Helpers
    {
    }
}
