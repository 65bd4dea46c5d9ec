namespace Torravio.Auth.Components.Api;

/// <summary>
/// Pin defaults to null when omitted.
/// </summary>
public sealed record AuthorizeRequest(string Database, string? Pin = null);
public sealed record AttendanceKioskRequest(string DeviceId, string DeviceName);
public sealed record StepUpRequest(string Password);
public sealed record StepUpVerifyRequest(string ChallengeId, string Code);
/// <summary>
/// CodeVerifier and RedirectUri pair with the earlier authorize step, PKCE-style.
/// </summary>
public sealed record CodeExchangeRequest(string ClientId, string Code, string CodeVerifier, string RedirectUri);
public sealed record TokenResponse(string AccessToken, string Jti, DateTime ExpiresAt, string? Database = null);
/// <summary>
/// AccessToken is non-nullable yet ExpiresAt is nullable; when MfaRequired is true, MfaChallengeId
/// feeds StepUpVerifyRequest.ChallengeId.
/// </summary>
public sealed record StepUpResponse(string AccessToken, DateTime? ExpiresAt, bool MfaRequired, string? MfaChallengeId = null);
public sealed record AuthenticateResponse(string AccessToken, string Jti, DateTime? ExpiresAt, bool MfaRequired, string? MfaChallengeId = null);
