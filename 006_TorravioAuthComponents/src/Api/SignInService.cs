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
/// <summary>
/// One database the user may open; LastLoginAt is in UTC, SlotNumber is the planet slot (0 test, negative dev).
/// </summary>
public sealed record DatabaseResponse(string Name, bool OnPlanet, int SlotNumber, bool UpdatingNow, bool IsOpenable, DateTime? LastLoginAt = null);
public sealed record SessionHeartbeatResponse(DateTime ExpiresAt);
public sealed record SessionEndResponse(bool Ended);
/// <summary>
/// Error body of a failed answer; Error is the text shown to the user.
/// </summary>
public sealed record ErrorResponse(string Error);
