/*
 * Provides four deterministic scalar functions for the Elvitia UDF interfaces: IBAN checksum
 * validation, phone normalization to a plus-prefixed digit string, SHA-256 hex hashing and
 * HMAC-SHA256 hex signing. The module hands out one instance of each. Each function returns Null
 * when its first argument is null-like instead of throwing.
 */
using AlnoVio.Udf;
using AlnoVio.Values;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoVio.Plugins;

public sealed class ValidationUdfModule : IElvitiaUdfModule
{
    public string Name => "AlnoVio.Plugins.Validation";

    /// <summary>
    /// This is an iterator, so each enumeration builds new instances of the four functions in the
    /// order listed.
    /// </summary>
    public IEnumerable<IElvitiaUdf> CreateFunctions()
    {
        yield return new IbanValidateScalar();
        yield return new PhoneNormalizeScalar();
        yield return new Sha256Scalar();
        yield return new HmacSha256Scalar();
    }
}

public sealed class IbanValidateScalar : IElvitiaScalarUdf
{
    public string Name => "IbanValidate";
    public IReadOnlyList<UdfParameter> Parameters { get; } = new[] { new UdfParameter("@iban", UdfType.String) };
    public bool IsDeterministic => true;
    public UdfType ReturnType => UdfType.Boolean;

    /// <summary>
    /// Non-null input is read through AsString, and a malformed IBAN yields false rather than Null.
    /// </summary>
    public ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments) =>
        arguments[0].IsNullLike ? ElvitiaValue.Null : ElvitiaValue.FromBoolean(IsValidIban(arguments[0].AsString));

    internal static bool IsValidIban(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // All whitespace is dropped and letters are uppercased, so grouped or lower-case input
        // still passes.
        var compact = Regex.Replace(raw, @"\s+", string.Empty, RegexOptions.CultureInvariant).ToUpperInvariant();
        // The length limits apply to the compacted text, and anything outside 15 to 34 characters
        // fails before the checksum runs.
        if (compact.Length is < 15 or > 34) return false;
        // The text must be two letters, then two digits, then at least one letter or digit, so
        // hyphens or other punctuation fail here.
        if (!Regex.IsMatch(compact, @"^[A-Z]{2}[0-9]{2}[A-Z0-9]+$", RegexOptions.CultureInvariant)) return false;
        // Moving the country code and check digits to the end is the ISO 13616 rearrangement that
        // the mod-97 test expects.
        var rearranged = compact[4..] + compact[..4];
        var text = new System.Text.StringBuilder(rearranged.Length * 2);
        foreach (var ch in rearranged)
        {
            // Each letter becomes a two-digit number, A as 10 through Z as 35, so the digit string
            // grows by one character per letter.
            if (ch is >= 'A' and <= 'Z')
                text.Append((ch - 'A' + 10).ToString(CultureInfo.InvariantCulture));
            else
                text.Append(ch);
        }
        // Only a remainder of exactly 1 counts as valid.
        return Mod97(text.ToString()) == 1;
    }

    /// <summary>
    /// The remainder is reduced digit by digit instead of parsing one huge number. It stays below
    /// 97, so remainder * 10 + 9 is at most 969 and int cannot overflow. For "123" the remainder
    /// runs 1, 12, 26.
    /// </summary>
    private static int Mod97(string digits)
    {
        var remainder = 0;
        foreach (var ch in digits)
            remainder = (remainder * 10 + (ch - '0')) % 97;
        return remainder;
    }
}

public sealed class PhoneNormalizeScalar : IElvitiaScalarUdf
{
    public string Name => "PhoneNormalize";
    public IReadOnlyList<UdfParameter> Parameters { get; } = new[]
    {
        new UdfParameter("@phone", UdfType.String),
        new UdfParameter("@default_country_code", UdfType.String, true, ElvitiaValue.FromString("1"))
    };
    public bool IsDeterministic => true;
    public UdfType ReturnType => UdfType.String;

    public ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments)
    {
        // A null-like country code falls through to the "1" default inside Normalize.
        var normalized = Normalize(
            arguments[0].IsNullLike ? null : arguments[0].AsString,
            arguments[1].IsNullLike ? null : arguments[1].AsString);
        return normalized is null ? ElvitiaValue.Null : ElvitiaValue.FromString(normalized);
    }

    internal static string? Normalize(string? raw, string? defaultCountryCode)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The plus sign is checked before digits are extracted, because the \D pass removes it;
        // leading whitespace is ignored.
        var hasPlus = raw.TrimStart().StartsWith("+", StringComparison.Ordinal);
        // Only digits are kept, so separators and letters vanish, and input with no digits such as
        // "n/a" returns null.
        var digits = Regex.Replace(raw, @"\D", string.Empty, RegexOptions.CultureInvariant);
        if (digits.Length == 0) return null;
        // The country code is cleaned the same way, so "+44" becomes "44", and a code with no
        // digits reverts to "1".
        var country = Regex.Replace(defaultCountryCode ?? "1", @"\D", string.Empty, RegexOptions.CultureInvariant);
        if (country.Length == 0)
            country = "1";
        // Ten digits with country 1 always get the prefix, even when they start with 1.
        // "1234567890" becomes "+11234567890", a case the second branch would skip.
        if (!hasPlus && digits.Length == 10 && country == "1")
            digits = country + digits;
        else if (!hasPlus && digits.Length < 11 && !digits.StartsWith(country, StringComparison.Ordinal))
            digits = country + digits;
        return "+" + digits;
    }
}

public sealed class Sha256Scalar : IElvitiaScalarUdf
{
    public string Name => "Sha256";
    public IReadOnlyList<UdfParameter> Parameters { get; } = new[] { new UdfParameter("@text", UdfType.String) };
    public bool IsDeterministic => true;
    public UdfType ReturnType => UdfType.String;

    /// <summary>Lower-case hex of the SHA-256 of the text's UTF-8 bytes.</summary>
    public ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments) =>
        arguments[0].IsNullLike
            ? ElvitiaValue.Null
            : ElvitiaValue.FromString(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(arguments[0].AsString))));
}

public sealed class HmacSha256Scalar : IElvitiaScalarUdf
{
    public string Name => "HmacSha256";
    public IReadOnlyList<UdfParameter> Parameters { get; } = new[]
    {
        new UdfParameter("@secret", UdfType.String),
        new UdfParameter("@payload", UdfType.String)
    };
    public bool IsDeterministic => true;
    public UdfType ReturnType => UdfType.String;

    /// <summary>Lower-case hex of HMAC-SHA256(secret, payload) over their UTF-8 bytes.</summary>
    public ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments) =>
        arguments[0].IsNullLike || arguments[1].IsNullLike
            ? ElvitiaValue.Null
            : ElvitiaValue.FromString(Convert.ToHexStringLower(HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(arguments[0].AsString), Encoding.UTF8.GetBytes(arguments[1].AsString))));
}
