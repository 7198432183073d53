namespace AlnoVio.Execution.Udf;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using AlnoVio.Plugins;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Udf;

/// <summary>
/// Owns the resources behind a database's loaded binary-UDF set:
/// built-in standard-library plugins configured from the explicit
/// <see cref="ElvitiaDatabaseOptions"/> identity plus the
/// <see cref="ElvitiaDatabaseOptions.UdfDirectory"/> plugin DLLs.
/// Loaded types are wrapped as catalog <see cref="CatalogFunction"/> rows and
/// published into the catalog.
/// </summary>
/// <remarks>
/// Directory plugin loading is CoreCLR-only: under NativeAOT there is no
/// runtime assembly resolution, so <see cref="RuntimeFeature.IsDynamicCodeSupported"/>
/// gates the path and a NativeAOT host that finds plugin DLLs fails loudly
/// naming the limitation rather than silently skipping the directory.
/// </remarks>
internal sealed class BinaryUdfHost : IDisposable
{
    private readonly List<CatalogFunction> _installed = [];
    private BuiltinPlugins? _builtins;
    private UdfAssemblyLoader? _loader;
    private bool _disposed;

    /// <summary>The binary functions this host published, in install order.</summary>
    public IReadOnlyList<CatalogFunction> Installed => _installed;

    [RequiresDynamicCode("Directory binary UDFs load managed assemblies.")]
    [RequiresUnreferencedCode("Directory binary UDFs reflect over plugin types.")]
    public static BinaryUdfHost? Install(
        ElvitiaDatabaseOptions options, SqlCatalog catalog, ref uint nextObjectId)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // Every failure below disposes this host before rethrowing, so built-in plugins and any
        // loaded plugin context never outlive a failed install.
        var host = new BinaryUdfHost();
        var pending = new List<IElvitiaUdf>();
        // Names are compared case-insensitively across the built-in and directory sets together.
        // Built-ins are collected first, so a directory export that matches a built-in name is
        // reported as a directory collision.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A blank or whitespace schema falls back to "ext". Any other value is trimmed, so " app "
        // publishes under "app".
        string schema = string.IsNullOrWhiteSpace(options.UdfSchema)
            ? "ext" : options.UdfSchema.Trim();

        try
        {
            // Names and collisions are checked in Collect before any catalog.Add, so they throw
            // before anything is published; a function refused while adding is withdrawn below.
            if (options.LoadBuiltinPlugins)
            {
                var identity = PluginIdentity.From(
                    options.ElvitiaSecretKey, options.ElvitiaClientKey, options.PelberoApiKey,
                    options.FenbeTixToken, options.LlmBaseUrl, options.PelberoBaseUrl, options.GitBaseUrl);
                host._builtins = BuiltinPlugins.Create(identity);
                Collect(host._builtins.Functions, pending, names, schema, catalog, "built-in");
            }

            CollectDirectory(options, host, pending, names, schema, catalog);

            // When nothing is exported, callers get null rather than an empty host, and no object
            // ids are consumed.
            if (pending.Count == 0)
            {
                host.Dispose();
                return null;
            }

            foreach (var udf in pending)
            {
                // Ids follow pending order: built-ins first, then directory files in load order.
                // Starting at 100 with three functions gives ids 100, 101 and 102, and leaves
                // nextObjectId at 103.
                var function = ToCatalogFunction(new ObjectId(nextObjectId++), schema, udf);
                catalog.Add(function);
                host._installed.Add(function);
            }

            return host;
        }
        catch
        {
            host.Uninstall(catalog);
            host.Dispose();
            throw;
        }
    }

    [UnconditionalSuppressMessage(
        "Trimming", "IL2026", Justification = "Directory plugins are CoreCLR-only; Load is gated on RuntimeFeature.IsDynamicCodeSupported.")]
    [UnconditionalSuppressMessage(
        "AOT", "IL3050", Justification = "Directory plugins are CoreCLR-only; Load is gated on RuntimeFeature.IsDynamicCodeSupported.")]
    private static void CollectDirectory(
        ElvitiaDatabaseOptions options, BinaryUdfHost host, List<IElvitiaUdf> pending,
        HashSet<string> names, string schema, SqlCatalog catalog)
    {
        string? directory = options.UdfDirectory;
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        string fullDirectory = Path.GetFullPath(directory);
        // Host assemblies copied into the directory do not count as plugins. A directory holding
        // only those is treated as empty, even under NativeAOT.
        bool hasPlugins = Directory.EnumerateFiles(fullDirectory, "*.dll")
            .Any(path => !IsHostAssemblyFile(Path.GetFileName(path)));
        if (!hasPlugins)
        {
            return;
        }

        // This check runs only after plugin DLLs are found, so a NativeAOT host with an absent or
        // plugin-free directory still starts.
        if (!RuntimeFeature.IsDynamicCodeSupported)
        {
            throw new NotSupportedException(
                "Binary UDFs require a CoreCLR host; they are not available under NativeAOT. "
                + $"Found plugin DLL(s) in '{fullDirectory}'. Use SQL-bodied CREATE FUNCTION, "
                + "remove the plugins, or omit UdfDirectory.");
        }

        host._loader = UdfAssemblyLoader.Load(fullDirectory);
        Collect(host._loader.Functions, pending, names, schema, catalog, "directory");
    }

    private static void Collect(
        IReadOnlyList<IElvitiaUdf> functions, List<IElvitiaUdf> pending,
        HashSet<string> names, string schema, SqlCatalog catalog, string source)
    {
        foreach (var udf in functions)
        {
            if (string.IsNullOrWhiteSpace(udf.Name))
            {
                throw new InvalidOperationException($"a {source} binary UDF declared an empty name");
            }

            // A name seen twice in one install is rejected, whether the two copies come from the
            // same source or from different ones.
            if (!names.Add(udf.Name))
            {
                throw new InvalidOperationException(
                    $"binary UDF '{schema}.{udf.Name}' is exported more than once " +
                    $"(collision while loading {source} plugins)");
            }

            // The name is resolved as an unquoted two-part schema.name. Any existing catalog
            // object with that name blocks the UDF, whatever its kind.
            var objectName = new ObjectName(
                default, [new NamePart(schema, false), new NamePart(udf.Name, false)]);
            if (catalog.TryResolve(objectName, out var existing))
            {
                throw new InvalidOperationException(
                    $"binary UDF '{schema}.{udf.Name}' collides with existing " +
                    $"{existing.Kind.ToString().ToLowerInvariant()} '{existing.QualifiedName}'");
            }

            pending.Add(udf);
        }
    }

    /// <summary>
    /// Wraps a loaded <see cref="IElvitiaUdf"/> as a catalog row: scalar UDFs
    /// surface their declared return type, table-valued UDFs their declared
    /// row shape. Pure and AOT-safe — usable by tests to inspect the surfaced
    /// signature without publishing into a database.
    /// </summary>
    public static CatalogFunction ToCatalogFunction(ObjectId id, string schema, IElvitiaUdf udf)
    {
        ArgumentNullException.ThrowIfNull(udf);

        // Parameters are mapped before the shape check, so a bad parameter fails for scalar and
        // table-valued UDFs alike.
        var parameters = MapParameters(udf.Parameters);

        if (udf is IElvitiaScalarUdf scalar)
        {
            return new CatalogFunction(
                id, schema, udf.Name, parameters,
                UdfTypeMapper.ToSqlType(scalar.ReturnType),
                Array.Empty<Statement>(),
                External: scalar);
        }

        if (udf is IElvitiaTableValuedUdf tvf)
        {
            // A table-valued UDF must declare at least one column. Column ordinals follow the
            // declared order, starting at 0.
            if (tvf.ReturnColumns.Count == 0)
            {
                throw new InvalidOperationException(
                    $"table-valued UDF '{udf.Name}' must declare at least one return column");
            }

            var columns = new List<CatalogColumn>(tvf.ReturnColumns.Count);
            for (int i = 0; i < tvf.ReturnColumns.Count; i++)
            {
                UdfColumn column = tvf.ReturnColumns[i];
                if (string.IsNullOrWhiteSpace(column.Name))
                {
                    throw new InvalidOperationException(
                        $"table-valued UDF '{udf.Name}' has an empty column name at ordinal {i}");
                }

                columns.Add(new CatalogColumn(
                    column.Name, default, UdfTypeMapper.ToSqlType(column.Type), i,
                    null, IsPersisted: false, Default: null, IsIdentity: false,
                    IdentitySeed: 1, IdentityIncrement: 1));
            }

            // A table-valued UDF has a null return type. Its result shape is carried only by the
            // columns.
            return new CatalogFunction(
                id, schema, udf.Name, parameters, null,
                Array.Empty<Statement>(),
                ReturnTableColumns: columns,
                External: tvf);
        }

        // The marker alone grants nothing — a binary plugin must be one of
        // the two declared shapes.
        throw new InvalidOperationException(
            $"UDF '{udf.Name}' implements IElvitiaUdf but neither scalar nor table-valued");
    }

    private static IReadOnlyList<CatalogParameter> MapParameters(IReadOnlyList<UdfParameter> parameters)
    {
        var mapped = new List<CatalogParameter>(parameters.Count);
        foreach (var parameter in parameters)
        {
            // Parameter names must start with '@': "@x" is accepted, while "x" or "" throws.
            if (string.IsNullOrWhiteSpace(parameter.Name) || parameter.Name[0] != '@')
            {
                throw new InvalidOperationException(
                    $"UDF parameter '{parameter.Name}' must be a non-empty name starting with '@'");
            }

            // HasDefault alone decides whether a parameter has a default. A null DefaultValue
            // still yields a literal default when HasDefault is set.
            Expression? defaultExpression = parameter.HasDefault
                ? new LiteralExpression(default, parameter.DefaultValue)
                : null;

            mapped.Add(new CatalogParameter(
                parameter.Name, UdfTypeMapper.ToSqlType(parameter.Type), defaultExpression));
        }

        return mapped;
    }

    /// <summary>
    /// Matching is case-insensitive and uses the bare file name only.
    /// </summary>
    private static bool IsHostAssemblyFile(string fileName) =>
        fileName.Equals("AlnoVio.Udf.Abstractions.dll", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("AlnoVio.Core.dll", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("AlnoVio.Sql.dll", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("AlnoVio.Execution.dll", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("AlnoVio.Plugins.dll", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("AlnoVio.Testing.dll", StringComparison.OrdinalIgnoreCase)
        || fileName.Equals("AlnoVio.Server.dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes the host's catalog functions from <paramref name="catalog"/>
    /// and releases the host's owned resources.
    /// </summary>
    public void Uninstall(SqlCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Only functions this host published are removed. Other catalog entries are left alone.
        foreach (var installed in _installed)
        {
            catalog.Remove(installed);
        }

        _installed.Clear();
        // The fields are nulled, so a later Dispose has nothing left to release.
        DisposeResources();
    }

    /// <summary>
    /// Disposes the binary UDF host's owned resources — the built-in plugins
    /// and the per-directory <see cref="UdfAssemblyLoader"/> — and drops the
    /// loaded functions from <see cref="Installed"/>.
    /// </summary>
    public void Dispose()
    {
        // Repeat calls are no-ops.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dispose does not touch the catalog. Removing the published functions requires Uninstall.
        _installed.Clear();
        DisposeResources();
    }

    private void DisposeResources()
    {
        _loader?.Dispose();
        _loader = null;

        _builtins?.Dispose();
        _builtins = null;
    }
}
