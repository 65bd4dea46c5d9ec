using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Torravio.Stubs.Servers;

namespace Torravio.Tests;

/// <summary>The stand-in servers of stubs/Servers, started once for the whole test run on a free port.</summary>
public static class StubServer
{
    private static readonly Lazy<string[]> Started = new(() =>
    {
        var app = StubServers.Create(["--urls", "http://127.0.0.1:0;https://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.ToArray();
    });

    public static string Url => Started.Value.First(a => a.StartsWith("http:")) + "/";

    /// <summary>The https address (the product feed's), whose certificate the run trusts through SSL_CERT_DIR.</summary>
    public static string HttpsUrl => Started.Value.First(a => a.StartsWith("https:")) + "/";

    /// <summary>The first requests wait for the server's start and JIT: give renders more than bUnit's one second.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void LongerWaits() => Bunit.BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
}
