using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Public projection of the hosted account — the ONLY shape the client ever sees
/// for the signed-in account. It carries an opaque account id (the provider's
/// <c>sub</c>), the paid tier, and the storage cap; it NEVER carries an email,
/// a password or any credential, and it NEVER exposes the token, the AAD, the GSK
/// or the salt.
/// </summary>
/// <param name="AccountId">Opaque provider <c>sub</c> — never an email, never reversible.</param>
/// <param name="Tier">Paid tier: <c>free</c> (5 GB) or <c>pro</c> (25 GB).</param>
/// <param name="StorageCapBytes">The tier's storage cap, published so the client can show usage against it.</param>
/// <param name="IsSignedIn">True when a verified session exists on the hosted server.</param>
/// <param name="CanSyncBrain">True only when the account is signed in AND the transport admitted consent-first brain sync.</param>
/// <param name="IsAdmin">
/// True on the verified <b>admin</b> envelope. Derived client-side from the admin
/// bearer never being null in the backend's bearer store — the backend already
/// discards a bearer that fails verification, so this is trust-on-verification,
/// not an unvalidated client claim. An admin bearer carries the strongest verified
/// local session (the backend has logged them in), so <see cref="IsSignedIn"/> and
/// <see cref="CanSyncBrain"/> are true too.
/// </param>
public sealed record AccountSessionResponse(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("storage_cap_bytes")] long StorageCapBytes,
    [property: JsonPropertyName("is_signed_in")] bool IsSignedIn,
    [property: JsonPropertyName("can_sync_brain")] bool CanSyncBrain,
    [property: JsonPropertyName("is_admin")] bool IsAdmin = false);
