namespace Torravio.Auth.Components;

/// <summary>
/// State carried from the credential step (and optional MFA) to database selection.
/// </summary>
public sealed record TorravioLoginContinuation(
    string Email,
    string AccessToken,
    string MfaChallengeId,
    bool MfaRequired,
    bool PasswordWasAutofilled = false,
    bool AdminMode = false);
