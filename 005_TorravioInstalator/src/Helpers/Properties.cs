/*
 * Keeps the launcher's settings and login profiles in a JSON file next to the executable, and
 * loads, saves and merges that file. Load, LoadAsync, SaveAsync and AdoptStrayFile all take one
 * static semaphore around file access, so reads and writes from this process don't interleave.
 * Unknown JSON fields are kept in LegacyFields on load and written back on save.
 * FindOrCreateLoginProfile matches or adds a profile and makes it the default; DefaultUser
 * resolves DefaultUserGuid against Users.
 */
#nullable disable
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torravio.Instalator.Helpers;

public class Properties
{
    private const string FileName = "properties.json";

    /// <summary>
    /// The semaphore is static with a count of one, so it is shared by every instance and by the
    /// static loaders.
    /// </summary>
    private static readonly SemaphoreSlim Semaphore = new(1);

    public static string FilePath
    {
        // This resolves against the executable's directory rather than the working directory,
        // which is why AdoptStrayFile looks for a second copy in the working directory.
        get { return Path.Combine(AppContext.BaseDirectory, FileName); }
    }

    public bool SavePassword { get; set; }
    public bool RunAsSkype { get; set; }

    public string LanguageCode { get; set; } =
        LauncherLocalization.DefaultLanguageCode;

    public bool CloseWindow { get; set; } = true;
    public Dictionary<string, Version> MaxVersions { get; set; } = new();
    public Guid? DefaultUserGuid { get; set; }

    [JsonIgnore]
    public UserProperties DefaultUser
    {
        // This is null when DefaultUserGuid is unset or names no profile in Users.
        get { return GetUser(DefaultUserGuid); }
    }

    public List<UserProperties> Users { get; set; } = new();

    // Preserve fields from the original launcher config without exposing them in code.
    [JsonExtensionData]
    internal IDictionary<string, JToken> LegacyFields { get; set; }

    public UserProperties GetUser(Guid? guid)
    {
        if (guid == null) return null;
        return Users.FirstOrDefault(x => x.Guid == guid);
    }

    /// <summary>
    /// A stored profile matches when its Database and Login equal the trimmed inputs, ignoring
    /// case. For example, " DB1 " and "Admin" match a stored "db1"/"admin".
    /// </summary>
    public UserProperties FindOrCreateLoginProfile(UserProperties selectedProfile, string database, string login)
    {
        string normalizedDatabase = database.Trim();
        string normalizedLogin = login.Trim();

        UserProperties profile = Users.FirstOrDefault(candidate =>
            string.Equals(candidate.Database, normalizedDatabase, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(candidate.Login, normalizedLogin, StringComparison.OrdinalIgnoreCase));

        if (profile == null)
        {
            // The new profile copies every setting from selectedProfile, which must not be null
            // here. It then gets a fresh Guid and the trimmed credentials, and its Name and saved
            // password are cleared.
            profile = new UserProperties(selectedProfile)
            {
                Guid = Guid.NewGuid(),
                Name = null,
                Database = normalizedDatabase,
                Login = normalizedLogin,
                ProtectedPassword = null
            };

            Users.Add(profile);
        }

        DefaultUserGuid = profile.Guid;
        return profile;
    }

    public async Task SaveAsync()
    {
        try
        {
            await Semaphore.WaitAsync();
            // Serializing this writes the extension data back, so fields this class doesn't model
            // survive. DefaultUser is skipped because of JsonIgnore.
            string result = JsonConvert.SerializeObject(this, Formatting.Indented);
            await File.WriteAllTextAsync(FilePath, result);
        }
        finally
        {
            Semaphore.Release();
        }
    }

    public static async Task<Properties> LoadAsync()
    {
        // A missing file gives default settings without taking the lock.
        if (!File.Exists(FilePath))
            return new Properties();

        try
        {
            await Semaphore.WaitAsync();
            string result = await File.ReadAllTextAsync(FilePath);
            // JSON text "null" deserializes to null, so fall back to defaults.
            return JsonConvert.DeserializeObject<Properties>(result) ?? new Properties();
        }
        finally
        {
            Semaphore.Release();
        }
    }

    public static Properties Load()
    {
        if (!File.Exists(FilePath))
            return new Properties();

        try
        {
            Semaphore.Wait();
            string result = File.ReadAllText(FilePath);
            return JsonConvert.DeserializeObject<Properties>(result) ?? new Properties();
        }
        finally
        {
            Semaphore.Release();
        }
    }

    // Merges a properties.json found in the working directory into the one in
    // the launcher directory, user by user, so existing profiles survive, and
    // then renames the stray file.
    public static void AdoptStrayFile(string workingDirectory)
    {
        string strayPath = Path.GetFullPath(Path.Combine(workingDirectory, FileName));
        // Full paths are compared ignoring case, so running from the launcher directory does
        // nothing.
        if (string.Equals(strayPath, Path.GetFullPath(FilePath), StringComparison.OrdinalIgnoreCase))
            return;
        if (!File.Exists(strayPath))
            return;

        try
        {
            Semaphore.Wait();

            Properties stray = JsonConvert.DeserializeObject<Properties>(File.ReadAllText(strayPath));
            if (stray == null)
                return;

            Properties current = File.Exists(FilePath)
                ? (JsonConvert.DeserializeObject<Properties>(File.ReadAllText(FilePath)) ?? new Properties())
                : new Properties();

            foreach (UserProperties user in stray.Users)
            {
                // A profile is added only if its Guid is new; on a clash the current file's
                // profile wins.
                if (current.Users.All(x => x.Guid != user.Guid))
                    current.Users.Add(user);
            }

            foreach ((string name, Version version) in stray.MaxVersions)
            {
                // Version compares component by component, so a stray 1.10 replaces a current 1.2.
                if (!current.MaxVersions.TryGetValue(name, out Version currentVersion) || currentVersion < version)
                    current.MaxVersions[name] = version;
            }

            // The stray default is used only when the current file has none.
            current.DefaultUserGuid ??= stray.DefaultUserGuid;

            File.WriteAllText(FilePath, JsonConvert.SerializeObject(current, Formatting.Indented));
            // The stray file is renamed only after the merged file is written, so a failed write
            // leaves it in place for the next run.
            File.Move(strayPath, strayPath + ".migrated", overwrite: true);
            Logger.Log($"properties.json z pracovního adresáře {workingDirectory} sloučen do {FilePath} ({stray.Users.Count} profilů)");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the caller cannot tell whether the merge
            // happened.
            Logger.LogException(ex);
        }
        finally
        {
            Semaphore.Release();
        }
    }
}
