namespace Torravio.Auth.Components;

/// <summary>
/// Settings read when the typed sign-in client is configured.
/// </summary>
public sealed class TorravioAuthClientOptions
{
    /// <summary>
    /// Development default; hosts should override it through the configure callback in
    /// AddTorravioAuthComponents.
    /// </summary>
    public string BaseUrl { get; set; } = "https://localhost:7081";
}
