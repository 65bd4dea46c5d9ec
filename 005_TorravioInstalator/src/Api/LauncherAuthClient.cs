/*
 * Client for the sign-in service used by the launcher. Each request method maps to one route and
 * goes through SendAsync or DownloadToFileAsync. Both build the message with Request, turn a
 * failed status into TorravioAuthException via EnsureSuccessAsync, and then read the JSON answer
 * or stream the body to a file. TryGetModeAsync and EndSessionAsync log and swallow failures,
 * while the other methods pass them to the caller. The factory keeps one client, with its own
 * HttpClient, per resolved base address.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Torravio.Auth.Components.Api;
using Torravio.Instalator.Dto;

namespace Torravio.Instalator.Api;

/// <summary>A failed answer of TORRAVIO Auth; ServerError is the server's own text, if it sent one.</summary>
public sealed class TorravioAuthException : Exception
{
    /// <summary>
    /// Without server text, the message falls back to the status, for example "HTTP 404
    /// (NotFound)".
    /// </summary>
    public TorravioAuthException(HttpStatusCode statusCode, string? serverError)
        : base(serverError ?? $"HTTP {(int)statusCode} ({statusCode})")
    {
        StatusCode = statusCode;
        ServerError = serverError;
    }

    public HttpStatusCode StatusCode { get; }
    public string? ServerError { get; }
}

/// <summary>
/// The launcher's routes of TORRAVIO Auth, the server that TorravioLogin signs in against: sign-in
/// mode of a database, legacy sign-in, build manifest and artifacts, launcher self-update.
/// </summary>
public sealed class LauncherAuthClient
{
    /// <summary>The service's address when the profile has no AuthUrl of its own.</summary>
    public const string DefaultBaseUrl = "https://auth.example";

    private readonly HttpClient _http;

    public LauncherAuthClient(HttpClient http) => _http = http;

    /// <summary>
    /// A null or blank address gives the default. Otherwise surrounding spaces and trailing slashes
    /// are removed, so "host/api//" becomes "host/api". The factory adds one slash back so that
    /// relative routes append under the path instead of replacing its last segment.
    /// </summary>
    public static string ResolveBaseUrl(string authUrl = null) =>
        string.IsNullOrWhiteSpace(authUrl) ? DefaultBaseUrl : authUrl.Trim().TrimEnd('/');

    /// <summary>
    /// Sent as the JSON body. Password is null for legacy-login-as, which authenticates with the
    /// admin token instead.
    /// </summary>
    private sealed record LegacyLoginRequest(string Database, string Login, string? Password);

    /// <summary>Null when the service can't answer.</summary>
    public async Task<LauncherModeDto?> TryGetModeAsync(string database)
    {
        try
        {
            // A null database is sent as an empty, escaped query value.
            return await SendAsync<LauncherModeDto>(HttpMethod.Get, "api/v1/launcher/mode?database=" + Uri.EscapeDataString(database ?? ""), null, null, default);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            return null;
        }
    }

    public Task<LauncherLegacyLoginDto> LegacyLoginAsync(string database, string login, string password) =>
        SendAsync<LauncherLegacyLoginDto>(HttpMethod.Post, "api/v1/launcher/legacy-login",
            new LegacyLoginRequest(database, login, password), null, default);

    /// <summary>
    /// Signs in as another login without a password: the admin token goes in the bearer header.
    /// </summary>
    public Task<LauncherLegacyLoginDto> LegacyLoginAsAsync(string database, string login, string adminToken) =>
        SendAsync<LauncherLegacyLoginDto>(HttpMethod.Post, "api/v1/launcher/legacy-login-as",
            new LegacyLoginRequest(database, login, null), adminToken, default);

    /// <summary>Ends the session of the token; a failure is only logged, since callers end tokens in finally blocks.</summary>
    public async Task EndSessionAsync(string token)
    {
        try
        {
            // The answer is read and then discarded. A 204 answer returns without reading the
            // body.
            await SendAsync<SessionEndResponse>(HttpMethod.Post, "api/v1/session/end", null, token, default);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }
    }

    /// <summary>
    /// A 204 answer yields null here, because SendAsync returns default for NoContent.
    /// </summary>
    public Task<LauncherSelfUpdateDto?> GetSelfUpdateAsync(CancellationToken cancellationToken = default) =>
        SendAsync<LauncherSelfUpdateDto?>(HttpMethod.Get, "api/v1/launcher/self-update", null, null, cancellationToken);

    /// <summary>
    /// This route sends no token, has no cancellation, and reports progress through the callback.
    /// </summary>
    public Task DownloadSelfUpdateToFileAsync(string path, Action<long, long?> progress) =>
        DownloadToFileAsync("api/v1/launcher/self-update/download", null, path, progress, default);

    public Task<LauncherManifestDto> GetManifestAsync(string token, CancellationToken cancellationToken = default) =>
        SendAsync<LauncherManifestDto>(HttpMethod.Get, "api/v1/launcher/manifest", null, token, cancellationToken);

    public Task DownloadArtifactToFileAsync(string token, string artifactId, string path, CancellationToken cancellationToken = default) =>
        DownloadToFileAsync("api/v1/launcher/artifacts/" + Uri.EscapeDataString(artifactId), token, path, null, cancellationToken);

    /// <summary>
    /// The url is relative and resolves against the HttpClient's BaseAddress. A JSON body and a
    /// bearer header are added only when they are given.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string url, object? body, string? token)
    {
        var request = new HttpRequestMessage(method, url);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// On failure, tries to read the Error field of a JSON body. A body that cannot be parsed is
    /// ignored, and blank text counts as none, so the exception message falls back to the status
    /// code.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        string? serverError = null;
        try
        {
            serverError = (await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken))?.Error;
        }
        catch
        {
            // tělo není ErrorResponse JSON
        }
        throw new TorravioAuthException(response.StatusCode, string.IsNullOrWhiteSpace(serverError) ? null : serverError);
    }

    /// <summary>
    /// Disposes both the request and the response after use. A 204 returns default without reading
    /// the body, and any other success is deserialized as T.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? body, string? token, CancellationToken cancellationToken)
    {
        using var request = Request(method, url, body, token);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return default!;
        return (await response.Content.ReadFromJsonAsync<T>(cancellationToken))!;
    }

    private async Task DownloadToFileAsync(string url, string? token, string path, Action<long, long?>? progress, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, url, null, token);
        // ResponseHeadersRead hands the response back once the headers arrive, so the body is
        // streamed into the file rather than buffered whole in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        // GetFullPath makes sure a bare file name still has a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // This is null when the server sends no Content-Length. Progress then receives null as the
        // total.
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create overwrites an existing file at the path.
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long downloaded = 0;
        int read;
        // Each read copies up to 81920 bytes. For a 200000-byte file, progress sees 81920, 163840
        // and then 200000.
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            downloaded += read;
            progress?.Invoke(downloaded, total);
        }
    }
}

/// <summary>One client per resolved TORRAVIO Auth address, shared by the shell, the login panel and the runner.</summary>
public sealed class LauncherAuthClientFactory
{
    /// <summary>
    /// The key is the resolved address, so "host" and "host/" share one client.
    /// </summary>
    private readonly ConcurrentDictionary<string, LauncherAuthClient> _clients = new();

    public LauncherAuthClient Get(string authUrl = null) =>
        _clients.GetOrAdd(LauncherAuthClient.ResolveBaseUrl(authUrl), url => new LauncherAuthClient(new HttpClient
        {
            BaseAddress = new Uri(url + "/"),
            Timeout = TimeSpan.FromMinutes(10),
        }));
}
