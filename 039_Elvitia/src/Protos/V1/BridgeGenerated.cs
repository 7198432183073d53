/*
 * Defines four Protocol Buffers message classes: a tokenize response carrying two integer lists, a
 * detokenize request and response, and a request to unload a pipeline stage by group id. Each
 * class follows the same shape: a copy constructor backs Clone, and Equals and GetHashCode compare
 * every field plus any unknown fields kept from parsing. Writing goes from WriteTo into
 * InternalWriteTo, and CalculateSize must add up to the same bytes. Parsing goes from Parser or
 * MergeFrom(CodedInputStream) into InternalMergeFrom, which reads tags until the input ends.
 * Fields it does not recognise are kept so they survive a parse-and-write round trip.
 */
using Grpc.Core;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Elvitia.Protos.V1
{
    #region Tokenize Messages
    /// <summary>The response message containing the tokenized input.</summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class PipelineTokenizeResponse : IMessage<PipelineTokenizeResponse>, IBufferMessage
    {
        /// <summary>
        /// Holds fields read from the wire that no case in InternalMergeFrom matched; it stays null
        /// until the first such field arrives, which is why every use checks for null.
        /// </summary>
        private UnknownFieldSet _unknownFields;
        /// <summary>
        /// Field numbers in the schema; the wire tags used below are this number shifted left three
        /// bits, combined with a wire type.
        /// </summary>
        public const int TokenIdsFieldNumber = 1;
        public const int StopTokenIdsFieldNumber = 2;
        public static MessageParser<PipelineTokenizeResponse> Parser => _parser;
        
        public static MessageDescriptor Descriptor
        {
            // Looks up entry 8 of the PipelineModelsReflection descriptor's message types; the
            // index has to point at this message's entry for reflection and JSON formatting to see
            // the right fields.
            get { return global::Elvitia.Protos.V1.PipelineModelsReflection.Descriptor.MessageTypes[8]; }
        }
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }
        
        /// <summary>
        /// Both lists are created once and never replaced outside the copy constructor; callers
        /// change their contents through the getter-only properties.
        /// </summary>
        private readonly Google.Protobuf.Collections.RepeatedField<int> tokenIds_ = new Google.Protobuf.Collections.RepeatedField<int>();
        private readonly Google.Protobuf.Collections.RepeatedField<int> stopTokenIds_ = new Google.Protobuf.Collections.RepeatedField<int>();
        public PipelineTokenizeResponse()
        {
        }

        public PipelineTokenizeResponse(PipelineTokenizeResponse other) : this()
        {
            // Clones the lists rather than sharing them, so changing a copy's TokenIds leaves the
            // source message unchanged.
            tokenIds_ = other.tokenIds_.Clone();
            stopTokenIds_ = other.stopTokenIds_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public PipelineTokenizeResponse Clone()
        {
            return new PipelineTokenizeResponse(this);
        }

        /// <summary>
        /// No setter exists, so callers fill the list with Add or Clear on the returned instance
        /// instead of assigning a new list.
        /// </summary>
        public Google.Protobuf.Collections.RepeatedField<int> TokenIds { get { return tokenIds_; } }

        public Google.Protobuf.Collections.RepeatedField<int> StopTokenIds { get { return stopTokenIds_; } }

        public override bool Equals(object other)
        {
            // A null argument or an object of another type turns into null through the cast, and
            // the typed overload then returns false.
            return Equals(other as PipelineTokenizeResponse);
        }

        public bool Equals(PipelineTokenizeResponse other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            // RepeatedField equality compares elements in order, so [1, 2] and [2, 1] are
            // different messages.
            if(!tokenIds_.Equals(other.tokenIds_)) return false;
            if(!stopTokenIds_.Equals(other.stopTokenIds_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            // Starts at 1 and XORs in each part; messages that are equal under Equals give equal
            // hashes because the same parts go in.
            int hash = 1;
            hash ^= tokenIds_.GetHashCode();
            hash ^= stopTokenIds_.GetHashCode();
            if (_unknownFields != null) { hash ^= _unknownFields.GetHashCode(); }
            return hash;
        }

        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // With the packed codecs, an empty list writes nothing, and a non-empty list writes a
            // single tag, a length and then the varints.
            tokenIds_.WriteTo(ref output, _repeated_tokenIds_codec);
            stopTokenIds_.WriteTo(ref output, _repeated_stopTokenIds_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            // Must mirror InternalWriteTo exactly: the library sizes the output buffer from this
            // value, so a mismatch breaks serialization.
            size += tokenIds_.CalculateSize(_repeated_tokenIds_codec);
            size += stopTokenIds_.CalculateSize(_repeated_stopTokenIds_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        public void MergeFrom(PipelineTokenizeResponse other)
        {
            if (other == null) return;
            // Appends rather than replaces, so merging [2, 3] into [1, 2] gives [1, 2, 2, 3] and
            // duplicates are kept.
            tokenIds_.Add(other.tokenIds_);
            stopTokenIds_.Add(other.stopTokenIds_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 marks the end of a group, so this message stops here and leaves the
                // rest of the input to the enclosing reader.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    // Tag 10 is field 1 with wire type 2 (packed, length-delimited) and tag 8 is
                    // field 1 with wire type 0 (a single varint); accepting both lets either
                    // encoding of the list be read.
                    case 10:
                    case 8:
                    {
                        tokenIds_.AddEntriesFrom(ref input, _repeated_tokenIds_codec);
                        break;
                    }
                    // Same pair for field 2: 18 is (2 << 3) | 2 for packed input and 16 is (2 <<
                    // 3) | 0 for one varint per tag.
                    case 18:
                    case 16:
                    {
                        stopTokenIds_.AddEntriesFrom(ref input, _repeated_stopTokenIds_codec);
                        break;
                    }
                    default:
                    {
                        // Any other tag, including a known field sent with an unexpected wire
                        // type, is stored whole in _unknownFields rather than dropped.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// The factory gives the parser a fresh empty message for each parse, and InternalMergeFrom
        /// then fills it.
        /// </summary>
        private static readonly MessageParser<PipelineTokenizeResponse> _parser = new MessageParser<PipelineTokenizeResponse>(() => new PipelineTokenizeResponse());
        /// <summary>
        /// The codecs carry the packed tags, so writing always emits the packed form while parsing
        /// still accepts both forms.
        /// </summary>
        private static readonly FieldCodec<int> _repeated_tokenIds_codec = FieldCodec.ForInt32(10);
        private static readonly FieldCodec<int> _repeated_stopTokenIds_codec = FieldCodec.ForInt32(18);
    }
    #endregion

    #region Detokenize Messages

    /// <summary>The detokenize request message.</summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class PipelineDetokenizeRequest : IMessage<PipelineDetokenizeRequest>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;
        public const int PipelineGroupIdFieldNumber = 1;
        public const int TokenIdFieldNumber = 2;
        /// <summary>
        /// Starts as an empty string rather than null, so Length checks elsewhere never meet a
        /// null; the setter keeps it that way.
        /// </summary>
        private string pipelineGroupId_ = "";
        private int tokenId_;
        public static MessageParser<PipelineDetokenizeRequest> Parser => _parser;
        
        public static MessageDescriptor Descriptor
        {
            get { return global::Elvitia.Protos.V1.PipelineModelsReflection.Descriptor.MessageTypes[9]; }
        }
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }
        
        public PipelineDetokenizeRequest()
        {
        }

        public PipelineDetokenizeRequest(PipelineDetokenizeRequest other) : this()
        {
            pipelineGroupId_ = other.pipelineGroupId_;
            tokenId_ = other.tokenId_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public PipelineDetokenizeRequest Clone()
        {
            return new PipelineDetokenizeRequest(this);
        }

        public string PipelineGroupId
        {
            get { return pipelineGroupId_; }
            // ProtoPreconditions.CheckNotNull throws ArgumentNullException for null; clear the
            // field by assigning an empty string.
            set { pipelineGroupId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public int TokenId
        {
            get { return tokenId_; }
            set { tokenId_ = value; }
        }

        public override bool Equals(object other)
        {
            return Equals(other as PipelineDetokenizeRequest);
        }

        public bool Equals(PipelineDetokenizeRequest other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (PipelineGroupId != other.PipelineGroupId) return false;
            if (TokenId != other.TokenId) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            // Default values add nothing to the hash, just as they are never written; an empty id
            // and a TokenId of 0 leave the hash at 1.
            if (PipelineGroupId.Length != 0) hash ^= PipelineGroupId.GetHashCode();
            if (TokenId != 0) hash ^= TokenId.GetHashCode();
            if (_unknownFields != null) { hash ^= _unknownFields.GetHashCode(); }
            return hash;
        }

        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // An empty string is proto3's default, so it is skipped on the wire; a reader can't
            // tell an empty id from one that was never set.
            if (PipelineGroupId.Length != 0)
            {
                // Tag 10 is field 1, wire type 2: (1 << 3) | 2.
                output.WriteRawTag(10);
                output.WriteString(PipelineGroupId);
            }
            // A TokenId of 0 is skipped in the same way; a receiver reads a missing field 2 back
            // as 0.
            if (TokenId != 0)
            {
                // Tag 16 is field 2, wire type 0: (2 << 3) | 0.
                output.WriteRawTag(16);
                output.WriteInt32(TokenId);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            if (PipelineGroupId.Length != 0)
            {
                // One byte for the tag plus the length prefix and the UTF-8 bytes; for "abc" that
                // is 1 + 1 + 3 = 5 bytes.
                size += 1 + CodedOutputStream.ComputeStringSize(PipelineGroupId);
            }
            if (TokenId != 0)
            {
                // One tag byte plus the varint; TokenId 5 takes 1 + 1 = 2 bytes, while a negative
                // value is sign-extended to 64 bits and takes 10 varint bytes.
                size += 1 + CodedOutputStream.ComputeInt32Size(TokenId);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        public void MergeFrom(PipelineDetokenizeRequest other)
        {
            if (other == null) return;
            // Only non-default fields overwrite, so merging can never reset a field to an empty
            // string or to 0; for example, merging TokenId 0 onto TokenId 7 leaves it at 7.
            if (other.PipelineGroupId.Length != 0)
            {
                PipelineGroupId = other.PipelineGroupId;
            }
            if (other.TokenId != 0)
            {
                TokenId = other.TokenId;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10:
                    {
                        // Goes through the property setter; a repeated field 1 in the input
                        // overwrites the earlier value, so the last one wins.
                        PipelineGroupId = input.ReadString();
                        break;
                    }
                    case 16:
                    {
                        // ReadInt32 reads a varint and keeps its low 32 bits, which matches how
                        // WriteInt32 sign-extends negative values.
                        TokenId = input.ReadInt32();
                        break;
                    }
                    default:
                    {
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    }
                }
            }
        }
        private static readonly MessageParser<PipelineDetokenizeRequest> _parser = new MessageParser<PipelineDetokenizeRequest>(() => new PipelineDetokenizeRequest());
    }

    /// <summary>The detokenize response message.</summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class PipelineDetokenizeResponse : IMessage<PipelineDetokenizeResponse>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;
        public const int TextFieldNumber = 1;
        /// <summary>
        /// Starts empty and never becomes null, because the setter rejects null and parsing only
        /// assigns strings that were read from the input.
        /// </summary>
        private string text_ = "";
        public static MessageParser<PipelineDetokenizeResponse> Parser => _parser;
        
        public static MessageDescriptor Descriptor
        {
            get { return global::Elvitia.Protos.V1.PipelineModelsReflection.Descriptor.MessageTypes[10]; }
        }
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }
        
        public PipelineDetokenizeResponse()
        {
        }

        public PipelineDetokenizeResponse(PipelineDetokenizeResponse other) : this()
        {
            text_ = other.text_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public PipelineDetokenizeResponse Clone()
        {
            return new PipelineDetokenizeResponse(this);
        }

        public string Text
        {
            get { return text_; }
            // Throws ArgumentNullException on null, as CheckNotNull does for the other string
            // fields.
            set { text_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public override bool Equals(object other)
        {
            return Equals(other as PipelineDetokenizeResponse);
        }

        public bool Equals(PipelineDetokenizeResponse other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            // String equality is ordinal and case-sensitive, so "A" and "a" make the messages
            // unequal.
            if (Text != other.Text) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            if (Text.Length != 0) hash ^= Text.GetHashCode();
            if (_unknownFields != null) { hash ^= _unknownFields.GetHashCode(); }
            return hash;
        }

        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // Empty text is left off the wire, so a response with no text encodes to zero bytes
            // unless unknown fields are present.
            if (Text.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(Text);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            if (Text.Length != 0)
            {
                // Same layout as the other string fields: one tag byte, then the length prefix and
                // UTF-8 bytes.
                size += 1 + CodedOutputStream.ComputeStringSize(Text);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        public void MergeFrom(PipelineDetokenizeResponse other)
        {
            if (other == null) return;
            // Empty text in the source does not clear text that is already set on this message.
            if (other.Text.Length != 0)
            {
                Text = other.Text;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10:
                    {
                        // Tag 10 is the only one recognised here; every other field number goes to
                        // _unknownFields.
                        Text = input.ReadString();
                        break;
                    }
                    default:
                    {
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    }
                }
            }
        }
        private static readonly MessageParser<PipelineDetokenizeResponse> _parser = new MessageParser<PipelineDetokenizeResponse>(() => new PipelineDetokenizeResponse());
    }
    #endregion

    #region Unload Messages

    /// <summary>Request message to unload a pipeline stage.</summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class UnloadPipelineStageRequest : IMessage<UnloadPipelineStageRequest>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;
        public const int PipelineGroupIdFieldNumber = 1;
        private string pipelineGroupId_ = "";
        public static MessageParser<UnloadPipelineStageRequest> Parser => _parser;
        
        public static MessageDescriptor Descriptor
        {
            // Uses entry 11 of the same descriptor list, which must stay in step with where this
            // message sits there.
            get { return global::Elvitia.Protos.V1.PipelineModelsReflection.Descriptor.MessageTypes[11]; }
        }
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }
        
        public UnloadPipelineStageRequest()
        {
        }

        public UnloadPipelineStageRequest(UnloadPipelineStageRequest other) : this()
        {
            pipelineGroupId_ = other.pipelineGroupId_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public UnloadPipelineStageRequest Clone()
        {
            return new UnloadPipelineStageRequest(this);
        }

        public string PipelineGroupId
        {
            get { return pipelineGroupId_; }
            // A null group id is rejected here, so callers must send an empty string rather than
            // null to leave it unset.
            set { pipelineGroupId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public override bool Equals(object other)
        {
            return Equals(other as UnloadPipelineStageRequest);
        }

        public bool Equals(UnloadPipelineStageRequest other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (PipelineGroupId != other.PipelineGroupId) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            // An empty group id leaves the hash at 1 unless unknown fields are present.
            if (PipelineGroupId.Length != 0) hash ^= PipelineGroupId.GetHashCode();
            if (_unknownFields != null) { hash ^= _unknownFields.GetHashCode(); }
            return hash;
        }

        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // When the id is empty and there are no unknown fields, the request serializes to zero
            // bytes, and parsing those bytes gives back an equal message.
            if (PipelineGroupId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(PipelineGroupId);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            if (PipelineGroupId.Length != 0)
            {
                // Kept in step with InternalWriteTo, which writes this string under tag 10.
                size += 1 + CodedOutputStream.ComputeStringSize(PipelineGroupId);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        public void MergeFrom(UnloadPipelineStageRequest other)
        {
            if (other == null) return;
            // A non-empty id from the source replaces the current one; an empty one leaves it
            // unchanged.
            if (other.PipelineGroupId.Length != 0)
            {
                PipelineGroupId = other.PipelineGroupId;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // Stops at an end-group tag and leaves the rest of the input to the enclosing
                // reader.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10:
                    {
                        // Repeated occurrences of field 1 overwrite one another, so the last one
                        // wins.
                        PipelineGroupId = input.ReadString();
                        break;
                    }
                    default:
                    {
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Parser.ParseFrom hands each parse a new instance from this factory, so parsed messages
        /// never share state with one another.
        /// </summary>
        private static readonly MessageParser<UnloadPipelineStageRequest> _parser = new MessageParser<UnloadPipelineStageRequest>(() => new UnloadPipelineStageRequest());
    }

    #endregion
}
