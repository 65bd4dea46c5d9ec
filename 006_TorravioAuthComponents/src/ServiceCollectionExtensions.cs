/*
 * Registers the login client: the configure callback runs once, right away, on a new options
 * object, which is then stored as a singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using Torravio.Auth.Components.Api;

namespace Torravio.Auth.Components;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTorravioAuthComponents(
        this IServiceCollection services,
        Action<TorravioAuthClientOptions>? configure = null)
    {
        var options = new TorravioAuthClientOptions();
        configure?.Invoke(options);

        services.AddSingleton(options);
        services.AddHttpClient<TorravioAuthClient>((sp, http) =>
        {
            var opts = sp.GetRequiredService<TorravioAuthClientOptions>();
            http.BaseAddress = new Uri(opts.BaseUrl.TrimEnd('/') + "/");
        });

        return services;
    }
}
