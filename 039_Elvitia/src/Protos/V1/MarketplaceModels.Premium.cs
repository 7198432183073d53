/*
 * Defines protobuf messages for upgrading to premium, cancelling premium (with a refund count and
 * an updated provider profile), and asking for the list of premium providers. Every class follows
 * proto3 rules: a field holding its default (false, empty string, zero, null) is neither written,
 * counted in size nor copied on merge. Tags are computed as (field number << 3) | wire type. Any
 * field that is not recognised is kept in an unknown-field set, so it survives parse, clone, merge
 * and re-serialisation. CalculateSize and InternalWriteTo must agree byte for byte, because the
 * size is used as the length prefix when a message is nested.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Elvitia.Protos.V1;

/// <summary>
/// Upgrade to premium response.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class UpgradeToPremiumResponse : IMessage<UpgradeToPremiumResponse>, IMessage,
    IEquatable<UpgradeToPremiumResponse>, IDeepCloneable<UpgradeToPremiumResponse>, IBufferMessage
{
    /// <summary>
    /// Tags follow from these numbers: Success is field 1 varint, so 1&lt;&lt;3|0 = 8; Error is
    /// field 2 length-delimited, so 2&lt;&lt;3|2 = 18; Profile is field 3 length-delimited, so
    /// 3&lt;&lt;3|2 = 26.
    /// </summary>
    public const int SuccessFieldNumber = 1;
    public const int ErrorFieldNumber = 2;
    public const int ProfileFieldNumber = 3;

    /// <summary>
    /// One shared parser whose factory yields empty instances; parsing then merges wire data into
    /// them.
    /// </summary>
    private static readonly MessageParser<UpgradeToPremiumResponse> _parser = new(() => new UpgradeToPremiumResponse());

    /// <summary>
    /// Stays null until a field with an unrecognised tag arrives, so messages without such fields
    /// pay nothing for it.
    /// </summary>
    private UnknownFieldSet? _unknownFields;
    private bool success_;
    /// <summary>
    /// Starts as "" rather than null, so the Length checks in hashing, writing and sizing never see
    /// a null string.
    /// </summary>
    private string error_ = "";
    private ProviderProfileInfo? profile_;

    public static MessageParser<UpgradeToPremiumResponse> Parser => _parser;

    public static MessageDescriptor Descriptor => MarketplaceModelsReflection.Descriptor.MessageTypes[34];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public UpgradeToPremiumResponse()
    {
    }

    /// <summary>
    /// Deep copy: the nested profile and unknown fields are cloned, so changing the clone leaves
    /// the source untouched; strings are immutable and can be shared.
    /// </summary>
    public UpgradeToPremiumResponse(UpgradeToPremiumResponse other) : this()
    {
        success_ = other.success_;
        error_ = other.error_;
        profile_ = other.profile_?.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public UpgradeToPremiumResponse Clone() => new(this);

    public bool Success
    {
        get => success_;
        set => success_ = value;
    }

    public string Error
    {
        get => error_;
        // CheckNotNull throws on null, which keeps error_ non-null for the Length checks below.
        set => error_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public ProviderProfileInfo? Profile
    {
        get => profile_;
        // Null is allowed and means the field is absent; InternalWriteTo then skips it.
        set => profile_ = value;
    }

    public override bool Equals(object? other) => Equals(other as UpgradeToPremiumResponse);

    public bool Equals(UpgradeToPremiumResponse? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Success != other.Success) return false;
        if (Error != other.Error) return false;
        // The static object.Equals handles null on either side before delegating to
        // ProviderProfileInfo's own Equals.
        if (!Equals(Profile, other.Profile)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        // Only non-default values are XORed into the seed of 1, so a message with all fields at
        // their defaults hashes to 1 plus whatever its unknown fields add.
        if (Success) hash ^= Success.GetHashCode();
        if (Error.Length != 0) hash ^= Error.GetHashCode();
        if (profile_ != null) hash ^= profile_.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Fields are written in field-number order and defaults are skipped; an all-default
        // message with no unknown fields serialises to zero bytes.
        if (Success)
        {
            output.WriteRawTag(8);
            output.WriteBool(Success);
        }
        if (Error.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(Error);
        }
        if (profile_ != null)
        {
            output.WriteRawTag(26);
            output.WriteMessage(profile_);
        }
        // Unknown fields go last, so data from a newer schema is passed on unchanged.
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        // One tag byte plus one varint byte for the value true.
        if (Success) size += 1 + 1;
        // ComputeStringSize covers the length prefix plus the UTF-8 bytes; for example a 9-byte
        // string costs 1 + (1 + 9) = 11.
        if (Error.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Error);
        // ComputeMessageSize includes the nested message's own length prefix.
        if (profile_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(profile_);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(UpgradeToPremiumResponse other)
    {
        // Merging from null does nothing.
        if (other == null) return;
        // Merge copies only non-default values, so a false Success in other never clears a true
        // one here.
        if (other.Success) Success = other.Success;
        if (other.Error.Length != 0) Error = other.Error;
        if (other.profile_ != null)
        {
            // The profile is merged field by field into the existing one, creating an empty one
            // first if needed, rather than being replaced.
            profile_ ??= new ProviderProfileInfo();
            profile_.MergeFrom(other.profile_);
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks an end-group; returning hands control back to an enclosing group
            // parse.
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 8:
                    // If a scalar field appears more than once, the last value read wins.
                    Success = input.ReadBool();
                    break;
                case 18:
                    Error = input.ReadString();
                    break;
                case 26:
                    // Repeated occurrences of the profile merge into the same object instead of
                    // replacing it.
                    profile_ ??= new ProviderProfileInfo();
                    input.ReadMessage(profile_);
                    break;
                default:
                    // Any tag not matched exactly, including a known field number sent with a
                    // different wire type (for example field 1 as tag 10), is stored as an unknown
                    // field rather than dropped.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Cancel premium request.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class CancelPremiumRequest : IMessage<CancelPremiumRequest>, IMessage,
    IEquatable<CancelPremiumRequest>, IDeepCloneable<CancelPremiumRequest>, IBufferMessage
{
    /// <summary>
    /// AccountId is field 1, length-delimited, so its tag is 1&lt;&lt;3|2 = 10.
    /// </summary>
    public const int AccountIdFieldNumber = 1;

    private static readonly MessageParser<CancelPremiumRequest> _parser = new(() => new CancelPremiumRequest());

    private UnknownFieldSet? _unknownFields;
    private string accountId_ = "";

    public static MessageParser<CancelPremiumRequest> Parser => _parser;

    public static MessageDescriptor Descriptor => MarketplaceModelsReflection.Descriptor.MessageTypes[35];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public CancelPremiumRequest()
    {
    }

    /// <summary>
    /// Copies the id and clones the unknown fields; there is no nested message to clone.
    /// </summary>
    public CancelPremiumRequest(CancelPremiumRequest other) : this()
    {
        accountId_ = other.accountId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public CancelPremiumRequest Clone() => new(this);

    public string AccountId
    {
        get => accountId_;
        // Rejects null so that accountId_ is always a string whose Length can be read.
        set => accountId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public override bool Equals(object? other) => Equals(other as CancelPremiumRequest);

    public bool Equals(CancelPremiumRequest? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (AccountId != other.AccountId) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        // An empty id adds nothing, so an empty request hashes to 1 unless it has unknown fields.
        if (AccountId.Length != 0) hash ^= AccountId.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // An empty AccountId is not written, so on the wire it cannot be told apart from a missing
        // one.
        if (AccountId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(AccountId);
        }
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        if (AccountId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(AccountId);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(CancelPremiumRequest other)
    {
        if (other == null) return;
        // An empty id in other leaves the current one in place.
        if (other.AccountId.Length != 0) AccountId = other.AccountId;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            // Only the exact tag 10 fills AccountId; every other tag is kept as an unknown field.
            if (tag == 10)
                AccountId = input.ReadString();
            else
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        }
    }
}

/// <summary>
/// Cancel premium response.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class CancelPremiumResponse : IMessage<CancelPremiumResponse>, IMessage,
    IEquatable<CancelPremiumResponse>, IDeepCloneable<CancelPremiumResponse>, IBufferMessage
{
    /// <summary>
    /// Tags: Success 1&lt;&lt;3|0 = 8, Profile 2&lt;&lt;3|2 = 18, CreditsRefunded 3&lt;&lt;3|0 =
    /// 24.
    /// </summary>
    public const int SuccessFieldNumber = 1;
    public const int ProfileFieldNumber = 2;
    public const int CreditsRefundedFieldNumber = 3;

    private static readonly MessageParser<CancelPremiumResponse> _parser = new(() => new CancelPremiumResponse());

    private UnknownFieldSet? _unknownFields;
    private bool success_;
    private ProviderProfileInfo? profile_;
    /// <summary>
    /// Zero is the default and is treated as absent, so a refund of zero is never written.
    /// </summary>
    private long creditsRefunded_;

    public static MessageParser<CancelPremiumResponse> Parser => _parser;

    public static MessageDescriptor Descriptor => MarketplaceModelsReflection.Descriptor.MessageTypes[36];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public CancelPremiumResponse()
    {
    }

    public CancelPremiumResponse(CancelPremiumResponse other) : this()
    {
        success_ = other.success_;
        // Deep copies the profile so that the clone and the source do not share a mutable nested
        // message.
        profile_ = other.profile_?.Clone();
        creditsRefunded_ = other.creditsRefunded_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public CancelPremiumResponse Clone() => new(this);

    public bool Success
    {
        get => success_;
        set => success_ = value;
    }

    public ProviderProfileInfo? Profile
    {
        get => profile_;
        set => profile_ = value;
    }

    public long CreditsRefunded
    {
        get => creditsRefunded_;
        set => creditsRefunded_ = value;
    }

    public override bool Equals(object? other) => Equals(other as CancelPremiumResponse);

    public bool Equals(CancelPremiumResponse? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Success != other.Success) return false;
        if (!Equals(Profile, other.Profile)) return false;
        if (CreditsRefunded != other.CreditsRefunded) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        if (Success) hash ^= Success.GetHashCode();
        if (profile_ != null) hash ^= profile_.GetHashCode();
        // A zero refund leaves the hash unchanged, consistent with zero counting as the default.
        if (CreditsRefunded != 0L) hash ^= CreditsRefunded.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Success)
        {
            output.WriteRawTag(8);
            output.WriteBool(Success);
        }
        if (profile_ != null)
        {
            output.WriteRawTag(18);
            output.WriteMessage(profile_);
        }
        // Zero is skipped; a negative value is still written, as a 10-byte int64 varint.
        if (CreditsRefunded != 0L)
        {
            output.WriteRawTag(24);
            output.WriteInt64(CreditsRefunded);
        }
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        if (Success) size += 1 + 1;
        if (profile_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(profile_);
        // ComputeInt64Size gives the varint length; for example 150 needs 2 bytes, so the field
        // costs 3, and any negative value needs 10 bytes, so it costs 11.
        if (CreditsRefunded != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(CreditsRefunded);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(CancelPremiumResponse other)
    {
        if (other == null) return;
        if (other.Success) Success = other.Success;
        if (other.profile_ != null)
        {
            profile_ ??= new ProviderProfileInfo();
            profile_.MergeFrom(other.profile_);
        }
        // A zero refund in other does not overwrite a non-zero value here.
        if (other.CreditsRefunded != 0L) CreditsRefunded = other.CreditsRefunded;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 8:
                    Success = input.ReadBool();
                    break;
                case 18:
                    // As with the other profile fields, repeated occurrences merge into one
                    // object.
                    profile_ ??= new ProviderProfileInfo();
                    input.ReadMessage(profile_);
                    break;
                case 24:
                    CreditsRefunded = input.ReadInt64();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Request to list premium providers.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class GetPremiumProvidersRequest : IMessage<GetPremiumProvidersRequest>, IMessage,
    IEquatable<GetPremiumProvidersRequest>, IDeepCloneable<GetPremiumProvidersRequest>, IBufferMessage
{
    /// <summary>
    /// This message declares no fields, so anything it carries lives only in _unknownFields.
    /// </summary>
    private static readonly MessageParser<GetPremiumProvidersRequest> _parser = new(() => new GetPremiumProvidersRequest());

    private UnknownFieldSet? _unknownFields;

    public static MessageParser<GetPremiumProvidersRequest> Parser => _parser;

    public static MessageDescriptor Descriptor => MarketplaceModelsReflection.Descriptor.MessageTypes[37];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public GetPremiumProvidersRequest()
    {
    }

    /// <summary>
    /// Only the unknown fields need copying, since there is no other state.
    /// </summary>
    public GetPremiumProvidersRequest(GetPremiumProvidersRequest other) : this()
    {
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public GetPremiumProvidersRequest Clone() => new(this);

    public override bool Equals(object? other) => Equals(other as GetPremiumProvidersRequest);

    public bool Equals(GetPremiumProvidersRequest? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(other, this)) return true;
        // Two instances with no unknown fields compare equal, because Equals treats two nulls as
        // equal.
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // With no unknown fields nothing is written, so an empty request serialises to zero bytes.
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(GetPremiumProvidersRequest other)
    {
        if (other == null) return;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            // Every field except an end-group marker is kept as an unknown field, so it survives
            // re-serialisation.
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        }
    }
}
