// Stand-in for the sign-in service TORRAVIO Auth: answers every route that TorravioAuthClient calls,
// from the users in data/auth-users.json. Tokens live in memory until the process ends.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torravio.Stubs.Servers;

public sealed record AuthDatabase(string Name, bool OnPlanet, int SlotNumber, bool UpdatingNow, bool IsOpenable, DateTime? LastLoginAt);
public sealed record AuthUser(string Email, string Password, string? MfaCode, bool Admin, string? Pin, List<AuthDatabase> Databases);
/// <summary>An authorization code issued earlier for a client; CodeChallenge is the base64url SHA-256 of the verifier.</summary>
public sealed record AuthCode(string Code, string ClientId, string CodeChallenge, string RedirectUri, string Email, string Database);
public sealed record AuthData(List<AuthUser> Users, List<AuthCode> Codes);

/// <summary>An issued token: a login token has no Database, a database token has one.</summary>
public sealed record AuthToken(string Email, string? Database, DateTime ExpiresAt);

public static class AuthService
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private sealed record Challenge(string Email, string Code, string? TargetEmail, string? Database);

    private sealed record Credentials(string Email, string Password);
    private sealed record CredentialsAs(string AdminEmail, string AdminPassword, string TargetEmail);
    private sealed record MfaCode(string ChallengeId, string Code, string? TargetEmail);
    private sealed record Authorize(string Database, string? Pin);
    private sealed record Kiosk(string DeviceId, string DeviceName);
    private sealed record StepUp(string Password);
    private sealed record CodeExchange(string ClientId, string Code, string CodeVerifier, string RedirectUri);

    public static readonly ConcurrentDictionary<string, AuthToken> Tokens = new();
    private static readonly ConcurrentDictionary<string, Challenge> Challenges = new();

    public static AuthData Data { get; private set; } = new(new(), new());

    public static AuthUser? FindUser(string? email) =>
        Data.Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);

    public static string Issue(string email, string? database)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        Tokens[token] = new AuthToken(email, database, DateTime.UtcNow + TokenLifetime);
        return token;
    }

    private static object TokenAnswer(string token) =>
        new { accessToken = token, jti = token[..12], expiresAt = Tokens[token].ExpiresAt, database = Tokens[token].Database };

    /// <summary>The valid token of the Bearer header, or null.</summary>
    public static (string Token, AuthToken Info)? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        var token = header["Bearer ".Length..];
        return Tokens.TryGetValue(token, out var info) && info.ExpiresAt > DateTime.UtcNow ? (token, info) : null;
    }

    private static object MfaOrToken(AuthUser user, string email, string? targetEmail, string? database)
    {
        if (user.MfaCode is null)
        {
            var token = Issue(email, database);
            return new { accessToken = token, jti = token[..12], expiresAt = Tokens[token].ExpiresAt, mfaRequired = false };
        }
        var id = Guid.NewGuid().ToString("N");
        Challenges[id] = new Challenge(email, user.MfaCode, targetEmail, database);
        return new { accessToken = "", jti = "", expiresAt = (DateTime?)null, mfaRequired = true, mfaChallengeId = id };
    }

    private static Challenge? TakeChallenge(MfaCode body, string? targetEmail)
    {
        if (!Challenges.TryGetValue(body.ChallengeId ?? "", out var challenge)
            || challenge.Code != body.Code?.Replace(" ", "")
            || !string.Equals(challenge.TargetEmail, targetEmail, StringComparison.OrdinalIgnoreCase))
            return null;
        Challenges.TryRemove(body.ChallengeId!, out _);
        return challenge;
    }

    public static void Map(WebApplication app, string dataDir)
    {
        Data = JsonSerializer.Deserialize<AuthData>(File.ReadAllText(Path.Combine(dataDir, "auth-users.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        app.MapPost("api/v1/auth/authenticate", (Credentials body) =>
        {
            var user = FindUser(body.Email);
            return user is null || user.Password != body.Password
                ? Error(401, "Nesprávný e-mail nebo heslo.")
                : Results.Ok(MfaOrToken(user, user.Email, null, null));
        });

        app.MapPost("api/v1/auth/mfa/verify", (MfaCode body) =>
            TakeChallenge(body, null) is { } c ? Results.Ok(TokenAnswer(Issue(c.Email, null))) : Error(401, "Neplatný ověřovací kód."));

        app.MapPost("api/v1/auth/authenticate-as", (CredentialsAs body) =>
        {
            var admin = FindUser(body.AdminEmail);
            if (admin is null || admin.Password != body.AdminPassword)
                return Error(401, "Nesprávný e-mail nebo heslo správce.");
            if (!admin.Admin)
                return Error(403, "Účet nemá přístup správce.");
            var target = FindUser(body.TargetEmail);
            return target is null
                ? Error(400, "Uživatel neexistuje.")
                : Results.Ok(MfaOrToken(admin, target.Email, target.Email, null));
        });

        app.MapPost("api/v1/auth/authenticate-as/mfa", (MfaCode body) =>
            TakeChallenge(body, body.TargetEmail?.Trim()) is { } c
                ? Results.Ok(TokenAnswer(Issue(c.Email, null)))
                : Error(401, "Neplatný ověřovací kód."));

        app.MapGet("api/v1/auth/databases", (HttpRequest request) =>
            Bearer(request) is { Info.Database: null } login
                ? Results.Ok(FindUser(login.Info.Email)!.Databases)
                : Error(401, "Neplatný přihlašovací token."));

        app.MapPost("api/v1/auth/authorize", (HttpRequest request, Authorize body) =>
        {
            if (Bearer(request) is not { Info.Database: null } login)
                return Error(401, "Neplatný přihlašovací token.");
            var user = FindUser(login.Info.Email)!;
            var database = user.Databases.FirstOrDefault(d => d.Name == body.Database);
            if (database is null || !database.IsOpenable)
                return Error(403, $"Databáze {body.Database} není dostupná.");
            if (body.Pin is not null && body.Pin != user.Pin)
                return Error(401, "Nesprávný PIN.");
            return Results.Ok(TokenAnswer(Issue(user.Email, database.Name)));
        });

        app.MapPost("api/v1/auth/attendance-kiosk", (HttpRequest request, Kiosk body) =>
        {
            if (Bearer(request) is not { Info.Database: not null } session)
                return Error(401, "Neplatný databázový token.");
            return string.IsNullOrWhiteSpace(body.DeviceId)
                ? Error(400, "Chybí identifikace zařízení.")
                : Results.Ok(TokenAnswer(Issue(session.Info.Email, session.Info.Database)));
        });

        app.MapPost("api/v1/auth/step-up", (HttpRequest request, StepUp body) =>
        {
            if (Bearer(request) is not { Info.Database: not null } session)
                return Error(401, "Neplatný databázový token.");
            var user = FindUser(session.Info.Email)!;
            return user.Password != body.Password
                ? Error(401, "Nesprávné heslo.")
                : Results.Ok(MfaOrToken(user, user.Email, null, session.Info.Database));
        });

        app.MapPost("api/v1/auth/step-up/verify", (HttpRequest request, MfaCode body) =>
        {
            if (Bearer(request) is not { Info.Database: not null })
                return Error(401, "Neplatný databázový token.");
            if (TakeChallenge(body, null) is not { } c)
                return Error(401, "Neplatný ověřovací kód.");
            var token = Issue(c.Email, c.Database);
            return Results.Ok(new { accessToken = token, expiresAt = Tokens[token].ExpiresAt, mfaRequired = false });
        });

        app.MapPost("connect/token", (CodeExchange body) =>
        {
            // Codes come only from the data file and none is removed after a successful exchange,
            // so the same code can be exchanged for a new token any number of times, whereas the
            // OAuth 2.0 authorization-code grant that this route imitates lets a code be used only
            // once.
            var code = Data.Codes.FirstOrDefault(c => c.Code == body.Code && c.ClientId == body.ClientId);
            if (code is null || code.RedirectUri != body.RedirectUri)
                return Error(400, "Neplatný autorizační kód.");
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(body.CodeVerifier ?? "")))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return challenge != code.CodeChallenge
                ? Error(400, "Ověřovač kódu nesouhlasí.")
                : Results.Ok(TokenAnswer(Issue(code.Email, code.Database)));
        });

        app.MapPost("api/v1/session/heartbeat", (HttpRequest request) =>
        {
            if (Bearer(request) is not { Info.Database: not null } session)
                return Error(401, "Session neexistuje nebo vypršela.");
            var renewed = session.Info with { ExpiresAt = DateTime.UtcNow + TokenLifetime };
            Tokens[session.Token] = renewed;
            return Results.Ok(new { expiresAt = renewed.ExpiresAt });
        });

        app.MapPost("api/v1/session/end", (HttpRequest request) =>
            Bearer(request) is { } session && Tokens.TryRemove(session.Token, out _)
                ? Results.Ok(new { ended = true })
                : Error(401, "Session neexistuje nebo vypršela."));
    }
}
