/*
 * Turns a command line into calls on an SrvClient and prints the answers as tables, field lists or
 * plain lines. CliArgs.Parse splits the arguments into a group, a verb and the remaining
 * positional values. RunAsync switches on the group, and each handler switches on its verb,
 * usually after Connect has built a client from the saved login. Shared helpers check that a login
 * exists (Connect), that a site reference resolves (RequireSiteAsync), that a positional value is
 * present (Require) and that a destructive step is confirmed at a terminal (Confirm). Problems the
 * user can fix are thrown as CliUsageException instead of being returned as a number.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Elvitia.Srv.Abstractions;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Sdk;

namespace Elvitia.Srv.Cli;

/// <summary>
/// The command surface. Every command is a thin call through
/// <see cref="SrvClient"/>, which is what keeps this tool and the admin
/// client from drifting apart: anything the dashboard can do, the CLI can
/// do by calling the same method. There is deliberately no direct database
/// access and no embedded control-plane here.
/// </summary>
public static class CliApp
{
    /// <summary>
    /// Handlers return 0 on success and 1 where they decline, for example a cancelled confirmation,
    /// a missing login in auth status or an unavailable domain. domain add --register returns 2. An
    /// unknown group does not return a code: it throws CliUsageException, so reporting it is left
    /// to the caller.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var parsed = CliArgs.Parse(args);
        // The group is lowercased with the invariant culture, so "SITE" and "site" both reach
        // SiteAsync. When no group was given, the null-conditional keeps it null, which matches
        // the help arm and prints usage.
        return (parsed.Group?.ToLowerInvariant()) switch
        {
            null or "help" or "--help" or "-h" => Usage(),
            "--version" or "-v" or "version" => Version(),
            "auth" => await AuthAsync(parsed),
            "whoami" => await WhoAmIAsync(parsed),
            "site" or "sites" => await SiteAsync(parsed),
            "node" or "nodes" => await NodeAsync(parsed),
            "cluster" => await ClusterAsync(parsed),
            "analytics" or "stats" => await AnalyticsAsync(parsed),
            "logs" => await LogsAsync(parsed),
            "audit" => await AuditAsync(parsed),
            "token" or "tokens" => await TokenAsync(parsed),
            "domain" or "domains" => await DomainAsync(parsed),
            "provider" or "providers" => await ProviderAsync(parsed),
            "cert" or "certs" or "certificate" or "certificates" => await CertificateAsync(parsed),
            _ => throw new CliUsageException($"Unknown command '{parsed.Group}'. Run 'srv help'."),
        };
    }

    // ------------------------------------------------------------- accounts

    private static async Task<int> AuthAsync(CliArgs args)
    {
        // A missing verb lowercases to null, matches none of the cases and falls to the default
        // usage error. So "srv auth" alone throws instead of guessing an action.
        switch (args.Verb?.ToLowerInvariant())
        {
            // Login checks that both --server and --token are present before it parses the URL or
            // touches the network. A missing value throws with an example of the expected form.
            case "login":
                var server = args.Value("server") ?? throw new CliUsageException(
                    "--server is required, e.g. --server https://srv.example.com");
                var token = args.Value("token") ?? throw new CliUsageException(
                    "--token is required. Create one in the admin client.");

                // Verify the pair *before* saving it, so a typo does not
                // quietly overwrite a working login.
                if (!Uri.TryCreate(server, UriKind.Absolute, out var baseUri))
                {
                    throw new CliUsageException($"'{server}' is not a valid absolute URL.");
                }
                // The probe client is built from the typed values, not from the stored config. If
                // WhoAmIAsync throws, Save is never reached and the previous login stays on disk.
                // The using block disposes the probe once the messages are printed.
                using (var probe = new SrvClient(new SrvClientOptions { BaseAddress = baseUri, Token = token }))
                {
                    var principal = await probe.WhoAmIAsync(CancellationToken.None);
                    // The server is stored as the string the user typed, not as the parsed
                    // baseUri. Connect parses it again with new Uri on every later command.
                    CliConfigStore.Save(new CliConfig { Server = server, Token = token });
                    Console.WriteLine($"Signed in to {server} as {principal.DisplayName}.");
                    Console.WriteLine($"Credentials saved to {CliConfigStore.Path}");
                }
                return 0;

            // Status returns 1 without a network call when the stored config is incomplete.
            // Otherwise Connect loads the same store again and asks the server who the token
            // belongs to.
            case "status":
                var config = CliConfigStore.Load();
                if (!config.IsComplete)
                {
                    Console.WriteLine("Not signed in. Run 'srv auth login --server <url> --token <token>'.");
                    return 1;
                }
                using (var client = Connect())
                {
                    var principal = await client.WhoAmIAsync(CancellationToken.None);
                    // Permissions is the principal's cluster-wide permission value turned to text.
                    // Per-site permissions are shown only by whoami.
                    CliFormat.Fields(
                        ("Server", config.Server),
                        ("Principal", principal.DisplayName),
                        ("Kind", principal.Kind.ToString()),
                        ("Permissions", principal.ClusterPermissions.ToString()),
                        ("Config", CliConfigStore.Path));
                }
                return 0;

            // Logout clears the store whether or not anyone was signed in, and always reports
            // success.
            case "logout":
                CliConfigStore.Clear();
                Console.WriteLine("Signed out.");
                return 0;

            // Any verb other than login, status or logout, including none, ends here.
            default:
                throw new CliUsageException("Usage: srv auth <login|status|logout>");
        }
    }

    /// <summary>
    /// WhoAmIAsync ignores its arguments. It prints the same fields as auth status plus the id,
    /// then one indented line per site permission.
    /// </summary>
    private static async Task<int> WhoAmIAsync(CliArgs args)
    {
        using var client = Connect();
        var principal = await client.WhoAmIAsync(CancellationToken.None);
        CliFormat.Fields(
            ("Id", principal.Id),
            ("Name", principal.DisplayName),
            ("Kind", principal.Kind.ToString()),
            ("Cluster permissions", principal.ClusterPermissions.ToString()));
        // Each SitePermissions entry is deconstructed into a site and its permission. When the
        // collection is empty, nothing follows the field list.
        foreach (var (site, permission) in principal.SitePermissions)
        {
            Console.WriteLine($"  on site {site}: {permission}");
        }
        return 0;
    }

    // ---------------------------------------------------------------- sites

    private static async Task<int> SiteAsync(CliArgs args)
    {
        // The client is built before the verb is checked, so a missing login fails first even for
        // a mistyped verb. The using declaration disposes it when the method returns or throws.
        using var client = Connect();
        switch (args.Verb?.ToLowerInvariant())
        {
            // A null verb lists, so "srv site" on its own behaves like "srv site list". An empty
            // list prints a hint and still returns 0.
            case null or "list" or "ls":
            {
                var sites = await client.Sites.ListAsync(CancellationToken.None);
                if (sites.Count == 0)
                {
                    Console.WriteLine("No sites yet. Create one with 'srv site create <slug> --host <host> ...'.");
                    return 0;
                }
                // The bindings column joins each host directly to its path prefix, so host
                // example.com with prefix /blog shows as example.com/blog. Several bindings are
                // separated by commas.
                CliFormat.Table(
                    new[] { "slug", "name", "state", "kind", "bindings" },
                    sites.Select(s => new[]
                    {
                        s.Slug, s.Name, s.DesiredState.ToString(), s.Workload.Kind.ToString(),
                        string.Join(", ", s.Bindings.Select(b => b.Host + b.PathPrefix)),
                    }));
                return 0;
            }

            // View prints general fields, then a bindings table, then a section for the workload
            // kind.
            case "view" or "show" or "get":
            {
                // RequireSiteAsync takes the first positional value as the slug or id and throws a
                // usage error when there is none or no site matches.
                var site = await RequireSiteAsync(client, args);
                // A null PinnedNodeId shows as "(every node)". Timestamps use the "u" universal
                // sortable format with the invariant culture.
                CliFormat.Fields(
                    ("Id", site.Id),
                    ("Slug", site.Slug),
                    ("Name", site.Name),
                    ("State", site.DesiredState.ToString()),
                    ("Workload", site.Workload.Kind.ToString()),
                    ("Timeout", site.Policy.RequestTimeout.ToString()),
                    ("Pinned to", site.Policy.PinnedNodeId ?? "(every node)"),
                    ("Created", site.CreatedUtc.ToString("u", CultureInfo.InvariantCulture)),
                    ("Updated", site.UpdatedUtc.ToString("u", CultureInfo.InvariantCulture)));

                Console.WriteLine();
                CliFormat.Table(
                    new[] { "host", "path", "tls" },
                    site.Bindings.Select(b => new[] { b.Host, b.PathPrefix, b.Tls.ToString() }));

                // Only static, proxy and managed-app workloads have a detail section. Other kinds,
                // such as the AlnoVio and mail workloads, match no case and print nothing more.
                switch (site.Workload)
                {
                    // The property patterns check the runtime type and bind the fields in one
                    // step. The bundle variable is scoped to this case only, so the managed-app
                    // case can bind its own.
                    case StaticWorkload { BundleId: var bundle, DefaultDocument: var doc, SpaFallback: var spa }:
                        Console.WriteLine();
                        CliFormat.Fields(
                            ("Bundle", bundle),
                            ("Default document", doc),
                            ("SPA fallback", spa ? "yes" : "no"));
                        break;

                    case ProxyWorkload { Upstreams: var upstreams }:
                        Console.WriteLine();
                        CliFormat.Fields(("Upstreams", string.Join(", ", upstreams)));
                        break;

                    case ManagedAppWorkload { BundleId: var bundle, Entrypoint: var entry, InstancesPerNode: var instances }:
                        Console.WriteLine();
                        CliFormat.Fields(
                            ("Bundle", bundle),
                            ("Entrypoint", entry),
                            ("Instances per node", instances.ToString(CultureInfo.InvariantCulture)));
                        break;
                }
                return 0;
            }

            // Deploy packs a local directory into a new bundle for the site. Unless --stage is
            // given, it also activates that bundle.
            case "deploy":
            {
                var site = await RequireSiteAsync(client, args);

                // --path wins over the positional form. Otherwise the second positional value is
                // used, since the first is the slug: "srv site deploy blog ./dist" deploys ./dist.
                var path = args.Value("path") ?? (args.Rest.Count > 1 ? args.Rest[1] : null)
                    ?? throw new CliUsageException("Usage: srv site deploy <slug> --path <directory>");
                // The path is made absolute against the current directory before the existence
                // check, so the messages show the full path that was resolved.
                path = Path.GetFullPath(path);
                if (!Directory.Exists(path))
                {
                    throw new CliUsageException($"There is nothing to deploy at '{path}'.");
                }

                // With --stage the bundle is uploaded with activate set to false, so the live
                // bundle keeps serving. The Active field reports which of the two happened.
                var stage = args.Has("stage");
                Console.WriteLine($"Packing {path} …");
                var bundle = await client.Bundles.DeployAsync(site.Id, path, activate: !stage, notes: args.Value("notes"));

                CliFormat.Fields(
                    ("Bundle", bundle.Id),
                    ("Version", "v" + bundle.Version.ToString(CultureInfo.InvariantCulture)),
                    ("Hash", bundle.Hash),
                    ("Size", CliFormat.Bytes(bundle.SizeBytes)),
                    ("Active", stage ? "no (staged)" : "yes"));

                if (stage)
                {
                    // The hint points at rollback because rollback --to activates any named
                    // bundle, whether it is older or newer than the live one.
                    CliFormat.Hint($"Make it live with 'srv site rollback {site.Slug} --to {bundle.Id}'.");
                }
                return 0;
            }

            // Releases lists every bundle of the site. Version, size and age are shown through the
            // CliFormat helpers.
            case "releases" or "bundles":
            {
                var site = await RequireSiteAsync(client, args);
                var bundles = await client.Bundles.ListAsync(site.Id);
                if (bundles.Count == 0)
                {
                    Console.WriteLine($"Nothing deployed to '{site.Slug}' yet. Try 'srv site deploy {site.Slug} --path <dir>'.");
                    return 0;
                }
                // Inactive bundles leave the active column blank rather than printing "no", so the
                // single live row stands out. A null UploadedBy shows as "-".
                CliFormat.Table(
                    new[] { "version", "bundle", "size", "uploaded", "by", "active" },
                    bundles.Select(b => new[]
                    {
                        "v" + b.Version.ToString(CultureInfo.InvariantCulture), b.Id, CliFormat.Bytes(b.SizeBytes),
                        CliFormat.Ago(b.CreatedUtc), b.UploadedBy ?? "-", b.IsActive ? "yes" : "",
                    }));
                return 0;
            }

            // Rollback reads the site's whole bundle list once and picks the target from it on the
            // client. The server is then asked only to activate that one id.
            case "rollback":
            {
                var site = await RequireSiteAsync(client, args);
                var all = await client.Bundles.ListAsync(site.Id);

                // Defaults to the most recent release before the one already
                // serving — rolling back to what is live is a no-op.
                var id = args.Value("to");
                // With no --to, this picks the highest version below the active one. With v1..v4
                // and v4 active it picks v3, and with v3 active and v4 staged it picks v2. --to
                // matches either the bundle id or the "vN" form, so "v3" finds version 3.
                var live = all.FirstOrDefault(b => b.IsActive);
                // When no bundle is active, live is null and every bundle is a candidate, so the
                // highest version is picked. Given v1 and v2 with neither active, it picks v2.
                var target = id is null
                    ? all.Where(b => !b.IsActive && (live is null || b.Version < live.Version)).MaxBy(b => b.Version)
                    : all.FirstOrDefault(b => b.Id == id || "v" + b.Version == id);

                // Target is null when there are no bundles, when nothing lies below the live
                // version, or when --to matched nothing. The message says which case applies from
                // whether --to was given.
                if (target is null)
                {
                    throw new CliUsageException(id is null
                        ? $"Site '{site.Slug}' has no earlier release to roll back to."
                        : $"Site '{site.Slug}' has no bundle '{id}'.");
                }

                // The confirmation prints the version and id returned by ActivateAsync rather than
                // those of the chosen target, so it shows what the server says is now live.
                var active = await client.Bundles.ActivateAsync(target.Id);
                Console.WriteLine($"'{site.Slug}' is now serving v{active.Version} ({active.Id}).");
                return 0;
            }

            // Create needs the slug as its first positional value. Every other setting comes from
            // options through BuildSiteRequest.
            case "create" or "new":
            {
                if (args.Rest.Count == 0)
                {
                    throw new CliUsageException("Usage: srv site create <slug> --host <host> [workload options]");
                }
                var request = BuildSiteRequest(args.Rest[0], args);
                // Resolution runs only when a non-empty pin is present. A mail site without --pin
                // still gets a Policy, but its PinnedNodeId is null, so no node lookup happens.
                if (!string.IsNullOrEmpty(request.Policy?.PinnedNodeId))
                {
                    // A bare node name is the natural way to type this; the
                    // lead accepts ids, so resolve once here rather than make
                    // every other client know how.
                    request = request with
                    {
                        Policy = request.Policy! with
                        {
                            PinnedNodeId = await ResolveNodeIdAsync(client, request.Policy.PinnedNodeId!),
                        },
                    };
                }
                // The output lists the bindings as the server created them, which can differ from
                // the request, for example the "*" host a mail site gets by default.
                var created = await client.Sites.CreateAsync(request);
                Console.WriteLine($"Created site '{created.Slug}' ({created.Id}).");
                foreach (var binding in created.Bindings)
                {
                    Console.WriteLine($"  serving {binding.Host}{binding.PathPrefix}");
                }
                // The token is printed only when the response carries one. This happens for
                // database sites and for the dbo-refresh verb.
                if (!string.IsNullOrEmpty(created.AlnoVioBootstrapToken))
                {
                    Console.WriteLine();
                    Console.WriteLine("AlnoVio dbo token (shown once — copy it now):");
                    Console.WriteLine(created.AlnoVioBootstrapToken);
                }
                // The PTR reminder goes to stderr, so stdout holds only the created-site lines and
                // any token.
                if (created.Workload is ElvitiaMailWorkload)
                {
                    Console.Error.WriteLine(
                        $"Mail stays stopped until PTR is verified: srv site mail-ptr {created.Slug} --name <hostname> --address <lead-ip>");
                }
                return 0;
            }

            // Three spellings reach the same refresh. The new token is printed under the same
            // show-once heading that create uses.
            case "dbo-refresh" or "refresh-dbo" or "refresh-db-token":
            {
                var site = await RequireSiteAsync(client, args);
                var refreshed = await client.Sites.RefreshAlnoVioTokenAsync(site.Id);
                Console.WriteLine($"Refreshed dbo token for '{refreshed.Slug}'.");
                if (!string.IsNullOrEmpty(refreshed.AlnoVioBootstrapToken))
                {
                    Console.WriteLine();
                    Console.WriteLine("AlnoVio dbo token (shown once — copy it now):");
                    Console.WriteLine(refreshed.AlnoVioBootstrapToken);
                }
                return 0;
            }

            // Start, stop and restart each resolve the site and make one call. They print a fixed
            // message and do not wait for the nodes.
            case "start":
            {
                var site = await RequireSiteAsync(client, args);
                await client.Sites.StartAsync(site.Id);
                Console.WriteLine($"Started '{site.Slug}'.");
                return 0;
            }

            case "stop":
            {
                var site = await RequireSiteAsync(client, args);
                await client.Sites.StopAsync(site.Id);
                Console.WriteLine($"Stopped '{site.Slug}'. Its bindings now answer 503.");
                return 0;
            }

            case "restart":
            {
                var site = await RequireSiteAsync(client, args);
                await client.Sites.RestartAsync(site.Id);
                Console.WriteLine($"Restarting '{site.Slug}' on every node running it.");
                return 0;
            }

            case "pin":
            {
                var site = await RequireSiteAsync(client, args);
                // A second positional value wins over --node. The value goes to PinAsync
                // unchanged, unlike create, which turns a node name into an id with
                // ResolveNodeIdAsync first. The message shows the PinnedNodeId from the server's
                // response.
                var node = args.Rest.Count > 1 ? args.Rest[1]
                    : args.Value("node") ?? throw new CliUsageException("Usage: srv site pin <slug> <node-id|node-name>");
                var pinned = await client.Sites.PinAsync(site.Id, node);
                Console.WriteLine(
                    $"Pinned '{pinned.Slug}' to node {pinned.Policy.PinnedNodeId}. " +
                    "Other nodes stop it on their next poll; the lead routes it only there.");
                return 0;
            }

            case "unpin":
            {
                var site = await RequireSiteAsync(client, args);
                await client.Sites.UnpinAsync(site.Id);
                Console.WriteLine($"Unpinned '{site.Slug}'. Every node runs it again.");
                return 0;
            }

            // mail-dns requires --address and prints each record returned as "name type -> value".
            case "mail-dns":
            {
                var site = await RequireSiteAsync(client, args);
                var address = args.Value("address")
                    ?? throw new CliUsageException("--address is required: the lead's public IP.");
                var records = await client.Sites.PublishMailDnsAsync(site.Id, new MailDnsRequest { Address = address });
                foreach (var record in records)
                {
                    Console.WriteLine($"{record.Name} {record.Type} -> {record.Value}");
                }
                return 0;
            }

            // mail-ptr requires both the PTR hostname and the address. It prints them back only
            // after VerifyMailPtrAsync returns without throwing.
            case "mail-ptr":
            {
                var site = await RequireSiteAsync(client, args);
                var name = args.Value("name")
                    ?? throw new CliUsageException("--name is required: the PTR hostname, e.g. mail.example.com.");
                var address = args.Value("address")
                    ?? throw new CliUsageException("--address is required: the lead's public IP.");
                var verified = await client.Sites.VerifyMailPtrAsync(site.Id, new MailPtrRequest { Name = name, Address = address });
                Console.WriteLine($"PTR verified for '{verified.Slug}': {name} -> {address}");
                return 0;
            }

            case "delete" or "rm" or "drop":
            {
                var site = await RequireSiteAsync(client, args);
                // --yes skips the prompt. Otherwise Confirm must read back the exact slug, and a
                // mismatch or non-interactive input returns 1 without deleting.
                if (!args.Has("yes") && !Confirm(
                    $"Delete site '{site.Slug}'? Type the slug to confirm: ", site.Slug))
                {
                    Console.WriteLine("Cancelled.");
                    return 1;
                }
                await client.Sites.DeleteAsync(site.Id);
                Console.WriteLine($"Deleted '{site.Slug}'. Its analytics history is retained.");
                return 0;
            }

            // The usage line lists every verb handled above, but not the aliases such as ls, show,
            // new or rm.
            default:
                throw new CliUsageException(
                    "Usage: srv site <list|view|create|deploy|releases|rollback|start|stop|restart|pin|unpin|dbo-refresh|mail-dns|mail-ptr|delete>");
        }
    }

    /// <summary>Builds the create-site body from the command's options.</summary>
    private static SiteWriteRequest BuildSiteRequest(string slug, CliArgs args)
    {
        // Values collects every --host occurrence, so one site can bind several hosts, each with
        // the same path prefix.
        var hosts = args.Values("host");

        // A mail site given no host answers for every host; one that was
        // given is never overridden.
        if (hosts.Count == 0 && (args.Has("mail") || args.Has("elvitia-mail") || args.Has("daisimail")))
        {
            // This default only fills an empty host list, and it is keyed on the mail flags rather
            // than on the workload chosen below. So --proxy --mail with no --host still gets "*".
            hosts = new[] { "*" };
        }

        // Every other kind must be given at least one host before any workload option is looked
        // at.
        if (hosts.Count == 0)
        {
            throw new CliUsageException("--host is required, e.g. --host example.com or --host '*.example.com'");
        }

        // The prefix defaults to "/". The null-forgiving operator relies on the default being
        // returned when the option is absent.
        var path = args.Value("path", "/")!;
        var bindings = hosts.Select(host => new SiteBinding { Host = host, PathPrefix = path }).ToArray();

        // Workload flags are tested in a fixed order: proxy, app, database, mail, then static. The
        // first flag present wins, so --proxy --mail builds a proxy workload, and the site starts
        // Running with no policy because mail is false.
        SiteWorkload workload;
        if (args.Has("proxy"))
        {
            // Every --upstream value is kept, in the order given.
            var upstreams = args.Values("upstream");
            if (upstreams.Count == 0)
            {
                throw new CliUsageException("--proxy needs at least one --upstream <url>.");
            }
            // The Host header is preserved by default. --rewrite-host turns this off.
            workload = new ProxyWorkload
            {
                Upstreams = upstreams,
                PreserveHostHeader = !args.Has("rewrite-host"),
            };
        }
        else if (args.Has("app"))
        {
            // A managed app can be created with no bundle, leaving BundleId empty for a later
            // deploy. The hash defaults to "unverified" and there is one instance per node unless
            // --instances says otherwise.
            workload = new ManagedAppWorkload
            {
                BundleId = args.Value("bundle") ?? string.Empty,
                BundleHash = args.Value("hash", "unverified")!,
                Entrypoint = args.Value("entrypoint") ?? string.Empty,
                InstancesPerNode = args.Int("instances", 1),
            };
        }
        else if (args.Has("db") || args.Has("elvitia-db") || args.Has("alnovio"))
        {
            // A AlnoVio site starts empty; its dbo token comes back in the
            // create response.
            workload = new AlnoVioWorkload
            {
                DatabasePath = args.Value("database") ?? string.Empty,
                TokensPath = args.Value("tokens") ?? string.Empty,
            };
        }
        else if (args.Has("mail") || args.Has("elvitia-mail") || args.Has("daisimail"))
        {
            // A mail site is created stopped and does not run until
            // `mail-ptr` has verified its PTR record.
            workload = new ElvitiaMailWorkload
            {
                MailDomain = args.Value("mail-domain") ?? args.Value("domain") ?? string.Empty,
                Hostname = args.Value("hostname") ?? string.Empty,
            };
        }
        else
        {
            // With no workload flag the site is static. Like the app kind it may have no bundle
            // yet, and --spa sets SpaFallback.
            workload = new StaticWorkload
            {
                BundleId = args.Value("bundle") ?? string.Empty,
                BundleHash = args.Value("hash", "unverified")!,
                SpaFallback = args.Has("spa"),
            };
        }

        // Mail is judged by the workload actually built, not by the flags, so it agrees with the
        // branch that won above.
        var mail = workload is ElvitiaMailWorkload;
        // --pin and --pinned-node are alternative spellings. --pin wins when both are given.
        var pin = args.Value("pin") ?? args.Value("pinned-node");

        // Name defaults to the slug. A mail workload or --stopped makes the site start Stopped.
        // Mail always gets a Policy, even with a null pin. Other kinds get one only when the pin
        // has non-whitespace text, and otherwise Policy is null. The bootstrap token is read from
        // --dbo-token, then from --dboToken.
        return new SiteWriteRequest
        {
            Name = args.Value("name", slug)!,
            Slug = slug,
            DesiredState = args.Has("stopped") || mail ? SiteState.Stopped : SiteState.Running,
            Bindings = bindings,
            Workload = workload,
            Policy = mail || !string.IsNullOrWhiteSpace(pin) ? new SitePolicy { PinnedNodeId = pin } : null,
            AlnoVioBootstrapToken = args.Value("dbo-token") ?? args.Value("dboToken"),
        };
    }

    /// <summary>
    /// Maps a node name *or* id to its id. The lead speaks ids; a human
    /// should not have to remember one.
    /// </summary>
    private static async Task<string> ResolveNodeIdAsync(SrvClient client, string idOrName)
    {
        // Every node is fetched and the match is left to SitePin.ResolveNode. When it finds
        // nothing, the explanation it returns through the out parameter becomes the usage error
        // text.
        var nodes = await client.Nodes.ListAsync();
        return SitePin.ResolveNode(nodes, idOrName, out var why)?.Id
            ?? throw new CliUsageException(why);
    }

    // ---------------------------------------------------------------- nodes

    private static async Task<int> NodeAsync(CliArgs args)
    {
        // Only listing is supported. Any other verb still needs a login first, because Connect
        // runs before the switch.
        using var client = Connect();
        switch (args.Verb?.ToLowerInvariant())
        {
            case null or "list" or "ls":
            {
                var nodes = await client.Nodes.ListAsync();
                if (nodes.Count == 0)
                {
                    Console.WriteLine("No nodes have joined yet.");
                    return 0;
                }
                // Numbers use the invariant culture. A null Version or DdbVersion shows as empty.
                // The stale column joins each stale entry as site@bundle and stays empty when
                // StaleSites is null or has no entries.
                CliFormat.Table(
                    new[] { "name", "id", "health", "endpoint", "cores", "in flight", "latency", "version", "ddb", "seen", "stale" },
                    nodes.Select(n => new[]
                    {
                        n.Name, n.Id, n.Health.ToString(), n.Endpoint.ToString(),
                        n.Capacity.ProcessorCount.ToString(CultureInfo.InvariantCulture),
                        n.Load.InFlight.ToString(CultureInfo.InvariantCulture),
                        CliFormat.Micros(n.Load.EwmaLatencyMicros),
                        n.Version ?? "", n.DdbVersion ?? "", CliFormat.Ago(n.LastSeenUtc),
                        n.StaleSites is { Count: > 0 } stale
                            ? string.Join(", ", stale.Select(x => x.SiteId + "@" + x.ServingBundleId))
                            : "",
                    }));
                return 0;
            }

            default:
                throw new CliUsageException("Usage: srv node list");
        }
    }

    /// <summary>
    /// Cluster groups three operational verbs that all go through client.Nodes.
    /// </summary>
    private static async Task<int> ClusterAsync(CliArgs args)
    {
        using var client = Connect();
        switch (args.Verb?.ToLowerInvariant())
        {
            // With --rotate the new token goes to stdout and the notice to stderr, so a script can
            // capture just the token. Without it the current token is read, and a null token
            // prints "(not set)".
            case "join-token":
                if (args.Has("rotate"))
                {
                    var rotated = await client.Nodes.RotateJoinTokenAsync();
                    Console.WriteLine(rotated.JoinToken);
                    Console.Error.WriteLine("Nodes that already joined keep their identity.");
                }
                else
                {
                    var existing = await client.Nodes.GetJoinTokenAsync();
                    Console.WriteLine(existing.JoinToken ?? "(not set)");
                }
                return 0;

            case "debug":
            {
                // The shipped answer to "why did the lead do that?" — roster,
                // pending enrollments, what the lead last observed, and the
                // config generation every node is converging toward.
                var cluster = await client.Nodes.GetClusterDebugAsync();
                // The config version is printed first, as the value the rest of the report is read
                // against.
                Console.WriteLine($"config {cluster.ConfigVersion}");
                if (cluster.LastLeadReport is null)
                {
                    Console.WriteLine("lead report: (none — the lead has not posted a roster)");
                }
                else
                {
                    // The report time uses the "u" format inside the interpolation, followed by
                    // one indented line per worker name.
                    Console.WriteLine($"lead report: {cluster.LastLeadReport.Count} worker(s) at "
                        + $"{cluster.LastLeadReport.ReportedUtc:u}");
                    foreach (var name in cluster.LastLeadReport.Names)
                    {
                        Console.WriteLine($"  {name}");
                    }
                }
                Console.WriteLine($"approved enrollments: {cluster.ApprovedEnrollmentIds.Count}");
                foreach (var id in cluster.ApprovedEnrollmentIds)
                {
                    Console.WriteLine($"  {id}");
                }
                Console.WriteLine($"enrollments: {cluster.Enrollments.Count}");
                foreach (var enrollment in cluster.Enrollments)
                {
                    // The -9 and -8 alignments pad status and health on the right so the names
                    // that follow line up in a column.
                    Console.WriteLine($"  {enrollment.Status,-9} {enrollment.Name} {enrollment.Id} {enrollment.Endpoint}");
                }
                Console.WriteLine($"live roster: {cluster.Nodes.Count}");
                foreach (var node in cluster.Nodes)
                {
                    Console.WriteLine($"  {node.Health,-8} {node.Name} {node.Endpoint}");
                }
                return 0;
            }

            // Retry-rollout prints the generation and config version the lead returns. It does not
            // wait for the retry to happen.
            case "retry-rollout":
            {
                // Asks the lead to try the nodes its rollout skipped again,
                // one at a time.
                var result = await client.Nodes.RetryRolloutAsync();
                Console.WriteLine($"Rollout retry requested (generation {result.Generation}, config {result.ConfigVersion}).");
                Console.Error.WriteLine("The lead tries skipped nodes again on its next pass, one at a time.");
                return 0;
            }

            default:
                throw new CliUsageException("Usage: srv cluster join-token [--rotate] | srv cluster debug | srv cluster retry-rollout");
        }
    }

    // ------------------------------------------------------------ telemetry

    private static async Task<int> AnalyticsAsync(CliArgs args)
    {
        // The site filter is optional. With no --site, siteId stays null and is passed to the
        // query as is.
        using var client = Connect();
        string? siteId = null;
        if (args.Value("site") is { } siteRef)
        {
            var site = await RequireSiteAsync(client, siteRef);
            siteId = site.Id;
        }

        // Granularity defaults to "Hour" and is parsed case-insensitively, so --granularity day
        // works.
        if (!Enum.TryParse(args.Value("granularity", "Hour"), ignoreCase: true,
            out RollupGranularity granularity))
        {
            throw new CliUsageException("--granularity must be minute, hour or day.");
        }

        // The window runs from hours ago up to now. With the default of 24, a call at 12:00 UTC
        // covers 12:00 UTC of the day before up to 12:00. UtcNow is read twice, so the end is a
        // moment later than since plus the hours.
        var hours = args.Int("hours", 24);
        var since = DateTimeOffset.UtcNow.AddHours(-hours);
        var report = await client.Analytics.QueryAsync(
            siteId, granularity, since, DateTimeOffset.UtcNow, CancellationToken.None);

        // A null summary is the only case treated as no traffic. A summary that exists is printed
        // in full, even when its counts are zero.
        if (report.Summary is null)
        {
            Console.WriteLine($"No traffic recorded in the last {hours}h.");
            return 0;
        }

        // Counts use the "N0" format with the invariant culture, so 1234567 prints as 1,234,567.
        var s = report.Summary;
        CliFormat.Fields(
            ("Window", $"last {hours}h, {granularity.ToString().ToLowerInvariant()} buckets"),
            ("Requests", s.Requests.ToString("N0", CultureInfo.InvariantCulture)),
            ("Client errors", s.ClientErrors.ToString("N0", CultureInfo.InvariantCulture)),
            ("Server errors", s.ServerErrors.ToString("N0", CultureInfo.InvariantCulture)),
            ("Unique clients", s.UniqueClients.ToString("N0", CultureInfo.InvariantCulture)),
            ("Sent", CliFormat.Bytes(s.ResponseBytes)),
            ("p50 / p95 / p99", $"{CliFormat.Micros(s.P50Micros)} / {CliFormat.Micros(s.P95Micros)} / {CliFormat.Micros(s.P99Micros)}"),
            ("Slowest", CliFormat.Micros(s.MaxMicros)));

        // The undercount note appears only when at least one event was dropped.
        if (s.DroppedEvents > 0)
        {
            Console.WriteLine();
            Console.WriteLine($"note: {s.DroppedEvents:N0} event(s) were dropped under load; these totals undercount.");
        }

        // The per-bucket table is shown only with --buckets and only when buckets came back. Its
        // errors column adds client and server errors, so 3 and 2 show as 5.
        if (args.Has("buckets") && report.Buckets.Count > 0)
        {
            Console.WriteLine();
            CliFormat.Table(
                new[] { "bucket", "requests", "errors", "p95" },
                report.Buckets.Select(b => new[]
                {
                    b.BucketStartUtc.ToString("u", CultureInfo.InvariantCulture),
                    b.Requests.ToString("N0", CultureInfo.InvariantCulture),
                    (b.ClientErrors + b.ServerErrors).ToString("N0", CultureInfo.InvariantCulture),
                    CliFormat.Micros(b.P95Micros),
                }));
        }
        return 0;
    }

    /// <summary>
    /// "clear" is the only verb checked. Any other verb, or none, falls through to the query below.
    /// </summary>
    private static async Task<int> LogsAsync(CliArgs args)
    {
        using var client = Connect();

        if (string.Equals(args.Verb, "clear", StringComparison.OrdinalIgnoreCase))
        {
            string? siteId = null;
            // The label is both the confirmation answer and the message text. Clearing everything
            // asks the user to type "clear", while clearing one site asks for its slug.
            var label = "clear";
            if (args.Value("site") is { } clearRef)
            {
                var site = await RequireSiteAsync(client, clearRef);
                siteId = site.Id;
                label = site.Slug;
            }

            // As with site delete, --yes skips the prompt, and a refusal returns 1 without calling
            // the server.
            if (!args.Has("yes") && !Confirm(
                siteId is null
                    ? "Clear ALL captured logs? Type 'clear' to confirm: "
                    : $"Clear logs for site '{label}'? Type the slug to confirm: ", label))
            {
                Console.WriteLine("Cancelled.");
                return 1;
            }

            var cleared = await client.Observability.ClearLogsAsync(siteId);
            // The count is the one the server reports, with a singular message for exactly one
            // line.
            Console.WriteLine(cleared.Cleared == 1 ? "Cleared 1 log line." : $"Cleared {cleared.Cleared} log lines.");
            return 0;
        }

        // Listing resolves its own --site, separately from the clear path above.
        string? filterSiteId = null;
        if (args.Value("site") is { } siteRef)
        {
            var site = await RequireSiteAsync(client, siteRef);
            filterSiteId = site.Id;
        }

        // The level defaults to Information and is parsed case-insensitively.
        if (!Enum.TryParse(args.Value("level", "Information"), ignoreCase: true, out LogLevel level))
        {
            throw new CliUsageException("--level must be trace, debug, information, warning, error or critical.");
        }
        // Kind stays null unless --kind is given, so by default no kind filter is sent.
        LogKind? kind = null;
        if (args.Value("kind") is { } kindText)
        {
            if (!Enum.TryParse(kindText, ignoreCase: true, out LogKind parsedKind))
            {
                throw new CliUsageException("--kind must be platform, stdout, stderr, browser or access.");
            }
            kind = parsedKind;
        }
        DateTimeOffset? since = null;
        if (args.Value("since") is { } sinceText)
        {
            // AssumeUniversal reads a timestamp that has no offset as UTC rather than local time.
            // Invalid text throws a usage error instead of being ignored.
            if (!DateTimeOffset.TryParse(sinceText, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsedSince))
            {
                throw new CliUsageException("--since must be an ISO-8601 timestamp.");
            }
            since = parsedSince;
        }

        // The limit defaults to 100. When following it applies to each poll, not to the whole
        // session.
        var limit = args.Int("limit", 100);

        if (args.Has("follow"))
        {
            // Follow is built on paging by time rather than any special
            // transport: it asks for everything since the last line it saw.
            // That keeps the CLI stateless and makes it work through any
            // proxy, at the cost of up to one poll of latency.
            var cursor = since ?? DateTimeOffset.UtcNow;
            since = cursor;

            Console.WriteLine("Following logs. Zaltaria+C to stop.");
            // The loop has no exit condition. It ends only when the process is stopped or a call
            // throws.
            while (true)
            {
                var batch = await client.Observability.LogsAsync(
                    filterSiteId, args.Value("node"), args.Value("contains"), level, since, limit, CancellationToken.None, kind);

                // The query returns newest first; print oldest first so a
                // followed tail reads top to bottom.
                foreach (var entry in batch.Reverse())
                {
                    WriteLogLine(entry);
                    // Since was set just above, so it is never null here. The comparison lets it
                    // only move forward: an entry at 10:00:00.250 makes the next poll ask from
                    // 10:00:00.251, so that entry is not fetched again.
                    cursor = entry.TimestampUtc;
                    if (since is not null && cursor >= since)
                    {
                        since = entry.TimestampUtc.AddMilliseconds(1);
                    }
                }

                // Each poll waits half a second before the next, which bounds how quickly new
                // lines appear.
                await Task.Delay(500);
            }
        }

        // Without --follow there is one query, printed oldest first like the followed tail.
        var lines = await client.Observability.LogsAsync(
            filterSiteId, args.Value("node"), args.Value("contains"), level, since, limit, CancellationToken.None, kind);

        if (lines.Count == 0)
        {
            Console.WriteLine("No matching log lines.");
            return 0;
        }
        foreach (var entry in lines.Reverse())
        {
            WriteLogLine(entry);
        }
        return 0;
    }

    /// <summary>
    /// Only the time of day is printed, without the date. Kind is padded to 8 and level to 11, the
    /// length of "Information", so the source column lines up.
    /// </summary>
    private static void WriteLogLine(LogEntry entry)
    {
        // <HH:mm:ss> <kind> <level> <source>  <message>
        Console.WriteLine(
            $"{entry.TimestampUtc:HH:mm:ss} {entry.Kind,-8} {entry.Level,-11} {entry.Source ?? "-"}  {entry.Message}");
    }

    /// <summary>
    /// The window starts --days days ago (7 by default) and returns at most --limit entries (100 by
    /// default). There is no upper time bound.
    /// </summary>
    private static async Task<int> AuditAsync(CliArgs args)
    {
        using var client = Connect();
        var entries = await client.Observability.AuditAsync(
            from: DateTimeOffset.UtcNow.AddDays(-args.Int("days", 7)),
            limit: args.Int("limit", 100));

        if (entries.Count == 0)
        {
            Console.WriteLine("No audit entries in the window.");
            return 0;
        }

        // The actor shows its name, or its id when the name is null, with its kind in parentheses.
        // Failed actions print "NO" in capitals.
        CliFormat.Table(
            new[] { "when", "actor", "action", "target", "ok" },
            entries.Select(e => new[]
            {
                e.TimestampUtc.ToString("u", CultureInfo.InvariantCulture),
                $"{e.ActorName ?? e.ActorId} ({e.ActorKind})",
                e.Action, e.TargetId ?? "-", e.Succeeded ? "yes" : "NO",
            }));
        return 0;
    }

    // --------------------------------------------------------------- tokens

    private static async Task<int> TokenAsync(CliArgs args)
    {
        // As in the other handlers, the login is checked before the verb.
        using var client = Connect();
        switch (args.Verb?.ToLowerInvariant())
        {
            case null or "list" or "ls":
            {
                var tokens = await client.Access.ListTokensAsync();
                if (tokens.Count == 0)
                {
                    Console.WriteLine("No tokens. Create one with 'srv token create <name> --role <roleId>'.");
                    return 0;
                }
                // Revoked takes precedence. Otherwise IsUsable is checked against the current
                // time, so a token that is not revoked but cannot be used shows as expired. Only
                // the prefix is shown, followed by an ellipsis.
                CliFormat.Table(
                    new[] { "name", "prefix", "role", "kind", "last used", "state" },
                    tokens.Select(t => new[]
                    {
                        t.Name, t.Prefix + "…", t.RoleId, t.Kind.ToString(), CliFormat.Ago(t.LastUsedUtc),
                        t.Revoked ? "revoked" : t.IsUsable(DateTimeOffset.UtcNow) ? "active" : "expired",
                    }));
                return 0;
            }

            case "create" or "new":
            {
                if (args.Rest.Count == 0)
                {
                    throw new CliUsageException("Usage: srv token create <name> --role <roleId> [--agent]");
                }
                var name = args.Rest[0];
                // --role is required. The value is normalised by Role.NormalizeId, and the
                // normalised id is what is sent and echoed.
                var roleValue = args.Value("role") ?? throw new CliUsageException(
                    "--role is required (owner, operator, deployer, viewer). See 'srv token roles'.");
                var roleId = Role.NormalizeId(roleValue);

                string? siteId = null;
                // --site is optional and is resolved to an id by the same slug-or-id lookup the
                // site commands use. Without it, SiteId is null.
                if (args.Value("site") is { } siteRef)
                {
                    siteId = (await RequireSiteAsync(client, siteRef)).Id;
                }

                // --days of 0, which is the default, or a negative number gives no expiry (null).
                // A positive count expires that many days from now. --agent makes an Agent token;
                // otherwise the token is Automation.
                var created = await client.Access.CreateTokenAsync(new CreateTokenRequest
                {
                    Name = name,
                    Kind = args.Has("agent") ? TokenKind.Agent : TokenKind.Automation,
                    RoleId = roleId,
                    SiteId = siteId,
                    ExpiresUtc = args.Int("days", 0) is > 0 and var days
                        ? DateTimeOffset.UtcNow.AddDays(days) : null,
                });

                // The secret itself goes only to stdout, so a wrapping script
                // can capture it; the notice goes to stderr.
                Console.Error.WriteLine($"Created token '{name}' with role {roleId}.");
                Console.Error.WriteLine("This is the only time it is shown:");
                Console.WriteLine(created.Token);
                return 0;
            }

            // Roles are listed with their permissions turned to text and whether each one is built
            // in.
            case "roles":
            {
                var roles = await client.Access.ListRolesAsync();
                CliFormat.Table(
                    new[] { "id", "name", "built in", "permissions" },
                    roles.Select(r => new[] { r.Id, r.Name, r.IsBuiltIn ? "yes" : "no", r.Permissions.ToString() }));
                return 0;
            }

            case "revoke" or "rm" or "delete":
            {
                if (args.Rest.Count == 0)
                {
                    throw new CliUsageException("Usage: srv token revoke <id>");
                }
                // The first positional value is sent as the token id without a local lookup.
                await client.Access.RevokeTokenAsync(args.Rest[0]);
                Console.WriteLine("Revoked. It stops working immediately.");
                return 0;
            }

            default:
                throw new CliUsageException("Usage: srv token <list|create|roles|revoke>");
        }
    }

    // -------------------------------------------------------------- domains

    private static async Task<int> DomainAsync(CliArgs args)
    {
        // Domain verbs mostly take the domain name as the first positional value through Require.
        using var client = Connect();
        switch (args.Verb?.ToLowerInvariant())
        {
            case null or "list" or "ls":
            {
                var domains = await client.Domains.ListAsync();
                if (domains.Count == 0)
                {
                    Console.WriteLine("No domains yet. Add one with 'srv domain add <name>'.");
                    return 0;
                }
                // Expiry prints as a date only, and as "-" when it is unknown. Missing providers
                // also show as "-".
                CliFormat.Table(
                    new[] { "name", "status", "registrar", "dns", "expires", "auto-renew" },
                    domains.Select(d => new[]
                    {
                        d.Name, d.Status.ToString(),
                        d.RegistrarProvider ?? "-", d.DnsProvider ?? "-",
                        d.ExpiresUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-",
                        d.AutoRenew ? "yes" : "no",
                    }));
                return 0;
            }

            case "check":
            {
                // Check returns 1 when the name is not available, so a script can branch on the
                // exit code.
                var checkedName = Require(args, "Usage: srv domain check <name>");

                var availability = await client.Domains.CheckAsync(checkedName);
                if (!availability.Available)
                {
                    Console.WriteLine($"{checkedName} is not available{Suffix(availability.Reason)}");
                    return 1;
                }

                // Price is given in minor units and divided by 100. A PriceMinorUnits of 1299
                // prints " for 12.99 ", then the currency and the years. A null price leaves the
                // suffix empty.
                var price = availability.PriceMinorUnits is { } p
                    ? $" for {p / 100.0:0.00} {availability.Currency} / {availability.Years}y"
                    : string.Empty;
                Console.WriteLine($"{checkedName} is available{price}.");
                return 0;
            }

            case "add":
            {
                // The name is required before the --register check. Connect has already run, so a
                // missing login is reported first.
                var name = Require(args, "Usage: srv domain add <name> [--register] [--dns cloudflare]");
                // Registration needs a registrant contact, which this tool
                // does not have.
                if (args.Has("register"))
                {
                    // The refusal returns 2, which sets it apart from the 1 used for declines
                    // elsewhere.
                    CliFormat.Error("Registration needs a registrant contact, which this command cannot collect.");
                    CliFormat.Hint("POST /api/v1/domains with register:true and a contact, or use the admin client.");
                    return 2;
                }

                // --site goes through the same slug-or-id lookup that token create does.
                var attached = await client.Domains.AddAsync(new AttachDomainRequest
                {
                    Name = name,
                    Register = false,
                    DnsProvider = args.Value("dns"),
                    SiteId = args.Value("site") is { } siteRef ? (await RequireSiteAsync(client, siteRef)).Id : null,
                });
                // Register is always sent as false from here. DnsProvider is passed through as
                // typed, or null when --dns is absent.
                Console.WriteLine($"Attached '{attached.Name}' ({attached.Id}).");
                return 0;
            }

            case "dns":
            {
                var zone = Require(args, "Usage: srv domain dns <name>");
                // Records are printed for the zone named by the first positional value.
                var records = await client.Domains.RecordsAsync(zone);
                if (records.Count == 0)
                {
                    Console.WriteLine("No records.");
                    return 0;
                }
                // Values longer than 60 characters are cut to their first 57 plus "...", so every
                // value cell is at most 60 characters wide.
                CliFormat.Table(
                    new[] { "name", "type", "value", "ttl", "proxied" },
                    records.Select(r => new[]
                    {
                        r.Name, r.Type.ToString(), r.Value.Length > 60 ? r.Value[..57] + "..." : r.Value,
                        r.TtlSeconds.ToString(CultureInfo.InvariantCulture), r.Proxied ? "yes" : "no",
                    }));
                return 0;
            }

            case "point":
            {
                var zone = Require(args, "Usage: srv domain point <name> --address <ip> [--proxied] [--name @ --name www]");
                var address = args.Value("address")
                    ?? throw new CliUsageException("--address is required: the lead's public IP.");
                // Every --name occurrence is collected. With none, Names is sent as null rather
                // than as an empty list.
                var names = args.Values("name");
                var result = await client.Domains.PointAtAsync(zone, new PointAtRequest
                {
                    Address = address,
                    Names = names.Count > 0 ? names : null,
                    Proxied = args.Has("proxied"),
                });
                foreach (var record in result)
                {
                    Console.WriteLine($"{record.Name} {record.Type} -> {record.Value}");
                }
                // The follow-up note goes to stderr and depends only on --proxied, not on the
                // records returned.
                Console.Error.WriteLine(args.Has("proxied")
                    ? "Records are orange-clouded. Use TLS mode Cloudflare so the lead presents an Origin CA cert."
                    : "A certificate will be issued once the name resolves here and validation succeeds.");
                return 0;
            }

            case "forget" or "rm":
            {
                // Forget removes the domain through ForgetAsync. The message states that the
                // registration is untouched and still billable.
                var zone = Require(args, "Usage: srv domain forget <name>");
                await client.Domains.ForgetAsync(zone);
                Console.WriteLine($"Forgot '{zone}'. The registration is untouched and still billable.");
                return 0;
            }

            default:
                throw new CliUsageException("Usage: srv domain <list|check|add|dns|point|forget>");
        }
    }

    /// <summary>
    /// Providers are listed or given credentials. Listing shows only whether each one is
    /// configured, not its values.
    /// </summary>
    private static async Task<int> ProviderAsync(CliArgs args)
    {
        using var client = Connect();
        switch (args.Verb?.ToLowerInvariant())
        {
            case null or "list" or "ls":
            {
                var providers = await client.Domains.ProvidersAsync();
                CliFormat.Table(
                    new[] { "provider", "kind", "configured" },
                    providers.Select(p => new[] { p.Provider, p.Kind, p.Configured ? "yes" : "no" }));
                return 0;
            }

            case "set":
            {
                var provider = Require(args, "Usage: srv provider set <provider> --key <k> --value <v>");
                var keys = args.Values("key");
                var values = args.Values("value");
                // Keys and values are paired by position: --key a --value 1 --key b --value 2
                // gives a=1 and b=2. Zero keys, or counts that differ, throw before anything is
                // sent.
                if (keys.Count == 0 || keys.Count != values.Count)
                {
                    throw new CliUsageException("Pass matching --key and --value pairs, e.g. --key api-token --value abc123.");
                }

                // Keys are compared ordinally. A key given twice keeps its last value, because the
                // indexer overwrites.
                var bundle = new Dictionary<string, string>(StringComparer.Ordinal);
                for (var i = 0; i < keys.Count; i++)
                {
                    bundle[keys[i]] = values[i];
                }

                var stored = await client.Domains.SetCredentialsAsync(provider, bundle);
                // The count comes from the server's response, not from the local dictionary.
                Console.WriteLine($"Stored {stored.Keys.Count} credential(s) for {stored.Provider}, encrypted at rest.");
                return 0;
            }

            default:
                throw new CliUsageException("Usage: srv provider <list|set>");
        }
    }

    // ---------------------------------------------------------- certificates

    private static async Task<int> CertificateAsync(CliArgs args)
    {
        // Certificates can be listed or revoked.
        using var client = Connect();
        switch (args.Verb?.ToLowerInvariant())
        {
            case null or "list" or "ls":
            {
                var certificates = await client.Certificates.ListAsync();
                CliFormat.Table(
                    new[] { "id", "names", "source", "expires", "state" },
                    certificates.Select(c => new[]
                    {
                        c.Id, string.Join(",", c.SubjectNames), c.Source.ToString(),
                        c.NotAfterUtc.ToString("u", CultureInfo.InvariantCulture),
                        c.RevokedUtc is null ? "valid" : "revoked",
                    }));
                return 0;
            }

            case "revoke":
            {
                var id = Require(args, "Usage: srv cert revoke <id> [--reason key-compromise]");
                // The reason is parsed before the request, so an unknown reason fails without
                // touching the server.
                var reason = ParseReason(args.Value("reason"));

                var revoked = await client.Certificates.RevokeAsync(id, reason);
                // A certificate that was already revoked still returns 0, so repeating the command
                // is harmless.
                if (revoked.AlreadyRevoked)
                {
                    Console.WriteLine($"{revoked.Id} was already revoked; the original revocation stands.");
                    return 0;
                }

                Console.WriteLine($"Revoked {revoked.Id}. The CRL has been republished.");
                Console.Error.WriteLine("Clients that have already cached a CRL will keep accepting this "
                    + "certificate until their copy expires.");
                return 0;
            }

            default:
                throw new CliUsageException("Usage: srv cert <list|revoke>");
        }
    }

    /// <summary>
    /// The reason is lowercased first, so "Key-Compromise" matches. No option and an empty value
    /// both mean Unspecified. Each reason accepts several spellings, and anything else throws with
    /// the list of canonical names.
    /// </summary>
    private static RevocationReason ParseReason(string? reason) => reason?.ToLowerInvariant() switch
    {
        null or "" or "unspecified" => RevocationReason.Unspecified,
        "key-compromise" or "keycompromise" or "compromised" => RevocationReason.KeyCompromise,
        "superseded" or "replaced" => RevocationReason.Superseded,
        "cessation" or "cessation-of-operation" or "retired" => RevocationReason.CessationOfOperation,
        "privilege-withdrawn" or "withdrawn" => RevocationReason.PrivilegeWithdrawn,
        _ => throw new CliUsageException(
            $"Unknown --reason '{reason}'. One of: unspecified, key-compromise, superseded, cessation-of-operation, privilege-withdrawn."),
    };

    /// <summary>
    /// Returns the first positional value, or throws the given usage text when there is none.
    /// </summary>
    private static string Require(CliArgs args, string usage)
        => args.Rest.Count > 0 ? args.Rest[0] : throw new CliUsageException(usage);

    // ------------------------------------------------------------- helpers

    private static SrvClient Connect()
    {
        // A login is complete only when IsComplete says so. The message also mentions the
        // SRV_SERVER and SRV_TOKEN variables. The caller owns and disposes the client that is
        // returned.
        var config = CliConfigStore.Load();
        if (!config.IsComplete)
        {
            throw new CliUsageException(
                "Not signed in. Run 'srv auth login --server <url> --token <token>', or set SRV_SERVER and SRV_TOKEN.");
        }
        // Unlike login, the stored server is parsed with new Uri, which throws UriFormatException
        // rather than a usage error if the stored string is not a valid absolute URI.
        return new SrvClient(new SrvClientOptions { BaseAddress = new Uri(config.Server), Token = config.Token });
    }

    /// <summary>
    /// The site reference is always the first positional value, which is why the verbs that take
    /// more positionals read them from index 1.
    /// </summary>
    private static Task<Site> RequireSiteAsync(SrvClient client, CliArgs args)
    {
        if (args.Rest.Count == 0)
        {
            throw new CliUsageException("Which site? Pass its slug, e.g. 'srv site view marketing'.");
        }
        return RequireSiteAsync(client, args.Rest[0]);
    }

    /// <summary>
    /// FindAsync accepts either a slug or an id. A null result becomes a usage error that names the
    /// reference and suggests listing the sites.
    /// </summary>
    private static async Task<Site> RequireSiteAsync(SrvClient client, string slugOrId)
        => await client.Sites.FindAsync(slugOrId)
            ?? throw new CliUsageException($"No site called '{slugOrId}'. Run 'srv site list'.");

    /// <summary>
    /// Asks for confirmation of a destructive action. Refuses outright when
    /// the input is not a terminal, rather than consuming a piped line and
    /// deleting something because a script happened to answer.
    /// </summary>
    private static bool Confirm(string prompt, string expected)
    {
        // Redirected input is refused before any prompt is written, so a piped or scripted run
        // needs --yes.
        if (Console.IsInputRedirected)
        {
            CliFormat.Error("Refusing to do this non-interactively without --yes.");
            return false;
        }
        Console.Write(prompt);
        // The answer is trimmed and compared ordinally, which is case-sensitive: typing "Blog" for
        // slug "blog" cancels. End of input gives null, which never matches.
        return string.Equals(Console.ReadLine()?.Trim(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Prints the version from SrvVersion.Current and returns 0.
    /// </summary>
    private static int Version()
    {
        Console.WriteLine($"srv {SrvVersion.Current}");
        return 0;
    }

    /// <summary>
    /// The help text is a raw string literal, so it prints exactly as laid out, with its leading
    /// indentation removed. It returns 0 for both help and a missing command.
    /// </summary>
    private static int Usage()
    {
        Console.WriteLine(
            """
            srv — ElvitiaSrv command line

            Usage:
              srv <command> [subcommand] [options]

            Auth
              srv auth login --server <url> --token <token>
              srv auth status
              srv auth logout
              srv whoami

            Sites
              srv site list
              srv site view <slug>
              srv site create <slug> --host <host> [--path /] [--name <name>]
                                     [--spa]                                    (static, default)
                                     --proxy --upstream <url> [--upstream ...]  (reverse proxy)
                                     --app                                      (managed app; deploy after)
                                     --db [--dbo-token <token>]                 (empty AlnoVio)
                                     --mail [--pin <node>]                      (mail engine; attach domains later)
                                     [--pin <node>]                             (any kind: run on that node only)
              srv site start|stop|restart <slug>
              srv site pin <slug> <node-id|node-name>
              srv site unpin <slug>
              srv site dbo-refresh <slug>
              srv site mail-dns <slug> --address <ip>   (DKIM TXT only, on the site's mailbox domains;
                                                       --address is obsolete: checked, never written)
              srv site mail-ptr <slug> --name <hostname> --address <ip>
              srv site delete <slug> [--yes]

            Deploying
              srv site deploy <slug> --path <directory> [--stage] [--notes <text>]
              srv site releases <slug>
              srv site rollback <slug> [--to <bundle-id|vN>]

            Cluster
              srv node list
              srv cluster join-token [--rotate]
              srv cluster debug
              srv cluster retry-rollout

            Telemetry
              srv analytics [--site <slug>] [--granularity hour] [--hours 24] [--buckets]
              srv logs [--site <slug>] [--contains <text>] [--level warning] [--kind stdout]
                       [--since <iso>] [--limit 100] [--follow]
              srv logs clear [--site <slug>] [--yes]
              srv audit [--days 7] [--limit 100]

            Domains
              srv domain list
              srv domain check <name>
              srv domain add <name> [--dns cloudflare] [--site <slug>]
              srv domain dns <name>
              srv domain point <name> --address <ip> [--name @ --name www]
              srv domain forget <name>
              srv provider list
              srv provider set <provider> --key <k> --value <v>

            Certificates
              srv cert list
              srv cert revoke <id> [--reason key-compromise|superseded|
                                             cessation-of-operation|privilege-withdrawn]

            Tokens
              srv token list
              srv token roles
              srv token create <name> --role <roleId> [--site <slug>] [--agent] [--days <n>]
              srv token revoke <id>

            Environment
              SRV_SERVER, SRV_TOKEN override the saved login.
            """);
        return 0;
    }

    /// <summary>
    /// A null reason ends the sentence with a period. A reason r gives ": r" with no period after
    /// it.
    /// </summary>
    private static string Suffix(string? reason) => reason is null ? "." : ": " + reason;
}
