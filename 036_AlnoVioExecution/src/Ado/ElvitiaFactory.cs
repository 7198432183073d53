using System.Data.Common;

namespace AlnoVio.Execution.Ado;

/// <summary>
/// The ADO.NET provider factory: creates connections, commands, parameters,
/// batches and connection-string builders.
/// </summary>
public sealed class ElvitiaFactory : DbProviderFactory
{
  /// <summary>The provider invariant name <see cref="Register"/> uses.</summary>
  public const string InvariantName = "AlnoVio";

  /// <summary>
  /// The shared instance <see cref="Register"/> hands to .NET — expose by static
  /// reference, the provider convention.
  /// </summary>
  public static readonly ElvitiaFactory Instance = new();

  /// <summary>
  /// The private constructor keeps `Instance` the only factory. A public static field named
  /// `Instance` is what `DbProviderFactories` reads when a factory is registered by type.
  /// </summary>
  private ElvitiaFactory()
  {
  }

  /// <summary>
  /// Registers <see cref="Instance"/> under <see cref="InvariantName"/> in
  /// .NET's provider registry (<c>DbProviderFactories</c>).
  /// </summary>
  public static void Register()
    => DbProviderFactories.RegisterFactory(InvariantName, Instance);

  /// <summary>Always <c>true</c> — batches are supported.</summary>
  public override bool CanCreateBatch => true;

  /// <summary>Always <c>false</c> — no data adapter is provided.</summary>
  public override bool CanCreateDataAdapter => false;

  /// <summary>Always <c>false</c> — no command builder is provided.</summary>
  public override bool CanCreateCommandBuilder => false;

  /// <summary>A new, not-yet-opened connection.</summary>
  public override DbConnection CreateConnection() => new ElvitiaConnection();

  /// <summary>A new command tied to no particular connection.</summary>
  public override DbCommand CreateCommand() => new ElvitiaCommand();

  /// <summary>A parameter not yet attached to a command.</summary>
  public override DbParameter CreateParameter() => new ElvitiaParameter();

  /// <summary>A new batch.</summary>
  public override DbBatch CreateBatch() => new ElvitiaBatch();

  /// <summary>The typed connection-string builder ( <see cref="ElvitiaConnectionStringBuilder"/> ).</summary>
  public override DbConnectionStringBuilder CreateConnectionStringBuilder()
    => new ElvitiaConnectionStringBuilder();
}
