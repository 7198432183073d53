/*
 * Holds ElvitiaParameter objects in insertion order and casts every object-typed argument to
 * ElvitiaParameter, so other parameter types throw InvalidCastException. Name lookups ignore case
 * and any leading @ signs. When a batch runs, ToEngineParameters supplies the name-to-value pairs
 * it copies into the engine, after it has cleared the engine's parameters for each statement.
 * ToDeclaredTypes gives the declared SQL type of each parameter whose DbType maps to one.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Execution.Ado;

/// <summary>The positional and named parameters of a ElvitiaCommand.</summary>
public sealed class ElvitiaParameterCollection : DbParameterCollection
{
    /// <summary>
    /// Insertion order is kept and duplicate names are allowed; IndexOf by name finds the first
    /// match.
    /// </summary>
    private readonly List<ElvitiaParameter> _parameters = new List<ElvitiaParameter>();

    /// <inheritdoc />
    public override object SyncRoot { get; } = new object();

    /// <inheritdoc />
    public override int Count => this._parameters.Count;

    /// <inheritdoc />
    public override int Add(object value)
    {
        // Non-ElvitiaParameter values throw InvalidCastException. Returns the new item's index.
        this._parameters.Add((ElvitiaParameter)value);
        // The new item is last, so its index is Count - 1; for example, the third parameter added
        // returns 2.
        return this._parameters.Count - 1;
    }

    /// <summary>ADO-style convenience Add(name, value).</summary>
    public ElvitiaParameter Add(string name, object? value)
    {
        // The value is not checked here; ToElvitiaValue converts it later, so an unsupported type
        // only throws when the statement runs.
        var parameter = new ElvitiaParameter { ParameterName = name, Value = value };
        this._parameters.Add(parameter);
        return parameter;
    }

    /// <inheritdoc />
    public override void AddRange(Array values)
    {
        // A failed cast partway through leaves the earlier elements already added.
        ArgumentNullException.ThrowIfNull(values);
        foreach (var value in values)
        {
            // Each element goes through Add(object), so every element must be a ElvitiaParameter.
            this.Add(value!);
        }
    }

    /// <inheritdoc />
    public override void Clear() => this._parameters.Clear();

    /// <inheritdoc />
    public override bool Contains(object value) => this._parameters.Contains((ElvitiaParameter)value);

    /// <inheritdoc />
    public override bool Contains(string value) => this.IndexOf(value) >= 0;

    /// <inheritdoc />
    public override void CopyTo(Array array, int index) => ((ICollection)this._parameters).CopyTo(array, index);

    /// <inheritdoc />
    public override IEnumerator GetEnumerator() => this._parameters.GetEnumerator();

    /// <inheritdoc />
    public override int IndexOf(object value) => this._parameters.IndexOf((ElvitiaParameter)value);

    /// <inheritdoc />
    public override int IndexOf(string parameterName) => this._parameters.FindIndex(p => Matches(p.ParameterName, parameterName));

    /// <inheritdoc />
    public override void Insert(int index, object value) => this._parameters.Insert(index, (ElvitiaParameter)value);

    /// <inheritdoc />
    public override void Remove(object value) => this._parameters.Remove((ElvitiaParameter)value);

    /// <inheritdoc />
    public override void RemoveAt(int index) => this._parameters.RemoveAt(index);

    /// <inheritdoc />
    public override void RemoveAt(string parameterName) => this.RemoveAt(this.IndexOf(parameterName));

    protected override DbParameter GetParameter(int index) => this._parameters[index];

    /// <summary>
    /// IndexOf returns -1 for an unknown name, so the list indexer throws
    /// ArgumentOutOfRangeException rather than returning null.
    /// </summary>
    protected override DbParameter GetParameter(string parameterName) => this._parameters[this.IndexOf(parameterName)];

    protected override void SetParameter(int index, DbParameter value) => this._parameters[index] = (ElvitiaParameter)value;

    /// <summary>
    /// An unknown name fails the same way as in GetParameter, with ArgumentOutOfRangeException.
    /// </summary>
    protected override void SetParameter(string parameterName, DbParameter value) => this._parameters[this.IndexOf(parameterName)] = (ElvitiaParameter)value;

    /// <summary>The parameters as the engine's name-to-value dictionary (always with the @ prefix).</summary>
    internal Dictionary<string, ElvitiaValue> ToEngineParameters()
    {
        // Keys ignore case, so "id" = 1 followed by "@ID" = 2 leaves one entry under "@id" with
        // the value 2, because the later value overwrites the earlier one.
        var dictionary = new Dictionary<string, ElvitiaValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in this._parameters)
        {
            // Only names without an @ get one added; the engine keys always start with @.
            var name = parameter.ParameterName.StartsWith('@') ? parameter.ParameterName : "@" + parameter.ParameterName;
            // A value with no ElvitiaValue form throws NotSupportedException here and no
            // dictionary is returned.
            dictionary[name] = parameter.ToElvitiaValue();
        }

        return dictionary;
    }

    /// <summary>Declared types by parameter name, for parameters whose DbType maps to one; null when none does.</summary>
    internal Dictionary<string, SqlType>? ToDeclaredTypes()
    {
        // The dictionary is created only when the first mapped type appears, so null means no
        // parameter declared a usable type.
        Dictionary<string, SqlType>? result = null;
        foreach (var parameter in this._parameters)
        {
            // The default DbType.Object maps to null, so parameters whose type was never set are
            // left out.
            if (TypeOf(parameter.DbType) is { } promised)
            {
                var name = parameter.ParameterName.StartsWith('@') ? parameter.ParameterName : "@" + parameter.ParameterName;
                (result ??= new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase))[name] = promised;
            }
        }

        return result;
    }

    private static SqlType? TypeOf(DbType type) => type switch
    {
        DbType.Boolean => new SqlType(SqlTypeKind.Boolean),
        DbType.Byte or DbType.Int16 or DbType.Int32 or DbType.Int64 or DbType.SByte or DbType.UInt16 or DbType.UInt32 or DbType.UInt64 => new SqlType(SqlTypeKind.Integer),
        DbType.Currency or DbType.Decimal or DbType.VarNumeric => new SqlType(SqlTypeKind.Decimal),
        DbType.Double or DbType.Single => new SqlType(SqlTypeKind.Float),
        DbType.AnsiString or DbType.String or DbType.AnsiStringFixedLength or DbType.StringFixedLength or DbType.Xml => new SqlType(SqlTypeKind.String),
        DbType.Binary => new SqlType(SqlTypeKind.Binary),
        DbType.Guid => new SqlType(SqlTypeKind.Guid),
        DbType.Date or DbType.DateTime or DbType.Time or DbType.DateTime2 or DbType.DateTimeOffset => new SqlType(SqlTypeKind.DateTimeOffset),
        _ => null,
    };

    private static bool Matches(string left, string right) => string.Equals(left.TrimStart('@'), right.TrimStart('@'), StringComparison.OrdinalIgnoreCase);
}
