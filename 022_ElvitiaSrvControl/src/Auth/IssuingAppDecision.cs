namespace Elvitia.Srv.Control.Auth;

/// <summary>Why a login was or was not attributed to an installed app.</summary>
public enum IssuingAppDecision
{
    /// <summary>Nothing to enforce.</summary>
    Allowed,
    /// <summary>Allowed, but only logged.</summary>
    AllowedLogOnly,
    /// <summary>Attributed to an installation of another app.</summary>
    RejectedOtherApp,
    /// <summary>Nothing attributes the login to an installed app.</summary>
    RejectedUnattributed,
    /// <summary>The attribution could not be confirmed from reported records.</summary>
    RejectedUnreported,
}
