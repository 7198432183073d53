namespace Brabevex.Engine.Reason.Tools;

/// <summary>
/// The structured VERDICT of an account VERIFY call.
/// </summary>
/// <param name="Ok">Whether the presented token was verified.</param>
/// <param name="Message">A short message describing the verdict.</param>
/// <param name="AccountId">The account id the token resolved to, or <see langword="null"/> on a decline.</param>
public sealed record AccountAuthVerifyResult(bool Ok, string Message, string AccountId = null);

/// <summary>
/// The structured VERDICT of an account START call.
/// </summary>
/// <param name="Ok">Whether a token was issued.</param>
/// <param name="Message">The issued token, or the reason on a denial.</param>
public sealed record AccountAuthStartResult(bool Ok, string Message);
