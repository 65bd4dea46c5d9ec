// Stand-in servers for the services that can't be had here (TORRAVIO Auth and the others named in the README).
// One ASP.NET Core app, one file per service, each over its own data file in data/; it listens on 127.0.0.1 only.
using Torravio.Stubs.Servers;

StubServers.Create(args).Run();

namespace Torravio.Stubs.Servers
{
    public static class StubServers
    {
        /// <summary>Default addresses (https for the product feed); --urls overrides them, tests pass port 0.</summary>
        public const string DefaultUrls = "http://127.0.0.1:5080;https://127.0.0.1:5443";

        public static WebApplication Create(string[] args, string? dataDir = null)
        {
            dataDir ??= Path.Combine(AppContext.BaseDirectory, "data");
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls(DefaultUrls);
            // The certificate of 127.0.0.1 and localhost that a run trusts through SSL_CERT_DIR (data/certs).
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
                https.ServerCertificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(
                    Path.Combine(dataDir, "certs", "feed-localhost.crt"), Path.Combine(dataDir, "feed-localhost.key"))));
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            AuthService.Map(app, dataDir);
            LauncherRoutes.Map(app, dataDir);
            UpdateService.Map(app, dataDir);
            InventoryService.Map(app, dataDir);
            ProductFeedService.Map(app, dataDir);
            return app;
        }
    }
}
