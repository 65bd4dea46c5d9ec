namespace Torravio.Auth.Components;

/// <summary>
/// Result of a successful login into a selected database.
/// </summary>
public sealed record TorravioLoginResult(
    string Email,
    string Database,
    string AccessToken,
    string Jti,
    DateTime ExpiresAt,
    bool UseLocalhost = false,
    bool UpdateDataSchema = false);
