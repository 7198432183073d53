namespace AlnoVio.Execution.Udf;

using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Loader;
using AlnoVio.Udf;

/// <summary>
/// The trusted-plugin loading surface: a directory of managed assemblies is
/// loaded into a per-directory collectible <see cref="AssemblyLoadContext"/>
/// and walked for types implementing <see cref="IElvitiaUdfModule"/> (the
/// recommended shape — one module exports many functions). An assembly with
/// no module marker falls back to exporting every concrete scalar or
/// table-valued UDF type found. Modules are instantiated eagerly at load so an
/// unviable plugin fails the moment it is installed, not at first query.
/// </summary>
/// <remarks>
/// CoreCLR-only: directory plugins are a dynamic-loading capability, so the
/// type carries the trimming and NativeAOT annotations. The database-lifetime
/// load context is finished when the owning <see cref="BinaryUdfHost"/> is
/// disposed.
/// </remarks>
[RequiresDynamicCode("Binary UDFs load managed assemblies via AssemblyLoadContext.")]
[RequiresUnreferencedCode("Binary UDFs reflect over plugin types implementing IElvitiaUdfModule.")]
internal sealed class UdfAssemblyLoader : IDisposable
{
    // Host assembly files that may be deployed alongside user plugins and are
    // not loaded as plugins.
    private static readonly HashSet<string> HostAssemblyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "AlnoVio.Udf.Abstractions.dll",
        "AlnoVio.Core.dll",
        "AlnoVio.Sql.dll",
        "AlnoVio.Execution.dll",
        "AlnoVio.Testing.dll",
        "AlnoVio.Server.dll",
    };

    private readonly UdfLoadContext _context;
    private readonly List<IElvitiaUdf> _functions = [];
    private bool _disposed;

    private UdfAssemblyLoader(UdfLoadContext context)
    {
        _context = context;
    }

    /// <summary>Every function discovered across the directory's assemblies.</summary>
    public IReadOnlyList<IElvitiaUdf> Functions => _functions;

    /// <summary>
    /// Loads every managed assembly in <paramref name="directory"/> into one
    /// collectible context and discovers the plugin functions. Host assemblies
    /// deployed alongside the plugins are skipped. The returned loader owns
    /// the context for the database's lifetime; dispose it to finish the
    /// context.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming", "IL2026", Justification = "Binary UDF host is CoreCLR-only and loads untrimmed plugin assemblies by design.")]
    [UnconditionalSuppressMessage(
        "AOT", "IL3050", Justification = "Binary UDF host is CoreCLR-only and loads untrimmed plugin assemblies by design.")]
    public static UdfAssemblyLoader Load(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException($"UDF directory '{directory}' does not exist");
        }

        string fullDirectory = Path.GetFullPath(directory);
        var loader = new UdfAssemblyLoader(new UdfLoadContext(fullDirectory));
        try
        {
            // Sorting makes the load order independent of file system enumeration. Function order,
            // assigned ids and which collision is reported first therefore stay stable.
            string[] files = Directory.EnumerateFiles(fullDirectory, "*.dll")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                if (HostAssemblyNames.Contains(fileName))
                {
                    // Host core assemblies deployed alongside plugins are not
                    // loaded as plugins.
                    continue;
                }

                // The first assembly that fails aborts the whole directory. The catch below
                // unloads the context, so no partial set survives.
                loader.LoadAssembly(file);
            }

            return loader;
        }
        catch
        {
            loader.Dispose();
            throw;
        }
    }

    private void LoadAssembly(string path)
    {
        Assembly assembly;
        try
        {
            // Failures are rethrown with the file path, so the message names the offending DLL.
            assembly = _context.LoadFromAssemblyPath(path);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"failed to load UDF assembly '{path}': {ex.Message}", ex);
        }

        _functions.AddRange(Discover(assembly, path));
    }

    private static List<IElvitiaUdf> Discover(Assembly assembly, string path)
    {
        Type[] types;
        try
        {
            // Only public types are inspected. Per-type loader failures are joined into one
            // message, with "?" standing in for null entries.
            types = assembly.GetExportedTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            string detail = string.Join("; ", ex.LoaderExceptions.Select(e => e?.Message ?? "?"));
            throw new InvalidOperationException(
                $"failed to inspect UDF assembly '{path}': {detail}", ex);
        }

        // Interfaces are abstract, so only concrete, closed module types qualify.
        var modules = types.Where(
            t => !t.IsAbstract && !t.IsGenericTypeDefinition
                 && typeof(IElvitiaUdfModule).IsAssignableFrom(t)).ToList();

        var functions = new List<IElvitiaUdf>();
        // If an assembly declares any module, its bare scalar or table-valued types are not
        // exported on their own.
        if (modules.Count > 0)
        {
            foreach (var moduleType in modules)
            {
                var module = (IElvitiaUdfModule)Instantiate(moduleType, path);
                foreach (var udf in module.CreateFunctions())
                {
                    // A single null from a module fails the whole assembly instead of being
                    // skipped.
                    if (udf is null)
                    {
                        throw new InvalidOperationException(
                            $"module '{module.Name}' in '{path}' returned a null function");
                    }

                    functions.Add(udf);
                }
            }

            return functions;
        }

        // No module marker: export every concrete UDF type.
        foreach (var type in types)
        {
            if (type.IsAbstract || type.IsGenericTypeDefinition
                || typeof(IElvitiaUdfModule).IsAssignableFrom(type))
            {
                continue;
            }

            // Implementing only the IElvitiaUdf marker is not enough to be exported here.
            if (!typeof(IElvitiaScalarUdf).IsAssignableFrom(type)
                && !typeof(IElvitiaTableValuedUdf).IsAssignableFrom(type))
            {
                continue;
            }

            functions.Add((IElvitiaUdf)Instantiate(type, path));
        }

        return functions;
    }

    private static object Instantiate(Type type, string path)
    {
        // Plugins are built only through a public parameterless constructor. Any other constructor
        // shape is rejected.
        ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes)
            ?? throw new InvalidOperationException(
                $"UDF type '{type.FullName}' in '{path}' needs a public parameterless constructor");

        try
        {
            return ctor.Invoke(null)
                ?? throw new InvalidOperationException(
                    $"UDF type '{type.FullName}' in '{path}' constructed to null");
        }
        catch (TargetInvocationException ex)
        {
            throw new InvalidOperationException(
                $"UDF type '{type.FullName}' in '{path}' failed to construct: {ex.InnerException?.Message ?? ex.Message}",
                ex.InnerException ?? ex);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Clearing the list drops the host's references to plugin instances, so the context can
        // actually be collected after Unload.
        _functions.Clear();
        if (_context.IsCollectible)
        {
            // Unload only begins collection. The assemblies go away once nothing references their
            // types.
            _context.Unload();
        }
    }

    /// <summary>
    /// Collectible load context rooted at one plugin directory: plugin-local
    /// assemblies resolve from that directory, host assemblies defer to the
    /// default context so identity and type equality hold across the boundary.
    /// </summary>
    private sealed class UdfLoadContext(string directory) : AssemblyLoadContext(isCollectible: true)
    {
        [UnconditionalSuppressMessage(
            "Trimming", "IL2026", Justification = "Binary UDF host is CoreCLR-only and loads untrimmed plugin assemblies by design.")]
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Returning null defers these to the default context. Plugins then share the host's
            // interface and AST types; separate copies would make casts to IElvitiaUdf fail.
            if (string.Equals(assemblyName.Name, "AlnoVio.Udf.Abstractions", StringComparison.Ordinal)
                || string.Equals(assemblyName.Name, "AlnoVio.Core", StringComparison.Ordinal)
                || string.Equals(assemblyName.Name, "AlnoVio.Sql", StringComparison.Ordinal)
                || string.Equals(assemblyName.Name, "AlnoVio.Execution", StringComparison.Ordinal))
            {
                // The shared plugin contract and engine types must unify with
                // the host's copies so every UDF sees identical interface
                // definitions and AST/catalog type identity.
                return null;
            }

            if (assemblyName.Name is { } name)
            {
                // Dependencies are found by simple name plus ".dll" in the plugin directory and
                // loaded into this same context.
                string candidate = Path.Combine(directory, name + ".dll");
                if (File.Exists(candidate))
                {
                    return LoadFromAssemblyPath(candidate);
                }
            }

            // Anything not shipped in the plugin directory resolves from the
            // default context.
            return null;
        }
    }
}
