/*
 * Declares the SOAP message shapes of three service operations: a public key query, a licence
 * request and a product versions query. Each request and response class is an unwrapped message
 * contract whose one Body member becomes the whole SOAP body element, named after the operation or
 * its response. Each Body class is a data contract whose members are that element's children.
 * Requests and responses pair by name, so LicenseRequestRequest goes out and
 * LicenseRequestResponse comes back.
 */
namespace NorriVik.SPILicServ {
    using System.Runtime.Serialization;
    
    
    /// <summary>
    /// Message contracts of the licence service client (MELRADEXLicenseServiceSoap) for the operations
    /// that are neither RPC nor document wrapped: each carries its Body as one element named after the
    /// operation, in the same namespace as the data contracts of Reference.cs.
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class MELRADEXLicenseServicePublicKeyRequest {
        
        /// <summary>
        /// With IsWrapped=false no wrapper element is added, so this element name and namespace
        /// must match the request element the service expects for the operation.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Name="MELRADEXLicenseServicePublicKey", Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public NorriVik.SPILicServ.MELRADEXLicenseServicePublicKeyRequestBody Body;
    }
    
    /// <summary>
    /// Has no members, so the public key request element is sent empty.
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace="http://SPILicServ.BravaDor.com/")]
    public class MELRADEXLicenseServicePublicKeyRequestBody {
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class MELRADEXLicenseServicePublicKeyResponse {
        
        /// <summary>
        /// The response element name is the operation name with Response appended; a reply under
        /// any other name does not bind to Body.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Name="MELRADEXLicenseServicePublicKeyResponse", Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public NorriVik.SPILicServ.MELRADEXLicenseServicePublicKeyResponseBody Body;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace="http://SPILicServ.BravaDor.com/")]
    public class MELRADEXLicenseServicePublicKeyResponseBody {
        
        /// <summary>
        /// EmitDefaultValue=false leaves the element out while the string is null; a reply without
        /// the element leaves this field null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string MELRADEXLicenseServicePublicKeyResult;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class LicenseRequestRequest {
        
        /// <summary>
        /// The licence request body element carries the operation name, as the other requests here
        /// do.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Name="LicenseRequest", Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public NorriVik.SPILicServ.LicenseRequestRequestBody Body;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace="http://SPILicServ.BravaDor.com/")]
    public class LicenseRequestRequestBody {
        
        /// <summary>
        /// The request is sent only in its encrypted form; a null EncryptedRequest is left out of
        /// the message entirely.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public NorriVik.SPILicServ.SPIEncryptedMessage EncryptedRequest;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class LicenseRequestResponse {
        
        /// <summary>
        /// Body of the reply to the licence request.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Name="LicenseRequestResponse", Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public NorriVik.SPILicServ.LicenseRequestResponseBody Body;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace="http://SPILicServ.BravaDor.com/")]
    public class LicenseRequestResponseBody {
        
        /// <summary>
        /// A byte array is written as base64 text by the data contract serializer; if the element
        /// is absent or null the field stays null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public byte[] LicenseRequestResult;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetProductVersionsRequest {
        
        /// <summary>
        /// Request element for the product versions query.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Name="GetProductVersions", Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public NorriVik.SPILicServ.GetProductVersionsRequestBody Body;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace="http://SPILicServ.BravaDor.com/")]
    public class GetProductVersionsRequestBody {
        
        /// <summary>
        /// Without EmitDefaultValue=false the id is always written, even when it is 0.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public int ProductIntId;
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetProductVersionsResponse {
        
        /// <summary>
        /// Reply element for the product versions query, bound by name and namespace like the
        /// others.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Name="GetProductVersionsResponse", Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public NorriVik.SPILicServ.GetProductVersionsResponseBody Body;
    }
}
