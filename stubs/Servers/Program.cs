// Stand-in servers for the services that can't be had here (TORRAVIO Auth and the others named in the README).
// One ASP.NET Core app, one file per service, each over its own data file in data/; it listens on 127.0.0.1 only.
using Torravio.Stubs.Servers;

StubServers.Create(args).Run();

namespace Torravio.Stubs.Servers
{
    public static class StubServers
    {
        /// <summary>Default address; --urls overrides it, tests pass http://127.0.0.1:0.</summary>
        public const string DefaultUrls = "http://127.0.0.1:5080";

        public static WebApplication Create(string[] args, string? dataDir = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls(DefaultUrls);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            dataDir ??= Path.Combine(AppContext.BaseDirectory, "data");
            AuthService.Map(app, dataDir);
            LauncherRoutes.Map(app, dataDir);
            UpdateService.Map(app, dataDir);
            InventoryService.Map(app, dataDir);
            return app;
        }
    }
}
