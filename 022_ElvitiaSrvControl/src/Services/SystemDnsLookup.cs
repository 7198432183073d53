using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// The real DNS backend: .NET's own resolver. PTR asks the platform's name-service routine directly
/// (see <see cref="LookupPtrName"/>) as well as <c>Dns.GetHostEntryAsync</c>; forward confirmation
/// resolves through <c>getaddrinfo</c>.
/// </summary>
public sealed class SystemDnsLookup : IDnsLookup
{
    /// <summary><c>ws2tcpip.h</c> <c>NI_NAMEREQD</c>, as passed to <c>GetNameInfoW</c>.</summary>
    private const int WindowsNameRequired = 0x4;

    /// <summary><c>netdb.h</c> <c>NI_NAMEREQD</c>, as passed to <c>getnameinfo(3)</c>.</summary>
    private const int PosixNameRequired = 0x8;

    /// <summary><c>NI_MAXHOST</c>.</summary>
    private const int HostBufferLength = 1025;

    /// <summary>
    /// Windows' own name service for a socket address.
    /// </summary>
    [DllImport("ws2_32", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [SupportedOSPlatform("windows")]
    private static extern int GetNameInfoW(
        byte[] addr,
        int addrlen,
        [Out] char[] host,
        int hostlen,
        IntPtr serv,
        int servlen,
        int flags);

    /// <summary>
    /// The POSIX equivalent, used off Windows: libc's <c>getnameinfo(3)</c>.
    /// </summary>
    [DllImport("libc", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    [UnsupportedOSPlatform("windows")]
    private static extern int getnameinfo(
        byte[] addr,
        uint addrlen,
        byte[] host,
        uint hostlen,
        IntPtr serv,
        uint servlen,
        int flags);

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> LookupPtrAsync(
        IPAddress address,
        CancellationToken cancellationToken = default)
    {
        // A null address throws here, before any lookup, rather than being read as "no PTR".
        ArgumentNullException.ThrowIfNull(address);

        // Every name the PTR lookup yields, the platform's own answer first. A reverse zone may
        // carry several PTRs, so all of them are kept rather than only one.
        var names = new List<string>();
        // The platform answer goes in first so it leads the list. A null answer adds nothing, so a
        // missing PTR leaves the list empty at this point.
        AddPtrName(names, LookupPtrName(address));

        // Only resolver failures are caught here. A cancellation from WaitAsync raises
        // OperationCanceledException, which propagates to the caller.
        try
        {
            // `GetHostEntryAsync` adds the OS resolver's host name and its aliases.
            IPHostEntry host = await Dns.GetHostEntryAsync(address).WaitAsync(cancellationToken).ConfigureAwait(false);
            // The same name from the first lookup is skipped here, because AddPtrName compares
            // normalised forms.
            AddPtrName(names, host.HostName);
            if (host.Aliases is { Length: > 0 })
            {
                // Aliases keep the order the resolver gave, after the host name.
                foreach (var alias in host.Aliases)
                {
                    AddPtrName(names, alias);
                }
            }
        }
        catch (SocketException)
        {
            // No PTR at all — report what there is.
        }
        catch (ArgumentException)
        {
            // A name the platform will not report as a host name; report none.
        }

        // This may be empty when neither lookup yields a name. Entries are distinct under
        // MailPtrCheck.NormalizeName.
        return names;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IPAddress>> LookupForwardAsync(
        string name,
        CancellationToken cancellationToken = default)
    {
        // A null or blank name throws before the try, so a caller mistake is not folded into an
        // empty result.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        try
        {
            // GetHostAddressesAsync is getaddrinfo and also resolves a literal address as itself, so
            // a configured literal IP is still compared rather than special-cased. The name is
            // trimmed, with a trailing root dot dropped, so a config value that carries one cannot
            // fail to resolve and read as a forward-confirmation miss.
            var normalised = name.Trim().TrimEnd('.');
            // For example, " mx.example.net. " is looked up as "mx.example.net". TrimEnd drops
            // every trailing dot, not only one.
            return await Dns.GetHostAddressesAsync(normalised, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // A name that does not resolve yields no addresses, which the caller reads as a
            // forward-confirmation miss.
            return [];
        }
        catch (ArgumentException)
        {
            // A name the resolver rejects as malformed is also reported as no addresses rather
            // than as an exception.
            return [];
        }
    }

    /// <summary>
    /// Every name a PTR lookup handed back, host name and aliases alike, in the order given.
    /// Exposed so the multi-answer list and the fall-back shape are testable without querying DNS.
    /// </summary>
    internal static IReadOnlyList<string> CollectPtrNames(string? hostName, IEnumerable<string>? aliases)
    {
        var names = new List<string>();
        // The host name goes first, then aliases in their given order, so the result matches
        // LookupPtrAsync's second stage.
        AddPtrName(names, hostName);
        if (aliases is not null)
        {
            foreach (var alias in aliases)
            {
                AddPtrName(names, alias);
            }
        }
        return names;
    }

    /// <summary>
    /// Appends a PTR-reported name to <paramref name="names"/> when it is present, is actually a
    /// name, and is not already there. Identity is the normalised comparison
    /// <see cref="MailPtrCheck.NormalizeName"/> makes, so two spellings of one name count once.
    /// </summary>
    internal static void AddPtrName(List<string> names, string? name)
    {
        // The trimmed form is what gets checked and stored.
        var candidate = name?.Trim();

        // A "name" that parses as an address is not one — ignore it.
        if (string.IsNullOrWhiteSpace(candidate) || IPAddress.TryParse(candidate, out _))
        {
            return;
        }

        // Both sides are normalised, so the first spelling seen wins and later variants are
        // dropped.
        foreach (var existing in names)
        {
            if (string.Equals(
                MailPtrCheck.NormalizeName(existing),
                MailPtrCheck.NormalizeName(candidate),
                StringComparison.Ordinal))
            {
                return;
            }
        }
        names.Add(candidate);
    }

    /// <summary>
    /// Returns the PTR host name for <paramref name="address"/> as the system resolver reports it,
    /// or <see langword="null"/> when there is none.
    /// </summary>
    /// <remarks>
    /// <c>Dns.GetHostEntryAsync(IPAddress)</c> reports the address text itself when it considers the
    /// PTR name invalid, which reads the same as no PTR at all. Here the endpoint's serialised socket
    /// address is handed to the platform resolver with the name-required flag instead, and any
    /// failure is read as "no PTR".
    /// </remarks>
    internal static string? LookupPtrName(IPAddress address)
    {
        // Port 0 is used because only the address part matters to the name lookup.
        var endpoint = new IPEndPoint(address, 0);
        var source = endpoint.Serialize();
        // The SocketAddress is copied into a plain array, family bytes included, so it can be
        // passed to the native call.
        var sockaddr = new byte[source.Size];
        for (var index = 0; index < source.Size; index++)
        {
            sockaddr[index] = source[index];
        }

        // The platform is chosen at run time. Each branch is attributed to its OS so the analyser
        // accepts the native calls.
        return OperatingSystem.IsWindows()
            ? LookupPtrNameWindows(sockaddr)
            : LookupPtrNameUnix(sockaddr);
    }

    /// <summary>
    /// <c>GetNameInfoW</c> returns the name as UTF-16. A nonzero return is read as "no PTR".
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? LookupPtrNameWindows(byte[] sockaddr)
    {
        var buffer = new char[HostBufferLength];
        // No service name is asked for, so the service buffer is null with length 0. The
        // name-required flag makes the call fail rather than return the numeric address.
        var error = GetNameInfoW(sockaddr, sockaddr.Length, buffer, buffer.Length, 0, 0, WindowsNameRequired);

        if (error != 0)
        {
            return null;
        }

        // When no NUL is found, the whole buffer is taken as the name.
        var length = Array.IndexOf(buffer, '\0');
        return length < 0 ? new string(buffer) : new string(buffer, 0, length);
    }

    /// <summary>
    /// <c>int getnameinfo(const struct sockaddr*, socklen_t, char*, socklen_t, char*, socklen_t,
    /// int)</c> returns 0 on success and an <c>EAI_*</c> code on failure; the host buffer receives a
    /// NUL-terminated narrow string.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    private static string? LookupPtrNameUnix(byte[] sockaddr)
    {
        var buffer = new byte[HostBufferLength];
        // The same flag applies with its POSIX value. A nonzero EAI code is read as no PTR.
        var error = getnameinfo(sockaddr, (uint)sockaddr.Length, buffer, (uint)buffer.Length, 0, 0, PosixNameRequired);

        if (error != 0)
        {
            return null;
        }

        var length = Array.IndexOf(buffer, (byte)0);
        // The bytes up to the first NUL are decoded as UTF-8.
        return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
    }
}
