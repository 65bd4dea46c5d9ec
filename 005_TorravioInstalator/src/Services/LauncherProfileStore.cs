using Microsoft.AspNetCore.DataProtection;
using Torravio.Instalator.Helpers;

namespace Torravio.Instalator.Services;

/// <summary>The launcher's profiles and settings (Helpers.Properties) with their saved passwords.</summary>
public interface ILauncherProfileStore
{
    Properties Current { get; }
    Task LoadAsync();
    Task SaveAsync();
    string? GetPassword(UserProperties profile);
    void SetPassword(UserProperties profile, string password);
    void ClearPasswords();
}

/// <summary>
/// Current is Installer.Properties, the instance that App.OnStartup loaded, since Installer saves
/// versions into it. Passwords are kept protected in UserProperties.ProtectedPassword, and only while
/// SavePassword is on.
/// </summary>
public sealed class LauncherProfileStore : ILauncherProfileStore
{
    private readonly IDataProtector _protector =
        DataProtectionProvider.Create("Torravio.Launcher").CreateProtector("ProfilePasswords");

    public Properties Current => Installer.Properties;

    public async Task LoadAsync() => Installer.Properties ??= await Properties.LoadAsync();

    public Task SaveAsync() => Current.SaveAsync();

    public string? GetPassword(UserProperties profile)
    {
        if (!Current.SavePassword || string.IsNullOrEmpty(profile.ProtectedPassword))
            return null;
        try
        {
            return _protector.Unprotect(profile.ProtectedPassword);
        }
        catch (Exception ex)
        {
            // Protected under another user's or machine's key: as if none was saved.
            Logger.LogException(ex);
            return null;
        }
    }

    public void SetPassword(UserProperties profile, string password) =>
        profile.ProtectedPassword = Current.SavePassword && !string.IsNullOrEmpty(password)
            ? _protector.Protect(password)
            : null;

    public void ClearPasswords()
    {
        foreach (var user in Current.Users)
            user.ProtectedPassword = null;
    }
}
