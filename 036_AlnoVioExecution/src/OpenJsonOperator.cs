namespace AlnoVio.Execution;

using AlnoVio.Sql.Binding;
using AlnoVio.Values;

/// <summary>
/// Expands the outer row once per element of the JSON document the binder bound as its
/// row source — an array yields one row with the element and its zero-based index, an
/// object one row with the key and value. <c>VALUE <em>path</em></c> extracts at a literal
/// path first (a missing path is no rows, or one NULL row under <see cref="KeepsUnmatched"/>).
/// The WITH clause opens row wide: the document then fills a column by path and by type
/// (a mismatch is NULL) before the rest of the projection.
/// A non-document outer is no rows.
/// </summary>
public sealed class OpenJsonOperator : QueryOperator
{
    private QueryOperator _input;
    private readonly BoundShred _shred;
    private readonly ExpressionEvaluator _evaluator;   // the document and the WITH casts
    private readonly PathDictionary _paths;            // resolving a path argument and the keys
    private readonly bool _outer;                      // emit a NULL row when nothing matches
    private readonly BoundExpression? _condition;      // a join's ON condition, over outer and shredded row
    private readonly QueryOperator[] _inputs;

    public OpenJsonOperator(
        QueryOperator input,
        BoundShred shred,
        ExpressionEvaluator evaluator,
        PathDictionary paths,
        bool keepsUnmatched = false,
        BoundExpression? condition = null)
    {
        _input = input;
        _shred = shred;
        _evaluator = evaluator;
        _paths = paths;
        _outer = keepsUnmatched;
        _condition = condition;
        _inputs = new[] { input };
    }

    public long RowsProduced { get; private set; }

    public override IReadOnlyList<QueryOperator> Inputs => _inputs;

    /// <summary>
    /// Returning the input's result carries a stop from the sink back up, so the outer input stops
    /// pulling as well.
    /// </summary>
    public override bool Execute(RowSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        return _input.Execute(new RowSink(row =>
        {
            var document = _evaluator.Evaluate(_shred.Document, row);
            var path = _shred.Path;
            if (path is not null)
            {
                document = JsonPath.Extract(_paths, document, path);
            }

            // Rows emitted for this outer row are counted by comparing RowsProduced before and
            // after shredding, because Emit bumps it before calling the sink.
            var emitted = RowsProduced;
            if (!Shred(document, row, sink))
            {
                // The sink stopped mid-document, so no NULL row is added and the outer input is
                // told to stop.
                return false;
            }

            // The NULL row is added only when this outer row emitted nothing and the operator
            // keeps unmatched rows. The sink's answer to that row becomes the result.
            return RowsProduced != emitted || !_outer || Emit(row, ElvitiaValue.Null, ElvitiaValue.Null, sink, padding: true);
        }));
    }

    public override string Describe(BoundPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        var path = _shred.Path is null ? string.Empty : $", '{_shred.Path}'";
        return $"OpenJson {printer.Print(_shred.Document)}{path}{(_outer ? " (outer)" : string.Empty)}";
    }

    // Expands the elements or the properties, or one row of the value itself when the
    // WITH clause widens the row.
    private bool Shred(ElvitiaValue document, Row outer, RowSink sink)
    {
        // Scalars and NULL produce no rows here; the unmatched case is then handled by the caller.
        return document.TypeCode switch
        {
            ElvitiaTypeCode.Array => ShredElements(document.AsArray, outer, sink),
            ElvitiaTypeCode.Object => ShredProperties(document, outer, sink),
            _ => true
        };
    }

    private bool ShredElements(IReadOnlyList<ElvitiaValue> elements, Row outer, RowSink sink)
    {
        for (var index = 0; index < elements.Count; index++)
        {
            // Each element's key is its zero-based position, so a three-element array yields keys
            // 0, 1 and 2.
            if (!Emit(outer, ElvitiaValue.FromInt64(index), elements[index], sink))
            {
                return false;
            }
        }
        return true;
    }

    private bool ShredProperties(
        ElvitiaValue document,
        Row outer,
        RowSink sink)
    {
        if (_shred.Columns is not null)
        {
            // A WITH clause shreds a document rather than enumerating one: the object is
            // its single row, the declared columns filled by path — never its properties.
            return Emit(outer, ElvitiaValue.Null, document, sink);
        }

        foreach (var property in document.AsObject)
        {
            // A key the path dictionary cannot resolve still yields its row, with a NULL key.
            var key = _paths.TryGetPath(property.Key, out var name) ? ElvitiaValue.FromString(name) : ElvitiaValue.Null;
            if (!Emit(outer, key, property.Value, sink))
            {
                return false;
            }
        }
        return true;
    }

    private bool Emit(Row outer, ElvitiaValue key, ElvitiaValue value, RowSink sink, bool padding = false)
    {
        var combined = Row.Concat(outer, new Row(Columns(key, value)));
        // A row the join condition does not hold for is no match: it is neither counted nor
        // passed on. The NULL row of an unmatched outer row is not tested.
        if (!padding && _condition is not null && !ExpressionEvaluator.IsTrue(_evaluator.Evaluate(_condition, combined)))
        {
            return true;
        }

        // This is counted before the sink call so that Execute sees the row even when the sink
        // stops here.
        RowsProduced++;
        return sink(combined);
    }

    // key/value/type by default; a WITH clause casts each declared column through the
    // evaluator — a mismatch is NULL.
    private ElvitiaValue[] Columns(ElvitiaValue key, ElvitiaValue value)
    {
        var declared = _shred.Columns;
        if (declared is null)
        {
            // Without WITH, every row is three columns wide: key, value and the TYPE number.
            return [key, value, ElvitiaValue.FromInt64(TypeCodeOf(value))];
        }

        var columns = new ElvitiaValue[declared.Count];
        for (var index = 0; index < declared.Count; index++)
        {
            var raw = JsonPath.Extract(_paths, value, declared[index].Path);
            // A NULL extraction skips the cast, and a failed cast (a null result) also becomes
            // NULL.
            columns[index] = raw.TypeCode == ElvitiaTypeCode.Null
                ? ElvitiaValue.Null
                : _evaluator.TryConvert(raw, declared[index].Type) ?? ElvitiaValue.Null;
        }
        return columns;
    }

    public bool KeepsUnmatched => _outer;

    // The TYPE column's number: 0 null, 1 string, 2 numeric, 3 boolean, 4 array, 5 object.
    private static long TypeCodeOf(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Null => 0,
        ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Int64 or ElvitiaTypeCode.Decimal or ElvitiaTypeCode.Double => 2,
        ElvitiaTypeCode.Utf8 or ElvitiaTypeCode.Utf8 or ElvitiaTypeCode.Utf8 => 1,
        ElvitiaTypeCode.Boolean => 3,
        ElvitiaTypeCode.Array => 4,
        ElvitiaTypeCode.Object => 5,
        _ => 0
    };
}
