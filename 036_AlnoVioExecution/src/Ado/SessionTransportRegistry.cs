namespace AlnoVio.Execution.Ado;

/// <summary>
/// The <see cref="ElvitiaConnection"/> transport resolution: a server address with a
/// scheme (<c>http://host:port</c>, <c>grpcs://host:port</c>, <c>https://host:port</c>)
/// is served by the transport registered for that scheme. Well-known schemes are
/// served by <c>AlnoVio.Client.Remote</c>, loaded on demand, so this assembly
/// never references it.
/// </summary>
/// <remarks>
/// An address without a scheme never consults this registry.
/// </remarks>
public static class SessionTransportRegistry
{
  /// <summary>
  /// One lock guards every read and write of `ByScheme`, since `Dictionary` is not safe under
  /// concurrent mutation. `WellKnown` is never mutated, so it is read without the lock.
  /// </summary>
  private static readonly object Gate = new();

  private static readonly Dictionary<string, ISessionTransportFactory> ByScheme =
    new(StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Well-known schemes resolved by loading the assembly that carries their
  /// factory — by simple name, so the assembly is found wherever it was deployed.
  /// </summary>
  private static readonly Dictionary<string, string> WellKnown =
    new(StringComparer.OrdinalIgnoreCase)
    {
      ["http"] = "AlnoVio.Client.Remote",
      ["https"] = "AlnoVio.Client.Remote",
      ["grpc"] = "AlnoVio.Client.Remote",
      ["grpcs"] = "AlnoVio.Client.Remote",
    };

  /// <summary>
  /// Register <i>factory</i> under every scheme it reports. Registering the same
  /// factory again replaces it.
  /// </summary>
  public static void Register(ISessionTransportFactory factory)
  {
    ArgumentNullException.ThrowIfNull(factory);
    // A blank scheme throws partway through, so the schemes listed before it stay registered.
    lock (Gate)
      foreach (var scheme in factory.Schemes)
      {
        if (string.IsNullOrWhiteSpace(scheme))
          throw new ArgumentException("a transport factory cannot register an empty scheme");
        // Keys are stored trimmed. The last registration for a scheme wins, even from a different
        // factory.
        ByScheme[scheme.Trim()] = factory;
      }
  }

  /// <summary>Remove whatever is registered under <i>scheme</i>.</summary>
  public static void Unregister(string scheme)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(scheme);
    lock (Gate)
      ByScheme.Remove(scheme.Trim());
  }

  /// <summary>Whether a transport is registered under <i>scheme</i> right now.</summary>
  public static bool IsRegistered(string scheme)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(scheme);
    lock (Gate)
      return ByScheme.ContainsKey(scheme.Trim());
  }

  /// <summary>
  /// The factory registered for the scheme of <i>server</i>, without loading
  /// anything: <c>null</c> when <i>server</i> has no scheme or nothing is
  /// registered under it.
  /// </summary>
  public static ISessionTransportFactory? TryGetFactory(string server)
  {
    // Parsing needs no lock. Only the dictionary lookup is guarded.
    if (!TryParseScheme(server, out var scheme))
      return null;
    lock (Gate)
      return ByScheme.TryGetValue(scheme, out var factory) ? factory : null;
  }

  /// <summary>
  /// The factory that serves <i>server</i>'s scheme, or <c>null</c> when
  /// <i>server</i> has no scheme or nothing serves it.
  /// Registered schemes win; otherwise a well-known scheme's carrier assembly
  /// is loaded (its module initializer registers) and the registry is consulted again.
  /// </summary>
  public static ISessionTransportFactory? Resolve(string server)
  {
    // A registered factory wins, even for a well-known scheme. An unknown scheme returns null
    // without loading anything.
    var factory = TryGetFactory(server);
    if (factory is not null
      || !TryParseScheme(server, out var scheme)
      || !WellKnown.TryGetValue(scheme, out var assemblyName))
    {
      return factory;
    }

    try
    {
      // `RunModuleConstructor` runs a module's initializer at most once per process. If the scheme
      // is unregistered after that, a later `Resolve` loads nothing new and returns null.
      System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(
        System.Reflection.Assembly.Load(new System.Reflection.AssemblyName(assemblyName)).ManifestModule.ModuleHandle);
    }
    catch (Exception ex) when (ex is IOException or BadImageFormatException or PlatformNotSupportedException)
    {
      return null; // not deployed / wrong platform: the caller's message stays the useful one
    }

    // This is null if the loaded initializer registered nothing under this scheme.
    return TryGetFactory(server); // the module initializer registered the transport
  }

  /// <summary>
  /// The scheme of <i>server</i>, trimmed, as written, or <c>false</c> when
  /// the string has none (no <c>://</c> separator).
  /// </summary>
  public static bool TryParseScheme(string? server, out string scheme)
  {
    scheme = string.Empty;
    if (string.IsNullOrWhiteSpace(server))
      return false;
    var separator = server.IndexOf("://", StringComparison.Ordinal);
    if (separator <= 0)
      return false;
    scheme = server[..separator].Trim();
    // " https ://x" gives "https". A whitespace-only prefix trims to empty and reports no scheme.
    return scheme.Length > 0;
  }
}
