using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Torravio.Auth.Components.Api;

/// <summary>Identita klienta posílaná serveru v hlavičkách <c>X-Client-Id</c>, <c>X-Device-Id</c> a <c>X-Device-Name</c>.</summary>
public sealed record TorravioClientInfo(string Application, string DeviceId, string DeviceName);

/// <summary>Klient serverového API — login, MFA, výběr databáze, autorizace, step-up, výměna kódu, heartbeat/ukončení session.</summary>
public sealed class TorravioAuthClient
{
    private readonly HttpClient _http;

    public TorravioAuthClient(HttpClient http) => _http = http;

    /// <summary>Bázová adresa serveru, na kterou míří tento klient.</summary>
    public Uri? BaseAddress => _http.BaseAddress;

    /// <summary>Identita klienta; je-li nastavená, posílá se v hlavičkách všech požadavků.</summary>
    public TorravioClientInfo? ClientInfo { get; set; }

    /// <summary>1. krok loginu (e-mail + heslo); při požadovaném MFA následuje <see cref="VerifyMfaAsync"/>.</summary>
    public Task<TorravioAuthResult<AuthenticateResponse>> AuthenticateAsync(string email, string password, CancellationToken ct = default) =>
        SendAsync<AuthenticateResponse>(HttpMethod.Post, "api/v1/auth/authenticate",
            new AuthenticateRequest(email, password), bearerToken: null, ct: ct);

    /// <summary>2. krok loginu — ověření MFA kódu k výzvě z <see cref="AuthenticateAsync"/>.</summary>
    public Task<TorravioAuthResult<TokenResponse>> VerifyMfaAsync(string challengeId, string code, CancellationToken ct = default) =>
        SendAsync<TokenResponse>(HttpMethod.Post, "api/v1/auth/mfa/verify",
            new MfaVerifyRequest(challengeId, code), bearerToken: null, ct: ct);

    /// <summary>Administrátorské přihlášení za jiného uživatele (e-mail a heslo administrátora + e-mail cíle); MFA se dokončuje přes <see cref="VerifyMfaAsAsync"/>.</summary>
    public Task<TorravioAuthResult<AuthenticateResponse>> AuthenticateAsAsync(
        string adminEmail,
        string adminPassword,
        string targetEmail,
        CancellationToken ct = default) =>
        SendAsync<AuthenticateResponse>(HttpMethod.Post, "api/v1/auth/authenticate-as",
            new AuthenticateAsRequest(adminEmail, adminPassword, targetEmail), bearerToken: null, ct: ct);

    /// <summary>Dokončení <c>authenticate-as</c> ověřením MFA kódu; <paramref name="targetEmail"/> se posílá znovu.</summary>
    public Task<TorravioAuthResult<TokenResponse>> VerifyMfaAsAsync(
        string challengeId,
        string code,
        string targetEmail,
        CancellationToken ct = default) =>
        SendAsync<TokenResponse>(HttpMethod.Post, "api/v1/auth/authenticate-as/mfa",
            new MfaVerifyAsRequest(challengeId, code, targetEmail), bearerToken: null, ct: ct);

    /// <summary>Seznam databází dostupných uživateli; autorizace přes loginToken (Bearer).</summary>
    public Task<TorravioAuthResult<System.Collections.Generic.List<DatabaseResponse>>> GetDatabasesAsync(
        string loginToken,
        CancellationToken ct = default) =>
        SendAsync<System.Collections.Generic.List<DatabaseResponse>>(HttpMethod.Get, "api/v1/auth/databases",
            body: null, bearerToken: loginToken, ct: ct);

    /// <summary>Výběr databáze bez PINu → databázový pár tokenů.</summary>
    public Task<TorravioAuthResult<TokenResponse>> AuthorizeAsync(
        string loginToken,
        string database,
        CancellationToken ct = default) =>
        SendAsync<TokenResponse>(HttpMethod.Post, "api/v1/auth/authorize",
            new AuthorizeRequest(database, null), loginToken, ct);

    /// <summary>
    /// This uses the same authorize endpoint as AuthorizeAsync, but sends the PIN in place of null.
    /// </summary>
    public Task<TorravioAuthResult<TokenResponse>> AuthorizeWithPinAsync(
        string loginToken,
        string database,
        string pin,
        CancellationToken ct = default) =>
        SendAsync<TokenResponse>(HttpMethod.Post, "api/v1/auth/authorize",
            new AuthorizeRequest(database, pin), loginToken, ct);

    /// <summary>Vydá docházkovou kiosk session pro zařízení na základě databázového tokenu.</summary>
    public Task<TorravioAuthResult<TokenResponse>> IssueAttendanceKioskAsync(
        string databaseToken,
        string deviceId,
        string deviceName,
        CancellationToken ct = default) =>
        SendAsync<TokenResponse>(HttpMethod.Post, "api/v1/auth/attendance-kiosk",
            new AttendanceKioskRequest(deviceId, deviceName), databaseToken, ct);

    /// <summary>
    /// Re-confirmation with the password is sent under the database token; the response type is
    /// shared with VerifyStepUpAsync.
    /// </summary>
    public Task<TorravioAuthResult<StepUpResponse>> StepUpAsync(
        string databaseToken,
        string password,
        CancellationToken ct = default) =>
        SendAsync<StepUpResponse>(HttpMethod.Post, "api/v1/auth/step-up",
            new StepUpRequest(password), databaseToken, ct);

    /// <summary>
    /// This completes step-up with the challenge id returned by StepUpAsync and the entered code.
    /// </summary>
    public Task<TorravioAuthResult<StepUpResponse>> VerifyStepUpAsync(
        string databaseToken,
        string challengeId,
        string code,
        CancellationToken ct = default) =>
        SendAsync<StepUpResponse>(HttpMethod.Post, "api/v1/auth/step-up/verify",
            new StepUpVerifyRequest(challengeId, code), databaseToken, ct);

    /// <summary>
    /// The code exchange is sent without a bearer token and goes to connect/token rather than the
    /// api/v1 paths; the verifier must belong to the same flow as the code.
    /// </summary>
    public Task<TorravioAuthResult<TokenResponse>> ExchangeCodeAsync(
        string clientId,
        string code,
        string codeVerifier,
        string redirectUri,
        CancellationToken ct = default) =>
        SendAsync<TokenResponse>(
            HttpMethod.Post,
            "connect/token",
            new CodeExchangeRequest(clientId, code, codeVerifier, redirectUri),
            bearerToken: null,
            ct: ct);

    /// <summary>
    /// Heartbeat and session end both send no body; the session is identified only by the bearer
    /// database token.
    /// </summary>
    public Task<TorravioAuthResult<SessionHeartbeatResponse>> HeartbeatAsync(
        string databaseToken,
        CancellationToken ct = default) =>
        SendAsync<SessionHeartbeatResponse>(HttpMethod.Post, "api/v1/session/heartbeat",
            body: null, bearerToken: databaseToken, ct: ct);

    public Task<TorravioAuthResult<SessionEndResponse>> EndSessionAsync(
        string databaseToken,
        CancellationToken ct = default) =>
        SendAsync<SessionEndResponse>(HttpMethod.Post, "api/v1/session/end",
            body: null, bearerToken: databaseToken, ct: ct);

    /// <summary>
    /// Every call goes through here. Network and parsing failures become a failed result, while
    /// cancellation is passed on to the caller.
    /// </summary>
    private async Task<TorravioAuthResult<T>> SendAsync<T>(
        HttpMethod method,
        string url,
        object? body,
        string? bearerToken,
        CancellationToken ct)
    {
        // A failed result still carries the message for the user; only the caller's cancellation
        // escapes this method as an exception.
        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (body is not null)
            {
                request.Content = JsonContent.Create(body);
            }
            if (bearerToken is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }

            // ClientInfo is read once into a local, so a change made by another thread during the
            // send does not mix two identities in one request.
            var client = ClientInfo;
            if (client is not null)
            {
                // HTTP hlavičky nepřipouštějí ne-ASCII znaky — hodnoty se převádějí na ASCII.
                if (!string.IsNullOrWhiteSpace(client.Application))
                {
                    // TryAddWithoutValidation is used because the value is already reduced to
                    // printable ASCII; blank values send no header at all.
                    request.Headers.TryAddWithoutValidation("X-Client-Id", ToAsciiHeader(client.Application));
                }
                if (!string.IsNullOrWhiteSpace(client.DeviceId))
                {
                    request.Headers.TryAddWithoutValidation("X-Device-Id", ToAsciiHeader(client.DeviceId));
                }
                if (!string.IsNullOrWhiteSpace(client.DeviceName))
                {
                    request.Headers.TryAddWithoutValidation("X-Device-Name", ToAsciiHeader(client.DeviceName));
                }
            }

            using var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                var value = await response.Content.ReadFromJsonAsync<T>(ct);
                // A success status with a JSON null body counts as a failure, so callers can read
                // Value whenever Success is true.
                return value is null
                    ? TorravioAuthResult<T>.Fail("Server vrátil prázdnou odpověď.")
                    : TorravioAuthResult<T>.Ok(value);
            }

            return TorravioAuthResult<T>.Fail(await ReadErrorAsync(response, ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation is rethrown before the general catch below can turn it
            // into an "unreachable server" message; the client's timeout is such a message.
            throw;
        }
        catch (Exception ex)
        {
            // The base address is included in the message so the user can see which server could
            // not be reached.
            return TorravioAuthResult<T>.Fail($"Server {_http.BaseAddress} není dostupný: {ex.Message}");
        }
    }

    /// <summary>
    /// Each char outside 32–126 becomes '-', so the length stays the same. For example, "Pokladna
    /// č.1" becomes "Pokladna -.1".
    /// </summary>
    private static string ToAsciiHeader(string value)
    {
        // The buffer is on the stack and sized to the input, so very long values use a matching
        // amount of stack.
        Span<char> buffer = stackalloc char[value.Length];
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            buffer[i] = ch is >= ' ' and < (char)127 ? ch : '-';
        }
        return new string(buffer);
    }

    /// <summary>
    /// The server's own error text is preferred; the text by status code is used only when the body
    /// is missing, is not JSON, or has a blank Error.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(ct);
            if (!string.IsNullOrWhiteSpace(error?.Error))
            {
                return error.Error;
            }
        }
        catch
        {
            // tělo není ErrorResponse JSON — použije se text podle stavového kódu
        }

        // Only 401 and 403 get their own text; every other status shows its number, for example
        // "Chyba serveru (500).".
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Neplatné přihlášení nebo vypršelá platnost.",
            HttpStatusCode.Forbidden => "Přístup zamítnut.",
            _ => $"Chyba serveru ({(int)response.StatusCode}).",
        };
    }
}

/// <summary>Výsledek volání serveru: hodnota při úspěchu, jinak text chyby.</summary>
public sealed class TorravioAuthResult<T>
{
    public bool Success { get; }
    public T? Value { get; }

    /// <summary>Lidsky čitelný text chyby (server nedostupný, chyba vrácená serverem, 401/403).</summary>
    public string? Error { get; }

    /// <summary>
    /// The constructor is private, so a result can only be made through Ok or Fail. Success
    /// therefore always matches whether Error is null.
    /// </summary>
    private TorravioAuthResult(bool success, T? value, string? error)
    {
        Success = success;
        Value = value;
        Error = error;
    }

    public static TorravioAuthResult<T> Ok(T value) => new(true, value, null);
    public static TorravioAuthResult<T> Fail(string error) => new(false, default, error);
}

/// <summary>PayLoad 1. kroku loginu (<c>/api/v1/auth/authenticate</c>).</summary>
public sealed record AuthenticateRequest(string Email, string Password);

/// <summary>PayLoad 2. kroku loginu (<c>/api/v1/auth/mfa/verify</c>), odpověď je už sada tokenů.</summary>
public sealed record MfaVerifyRequest(string ChallengeId, string Code);

/// <summary>PayLoad 1. kroku <c>authenticate-as</c> — přihlašovací údaje administrátora a e-mail cílového uživatele.</summary>
public sealed record AuthenticateAsRequest(string AdminEmail, string AdminPassword, string TargetEmail);

/// <summary>PayLoad 2. kroku <c>authenticate-as</c> — MFA kód k výzvě a e-mail cílového uživatele.</summary>
public sealed record MfaVerifyAsRequest(string ChallengeId, string Code, string TargetEmail);
