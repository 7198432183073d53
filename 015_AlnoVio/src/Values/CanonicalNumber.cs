using System;
using System.Globalization;
using System.Numerics;

namespace AlnoVio.Values;

/// <summary>
/// An exact, normalised representation of an IEEE 754 binary64 or .NET <see cref="decimal"/>
/// value, for comparison and hashing in the numeric domain — specification
/// 01-data-model.md §3.1.1.
/// </summary>
/// <remarks>
/// <para>
/// Every finite <see cref="double"/> is exactly a dyadic rational and every finite
/// <see cref="decimal"/> exactly a value of the form <c>m·10⁻ᵉ</c>, so both convert to this
/// representation without rounding (§3.1.1, step 2). Once in that form, comparison is exact —
/// comparing two rationals, never IEEE arithmetic — which is what makes <c>double(0.1) + double(0.2)</c>
/// neither equal to <c>double(0.3)</c> nor to <c>decimal(0.3)</c>, rather than accidentally equal to both.
/// </para>
/// </remarks>
public readonly struct CanonicalNumber : System.IComparable<CanonicalNumber>, System.IEquatable<CanonicalNumber>
{
    /// <summary>
    /// The class of this number: finite (including zero) or one of the three special values (§3.1.1.4).
    /// </summary>
    public NumberClass Class { get; }

    /// <summary>
    /// -1, 0, or +1. This is 0 for zero and for NaN.
    /// </summary>
    public int Sign { get; }

    /// <summary>The shared exponent <c>e</c> (§3.1.1): the value is <c>0.d₁d₂…dₙ × 10ᵉ</c>.</summary>
    public int Exponent { get; }

    /// <summary>
    /// The decimal digits of the mantissa, most significant first — exact, with no digit dropped,
    /// rounded, or reordered, and with trailing zeros removed. Empty for zero and the special values.
    /// </summary>
    public byte[] Digits { get; }

    /// <summary>
    /// Private, so every instance comes from Zero, NotANumber, the infinity branches or Normalise.
    /// That keeps one representation per value, which CompareTo and GetHashCode both rely on.
    /// </summary>
    private CanonicalNumber(NumberClass numberClass, int sign, int exponent, byte[] digits)
    {
        Class = numberClass;
        Sign = sign;
        Exponent = exponent;
        Digits = digits;
    }

    /// <summary>
    /// Converts an Int64, Double, or Decimal value to its canonical form. Every other
    /// <see cref="ElvitiaValue"/> is rejected with <see cref="System.ArgumentException"/> — only
    /// the numeric tags participate in the numeric domain.
    /// </summary>
    public static CanonicalNumber From(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Int64 => FromInt64(value.AsInt64),
        ElvitiaTypeCode.Double => FromDouble(value.AsDouble),
        ElvitiaTypeCode.Decimal => FromDecimal(value.AsDecimal),
        _ => throw new System.ArgumentException($"{value.TypeCode} is not numeric", nameof(value)),
    };

    /// <summary>Converts an Int64, exactly.</summary>
    public static CanonicalNumber FromInt64(long value)
    {
        if (value == 0)
        {
            return Zero;
        }

        int sign = value < 0 ? -1 : 1;
        // BigInteger.Abs, not Math.Abs: Math.Abs(long.MinValue) throws an OverflowException.
        BigInteger magnitude = BigInteger.Abs(new BigInteger(value));
        return Normalise(sign, magnitude, 0);
    }

    /// <summary>Converts a <see cref="decimal"/>, exactly.</summary>
    public static CanonicalNumber FromDecimal(decimal value)
    {
        if (value == 0m)
        {
            return Zero;
        }

        Span<int> bits = stackalloc int[4];
        decimal.GetBits(value, bits);
        // The flags word keeps the scale (0 to 28) in bits 16 to 23 and the sign in bit 31. The
        // 96-bit integer sits in the other three words.
        int scale = (bits[3] >> 16) & 0xFF;
        int sign = (bits[3] & unchecked((int)0x80000000)) != 0 ? -1 : 1;
        BigInteger magnitude =
            (new BigInteger((uint)bits[0]))
            + (new BigInteger((uint)bits[1]) << 32)
            + (new BigInteger((uint)bits[2]) << 64);
        // Example: 1.50m is 150 at scale 2, which normalises to digits 1,5 with exponent 1.
        return Normalise(sign, magnitude, -scale);
    }

    /// <summary>Converts a <see cref="double"/>, exactly: every finite binary64 is a dyadic rational.</summary>
    public static CanonicalNumber FromDouble(double value)
    {
        if (double.IsNaN(value))
        {
            return NotANumber;
        }

        if (double.IsPositiveInfinity(value))
        {
            return new CanonicalNumber(NumberClass.PositiveInfinity, 1, 0, System.Array.Empty<byte>());
        }

        if (double.IsNegativeInfinity(value))
        {
            return new CanonicalNumber(NumberClass.NegativeInfinity, -1, 0, System.Array.Empty<byte>());
        }

        // Both +0.0 and -0.0 pass this test, so the sign of zero is dropped.
        if (value == 0d)
        {
            return Zero;
        }

        long bits = System.BitConverter.DoubleToInt64Bits(value);
        int sign = bits < 0 ? -1 : 1;
        int biasedExponent = (int)((bits >> 52) & 0x7FF);
        long mantissaBits = bits & 0xFFFFFFFFFFFFFL;

        // value = significand × 2^binaryExponent, with significand a lossless integer.
        // Normal: 1.mantissa × 2^(exponent−1023), so significand = 2⁵² + mantissa.
        // Subnormal: 0.mantissa × 2^(−1022).
        BigInteger significand;
        int binaryExponent;
        // Subnormal: 0.mantissa × 2⁻¹⁰²² equals mantissa × 2⁻¹⁰⁷⁴, with no implicit leading bit.
        if (biasedExponent == 0)
        {
            significand = mantissaBits;
            binaryExponent = -1074;
        }
        else
        {
            // Normal: the implicit leading 1 is bit 52, and (2⁵² + mantissa) × 2^(biased − 1075)
            // equals 1.mantissa × 2^(biased − 1023).
            significand = (long)(mantissaBits | 0x10000000000000L);
            binaryExponent = biasedExponent - 1075;
        }

        // value = significand × 2^binaryExponent = significand × 5^(−binaryExponent) × 10^binaryExponent.
        if (binaryExponent >= 0)
        {
            return Normalise(sign, significand << binaryExponent, 0);
        }

        int negExp = -binaryExponent;
        BigInteger numerator = significand * BigInteger.Pow(5, negExp);
        // Multiplying by 5ⁿ turns 2⁻ⁿ into 10⁻ⁿ exactly. Example: 0.5 is 2⁵² × 2⁻⁵³, which becomes
        // 2⁵² × 5⁵³ × 10⁻⁵³ and normalises to digit 5 with exponent 0.
        return Normalise(sign, numerator, -negExp);
    }

    private static CanonicalNumber Normalise(int sign, BigInteger magnitude, int decimalExponent)
    {
        if (magnitude.IsZero)
        {
            return Zero;
        }

        string digitString = magnitude.ToString(CultureInfo.InvariantCulture);
        int length = digitString.Length;
        // Stripping trailing zeros makes the digit array unique for each value. The first digit is
        // never zero because the magnitude is positive, so at least one digit remains.
        while (length > 1 && digitString[length - 1] == '0')
        {
            length--;
            decimalExponent++;
        }

        byte[] digits = new byte[length];
        for (int i = 0; i < length; i++)
        {
            digits[i] = (byte)(digitString[i] - '0');
        }

        // The exponent puts the point before the first digit, so the mantissa 0.d₁d₂… lies in
        // [0.1, 1). Example: 1200 gives digits 1,2 and exponent 4.
        int exponent = decimalExponent + length;
        return new CanonicalNumber(NumberClass.Finite, sign, exponent, digits);
    }

    /// <summary>Compares two canonical numbers by class, then sign, exponent, and digits, with no IEEE arithmetic.</summary>
    public int CompareTo(CanonicalNumber other)
    {
        // The class order puts NaN above +∞, so NaN sorts after every other number and the order
        // stays total.
        int classComparison = Class.CompareTo(other.Class);
        if (classComparison != 0)
        {
            return classComparison;
        }

        if (Class != NumberClass.Finite)
        {
            // NaN = NaN (§3.1); the two infinities differ only by class, already handled.
            return 0;
        }

        // Zero carries sign 0, so the order -1 < 0 < +1 separates negatives, zero and positives in
        // one step.
        if (Sign != other.Sign)
        {
            return Sign.CompareTo(other.Sign);
        }

        if (Sign == 0)
        {
            return 0;
        }

        int magnitudeComparison = CompareMagnitude(this, other);
        return Sign > 0 ? magnitudeComparison : -magnitudeComparison;
    }

    /// <summary>
    /// With the mantissa in [0.1, 1), a larger exponent always means a larger magnitude. Equal
    /// exponents fall back to a digit-by-digit comparison.
    /// </summary>
    private static int CompareMagnitude(in CanonicalNumber left, in CanonicalNumber right)
    {
        if (left.Exponent != right.Exponent)
        {
            return left.Exponent.CompareTo(right.Exponent);
        }

        int length = System.Math.Min(left.Digits.Length, right.Digits.Length);
        for (int i = 0; i < length; i++)
        {
            if (left.Digits[i] != right.Digits[i])
            {
                return left.Digits[i].CompareTo(right.Digits[i]);
            }
        }

        // After a common prefix, the longer array still holds nonzero digits, since trailing zeros
        // are stripped, so it is the larger magnitude. Example: 0.12 < 0.125.
        return left.Digits.Length.CompareTo(right.Digits.Length);
    }

    /// <inheritdoc />
    public bool Equals(CanonicalNumber other) => CompareTo(other) == 0;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is CanonicalNumber other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        hash.Add(Class);
        // Only the fields CompareTo reads are hashed, so values that compare equal hash equal.
        // Zero and the special values have no digits to add.
        if (Class == NumberClass.Finite)
        {
            hash.Add(Sign);
            if (Sign != 0)
            {
                hash.Add(Exponent);
                hash.AddBytes(Digits);
            }
        }

        return hash.ToHashCode();
    }

    /// <inheritdoc />
    public override string ToString() => Class switch
    {
        NumberClass.NaN => "NaN",
        NumberClass.PositiveInfinity => "+Inf",
        NumberClass.NegativeInfinity => "-Inf",
        _ => Sign == 0
            ? "0"
            : $"{(Sign < 0 ? "-" : string.Empty)}0.{string.Concat(System.Linq.Enumerable.Select(Digits, d => (char)('0' + d)))}e{Exponent}",
    };

    /// <summary>The class of a <see cref="CanonicalNumber"/>, declared in the fixed sort order of §3.1.1.4.</summary>
    public enum NumberClass : byte
    {
        /// <summary>−∞.</summary>
        NegativeInfinity = 0,
        /// <summary>An ordinary finite number, including zero (sign is zero, then).</summary>
        Finite = 1,
        /// <summary>+∞.</summary>
        PositiveInfinity = 2,
        /// <summary>Not-a-Number (§3.1.1.4's one NaN).</summary>
        NaN = 3,
    }

    /// <summary>The canonical form of zero — sign zero, no exponent, no digits.</summary>
    public static CanonicalNumber Zero { get; } = new(NumberClass.Finite, 0, 0, System.Array.Empty<byte>());

    /// <summary>The canonical form of NaN, NQL's one canonical NaN (§3.1.1.4).</summary>
    public static CanonicalNumber NotANumber { get; } = new(NumberClass.NaN, 0, 0, System.Array.Empty<byte>());
}
