using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using AlnoVio.Sql.Types;
using AlnoVio.Values;

namespace AlnoVio.Execution.Ado;

/// <summary>
/// The reader <see cref="ElvitiaCommand.ExecuteReaderAsync"/> returns: the materialized
/// result of one statement, presented row by row.
/// </summary>
/// <remarks>
/// The rows are already in memory when the reader is created. The cursor starts on
/// <i>no</i> row: the first <see cref="Read"/> positions it on row 0.
/// </remarks>
public sealed class ElvitiaDataReader : DbDataReader, IDbColumnSchemaGenerator
{
  /// <summary>
  /// Never empty: the constructor substitutes one empty result for an empty list, so `_result` can
  /// always index without a bounds check.
  /// </summary>
  private readonly IReadOnlyList<QueryResult> _results;

  internal ElvitiaDataReader(QueryResult result)
    : this([result])
  {
  }

  /// <summary>One or more result sets, surfaced in order by <see cref="NextResult"/>.</summary>
  internal ElvitiaDataReader(IReadOnlyList<QueryResult> results)
  {
    ArgumentNullException.ThrowIfNull(results);
    // The substitute has no columns and no rows, so `FieldCount` is 0, `HasRows` is false and the
    // first `Read` returns false.
    _results = results.Count > 0
      ? results
      : [new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), 0)];
  }

  private int _resultIndex;
  /// <summary>
  /// -1 means before the first row. `Current` throws until `Read` has returned true.
  /// </summary>
  private int _index = -1;
  private bool _closed;

  /// <summary>
  /// This is re-evaluated on every access, so once `NextResult` moves `_resultIndex`, every member
  /// describes the new set.
  /// </summary>
  private QueryResult _result => _results[_resultIndex];

  /// <summary>The current result set's column count.</summary>
  public override int FieldCount => _result.Columns.Count;

  /// <summary>Whether the current result set has any rows.</summary>
  public override bool HasRows => _result.Rows.Count > 0;

  /// <summary>Whether <see cref="Close"/> ran.</summary>
  public override bool IsClosed => _closed;

  /// <summary>
  /// The rows affected, summed across every result set of a multi-statement command.
  /// </summary>
  public override int RecordsAffected => (int)_results.Sum(result => result.RowsAffected);

  /// <summary>Nested reading is not supported; always 0.</summary>
  public override int Depth => 0;

  /// <summary>The value in column <paramref name="ordinal"/> as ADO.NET expects it.</summary>
  public override object this[int ordinal] => GetValue(ordinal);

  /// <summary>The value in the named column, as ADO.NET expects it.</summary>
  public override object this[string name] => GetValue(GetOrdinal(name));

  /// <summary>Positions the cursor on the first row, or the next.</summary>
  /// <returns><c>false</c> when the result set is exhausted.</returns>
  public override bool Read()
  {
    // A closed reader reads as exhausted. With 3 rows, the third `Read` leaves `_index` at 2, and
    // the next one sets it to 3 and returns false.
    if (_closed || _index + 1 >= _result.Rows.Count)
    {
      _index = _result.Rows.Count; // exhausted: stays there on further calls
      return false;
    }

    _index++;
    return true;
  }

  /// <summary>
  /// Advances to the command's next result set, or reports there is none. A
  /// single-statement command has exactly one.
  /// </summary>
  public override bool NextResult()
  {
    // On a closed reader or the last set, both the set and the row cursor stay where they were.
    if (_closed || _resultIndex + 1 >= _results.Count)
    {
      return false;
    }

    _resultIndex++;
    // The new set starts before its first row, as at construction.
    _index = -1;
    return true;
  }

  /// <summary>Marks the reader closed; further <see cref="Read"/> and <see cref="NextResult"/> calls return <c>false</c>.</summary>
  public override void Close() => _closed = true;

  /// <summary>The column name at <paramref name="ordinal"/>.</summary>
  public override string GetName(int ordinal) => _result.Columns[ordinal];

  /// <summary>Finds a column by name (case-insensitive).</summary>
  public override int GetOrdinal(string name)
  {
    ArgumentNullException.ThrowIfNull(name);
    for (var index = 0; index < _result.Columns.Count; index++)
    {
      // The first match wins, so two names that differ only in case resolve to the lower ordinal.
      if (string.Equals(_result.Columns[index], name, StringComparison.OrdinalIgnoreCase))
      {
        return index;
      }
    }

    // `IndexOutOfRangeException` is the type `IDataRecord.GetOrdinal` uses for an unknown name.
    throw new IndexOutOfRangeException($"no column named '{name}' in this result");
  }

  /// <summary>
  /// The value in column <paramref name="ordinal"/> of the current row, as the
  /// engine's own carrier, with no reshaping.
  /// <see cref="GetValue(int)"/> reshapes the same value into the natural CLR type.
  /// </summary>
  public ElvitiaValue GetElvitiaValue(int ordinal) => Current[ordinal];

  /// <summary>The value in column <paramref name="ordinal"/> of the current row.</summary>
  /// <remarks>
  /// A reshaping read: integers surface as <see cref="long"/>, variant and optional
  /// cells as the engine value itself, the other engine types as the CLR type that
  /// carries them, and null or undefined values as <see cref="DBNull"/>.
  /// </remarks>
  public override object GetValue(int ordinal)
  {
    // Throws when no row is current. Every per-row read goes through `Current`.
    var value = Current[ordinal];
    return value.TypeCode switch
    {
      ElvitiaTypeCode.Boolean => value.AsBoolean,
      ElvitiaTypeCode.Int64 => value.AsInt64,
      ElvitiaTypeCode.Double => value.AsDouble,
      ElvitiaTypeCode.Decimal => value.AsDecimal,
      ElvitiaTypeCode.Utf8 => value.AsString,
      ElvitiaTypeCode.Guid => value.AsGuid,
      ElvitiaTypeCode.DateTimeOffset => value.AsDateTimeOffset,
      ElvitiaTypeCode.Binary => value.AsBinary.ToArray(),
      // A cell that settled on no single type reads as itself.
      ElvitiaTypeCode.Array or ElvitiaTypeCode.Object => value,
      _ => DBNull.Value,  // null-like and undefined surface as DBNull
    };
  }

  /// <summary>
  /// The value as <typeparamref name="T"/>. Date and time targets
  /// (<see cref="DateOnly"/>, <see cref="TimeOnly"/>, <see cref="TimeSpan"/>,
  /// <see cref="DateTime"/>, <see cref="DateTimeOffset"/>) are read from the value's
  /// date-time offset, an enum from its integer; everything else uses
  /// <see cref="GetValue(int)"/>, with <see cref="Convert"/> under
  /// <see cref="CultureInfo.InvariantCulture"/> as the fallback.
  /// </summary>
  public override T GetFieldValue<T>(int ordinal)
  {
    // Checked first, so a nullable or reference `T` gets null and a value-type `T` gets its
    // default (0, false) instead of a conversion error.
    if (IsDBNull(ordinal))
    {
      return default!;
    }

    var type = typeof(T);
    // `int?` is read exactly as `int`; only the unwrapped type is compared below.
    var underlying = Nullable.GetUnderlyingType(type) ?? type;

    // Types read specially:
    //   * time and duration read on the value's UTC time of day;
    //   * an enum reads the INT64 the engine stores: boxed straight into T, an
    //     enum-typed T never matches the carried BOXED long.
    if (underlying == typeof(DateOnly))
    {
      var rich = Current[ordinal].AsDateTimeOffset;
      // The date is taken in UTC, so a late-evening value at a negative offset reads as the
      // following day.
      return (T)(object)DateOnly.FromDateTime(rich.UtcDateTime);
    }

    if (underlying == typeof(TimeOnly))
    {
      var rich = Current[ordinal].AsDateTimeOffset;
      return (T)(object)TimeOnly.FromTimeSpan(rich.UtcDateTime.TimeOfDay);
    }

    if (underlying == typeof(TimeSpan))
    {
      return (T)(object)Current[ordinal].AsDateTimeOffset.UtcDateTime.TimeOfDay;
    }

    if (underlying == typeof(DateTime))
    {
      // Unlike the `DateOnly` and `TimeOnly` paths, this keeps the value's own clock reading and
      // drops the offset rather than converting to UTC.
      return (T)(object)GetDateTime(ordinal);
    }

    if (underlying == typeof(DateTimeOffset))
    {
      return (T)(object)Current[ordinal].AsDateTimeOffset;
    }

    if (underlying.IsEnum)
    {
      // `GetInt64` also accepts `Double` and `Decimal` cells, truncating the fraction, so 2.9
      // reads as the enum member for 2.
      var raw = GetInt64(ordinal);
      return (T)Enum.ToObject(underlying, raw);
    }

    var value = GetValue(ordinal);
    // This matches only the exact carried type. An `Int64` cell read as `int` misses here and
    // converts below.
    if (value is T typed)
    {
      return typed;
    }

    // `Variant` and `Optional` cells are not `IConvertible`. They take the plain cast, which
    // throws `InvalidCastException` unless `T` fits.
    return value is IConvertible
      ? (T)Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture)
      : (T)value;
  }

  /// <summary>
  /// Fills <paramref name="values"/> with up to its length of the current row --
  /// <c>min(values.Length, FieldCount)</c>, the ADO.NET contract -- returning how
  /// many were filled.
  /// </summary>
  public override int GetValues(object[] values)
  {
    ArgumentNullException.ThrowIfNull(values);
    // A shorter array receives a prefix of the row. A longer one keeps its trailing elements
    // untouched.
    var count = Math.Min(values.Length, FieldCount);
    for (var index = 0; index < count; index++)
    {
      values[index] = GetValue(index);
    }

    return count;
  }

  /// <summary>Whether the value in the current row's column <paramref name="ordinal"/> is null.</summary>
  public override bool IsDBNull(int ordinal) => Current[ordinal].IsNullLike || Current[ordinal].IsUndefined;

  /// <summary>The value in the current row's column <paramref name="ordinal"/> as a <see cref="bool"/>.</summary>
  public override bool GetBoolean(int ordinal) => Current[ordinal].AsBoolean;

  /// <inheritdoc cref="IDataRecord.GetByte" />
  public override byte GetByte(int ordinal) => checked((byte)Current[ordinal].AsInt64);

  /// <inheritdoc cref="IDataRecord.GetChar" />
  public override char GetChar(int ordinal) => Current[ordinal].AsString[0];

  /// <summary>
  /// The value's date and time, with its offset dropped and the kind left unspecified.
  /// </summary>
  public override DateTime GetDateTime(int ordinal)
    => DateTime.SpecifyKind(Current[ordinal].AsDateTimeOffset.DateTime, DateTimeKind.Unspecified);

  /// <summary>
  /// The value as a <see cref="decimal"/>, converting an integer or a double.
  /// </summary>
  public override decimal GetDecimal(int ordinal)
  {
    // Casting a double to decimal throws `OverflowException` for NaN, infinity or a magnitude
    // beyond decimal's range.
    var value = Current[ordinal];
    return value.TypeCode switch
    {
      ElvitiaTypeCode.Decimal => value.AsDecimal,
      ElvitiaTypeCode.Int64 => value.AsInt64,
      ElvitiaTypeCode.Double => (decimal)value.AsDouble,
      _ => value.AsDecimal,
    };
  }

  /// <summary>The value as a <see cref="double"/>, rounding a decimal.</summary>
  public override double GetDouble(int ordinal)
  {
    // A decimal can carry more significant digits than a double, so a decimal with many digits
    // loses its low-order ones here.
    var value = Current[ordinal];
    return value.TypeCode switch
    {
      ElvitiaTypeCode.Double => value.AsDouble,
      ElvitiaTypeCode.Int64 => value.AsInt64,
      ElvitiaTypeCode.Decimal => (double)value.AsDecimal,
      _ => value.AsDouble,
    };
  }

  /// <inheritdoc cref="IDataRecord.GetFloat" />
  public override float GetFloat(int ordinal) => (float)GetDouble(ordinal);

  /// <inheritdoc cref="IDataRecord.GetGuid" />
  public override Guid GetGuid(int ordinal) => Current[ordinal].AsGuid;

  /// <summary>
  /// The value as an <see cref="short"/> -- checked, so a value that does not fit
  /// throws rather than wrapping.
  /// </summary>
  public override short GetInt16(int ordinal) => checked((short)GetInt64(ordinal));

  /// <inheritdoc cref="IDataRecord.GetInt32" />
  public override int GetInt32(int ordinal) => checked((int)GetInt64(ordinal));

  /// <inheritdoc cref="IDataRecord.GetInt64" />
  public override long GetInt64(int ordinal)
  {
    // The fraction is truncated toward zero (-1.9 gives -1). A value outside long's range throws
    // `OverflowException` rather than wrapping.
    var value = Current[ordinal];
    return value.TypeCode switch
    {
      ElvitiaTypeCode.Int64 => value.AsInt64,
      ElvitiaTypeCode.Double => checked((long)value.AsDouble),
      ElvitiaTypeCode.Decimal => (long)value.AsDecimal,
      _ => value.AsInt64,
    };
  }

  /// <inheritdoc cref="IDataRecord.GetString" />
  public override string GetString(int ordinal) => Current[ordinal].AsString;

  /// <summary>
  /// The CLR type a column's values surface as -- the natural carrier, agreeing with
  /// what <see cref="GetValue(int)"/> returns. A bound SQL declaration's carrier, or
  /// the current row's value kind when nothing bound it.
  /// </summary>
  [return: DynamicallyAccessedMembers(
    DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
  public override Type GetFieldType(int ordinal)
  {
    // Without a declaration the answer depends on the current row, so it throws when no row is
    // current and can differ from row to row.
    return Declared(ordinal) is { } type
      ? ClrTypeOf(type)
      : ClrTypeOf(Current[ordinal].TypeCode);
  }

  /// <summary>
  /// The column's declared SQL type as text, or the current row's value kind when
  /// nothing is bound to the column.
  /// </summary>
  public override string GetDataTypeName(int ordinal)
  {
    return Declared(ordinal) is { } type
      ? type.ToString()
      : Current[ordinal].TypeCode.ToString();
  }

  /// <summary>The binding's declared SQL type for a column, when one is bound.</summary>
  private SqlType? Declared(int ordinal)
  {
    // `ColumnTypes` may be shorter than `Columns`. A `Variant` entry counts as unbound.
    var declared = _result.ColumnTypes;
    return ordinal < declared.Count && declared[ordinal].Kind != SqlTypeKind.Variant
      ? declared[ordinal]
      : null;
  }

  /// <summary>
  /// The SQL kind's natural CLR carrier (bool -> <see cref="bool"/>,
  /// int -> <see cref="long"/>, text -> <see cref="string"/>, ...), or
  /// <see cref="object"/> for any other kind.
  /// </summary>
  [return: DynamicallyAccessedMembers(
    DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
  private static Type ClrTypeOf(SqlType type) => type.Kind switch
  {
    SqlTypeKind.Boolean => typeof(bool),
    SqlTypeKind.Integer => typeof(long),
    SqlTypeKind.Float => typeof(double),
    SqlTypeKind.Decimal => typeof(decimal),
    SqlTypeKind.String => typeof(string),
    SqlTypeKind.Guid => typeof(Guid),
    SqlTypeKind.DateTimeOffset => typeof(DateTimeOffset),
    SqlTypeKind.Binary => typeof(byte[]),
    _ => typeof(object),
  };

  /// <summary>
  /// This is the same mapping keyed by value type code. Keep both switches in step so
  /// `GetFieldType` agrees with `GetValue` whether or not a column is bound.
  /// </summary>
  [return: DynamicallyAccessedMembers(
    DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
  private static Type ClrTypeOf(ElvitiaTypeCode code) => code switch
  {
    ElvitiaTypeCode.Boolean => typeof(bool),
    ElvitiaTypeCode.Int64 => typeof(long),
    ElvitiaTypeCode.Double => typeof(double),
    ElvitiaTypeCode.Decimal => typeof(decimal),
    ElvitiaTypeCode.Utf8 => typeof(string),
    ElvitiaTypeCode.Guid => typeof(Guid),
    ElvitiaTypeCode.DateTimeOffset => typeof(DateTimeOffset),
    ElvitiaTypeCode.Binary => typeof(byte[]),
    _ => typeof(object),
  };

  /// <summary>ADO.NET column metadata for the current result set.</summary>
  public ReadOnlyCollection<DbColumn> GetColumnSchema()
  {
    // Unlike `Declared`, this keeps a `Void` declaration, and it needs no current row, so the
    // schema is available before `Read`.
    SqlType? ordinalDeclared(int ordinal)
    {
      var declared = _result.ColumnTypes;
      return ordinal < declared.Count ? declared[ordinal] : null;
    }

    // This describes the current result set only. After `NextResult` it describes the new one.
    var columns = new List<DbColumn>(FieldCount);
    for (var ordinal = 0; ordinal < FieldCount; ordinal++)
    {
      var type = ordinalDeclared(ordinal);
      // An unbound column is reported as `object`, named "variant", and nullable.
      columns.Add(new AlnoVioColumn(
        GetName(ordinal),
        ordinal,
        type is null ? typeof(object) : ClrTypeOf(type.Value),
        (type?.ToString()) ?? "variant",
        type?.IsNullable ?? true,
        type?.MaxLength,
        type?.Precision,
        type?.Scale));
    }

    return columns.AsReadOnly();
  }

  /// <summary>
  /// A schema TABLE -- one row per column, the same fields
  /// <see cref="GetColumnSchema"/> exposes -- for the callers and tools built on
  /// ADO.NET's <c>GetSchemaTable()</c> convention.
  /// </summary>
  [UnconditionalSuppressMessage(
    "Trimming",
    "IL2111:Method with parameters or return value with DynamicallyAccessedMembersAttribute is accessed via reflection",
    Justification = "A schema table stores each column's CLR type in a DataTable column, which the trimmer sees as reflection over an arbitrary Type. The set is closed and every member of it is a primitive or object -- see ClrTypeOf -- so there is nothing here for trimming to remove.")]
  public override DataTable GetSchemaTable()
  {
    // Names come from `SchemaTableColumn` so that generic ADO.NET consumers find the columns they
    // look for.
    var table = new DataTable("SchemaTable");
    table.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
    table.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
    table.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
    table.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(short));
    table.Columns.Add(SchemaTableColumn.NumericScale, typeof(short));
    table.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
    table.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
    table.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
    table.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
    table.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));

    foreach (var column in GetColumnSchema())
    {
      var row = table.NewRow();
      row[SchemaTableColumn.ColumnName] = column.ColumnName;
      row[SchemaTableColumn.ColumnOrdinal] = column.ColumnOrdinal ?? 0;
      // -1 marks an unknown size, the value schema-table consumers expect when a column has no
      // maximum length.
      row[SchemaTableColumn.ColumnSize] = column.ColumnSize ?? -1;
      row[SchemaTableColumn.NumericPrecision] = (short)(column.NumericPrecision ?? 0);
      row[SchemaTableColumn.NumericScale] = (short)(column.NumericScale ?? 0);
      row[SchemaTableColumn.DataType] = column.DataType;
      row[SchemaTableColumn.AllowDBNull] = column.AllowDBNull ?? true;
      row[SchemaTableColumn.IsUnique] = false;
      row[SchemaTableColumn.IsKey] = false;
      row[SchemaTableColumn.BaseColumnName] = column.ColumnName;
      table.Rows.Add(row);
    }

    return table;
  }

  /// <summary>
  /// The bytes of a column's value, from <paramref name="dataOffset"/>, into
  /// <paramref name="buffer"/> at <paramref name="bufferOffset"/> -- the standard
  /// ADO.NET sizing contract: a null buffer returns the full length.
  /// </summary>
  public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
  {
    // `Current` throws with no current row. A null buffer then returns the full length whatever
    // `dataOffset` is.
    ReadOnlySpan<byte> value = Current[ordinal].AsBinary;
    if (buffer is null)
    {
      return value.Length;
    }

    // With a 10-byte value, `dataOffset` 8 and `length` 5, min(5, 2) = 2 bytes are copied. An
    // offset equal to the length copies nothing.
    var count = (int)Math.Max(0L, Math.Min(length, value.Length - dataOffset));
    value.Slice((int)dataOffset, count).CopyTo(buffer.AsSpan(bufferOffset));
    return count;
  }

  /// <summary>The chars of a column's value, from <paramref name="dataOffset"/>, into <paramref name="buffer"/> at <paramref name="bufferOffset"/> -- the standard ADO.NET sizing contract: a null buffer returns the full length.</summary>
  public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
  {
    var value = Current[ordinal].AsString;
    if (buffer is null)
    {
      return value.Length;
    }

    // This follows the same arithmetic as `GetBytes`, counted in chars rather than bytes.
    var count = (int)Math.Max(0L, Math.Min(length, value.Length - dataOffset));
    value.AsSpan((int)dataOffset, count).CopyTo(buffer.AsSpan(bufferOffset));
    return count;
  }

  /// <inheritdoc cref="IEnumerable.GetEnumerator" />
  public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

  private Row Current
  {
    get
    {
      // This covers before the first `Read`, after exhaustion, an empty result, and a set just
      // entered by `NextResult`.
      if (_index < 0 || _index >= _result.Rows.Count)
      {
        throw new InvalidOperationException(
          "no row is current; call Read() and check its result before reading a value");
      }

      return _result.Rows[_index];
    }
  }
}

/// <summary>
/// Column metadata with fixed flags: this reader never reports key or uniqueness information, and
/// every column is read-only.
/// </summary>
internal sealed class AlnoVioColumn : DbColumn
{
  public AlnoVioColumn(
    string name,
    int ordinal,
    Type type,
    string typeName,
    bool nullable,
    int? size,
    int? precision,
    int? scale)
  {
    ColumnName = name;
    ColumnOrdinal = ordinal;
    DataType = type;
    DataTypeName = typeName;
    AllowDBNull = nullable;
    ColumnSize = size;
    NumericPrecision = precision;
    NumericScale = scale;
    IsUnique = false;
    IsKey = false;
    IsAliased = false;
    IsExpression = false;
    IsReadOnly = true;
  }
}
