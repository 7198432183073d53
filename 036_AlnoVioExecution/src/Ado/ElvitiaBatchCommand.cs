using System.Data;
using System.Data.Common;

namespace AlnoVio.Execution.Ado;

/// <summary>One statement within a ElvitiaBatch.</summary>
public sealed class ElvitiaBatchCommand : DbBatchCommand
{
    /// <summary>The command's SQL text.</summary>
    public override string CommandText { get; set; } = string.Empty;

    /// <summary>The command type; defaults to Text.</summary>
    public override CommandType CommandType { get; set; } = CommandType.Text;

    /// <summary>The command's parameters; the same @name binding ADO commands use.</summary>
    public ElvitiaParameterCollection Parameters { get; } = new ElvitiaParameterCollection();

    /// <inheritdoc />
    public override int RecordsAffected => (int)this.Affected;

    /// <summary>Rows the statement changed, set by the batch.</summary>
    internal long Affected { get; set; }

    /// <inheritdoc />
    protected override DbParameterCollection DbParameterCollection => this.Parameters;

    /// <inheritdoc />
    public override bool CanCreateParameter => true;

    /// <inheritdoc />
    public override DbParameter CreateParameter() => new ElvitiaParameter();
}
