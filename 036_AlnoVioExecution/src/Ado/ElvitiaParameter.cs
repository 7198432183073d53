using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Execution.Ado;

/// <summary>
/// A bound parameter: a name (normally @name), a value (a ElvitiaValue, a CLR value convertible to
/// one, or null for SQL NULL) and a declared DbType.
/// </summary>
public sealed class ElvitiaParameter : DbParameter
{
    /// <inheritdoc />
    public override string ParameterName { get; [param: AllowNull] set; } = string.Empty;

    /// <inheritdoc />
    public override string SourceColumn { get; [param: AllowNull] set; } = string.Empty;

    /// <inheritdoc />
    public override DbType DbType { get; set; } = DbType.Object;

    /// <inheritdoc />
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    /// <inheritdoc />
    public override bool IsNullable { get; set; } = true;

    /// <inheritdoc />
    public override bool SourceColumnNullMapping { get; set; }

    /// <inheritdoc />
    public override int Size { get; set; }

    /// <inheritdoc />
    public override void ResetDbType() => this.DbType = DbType.Object;

    /// <inheritdoc />
    public override object? Value { get; set; }

    /// <summary>Converts the bound value to a ElvitiaValue: null maps to SQL NULL; ElvitiaValue passes through; supported CLR types map to their ElvitiaValue kind (enums and integers as Int64, other numerics, strings, bool, guid, DateTime/DateOnly/TimeOnly as a zero-offset date time, DateTimeOffset, TimeSpan as a date time on day 0, byte[] as binary).</summary>
    internal ElvitiaValue ToElvitiaValue() => this.Value switch
    {
        null or DBNull => ElvitiaValue.Null,
        ElvitiaValue v => v,
        bool b => ElvitiaValue.FromBoolean(b),
        Enum e => ElvitiaValue.FromInt64(Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture)),
        sbyte or byte or short or ushort or int or uint or long => ElvitiaValue.FromInt64(Convert.ToInt64(this.Value, System.Globalization.CultureInfo.InvariantCulture)),
        ulong u => ElvitiaValue.FromDecimal(u),
        float or double => ElvitiaValue.FromDouble(Convert.ToDouble(this.Value, System.Globalization.CultureInfo.InvariantCulture)),
        decimal d => ElvitiaValue.FromDecimal(d),
        char c => ElvitiaValue.FromString(c.ToString()),
        string s => ElvitiaValue.FromString(s),
        Guid guid => ElvitiaValue.FromGuid(guid),
        DateTimeOffset dto => ElvitiaValue.FromDateTimeOffset(dto),
        DateTime dt => ElvitiaValue.FromDateTimeOffset(new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), TimeSpan.Zero)),
        DateOnly d => ElvitiaValue.FromDateTimeOffset(new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)),
        TimeOnly t => ElvitiaValue.FromDateTimeOffset(new DateTimeOffset(DateOnly.MinValue.ToDateTime(t), TimeSpan.Zero)),
        TimeSpan ts => ElvitiaValue.FromDateTimeOffset(new DateTimeOffset(DateOnly.MinValue.ToDateTime(TimeOnly.MinValue).Add(ts), TimeSpan.Zero)),
        byte[] bytes => ElvitiaValue.FromBinary(bytes),
        var other => throw new NotSupportedException($"parameter '{this.ParameterName}' is a {other.GetType().Name}, which has no AlnoVio representation"),
    };
}
