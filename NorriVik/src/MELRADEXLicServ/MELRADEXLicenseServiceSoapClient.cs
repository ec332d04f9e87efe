namespace NorriVik.SPILicServ {
    using System.Runtime.Serialization;
    using System;
    using System.Diagnostics;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Provider", Namespace="http://LicServ.vendor.example/")]
    public enum Provider : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DES = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RC2 = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Rijndael = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TripleDES = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AesCrypto = 5,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://LicServ.vendor.example/", ConfigurationName="NorriVik.MELRADEXLicServ.MELRADEXLicenseServiceSoap")]

    public interface MELRADEXLicenseServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/ServiceVersion", ReplyAction="*")]

        int ServiceVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/ServiceVersion", ReplyAction="*")]

        System.Threading.Tasks.Task<int> ServiceVersionAsync();
        
        // CODEGEN: Generating message contract since the operation SelectKeySizes is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/SelectKeySizes", ReplyAction="*")]

        SelectKeySizesResponse SelectKeySizes(SelectKeySizesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/SelectKeySizes", ReplyAction="*")]

        System.Threading.Tasks.Task<SelectKeySizesResponse> SelectKeySizesAsync(SelectKeySizesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/ServerUTCDate", ReplyAction="*")]

        System.DateTime ServerUTCDate();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/ServerUTCDate", ReplyAction="*")]

        System.Threading.Tasks.Task<System.DateTime> ServerUTCDateAsync();
        
        // CODEGEN: Generating message contract since the operation MELRADEXLicenseServicePublicKey is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/MELRADEXLicenseServicePublicKey", ReplyAction="*")]

        MELRADEXLicenseServicePublicKeyResponse MELRADEXLicenseServicePublicKey(MELRADEXLicenseServicePublicKeyRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/MELRADEXLicenseServicePublicKey", ReplyAction="*")]

        System.Threading.Tasks.Task<MELRADEXLicenseServicePublicKeyResponse> MELRADEXLicenseServicePublicKeyAsync(MELRADEXLicenseServicePublicKeyRequest request);
        
        // CODEGEN: Generating message contract since the operation LicenseRequest is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/LicenseRequest", ReplyAction="*")]

        LicenseRequestResponse LicenseRequest(LicenseRequestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/LicenseRequest", ReplyAction="*")]

        System.Threading.Tasks.Task<LicenseRequestResponse> LicenseRequestAsync(LicenseRequestRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductVersions is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/GetProductVersions", ReplyAction="*")]
        GetProductVersionsResponse GetProductVersions(GetProductVersionsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://LicServ.vendor.example/GetProductVersions", ReplyAction="*")]
        System.Threading.Tasks.Task<GetProductVersionsResponse> GetProductVersionsAsync(GetProductVersionsRequest request);
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    public partial class MELRADEXLicenseServiceSoapClient : System.ServiceModel.ClientBase<NorriVik.SPILicServ.MELRADEXLicenseServiceSoap>, NorriVik.SPILicServ.MELRADEXLicenseServiceSoap {
        
        /// <summary>
        /// Implement this partial method to configure the service endpoint.
        /// </summary>
        /// <param name="serviceEndpoint">The endpoint to configure</param>
        /// <param name="clientCredentials">The client credentials</param>
        static partial void ConfigureEndpoint(System.ServiceModel.Description.ServiceEndpoint serviceEndpoint, System.ServiceModel.Description.ClientCredentials clientCredentials);
        
        public MELRADEXLicenseServiceSoapClient(EndpointConfiguration endpointConfiguration) : 
                base(MELRADEXLicenseServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), MELRADEXLicenseServiceSoapClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public MELRADEXLicenseServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(MELRADEXLicenseServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public MELRADEXLicenseServiceSoapClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(MELRADEXLicenseServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public MELRADEXLicenseServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public int ServiceVersion() {
            return base.Channel.ServiceVersion();
        }
        
        public System.Threading.Tasks.Task<int> ServiceVersionAsync() {
            return base.Channel.ServiceVersionAsync();
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        SelectKeySizesResponse NorriVik.SPILicServ.MELRADEXLicenseServiceSoap.SelectKeySizes(SelectKeySizesRequest request) {
            return base.Channel.SelectKeySizes(request);
        }
        
        public bool SelectKeySizes(int AsymKeySizeMin, int AsymKeySizeStep, ref int AsymKeySize, NorriVik.SPILicServ.Provider SymmetricProvider, int SymmetricKeySizeMin, int SymmetricKeySizeStep, ref int SymmetricKeySize) {
            SelectKeySizesRequest inValue = new SelectKeySizesRequest();
            inValue.AsymKeySizeMin = AsymKeySizeMin;
            inValue.AsymKeySizeStep = AsymKeySizeStep;
            inValue.AsymKeySize = AsymKeySize;
            inValue.SymmetricProvider = SymmetricProvider;
            inValue.SymmetricKeySizeMin = SymmetricKeySizeMin;
            inValue.SymmetricKeySizeStep = SymmetricKeySizeStep;
            inValue.SymmetricKeySize = SymmetricKeySize;
            SelectKeySizesResponse retVal = ((NorriVik.SPILicServ.MELRADEXLicenseServiceSoap)(this)).SelectKeySizes(inValue);
            AsymKeySize = retVal.AsymKeySize;
            SymmetricKeySize = retVal.SymmetricKeySize;
            return retVal.SelectKeySizesResult;
        }
        
        public System.Threading.Tasks.Task<SelectKeySizesResponse> SelectKeySizesAsync(SelectKeySizesRequest request) {
            return base.Channel.SelectKeySizesAsync(request);
        }
        
        public System.DateTime ServerUTCDate() {
            return base.Channel.ServerUTCDate();
        }
        
        public System.Threading.Tasks.Task<System.DateTime> ServerUTCDateAsync() {
            return base.Channel.ServerUTCDateAsync();
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        MELRADEXLicenseServicePublicKeyResponse NorriVik.SPILicServ.MELRADEXLicenseServiceSoap.MELRADEXLicenseServicePublicKey(MELRADEXLicenseServicePublicKeyRequest request) {
            return base.Channel.MELRADEXLicenseServicePublicKey(request);
        }
        
        public string MELRADEXLicenseServicePublicKey() {
            MELRADEXLicenseServicePublicKeyRequest inValue = new MELRADEXLicenseServicePublicKeyRequest();
            inValue.Body = new MELRADEXLicenseServicePublicKeyRequestBody();
            return ((NorriVik.SPILicServ.MELRADEXLicenseServiceSoap)(this)).MELRADEXLicenseServicePublicKey(inValue).Body.MELRADEXLicenseServicePublicKeyResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<MELRADEXLicenseServicePublicKeyResponse> NorriVik.SPILicServ.MELRADEXLicenseServiceSoap.MELRADEXLicenseServicePublicKeyAsync(MELRADEXLicenseServicePublicKeyRequest request) {
            return base.Channel.MELRADEXLicenseServicePublicKeyAsync(request);
        }
        
        public System.Threading.Tasks.Task<MELRADEXLicenseServicePublicKeyResponse> MELRADEXLicenseServicePublicKeyAsync() {
            MELRADEXLicenseServicePublicKeyRequest inValue = new MELRADEXLicenseServicePublicKeyRequest();
            inValue.Body = new MELRADEXLicenseServicePublicKeyRequestBody();
            return ((NorriVik.SPILicServ.MELRADEXLicenseServiceSoap)(this)).MELRADEXLicenseServicePublicKeyAsync(inValue);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        LicenseRequestResponse NorriVik.SPILicServ.MELRADEXLicenseServiceSoap.LicenseRequest(LicenseRequestRequest request) {
            return base.Channel.LicenseRequest(request);
        }
        
        public byte[] LicenseRequest(SPIEncryptedMessage EncryptedRequest) {
            LicenseRequestRequest inValue = new LicenseRequestRequest();
            inValue.Body = new LicenseRequestRequestBody();
            inValue.Body.EncryptedRequest = EncryptedRequest;
            return ((NorriVik.SPILicServ.MELRADEXLicenseServiceSoap)(this)).LicenseRequest(inValue).Body.LicenseRequestResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<LicenseRequestResponse> NorriVik.SPILicServ.MELRADEXLicenseServiceSoap.LicenseRequestAsync(LicenseRequestRequest request) {
            return base.Channel.LicenseRequestAsync(request);
        }
        
        public System.Threading.Tasks.Task<LicenseRequestResponse> LicenseRequestAsync(SPIEncryptedMessage EncryptedRequest) {
            LicenseRequestRequest inValue = new LicenseRequestRequest();
            inValue.Body = new LicenseRequestRequestBody();
            inValue.Body.EncryptedRequest = EncryptedRequest;
            return ((NorriVik.SPILicServ.MELRADEXLicenseServiceSoap)(this)).LicenseRequestAsync(inValue);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetProductVersionsResponse NorriVik.SPILicServ.MELRADEXLicenseServiceSoap.GetProductVersions(GetProductVersionsRequest request) {
            return base.Channel.GetProductVersions(request);
        }
        
        public System.Collections.Generic.List<NorriVik.SPILicServ.ProductVersionInfo> GetProductVersions(int ProductIntId) {
            GetProductVersionsRequest inValue = new GetProductVersionsRequest();
            inValue.Body = new GetProductVersionsRequestBody();
            inValue.Body.ProductIntId = ProductIntId;
            return ((NorriVik.SPILicServ.MELRADEXLicenseServiceSoap)(this)).GetProductVersions(inValue).Body.GetProductVersionsResult;
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetProductVersionsResponse> NorriVik.SPILicServ.MELRADEXLicenseServiceSoap.GetProductVersionsAsync(GetProductVersionsRequest request) {
            return base.Channel.GetProductVersionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetProductVersionsResponse> GetProductVersionsAsync(int ProductIntId) {
            GetProductVersionsRequest inValue = new GetProductVersionsRequest();
            inValue.Body = new GetProductVersionsRequestBody();
            inValue.Body.ProductIntId = ProductIntId;
            return ((NorriVik.SPILicServ.MELRADEXLicenseServiceSoap)(this)).GetProductVersionsAsync(inValue);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(MELRADEXLicenseServiceSoapClient.EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == MELRADEXLicenseServiceSoapClient.EndpointConfiguration.MELRADEXLicenseServiceSoap)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = int.MaxValue;
                result.AllowCookies = true;
                result.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                return result;
            }
            if ((endpointConfiguration == MELRADEXLicenseServiceSoapClient.EndpointConfiguration.MELRADEXLicenseServiceSoap12)) {
                System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
                System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
                result.Elements.Add(textBindingElement);
                System.ServiceModel.Channels.HttpsTransportBindingElement httpsBindingElement = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                httpsBindingElement.AllowCookies = true;
                httpsBindingElement.MaxBufferSize = int.MaxValue;
                httpsBindingElement.MaxReceivedMessageSize = int.MaxValue;
                result.Elements.Add(httpsBindingElement);
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(MELRADEXLicenseServiceSoapClient.EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == MELRADEXLicenseServiceSoapClient.EndpointConfiguration.MELRADEXLicenseServiceSoap)) {
                return new System.ServiceModel.EndpointAddress(NorriVik.Properties.Settings.Default.NorriVik4_SPILicServ_SPILicenseService);
            }
            if ((endpointConfiguration == MELRADEXLicenseServiceSoapClient.EndpointConfiguration.MELRADEXLicenseServiceSoap12)) {
                return new System.ServiceModel.EndpointAddress(NorriVik.Properties.Settings.Default.NorriVik4_SPILicServ_SPILicenseService);
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        public enum EndpointConfiguration {
            
            MELRADEXLicenseServiceSoap,
            
            MELRADEXLicenseServiceSoap12,
        }
    }
}
