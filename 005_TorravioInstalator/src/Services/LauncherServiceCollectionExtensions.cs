/*
 * Registers the launcher's services as singletons, so every component shares one LauncherState,
 * profile store, auth client factory and runner; the given host instance is registered as
 * ILauncherHost.
 */
using Microsoft.Extensions.DependencyInjection;
using Torravio.Instalator.Api;

namespace Torravio.Instalator.Services;

public static class LauncherServiceCollectionExtensions
{
    /// <summary>Everything the launcher's components inject; the TorravioLogin services come from AddTorravioAuthComponents.</summary>
    public static IServiceCollection AddLauncherServices(this IServiceCollection services, ILauncherHost host)
    {
        services.AddSingleton(host);
        services.AddSingleton<LauncherState>();
        services.AddSingleton<LauncherAuthClientFactory>();
        services.AddSingleton<ILauncherProfileStore, LauncherProfileStore>();
        services.AddSingleton<LauncherRunner>();
        return services;
    }
}
