#nullable disable
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torravio.Instalator.Helpers;

/// <summary>
/// One saved sign-in profile. Guid is its identity for default selection and merging.
/// </summary>
public class UserProperties
{
    public UserProperties()
    {
        // The parameterless constructor also runs during deserialization, so a stored Guid
        // overwrites this generated one.
        Guid = Guid.NewGuid();
    }

    /// <summary>
    /// Copies every field including Guid, so the copy is the same profile until its Guid is
    /// reassigned.
    /// </summary>
    public UserProperties(UserProperties user)
    {
        CopyFrom(user);
    }

    public Guid Guid { get; set; }
    public string Name { get; set; }
    public string Database { get; set; } = string.Empty;
    public string Login { get; set; } = string.Empty;
    public string Version { get; set; }
    public bool UseSkype { get; set; }
    public string ProtectedPassword { get; set; }
    /// <summary>
    /// When set, this specific login is performed via the original TorravioAPI
    /// instead of Torravio.Auth.
    /// </summary>
    public bool UseLegacyApi { get; set; }

    /// <summary>
    /// Local development override: path to a local Torravio.exe. When set, the
    /// launcher skips the installation and starts this executable.
    /// </summary>
    public string LocalTorravioPath { get; set; }

    /// <summary>
    /// Local development override: URL of the gRPC server, passed to the
    /// started Torravio.exe as TORRAVIO_GRPC_URL.
    /// </summary>
    public string GrpcLocalhostUrl { get; set; }

    /// <summary>
    /// Local development override: URL of TORRAVIO Auth, overriding the default.
    /// </summary>
    public string AuthUrl { get; set; }

    // Preserve fields from the original launcher config without exposing them in code.
    [JsonExtensionData]
    internal IDictionary<string, JToken> LegacyFields { get; set; }

    [JsonIgnore]
    public string Label
    {
        get
        {
            // Without a name, the label is built from database and login, for example "erp1 -
            // novak".
            if (string.IsNullOrWhiteSpace(Name))
                return Database + " - " + Login;
            return Name;
        }
    }

    [JsonIgnore]
    public bool HasDeveloperOptions
    {
        get
        {
            // Whitespace-only values count as unset.
            return !string.IsNullOrWhiteSpace(LocalTorravioPath)
                   || !string.IsNullOrWhiteSpace(GrpcLocalhostUrl)
                   || !string.IsNullOrWhiteSpace(AuthUrl);
        }
    }

    /// <summary>
    /// Fields in LegacyFields are not copied, so a copy loses unknown JSON fields. Any new property
    /// must be added here too.
    /// </summary>
    public void CopyFrom(UserProperties user)
    {
        Guid = user.Guid;
        Name = user.Name;
        Database = user.Database;
        Login = user.Login;
        Version = user.Version;
        UseSkype = user.UseSkype;
        ProtectedPassword = user.ProtectedPassword;
        UseLegacyApi = user.UseLegacyApi;
        LocalTorravioPath = user.LocalTorravioPath;
        GrpcLocalhostUrl = user.GrpcLocalhostUrl;
        AuthUrl = user.AuthUrl;
    }
}
