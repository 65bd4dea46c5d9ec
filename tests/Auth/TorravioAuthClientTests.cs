using Microsoft.Extensions.DependencyInjection;
using Torravio.Auth.Components;
using Torravio.Auth.Components.Api;
using Xunit;

namespace Torravio.Tests.Auth;

public class TorravioAuthClientTests
{
    private readonly TorravioAuthClient _client = new ServiceCollection()
        .AddTorravioAuthComponents(o => o.BaseUrl = StubServer.Url)
        .BuildServiceProvider()
        .GetRequiredService<TorravioAuthClient>();

    private async Task<string> DatabaseTokenAsync(string email, string password)
    {
        var login = (await _client.AuthenticateAsync(email, password)).Value!;
        var loginToken = login.MfaRequired
            ? (await _client.VerifyMfaAsync(login.MfaChallengeId!, "123456")).Value!.AccessToken
            : login.AccessToken;
        // The login token is exchanged for a token of database "firma". Kiosk, step-up, heartbeat
        // and end-session calls are made with this token.
        var token = await _client.AuthorizeAsync(loginToken, "firma");
        return token.Value!.AccessToken;
    }

    [Fact]
    public async Task AuthorizeWithPinChecksThePin()
    {
        var login = (await _client.AuthenticateAsync("jana@torravio.test", "Jana-123")).Value!.AccessToken;

        // A wrong PIN returns the server's error, not a token. The right PIN authorizes "firma". A
        // database the user lacks ("archiv") is refused by plain AuthorizeAsync too.
        Assert.Equal("Nesprávný PIN.", (await _client.AuthorizeWithPinAsync(login, "firma", "0000")).Error);
        var ok = await _client.AuthorizeWithPinAsync(login, "firma", "4321");
        Assert.Equal("firma", ok.Value!.Database);
        Assert.Equal("Databáze archiv není dostupná.", (await _client.AuthorizeAsync(login, "archiv")).Error);
    }

    [Fact]
    public async Task ServerThatDoesNotAnswerInTimeIsUnreachable()
    {
        // Port 0 lets the system choose a free port. The listener accepts connections but never
        // reads or answers, so only the 300 ms HttpClient timeout ends the request, and the client
        // must report that as an unreachable server.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        var address = $"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/";
        var client = new TorravioAuthClient(new HttpClient { BaseAddress = new Uri(address), Timeout = TimeSpan.FromMilliseconds(300) });

        var result = await client.AuthenticateAsync("jana@torravio.test", "Jana-123");

        Assert.StartsWith($"Server {address} není dostupný", result.Error);
        silent.Stop();
    }

    [Fact]
    public async Task AttendanceKioskNeedsADatabaseToken()
    {
        var token = await DatabaseTokenAsync("jana@torravio.test", "Jana-123");

        var kiosk = await _client.IssueAttendanceKioskAsync(token, "kiosk-1", "Vrátnice č.1");
        Assert.True(kiosk.Success);
        // The kiosk gets a token of its own, distinct from the database token it was issued with.
        // An invalid token gives a failed result, not an exception.
        Assert.NotEqual(token, kiosk.Value!.AccessToken);
        Assert.False((await _client.IssueAttendanceKioskAsync("neplatny", "kiosk-1", "x")).Success);
    }

    [Fact]
    public async Task StepUpAsksForTheCodeWhenTheUserHasMfa()
    {
        var token = await DatabaseTokenAsync("marie@torravio.test", "Marie-123");

        // The password is checked first. For an account with MFA, the correct password gives a
        // challenge instead of a token, and only the code "123456" completes it.
        Assert.Equal("Nesprávné heslo.", (await _client.StepUpAsync(token, "x")).Error);
        var step = await _client.StepUpAsync(token, "Marie-123");
        Assert.True(step.Value!.MfaRequired);
        Assert.Equal("Neplatný ověřovací kód.", (await _client.VerifyStepUpAsync(token, step.Value.MfaChallengeId!, "1")).Error);
        var verified = await _client.VerifyStepUpAsync(token, step.Value.MfaChallengeId!, "123456");
        Assert.False(string.IsNullOrEmpty(verified.Value!.AccessToken));
    }

    [Fact]
    public async Task CodeExchangeChecksTheVerifier()
    {
        const string redirect = "http://127.0.0.1/callback";

        // A wrong verifier is refused without using up the code, since the next call with the same
        // code succeeds.
        Assert.Equal("Ověřovač kódu nesouhlasí.",
            (await _client.ExchangeCodeAsync("dochazka", "kod-kiosk-1", "jiny-overovac", redirect)).Error);
        var token = await _client.ExchangeCodeAsync("dochazka", "kod-kiosk-1", "kiosk-verifier-0123456789", redirect);
        Assert.Equal("firma", token.Value!.Database);
    }

    [Fact]
    public async Task HeartbeatKeepsTheSessionUntilItEnds()
    {
        var token = await DatabaseTokenAsync("jana@torravio.test", "Jana-123");

        // The comparison assumes ExpiresAt is in UTC. After EndSessionAsync, the same token no
        // longer keeps a session.
        Assert.True((await _client.HeartbeatAsync(token)).Value!.ExpiresAt > DateTime.UtcNow);
        Assert.True((await _client.EndSessionAsync(token)).Value!.Ended);
        Assert.Equal("Session neexistuje nebo vypršela.", (await _client.HeartbeatAsync(token)).Error);
    }

    [Fact]
    public async Task UnreachableServerNamesItsAddress()
    {
        // Nothing normally listens on port 1, so the connection is refused at once and no timeout
        // is needed.
        var client = new TorravioAuthClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });

        var result = await client.HeartbeatAsync("x");

        Assert.StartsWith("Server http://127.0.0.1:1/ není dostupný", result.Error);
    }
}
