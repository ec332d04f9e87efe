/*
 * Carries a batch of database updates over gRPC as a protobuf message, and converts it to and from
 * the JalmeDor.MFTDBUpdates object. CreateDBUpdates copies that object's header values and turns
 * each MFTDBUpdate into a DBUpdate; CreateMFTDBUpdates does the reverse. Guid, flag and
 * program-type values are held on the wire as strings and ints. Typed properties convert them on
 * each get and set, so only the string and int properties hold state. InternalWriteTo and
 * InternalMergeFrom must agree on the tag of each field, and CalculateSize must count exactly the
 * bytes InternalWriteTo writes.
 */
using System;
using System.Diagnostics;
using Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace GRPCContracts

{
    #region Messages
    /// <summary>
    /// Message whose scalar fields follow proto3 rules: empty strings and zero ints are defaults,
    /// are not written, and are skipped by merges. A reader therefore cannot tell an empty value
    /// from an absent one.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class DBUpdates : pb::IMessage<DBUpdates>
        , pb::IBufferMessage

    {
        /// <summary>
        /// Holds fields read with tags that no case recognizes, so they are written back out and
        /// counted in size, equality and hash. It stays null until the first such field arrives.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        /// <summary>
        /// Builds a message from a JalmeDor object by copying the header values through the typed
        /// setters, then converting each entry with DBUpdate.CreateDBUpdate in list order. A null
        /// Updates throws NullReferenceException, and a null RequesterGroups, RequesterMachine or
        /// RequesterUserId throws ArgumentNullException from the setters' CheckNotNull.
        /// </summary>
        public static global::GRPCContracts.DBUpdates CreateDBUpdates(JalmeDor. MFTDBUpdates Updates)

        {
            global::GRPCContracts.DBUpdates result = new global::GRPCContracts.DBUpdates
            {
                DBGuid = Updates.DBGuid,
                Flags = Updates.Flags,
                NumSystemAlerts = Updates.NumSystemAlerts,
                RequesterConnectorId = Updates.RequesterConnectorId,
                RequesterGroups = Updates.RequesterGroups,
                RequesterMachine = Updates.RequesterMachine,
                RequesterProgramType = Updates.RequesterProgramType,
                RequesterUserId = Updates.RequesterUserId,
                RequestId = Updates.RequestId,

            };
            result.DBUpdateList.Clear();
            // Updates.DBUpdates is enumerated here, so a null list on the source object throws
            // NullReferenceException.
            foreach (JalmeDor.MFTDBUpdate upd in Updates.DBUpdates)
            {
                result.DBUpdateList.Add(GRPCContracts.DBUpdate.CreateDBUpdate(upd));
            }
            return result;
        }

        /// <summary>
        /// Reverse of CreateDBUpdates. The Guid, flag and program-type values are parsed back from
        /// their stored string and int forms on each property read. Each list entry is converted
        /// with CreateMFTDBUpdate into a new list, so the result shares no list with this message.
        /// </summary>
        public JalmeDor.MFTDBUpdates CreateMFTDBUpdates ()

        {
            JalmeDor.MFTDBUpdates result = new JalmeDor.MFTDBUpdates
            {
                DBGuid = DBGuid,
                Flags = Flags,
                NumSystemAlerts = NumSystemAlerts,
                RequesterConnectorId = RequesterConnectorId,
                RequesterGroups = RequesterGroups,
                RequesterMachine = RequesterMachine,
                RequesterProgramType = RequesterProgramType,
                RequesterUserId = RequesterUserId,
                RequestId = RequestId,
                DBUpdates =  new System.Collections.Generic.List<JalmeDor.MFTDBUpdate>()

            };
            foreach (DBUpdate upd in DBUpdateList)
            {
                result.DBUpdates.Add(upd.CreateMFTDBUpdate());
            }
            return result;
        }


        /// <summary>Field number for the String fields.</summary>
        public const int RequestIdStringFieldNumber = 1;

        /// <summary>
        /// Typed view of RequestIdString. The setter stores Guid.ToString() in its 36-character
        /// hyphenated form, and the getter parses the string with
        /// LandaRia.SPIBase.CreateGuidFromString on every read, so only the string is kept.
        /// </summary>
        public System.Guid RequestId

        {
            get { return LandaRia.SPIBase.CreateGuidFromString(RequestIdString); }
            set { RequestIdString = value.ToString(); }
        }

        public const int FlagsIntFieldNumber = 2;
        private int flagsInt_;

        /// <summary>
        /// Typed view of FlagsInt. The cast keeps any int, so combined or unnamed flag bits survive
        /// the round trip unchanged.
        /// </summary>
        public JalmeDor.MFTDBUpdates.MFTDBUpdates_Flags Flags

        {
            get { return (JalmeDor.MFTDBUpdates.MFTDBUpdates_Flags)FlagsInt ; }
            set { FlagsInt = (int)value; }
        }

        /// <summary>
        /// Field 3 is a repeated message field. With wire type 2 (length-delimited) its tag is 3
        /// &lt;&lt; 3 | 2 = 26, the value given to the codec and matched in the parse switch.
        /// </summary>
        public const int DBUpdateListFieldNumber = 3;

        public const int RequesterProgramTypeIntFieldNumber = 4;
        private int requesterProgramTypeInt_;

        public LandaRia.SPIBase.SPIProgramIds RequesterProgramType

        {
            // The cast accepts any int, so a value not named in MELRADEXProgramIds is kept as a
            // number.
            get { return (LandaRia.SPIBase.SPIProgramIds)RequesterProgramTypeInt; }
            // Stores the enum's underlying int, which InternalWriteTo writes as field 4 with tag
            // 32 = 4 << 3 | 0.
            set { RequesterProgramTypeInt = (int)value; }
        }

        /// <summary>Field number for the String fields.</summary>
        public const int RequesterUserIdFieldNumber = 5;

        /// <summary>Field number for the String fields.</summary>
        public const int RequesterMachineFieldNumber = 6;

        /// <summary>Field number for the String fields.</summary>
        public const int RequesterGroupsFieldNumber = 7;

        /// <summary>Field number for the String fields.</summary>
        public const int RequesterConnectorIdStringFieldNumber = 8;

        /// <summary>
        /// Stored as RequesterConnectorIdString and converted on each get and set the same way as
        /// RequestId.
        /// </summary>
        public System.Guid RequesterConnectorId

        {
            get { return LandaRia.SPIBase.CreateGuidFromString(RequesterConnectorIdString); }
            set { RequesterConnectorIdString = value.ToString(); }
        }


        /// <summary>
        /// The field numbers jump from 8 to 13. A value read under any number not handled in
        /// InternalMergeFrom is kept in _unknownFields.
        /// </summary>
        public const int NumSystemAlertsFieldNumber = 13;
        private int numSystemAlerts_;

        public const int DBGuidStringFieldNumber = 14;

        /// <summary>
        /// Stored as DBGuidString and converted the same way as RequestId.
        /// </summary>
        public System.Guid DBGuid

        {
            get { return LandaRia.SPIBase.CreateGuidFromString(DBGuidString); }
            set { DBGuidString = value.ToString(); }
        }

        /// <summary>
        /// Builds a three-line summary of the header values, then adds one line per DBUpdateList
        /// entry using that entry's ToString. RequesterGroups is shown only as (none) or (present),
        /// never its content. Guid values print through the typed getters, so they are parsed from
        /// the stored strings.
        /// </summary>
        public string DisplayString ()

        {
            // 2048 is only the starting capacity; the builder grows if the list entries make the
            // text longer.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(2048);

            sb.Append("DBUpdates ");
            sb.AppendFormat("RequestId={0}", RequestId);
            sb.AppendFormat(", Flags={0}", Flags);
            sb.Append(System.Environment.NewLine);

            sb.AppendFormat("    RequesterProgramType={0}", RequesterProgramType);
            sb.AppendFormat(", NumSystemAlerts={0}", NumSystemAlerts);
            sb.AppendFormat(", RequesterConnectorId={0}", RequesterConnectorId);
            sb.AppendFormat(", DBGuid={0}", DBGuid);
            sb.Append(System.Environment.NewLine);

            sb.AppendFormat("    RequesterUserId={0}", RequesterUserId);
            sb.AppendFormat(", RequesterMachine={0}", RequesterMachine);
            // The ?? treats null like empty, so both print (none).
            if ((RequesterGroups ?? "").Length == 0)
            {
                sb.Append(", RequesterGroups=(none)");
            } 
            else
            {
                sb.Append(", RequesterGroups=(present)");
            }
            
           // An empty list adds nothing after the third line.
           if ((DBUpdateList.Count > 0))
            {
                foreach (var item in DBUpdateList)
                {
                    sb.Append(System.Environment.NewLine);
                    sb.Append(item.ToString());
                }

                
            }

            return sb.ToString();
        }


        /// <summary>
        /// Shared parser whose factory makes a fresh DBUpdates for each parse.
        /// </summary>
        private static readonly pb::MessageParser<DBUpdates> _parser = new pb::MessageParser<DBUpdates>(() => new DBUpdates());
        /// <summary>
        /// Codec for the list entries, bound to tag 26 and DBUpdate.Parser. Writing, sizing and
        /// reading the list all go through it, so this tag must match case 26 in InternalMergeFrom.
        /// </summary>
        private static readonly pb::FieldCodec<global::GRPCContracts.DBUpdate> _repeated_dBUpdateList_codec = pb::FieldCodec.ForMessage(26, global::GRPCContracts.DBUpdate.Parser);

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public static pb::MessageParser<DBUpdates> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public static pbr::MessageDescriptor Descriptor

        {
            // Picks this message's descriptor by its position in the reflection class's list of
            // message types, so the index depends on the order of messages in that descriptor.
            get { return global::GRPCContracts.MELRADEXCommunicatorgRPCReflection.Descriptor.MessageTypes[6]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor

        {
            get { return Descriptor; }
        }

        /// <summary>
        /// String fields start as empty strings and the setters reject null, so the Length checks
        /// below never meet null.
        /// </summary>
        private string requestIdString_ = "";
        /// <summary>
        /// Readonly: callers, merges and parsing change the list in place. Only the copy
        /// constructor assigns it again.
        /// </summary>
        private readonly pbc::RepeatedField<global::GRPCContracts.DBUpdate> dBUpdateList_ = new pbc::RepeatedField<global::GRPCContracts.DBUpdate>();
        private string requesterUserId_ = "";
        private string requesterMachine_ = "";
        private string requesterGroups_ = "";
        private string requesterConnectorIdString_ = "";
        private string dBGuidString_ = "";

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DBUpdates()

        {
        }

        /// <summary>
        /// Copy constructor. Ints are copied and immutable strings are shared, while the list and
        /// the unknown fields are cloned, so changes to the copy's list do not reach the original.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DBUpdates(DBUpdates other) : this()

        {
            requestIdString_ = other.requestIdString_;
            flagsInt_ = other.flagsInt_;
            dBUpdateList_ = other.dBUpdateList_.Clone();
            requesterProgramTypeInt_ = other.requesterProgramTypeInt_;
            requesterUserId_ = other.requesterUserId_;
            requesterMachine_ = other.requesterMachine_;
            requesterGroups_ = other.requesterGroups_;
            requesterConnectorIdString_ = other.requesterConnectorIdString_;
            numSystemAlerts_ = other.numSystemAlerts_;
            dBGuidString_ = other.dBGuidString_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DBUpdates Clone()

        {
            return new DBUpdates(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public string RequestIdString

        {
            get { return requestIdString_; }
            // CheckNotNull throws ArgumentNullException for null, so setting an empty string is
            // how the field is cleared.
            set { requestIdString_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public int FlagsInt

        {
            get { return flagsInt_; }
            set { flagsInt_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public pbc::RepeatedField<global::GRPCContracts.DBUpdate> DBUpdateList

        {
            // Only a getter: callers change the list through Add, Clear and similar calls on the
            // returned object.
            get { return dBUpdateList_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public int RequesterProgramTypeInt

        {
            get { return requesterProgramTypeInt_; }
            set { requesterProgramTypeInt_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public string RequesterUserId

        {
            get { return requesterUserId_; }
            set { requesterUserId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public string RequesterMachine

        {
            get { return requesterMachine_; }
            set { requesterMachine_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public string RequesterGroups

        {
            get { return requesterGroups_; }
            set { requesterGroups_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public string RequesterConnectorIdString

        {
            get { return requesterConnectorIdString_; }
            set { requesterConnectorIdString_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public int NumSystemAlerts

        {
            get { return numSystemAlerts_; }
            set { numSystemAlerts_ = value; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public string DBGuidString

        {
            get { return dBGuidString_; }
            set { dBGuidString_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public override bool Equals(object other)

        {
            // An object that is not a DBUpdates becomes null here and so compares unequal.
            return Equals(other as DBUpdates);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public bool Equals(DBUpdates other)

        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(other, this))
            {
                return true;
            }

            // Guid-backed fields are compared as their stored strings, not as parsed Guids.
            if (RequestIdString != other.RequestIdString)
                return false;
            if (FlagsInt != other.FlagsInt)
                return false;
            // RepeatedField.Equals compares entries in order, so the same updates in a different
            // order are unequal.
            if (!dBUpdateList_.Equals(other.dBUpdateList_))
                return false;
            if (RequesterProgramTypeInt != other.RequesterProgramTypeInt)
                return false;
            if (RequesterUserId != other.RequesterUserId)
                return false;
            if (RequesterMachine != other.RequesterMachine)
                return false;
            if (RequesterGroups != other.RequesterGroups)
                return false;
            if (RequesterConnectorIdString != other.RequesterConnectorIdString)
                return false;
            if (NumSystemAlerts != other.NumSystemAlerts)
                return false;
            if (DBGuidString != other.DBGuidString)
                return false;
            // Unknown fields take part in equality; two null sets compare equal through
            // object.Equals.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public override int GetHashCode()

        {
            // Starts at 1 and XORs in each non-default field, skipping defaults as InternalWriteTo
            // does. Equal messages therefore hash alike, because Equals compares the same values.
            int hash = 1;
            if (RequestIdString.Length != 0)
                hash ^= RequestIdString.GetHashCode();
            if (FlagsInt != 0)
                hash ^= FlagsInt.GetHashCode();
            hash ^= dBUpdateList_.GetHashCode();
            if (RequesterProgramTypeInt != 0)
                hash ^= RequesterProgramTypeInt.GetHashCode();
            if (RequesterUserId.Length != 0)
                hash ^= RequesterUserId.GetHashCode();
            if (RequesterMachine.Length != 0)
                hash ^= RequesterMachine.GetHashCode();
            if (RequesterGroups.Length != 0)
                hash ^= RequesterGroups.GetHashCode();
            if (RequesterConnectorIdString.Length != 0)
                hash ^= RequesterConnectorIdString.GetHashCode();
            if (NumSystemAlerts != 0)
                hash ^= NumSystemAlerts.GetHashCode();
            if (DBGuidString.Length != 0)
                hash ^= DBGuidString.GetHashCode();
            if (_unknownFields != null)

            {
                hash ^= _unknownFields.GetHashCode();
            }

            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public override string ToString()

        {
            // Renders the message as JSON for diagnostics; DisplayString gives the custom text
            // form.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public void WriteTo(pb::CodedOutputStream output)

        {
            // Goes through the buffer-based path, which ends in InternalWriteTo.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)

        {
            // Each tag is field number << 3 | wire type. For example, 10 is field 1 with type 2
            // (length-delimited string), and 16 is field 2 with type 0 (varint). Fields at their
            // default values are not written.
            if (RequestIdString.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(RequestIdString);
            }

            if (FlagsInt != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(FlagsInt);
            }

            // Writes each entry as tag 26 followed by its length and bytes; an empty list writes
            // nothing.
            dBUpdateList_.WriteTo(ref output, _repeated_dBUpdateList_codec);
            if (RequesterProgramTypeInt != 0)
            {
                output.WriteRawTag(32);
                output.WriteInt32(RequesterProgramTypeInt);
            }

            if (RequesterUserId.Length != 0)
            {
                output.WriteRawTag(42);
                output.WriteString(RequesterUserId);
            }

            if (RequesterMachine.Length != 0)
            {
                output.WriteRawTag(50);
                output.WriteString(RequesterMachine);
            }

            if (RequesterGroups.Length != 0)
            {
                output.WriteRawTag(58);
                output.WriteString(RequesterGroups);
            }

            if (RequesterConnectorIdString.Length != 0)
            {
                output.WriteRawTag(66);
                output.WriteString(RequesterConnectorIdString);
            }

            if (NumSystemAlerts != 0)
            {
                // 104 = 13 << 3 | 0, the varint tag for field 13. Likewise 114 below is 14 << 3 |
                // 2, for string field 14.
                output.WriteRawTag(104);
                output.WriteInt32(NumSystemAlerts);
            }

            if (DBGuidString.Length != 0)
            {
                output.WriteRawTag(114);
                output.WriteString(DBGuidString);
            }

            if (_unknownFields != null)

            {
                // Unknown fields are written last, after all known fields.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public int CalculateSize()
        {
            // Must count exactly the bytes InternalWriteTo writes. Every tag here is below 128 and
            // so fits in one varint byte, which is the 1 added per field; for example, field 14's
            // tag 114 takes one byte.
            int size = 0;
            if (RequestIdString.Length != 0)
            {
                // ComputeStringSize includes the length prefix. A 36-character Guid string
                // therefore costs 1 tag byte + 1 length byte + 36 = 38 bytes.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(RequestIdString);
            }

            if (FlagsInt != 0)
            {
                // A negative int32 is written as a 10-byte varint, so ComputeInt32Size returns 10
                // for a negative FlagsInt.
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(FlagsInt);
            }

            size += dBUpdateList_.CalculateSize(_repeated_dBUpdateList_codec);
            if (RequesterProgramTypeInt != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(RequesterProgramTypeInt);
            }

            if (RequesterUserId.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(RequesterUserId);
            }

            if (RequesterMachine.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(RequesterMachine);
            }

            if (RequesterGroups.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(RequesterGroups);
            }

            if (RequesterConnectorIdString.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(RequesterConnectorIdString);
            }

            if (NumSystemAlerts != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(NumSystemAlerts);
            }

            if (DBGuidString.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(DBGuidString);
            }

            if (_unknownFields != null)

            {
                size += _unknownFields.CalculateSize();
            }

            return size;
        }

        /// <summary>
        /// Merges other into this message. Each scalar is copied only when it is non-default in
        /// other, so a merge never resets a field to empty or zero. List entries are appended after
        /// the existing ones and unknown fields are merged. A null other leaves this message
        /// unchanged.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public void MergeFrom(DBUpdates other)

        {
            if (other == null)
            {
                return;
            }

            if (other.RequestIdString.Length != 0)
            {
                RequestIdString = other.RequestIdString;
            }

            if (other.FlagsInt != 0)
            {
                FlagsInt = other.FlagsInt;
            }

            // Appends rather than replaces, so merging the same message twice adds each of its
            // entries twice.
            dBUpdateList_.Add(other.dBUpdateList_);
            if (other.RequesterProgramTypeInt != 0)
            {
                RequesterProgramTypeInt = other.RequesterProgramTypeInt;
            }

            if (other.RequesterUserId.Length != 0)
            {
                RequesterUserId = other.RequesterUserId;
            }

            if (other.RequesterMachine.Length != 0)
            {
                RequesterMachine = other.RequesterMachine;
            }

            if (other.RequesterGroups.Length != 0)
            {
                RequesterGroups = other.RequesterGroups;
            }

            if (other.RequesterConnectorIdString.Length != 0)
            {
                RequesterConnectorIdString = other.RequesterConnectorIdString;
            }

            if (other.NumSystemAlerts != 0)
            {
                NumSystemAlerts = other.NumSystemAlerts;
            }

            if (other.DBGuidString.Length != 0)
            {
                DBGuidString = other.DBGuidString;
            }

            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]

        public void MergeFrom(pb::CodedInputStream input)

        {
            // Reads to the end of input through the buffer path, which calls InternalMergeFrom.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)

        {
            // Reads tags until ReadTag returns 0 at the end of input. A scalar field seen more
            // than once is overwritten, so the last value read wins, while each tag 26 appends one
            // more list entry.
            uint tag;

            while ((tag = input.ReadTag()) != 0)

            {
                // Wire type 4 is an end-group marker; returning here leaves any bytes after it
                // unread.
                if ((tag & 7) == 4)
                {
                    // Abort on any end group tag.
                    return;
                }

                switch (tag)

                {
                default:
                    // Any tag not listed below is stored in _unknownFields and later written back
                    // by InternalWriteTo. This includes a known field number with a different wire
                    // type: field 2 sent as length-delimited arrives as tag 18, not 16.
                    _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10:
                {
                    RequestIdString = input.ReadString();
                    break;
                }

                case 16:
                {
                    FlagsInt = input.ReadInt32();
                    break;
                }

                case 26:
                {
                    // AddEntriesFrom parses one length-delimited DBUpdate through the codec and
                    // appends it.
                    dBUpdateList_.AddEntriesFrom(ref input, _repeated_dBUpdateList_codec);
                    break;
                }

                case 32:
                {
                    RequesterProgramTypeInt = input.ReadInt32();
                    break;
                }

                case 42:
                {
                    RequesterUserId = input.ReadString();
                    break;
                }

                case 50:
                {
                    RequesterMachine = input.ReadString();
                    break;
                }

                case 58:
                {
                    RequesterGroups = input.ReadString();
                    break;
                }

                case 66:
                {
                    RequesterConnectorIdString = input.ReadString();
                    break;
                }

                case 104:
                {
                    NumSystemAlerts = input.ReadInt32();
                    break;
                }

                case 114:
                {
                    DBGuidString = input.ReadString();
                    break;
                }
                }
            }
        }
    }

    #endregion
}
