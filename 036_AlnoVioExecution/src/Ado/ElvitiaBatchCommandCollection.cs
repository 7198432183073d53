using System.Collections;
using System.Data.Common;

namespace AlnoVio.Execution.Ado;

/// <summary>The ordered statements a ElvitiaBatch runs.</summary>
public sealed class ElvitiaBatchCommandCollection : DbBatchCommandCollection
{
    /// <summary>
    /// This holds base DbBatchCommand, so commands of other types can be added. The batch binds
    /// parameters and records affected rows only for ElvitiaBatchCommand.
    /// </summary>
    private readonly List<DbBatchCommand> _commands = new List<DbBatchCommand>();

    /// <inheritdoc />
    public override int Count => this._commands.Count;

    /// <inheritdoc />
    public override bool IsReadOnly => false;

    /// <summary>
    /// An out-of-range index throws from the list indexer.
    /// </summary>
    protected override DbBatchCommand GetBatchCommand(int index) => this._commands[index];

    /// <summary>
    /// Replaces the command in place with no type check.
    /// </summary>
    protected override void SetBatchCommand(int index, DbBatchCommand batchCommand) => this._commands[index] = batchCommand;

    /// <inheritdoc />
    public override void Add(DbBatchCommand item) => this._commands.Add(item);

    /// <inheritdoc />
    public override void Clear() => this._commands.Clear();

    /// <inheritdoc />
    public override bool Contains(DbBatchCommand item) => this._commands.Contains(item);

    /// <inheritdoc />
    public override void CopyTo(DbBatchCommand[] array, int arrayIndex) => this._commands.CopyTo(array, arrayIndex);

    /// <inheritdoc />
    public override IEnumerator<DbBatchCommand> GetEnumerator() => this._commands.GetEnumerator();

    /// <inheritdoc />
    public override int IndexOf(DbBatchCommand item) => this._commands.IndexOf(item);

    /// <inheritdoc />
    public override void Insert(int index, DbBatchCommand item) => this._commands.Insert(index, item);

    /// <inheritdoc />
    public override bool Remove(DbBatchCommand item) => this._commands.Remove(item);

    /// <inheritdoc />
    public override void RemoveAt(int index) => this._commands.RemoveAt(index);
}
