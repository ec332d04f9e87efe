/*
 * Defines the data and message shapes exchanged with the license web service through WCF. Two data
 * contracts hold values: one carries an encrypted payload with its symmetric key and IV, and the
 * other carries a product's version and support record. A pair of wrapped message contracts
 * carries a key-size request and its reply, and a last contract holds the version records returned
 * for a product-versions query. Each type only holds values: the framework's serializers read and
 * write the public members in the order their attributes give, and no type checks or transforms
 * what it holds.
 */
namespace NorriVik.SPILicServ {
    using System.Runtime.Serialization;
    using System;
    
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="SPIEncryptedMessage", Namespace="http://SPILicServ.BravaDor.com/")]
    public class SPIEncryptedMessage {
        
        private int EncryptTypeField;
        
        private byte[] SymmetricKeyField;
        
        private byte[] SymmetricIVField;
        
        private byte[] DataField;
        
        /// <summary>
        /// IsRequired means a message lacking this element fails to deserialize. Because it is an
        /// int, an unset value is still sent, as 0, rather than left out.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public int EncryptType {
            get {
                return this.EncryptTypeField;
            }
            set {
                this.EncryptTypeField = value;
            }
        }
        
        /// <summary>
        /// With EmitDefaultValue false a null array is left out of the message entirely. On
        /// reading, a missing element leaves the property null, so users of the key, IV or data
        /// must check for null first.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public byte[] SymmetricKey {
            get {
                return this.SymmetricKeyField;
            }
            set {
                this.SymmetricKeyField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public byte[] SymmetricIV {
            get {
                return this.SymmetricIVField;
            }
            set {
                this.SymmetricIVField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public byte[] Data {
            get {
                return this.DataField;
            }
            set {
                this.DataField = value;
            }
        }
    }

    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="ProductVersionInfo", Namespace="http://SPILicServ.BravaDor.com/")]
    public class ProductVersionInfo {
        
        private int ProductIntIdField;
        
        /// <summary>
        /// The four version numbers are short, so a value outside -32768 to 32767 in a message
        /// cannot be read into them.
        /// </summary>
        private short MajorVersionField;
        
        private short MinorVersionField;
        
        private short CurrentVersionField;
        
        private short CurrentReleaseField;
        
        private string CurrentVersionStringField;
        
        private string UpdateURLField;
        
        private System.DateTime SupportEndDateField;
        
        private string MessageField;
        
        private int FlagsField;
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public int ProductIntId {
            get {
                return this.ProductIntIdField;
            }
            set {
                this.ProductIntIdField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Order=1)]
        public short MajorVersion {
            get {
                return this.MajorVersionField;
            }
            set {
                this.MajorVersionField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Order=2)]
        public short MinorVersion {
            get {
                return this.MinorVersionField;
            }
            set {
                this.MinorVersionField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Order=3)]
        public short CurrentVersion {
            get {
                return this.CurrentVersionField;
            }
            set {
                this.CurrentVersionField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Order=4)]
        public short CurrentRelease {
            get {
                return this.CurrentReleaseField;
            }
            set {
                this.CurrentReleaseField = value;
            }
        }
        
        /// <summary>
        /// The three strings are optional: a null string is omitted when sending, and an absent one
        /// reads back as null. The numeric and date members are required instead.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=5)]
        public string CurrentVersionString {
            get {
                return this.CurrentVersionStringField;
            }
            set {
                this.CurrentVersionStringField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=6)]
        public string UpdateURL {
            get {
                return this.UpdateURLField;
            }
            set {
                this.UpdateURLField = value;
            }
        }
        
        /// <summary>
        /// SupportEndDate is a required value type, so it is always sent, as DateTime.MinValue if
        /// it was never set.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Order=7)]
        public System.DateTime SupportEndDate {
            get {
                return this.SupportEndDateField;
            }
            set {
                this.SupportEndDateField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=8)]
        public string Message {
            get {
                return this.MessageField;
            }
            set {
                this.MessageField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Order=9)]
        public int Flags {
            get {
                return this.FlagsField;
            }
            set {
                this.FlagsField = value;
            }
        }
    }

    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(WrapperName="SelectKeySizes", WrapperNamespace="http://SPILicServ.BravaDor.com/", IsWrapped=true)]
    public class SelectKeySizesRequest {
        
        /// <summary>
        /// For the asymmetric key and then the symmetric key, the request carries a minimum, a step
        /// and a size; the symmetric group also names its provider.
        /// </summary>
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public int AsymKeySizeMin;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=1)]
        public int AsymKeySizeStep;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=2)]
        public int AsymKeySize;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=3)]
        public NorriVik.SPILicServ.Provider SymmetricProvider;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=4)]
        public int SymmetricKeySizeMin;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=5)]
        public int SymmetricKeySizeStep;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=6)]
        public int SymmetricKeySize;
        
        /// <summary>
        /// The empty constructor leaves every field at its default, so a caller can set the fields
        /// one at a time.
        /// </summary>
        public SelectKeySizesRequest() {
        }
        
        /// <summary>
        /// The parameters follow the same Order as the fields, and each is copied straight into its
        /// field without any range check.
        /// </summary>
        public SelectKeySizesRequest(
                    int AsymKeySizeMin, 
                    int AsymKeySizeStep, 
                    int AsymKeySize, 
                    NorriVik.SPILicServ.Provider SymmetricProvider, 
                    int SymmetricKeySizeMin, 
                    int SymmetricKeySizeStep, 
                    int SymmetricKeySize) {
            this.AsymKeySizeMin = AsymKeySizeMin;
            this.AsymKeySizeStep = AsymKeySizeStep;
            this.AsymKeySize = AsymKeySize;
            this.SymmetricProvider = SymmetricProvider;
            this.SymmetricKeySizeMin = SymmetricKeySizeMin;
            this.SymmetricKeySizeStep = SymmetricKeySizeStep;
            this.SymmetricKeySize = SymmetricKeySize;
        }
    }

    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ServiceModel.MessageContractAttribute(WrapperName="SelectKeySizesResponse", WrapperNamespace="http://SPILicServ.BravaDor.com/", IsWrapped=true)]
    public class SelectKeySizesResponse {
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=0)]
        public bool SelectKeySizesResult;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=1)]
        public int AsymKeySize;
        
        [global::System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://SPILicServ.BravaDor.com/", Order=2)]
        public int SymmetricKeySize;
        
        public SelectKeySizesResponse() {
        }
        
        public SelectKeySizesResponse(bool SelectKeySizesResult, int AsymKeySize, int SymmetricKeySize) {
            this.SelectKeySizesResult = SelectKeySizesResult;
            this.AsymKeySize = AsymKeySize;
            this.SymmetricKeySize = SymmetricKeySize;
        }
    }

    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.1.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace="http://SPILicServ.BravaDor.com/")]
    public class GetProductVersionsResponseBody {
        
        /// <summary>
        /// Because EmitDefaultValue is false, a reply with no list element leaves this field null
        /// rather than an empty list, so a caller iterating it must handle null as well as empty.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public global::System.Collections.Generic.List<NorriVik.SPILicServ.ProductVersionInfo> GetProductVersionsResult;
        
        public GetProductVersionsResponseBody() {
        }
        
        public GetProductVersionsResponseBody(global::System.Collections.Generic.List<NorriVik.SPILicServ.ProductVersionInfo> GetProductVersionsResult) {
            this.GetProductVersionsResult = GetProductVersionsResult;
        }
    }
}
