using Google.Protobuf;
using Google.Protobuf.Reflection;
using static JalmeDor.MFTServerStatus;
using LandaRia;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace GRPCContracts
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class StatusRequest : IMessage<StatusRequest>, IBufferMessage
    {
        public const int RequestTypeFieldNumber = 1;
        public const int JobIdStringFieldNumber = 2;
        public const int RequesterProgramTypeIntFieldNumber = 3;
        public const int RequesterMachineFieldNumber = 4;
        public const int ClientVersionStringFieldNumber = 5;
        public const int ClientFlagsIntFieldNumber = 6;

        private static readonly MessageParser<StatusRequest> _parser = new MessageParser<StatusRequest>(() => new StatusRequest());

        private UnknownFieldSet _unknownFields;
        private RequestType requestType_;
        private string jobIdString_ = "";
        private int requesterProgramTypeInt_;
        private string requesterMachine_ = "";
        private string clientVersionString_ = "";
        private int clientFlagsInt_;

        public static StatusRequest CreateStatusRequest(
            System.Guid JobId,
            SPIBase.SPIProgramIds RequesterProgramType,
            string RequesterMachine,
            string ClientVersionString,
            MFTServerStatus_Flags ClientFlags,
            RequestType RequestType)
        {
            StatusRequest retval = new StatusRequest()
            {
                ClientFlags = ClientFlags,
                ClientVersionString = ClientVersionString,
                JobId = JobId,
                RequesterMachine = RequesterMachine,
                RequesterProgramType = RequesterProgramType,
                RequestType = RequestType
            };

            return retval;
        }

        // Convenience accessors for JobId
        public System.Guid JobId { get { return SPIBase.CreateGuidFromString(JobIdString); } set { JobIdString = value.ToString(); } }

        // Helper accessor to get requester program type as enum instead of int
        public SPIBase.SPIProgramIds RequesterProgramType { get { return (SPIBase.SPIProgramIds)RequesterProgramTypeInt; } set { RequesterProgramTypeInt = (int)value; } }

        // Helper accessor to get ClientStatusFlags as enum instead of int
        public MFTServerStatus_Flags ClientFlags { get { return (MFTServerStatus_Flags)ClientFlagsInt; } set { ClientFlagsInt = (int)value; } }

        public string DisplayString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("StatusRequest RequestType={0}", this.RequestType);
            sb.AppendFormat(", RequesterProgramType={0}", this.RequesterProgramType);
            sb.AppendFormat(", RequesterMachine={0}", this.RequesterMachine);
            sb.AppendFormat(", JobId={0}", this.JobId);
            sb.Append(System.Environment.NewLine);
            sb.AppendFormat("    ClientVersionString={0}", this.ClientVersionString);
            sb.AppendFormat(", ClientFlags={0}", this.ClientFlags);

            return sb.ToString();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<StatusRequest> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor { get { return MELRADEXCommunicatorgRPCReflection.Descriptor.MessageTypes[0]; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public StatusRequest()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public StatusRequest(StatusRequest other) : this()
        {
            requestType_ = other.requestType_;
            jobIdString_ = other.jobIdString_;
            requesterProgramTypeInt_ = other.requesterProgramTypeInt_;
            requesterMachine_ = other.requesterMachine_;
            clientVersionString_ = other.clientVersionString_;
            clientFlagsInt_ = other.clientFlagsInt_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public StatusRequest Clone()
        {
            return new StatusRequest(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RequestType RequestType
        {
            get { return requestType_; }
            set { requestType_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string JobIdString
        {
            get { return jobIdString_; }
            set { jobIdString_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int RequesterProgramTypeInt
        {
            get { return requesterProgramTypeInt_; }
            set { requesterProgramTypeInt_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string RequesterMachine
        {
            get { return requesterMachine_; }
            set { requesterMachine_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string ClientVersionString
        {
            get { return clientVersionString_; }
            set { clientVersionString_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int ClientFlagsInt
        {
            get { return clientFlagsInt_; }
            set { clientFlagsInt_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as StatusRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(StatusRequest other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (this.RequestType != other.RequestType) return false;
            if (JobIdString != other.JobIdString) return false;
            if (RequesterProgramTypeInt != other.RequesterProgramTypeInt) return false;
            if (RequesterMachine != other.RequesterMachine) return false;
            if (ClientVersionString != other.ClientVersionString) return false;
            if (ClientFlagsInt != other.ClientFlagsInt) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (this.RequestType != default(RequestType)) hash ^= this.RequestType.GetHashCode();
            if (JobIdString.Length != 0) hash ^= JobIdString.GetHashCode();
            if (RequesterProgramTypeInt != 0) hash ^= RequesterProgramTypeInt.GetHashCode();
            if (RequesterMachine.Length != 0) hash ^= RequesterMachine.GetHashCode();
            if (ClientVersionString.Length != 0) hash ^= ClientVersionString.GetHashCode();
            if (ClientFlagsInt != 0) hash ^= ClientFlagsInt.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (this.RequestType != default(RequestType))
            {
                output.WriteRawTag(8);
                output.WriteEnum((int)this.RequestType);
            }
            if (JobIdString.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(JobIdString);
            }
            if (RequesterProgramTypeInt != 0)
            {
                output.WriteRawTag(24);
                output.WriteInt32(RequesterProgramTypeInt);
            }
            if (RequesterMachine.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(RequesterMachine);
            }
            if (ClientVersionString.Length != 0)
            {
                output.WriteRawTag(42);
                output.WriteString(ClientVersionString);
            }
            if (ClientFlagsInt != 0)
            {
                output.WriteRawTag(48);
                output.WriteInt32(ClientFlagsInt);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (this.RequestType != default(RequestType))
            {
                size += 1 + CodedOutputStream.ComputeEnumSize((int)this.RequestType);
            }
            if (JobIdString.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(JobIdString);
            }
            if (RequesterProgramTypeInt != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(RequesterProgramTypeInt);
            }
            if (RequesterMachine.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(RequesterMachine);
            }
            if (ClientVersionString.Length != 0)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(ClientVersionString);
            }
            if (ClientFlagsInt != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(ClientFlagsInt);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(StatusRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.RequestType != default(RequestType))
            {
                this.RequestType = other.RequestType;
            }
            if (other.JobIdString.Length != 0)
            {
                JobIdString = other.JobIdString;
            }
            if (other.RequesterProgramTypeInt != 0)
            {
                RequesterProgramTypeInt = other.RequesterProgramTypeInt;
            }
            if (other.RequesterMachine.Length != 0)
            {
                RequesterMachine = other.RequesterMachine;
            }
            if (other.ClientVersionString.Length != 0)
            {
                ClientVersionString = other.ClientVersionString;
            }
            if (other.ClientFlagsInt != 0)
            {
                ClientFlagsInt = other.ClientFlagsInt;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        this.RequestType = (RequestType)input.ReadEnum();
                        break;
                    case 18:
                        JobIdString = input.ReadString();
                        break;
                    case 24:
                        RequesterProgramTypeInt = input.ReadInt32();
                        break;
                    case 34:
                        RequesterMachine = input.ReadString();
                        break;
                    case 42:
                        ClientVersionString = input.ReadString();
                        break;
                    case 48:
                        ClientFlagsInt = input.ReadInt32();
                        break;
                }
            }
        }
    }
}
