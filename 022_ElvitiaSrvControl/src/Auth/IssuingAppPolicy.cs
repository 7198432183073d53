using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Auth;

/// <summary>
/// Decides whether an Orc sign-in counts for this control plane by the app it was issued for.
/// With enforcement off (the default) every identity is allowed and a foreign one is only logged.
/// With it on, a key issued for another app is refused, and one with no reported issuing app is
/// accepted only when this control plane signed that user in itself (the ledger of own sign-ins).
/// </summary>
public sealed class IssuingAppPolicy
{
    /// <summary>How long an own sign-in vouches for a key whose issuing app Orc does not report.</summary>
    public static readonly TimeSpan OwnSignInWindow = TimeSpan.FromDays(30);

    private readonly string _appId;
    private readonly bool _enforceAllowList;
    private readonly ConcurrentDictionary<string, DateTimeOffset>? _ledger;
    private readonly TimeProvider _clock;
    private readonly bool _logOnly;
    private readonly ILogger? _logger;

    public IssuingAppPolicy(string appId, bool enforceAllowList,
        ConcurrentDictionary<string, DateTimeOffset>? ledger, TimeProvider clock, bool logOnly,
        ILogger? logger = null)
    {
        _appId = appId;
        _enforceAllowList = enforceAllowList;
        _ledger = ledger;
        _clock = clock;
        _logOnly = logOnly;
        _logger = logger;
    }

    /// <summary>Enforces when a real app id is configured and <see cref="ControlOptions.EnforceIssuingApp"/> is on.</summary>
    public static IssuingAppPolicy FromOptions(ControlOptions options, ILogger<IssuingAppPolicy> logger, TimeProvider clock)
    {
        var configured = !string.IsNullOrWhiteSpace(options.FenvinorAppId);
        return new IssuingAppPolicy(configured ? options.FenvinorAppId!.Trim() : "YOUR_ISSUING_APP_ID",
            enforceAllowList: configured && options.EnforceIssuingApp,
            ledger: new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.Ordinal),
            clock, logOnly: configured && !options.EnforceIssuingApp, logger);
    }

    public static bool IsAllowed(IssuingAppDecision decision) =>
        decision is IssuingAppDecision.Allowed or IssuingAppDecision.AllowedLogOnly;

    /// <summary>A refusal for another app is settled; an unattributed or unreported one may be repaired at Orc.</summary>
    public static bool IsCacheableRejection(IssuingAppDecision decision) =>
        decision == IssuingAppDecision.RejectedOtherApp;

    public static string SignInMessage(IssuingAppDecision decision) => decision switch
    {
        IssuingAppDecision.RejectedOtherApp => "This sign-in was issued for another app. Sign in through this control plane.",
        IssuingAppDecision.RejectedUnattributed => "This sign-in is not attributed to any app. Try signing in again.",
        IssuingAppDecision.RejectedUnreported => "The sign-in service did not report which app issued this sign-in. Try again shortly.",
        _ => "Signed in.",
    };

    /// <param name="reportsIssuer">The identity comes from a fresh lookup, so its issuing-app fields are current.</param>
    /// <param name="newSignIn">The identity is being signed in through this control plane right now.</param>
    public IssuingAppDecision Evaluate(OrcIdentity identity, bool reportsIssuer = false, bool newSignIn = false)
    {
        var decision = Decide(identity, reportsIssuer, newSignIn);
        if (decision == IssuingAppDecision.Allowed || _enforceAllowList) return decision;
        if (_logOnly)
        {
            _logger?.LogInformation("Sign-in of {User} would be refused ({Decision}); allowed because the issuing-app check only logs.",
                identity.UserId, decision);
            return IssuingAppDecision.AllowedLogOnly;
        }
        return IssuingAppDecision.Allowed;
    }

    private IssuingAppDecision Decide(OrcIdentity identity, bool reportsIssuer, bool newSignIn)
    {
        if (string.Equals(identity.IssuingAppId, _appId, StringComparison.Ordinal)) return IssuingAppDecision.Allowed;
        if (!string.IsNullOrWhiteSpace(identity.IssuingAppId)) return IssuingAppDecision.RejectedOtherApp;
        if (newSignIn || SignedInHere(identity.UserId)) return IssuingAppDecision.Allowed;
        return identity.IssuingAppReported || !reportsIssuer
            ? IssuingAppDecision.RejectedUnattributed
            : IssuingAppDecision.RejectedUnreported;
    }

    private bool SignedInHere(string userId) =>
        _ledger is not null && _ledger.TryGetValue(userId, out var at) && _clock.GetUtcNow() - at < OwnSignInWindow;

    /// <summary>Records a sign-in made through this control plane, and warns when Orc attributes it to another app id.</summary>
    public void CheckOwnSignIn(OrcIdentity identity)
    {
        _ledger?.AddOrUpdate(identity.UserId, _clock.GetUtcNow(), (_, _) => _clock.GetUtcNow());
        if (identity.IssuingAppReported && !string.IsNullOrWhiteSpace(identity.IssuingAppId)
            && !string.Equals(identity.IssuingAppId, _appId, StringComparison.Ordinal))
        {
            _logger?.LogWarning("A sign-in through this control plane was issued for app {Reported}, but the configured app id is {Configured}. Check Control:FenvinorAppId.",
                identity.IssuingAppId, _appId);
        }
    }

    public static void LogStartup(ControlOptions options, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(options.FenvinorAppId))
            logger.LogInformation("No app id configured (Control:FenvinorAppId); the issuing-app check is off.");
        else
            logger.LogInformation("Sign-ins are checked against app {AppId} ({Mode}).", options.FenvinorAppId,
                options.EnforceIssuingApp ? "enforced" : "logged only");
    }

    /// <summary>Warns when an app secret is read from a settings file rather than the environment or a secret store.</summary>
    public static void WarnIfSecretInSettingsFile(IConfiguration configuration, ILogger logger)
    {
        if (configuration is not IConfigurationRoot root) return;
        foreach (var provider in root.Providers.OfType<Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider>())
        {
            foreach (var key in new[] { "Control:FenvinorAppSecret", "Elvitia:SecretKey" })
            {
                if (provider.TryGet(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    logger.LogWarning("{Key} is set in {File}. Keep secrets out of settings files; use the environment instead.",
                        key, provider.Source.Path);
            }
        }
    }

    /// <summary>Warns when the app secret and the SDK secret key are both set and differ.</summary>
    public static void WarnIfSecretSourcesDiffer(IConfiguration configuration, ControlOptions options, ILogger logger)
    {
        var sdk = configuration["Elvitia:SecretKey"];
        if (!string.IsNullOrWhiteSpace(options.FenvinorAppSecret) && !string.IsNullOrWhiteSpace(sdk)
            && !string.Equals(options.FenvinorAppSecret.Trim(), sdk.Trim(), StringComparison.Ordinal))
        {
            logger.LogWarning("Control:FenvinorAppSecret and Elvitia:SecretKey differ; sign-in code validation uses Control:FenvinorAppSecret.");
        }
    }
}
