using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>A statement prepared once and executed many times. It keeps the syntax tree and the bound statement before and after
/// optimization, and executes through the engine that prepared it.</summary>
public sealed class PreparedStatement
{
    private readonly QueryEngine _engine;
    private readonly Statement _statement;
    /// <summary>
    /// Both bound forms are kept. Only the optimized one is what the name suggests runs, but both
    /// stay reachable through the internal accessors.
    /// </summary>
    private readonly BoundStatement _unoptimized;
    private readonly BoundStatement _optimized;
    /// <summary>
    /// Fixed at preparation. It is exposed to the engine through Explaining.
    /// </summary>
    private readonly bool _explaining;
    /// <summary>
    /// The only field that is not readonly. The internal SchemaVersion setter can replace it after
    /// construction.
    /// </summary>
    private long _schemaVersion;

    /// <summary>The original statement text.</summary>
    public string Text { get; internal set; } = "";

    /// <summary>
    /// Internal, so instances are only created within this assembly. The prepared pieces are stored
    /// as given, without copying.
    /// </summary>
    internal PreparedStatement(QueryEngine engine, Statement statement, BoundStatement unoptimized, BoundStatement optimized, bool explaining, long schemaVersion)
    {
        _engine = engine;
        _statement = statement;
        _unoptimized = unoptimized;
        _optimized = optimized;
        _explaining = explaining;
        _schemaVersion = schemaVersion;
    }

    /// <summary>Executes the prepared statement in the given transaction and returns a single value, or null.</summary>
    public ElvitiaValue? ExecuteScalar(ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters = null) =>
        _engine.ExecutePreparedScalar(this, transaction, parameters);

    /// <summary>Executes the prepared statement in the given transaction with the given parameters.</summary>
    public QueryResult Execute(ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters = null) =>
        _engine.ExecutePrepared(this, transaction, parameters);

    /// <summary>
    /// Internal accessors let the engine read the prepared pieces when executing. Callers outside
    /// the assembly see only Text and the execute methods.
    /// </summary>
    internal Statement Statement => _statement;
    internal BoundStatement Unoptimized => _unoptimized;
    internal BoundStatement Optimized => _optimized;
    internal bool Explaining => _explaining;
    internal long SchemaVersion { get => _schemaVersion; set => _schemaVersion = value; }
}
