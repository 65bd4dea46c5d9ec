/*
 * Each of the three public sign-in methods builds its own environment variables and passes
 * RunAsync three callbacks: how to find the server build, how to install it, and how to check
 * whether it is installed. RunAsync either starts a configured local executable, or resolves a
 * version, installs it when missing, stores it on the profile and saves the store. It then starts
 * that build's Torravio.exe with the variables, and closes the host when CloseWindow is on. Phase
 * and progress go to LauncherState along the way.
 */
using System.Diagnostics;
using System.IO;
using Torravio.Instalator.Api;
using Torravio.Instalator.Dto;
using Torravio.Instalator.Helpers;

namespace Torravio.Instalator.Services;

/// <summary>
/// Finds the build of the database, installs or updates it with Installer, starts its Torravio.exe
/// with the sign-in and closes the launcher when Properties.CloseWindow is on.
/// </summary>
public sealed class LauncherRunner
{
    private readonly LauncherState _state;
    private readonly ILauncherProfileStore _store;
    private readonly LauncherAuthClientFactory _authFactory;
    private readonly ILauncherHost _host;

    public LauncherRunner(LauncherState state, ILauncherProfileStore store, LauncherAuthClientFactory authFactory, ILauncherHost host)
    {
        _state = state;
        _store = store;
        _authFactory = authFactory;
        _host = host;
    }

    private string T(string key) => LauncherLocalization.T(_store.Current.LanguageCode, key);
    private string F(string key, params object[] args) => LauncherLocalization.F(_store.Current.LanguageCode, key, args);

    /// <summary>TORRAVIO Auth sign-in; returns whether the token was handed to the ERP.</summary>
    public async Task<bool> RunWithTokenAsync(UserProperties profile, string database, string token)
    {
        // The client is chosen by the profile's AuthUrl and captured by the install callback
        // below.
        var auth = _authFactory.Get(profile.AuthUrl);
        await RunAsync(profile, database, new() { ["TORRAVIO_TOKEN"] = token },
            async () =>
            {
                try
                {
                    return (await Installer.GetVersionInfoAsync(database)).Version;
                }
                catch (Exception ex)
                {
                    // The update service does not know the build: the last one installed for the database is used.
                    Logger.LogException(ex);
                    // Null makes RunAsync fall back to Installer.GetMaxVersion for the database;
                    // when nothing is installed either, RunAsync throws DatabaseVersionMissing.
                    return null;
                }
            },
            (local, server, progress) => Installer.UpdateFilesFromAuthAsync(auth, database, token, local, server, progress),
            Installer.IsVersionInstalled);
        // True is returned whenever RunAsync completes; any failure surfaces as an exception,
        // never as false.
        return true;
    }

    /// <summary>Legacy sign-in through TORRAVIO Auth: the build comes with the legacy answer's download token.</summary>
    public Task RunLegacyLoginAsync(UserProperties profile, LauncherLegacyLoginDto legacy, string login, string password)
    {
        var auth = _authFactory.Get(profile.AuthUrl);
        return RunAsync(profile, profile.Database, Credentials(login, password),
            () => Task.FromResult(legacy.Version),
            (local, server, progress) => Installer.UpdateFilesFromAuthAsync(auth, profile.Database, legacy.DownloadToken, local, server, progress),
            Installer.IsVersionInstalled);
    }

    /// <summary>Sign-in through the original TorravioAPI: the build and its user library come from the update service.</summary>
    public Task RunLegacyApiAsync(UserProperties profile, ActualVersionInfoDto info, string login, string password) =>
        RunAsync(profile, profile.Database, Credentials(login, password),
            () => Task.FromResult(info.Version),
            (local, server, progress) => Installer.UpdateFilesAsync(profile.Database, local, server, info.UserLibrary, progress),
            version => Installer.IsVersionInstalled(version) && Installer.IsUserLibraryInstalled(version, info.UserLibrary));

    /// <summary>
    /// A fresh dictionary per call, which RunAsync then extends with the database and gRPC entries.
    /// </summary>
    private static Dictionary<string, string> Credentials(string login, string password) =>
        new() { ["TORRAVIO_LOGIN"] = login, ["TORRAVIO_PASSWORD"] = password };

    private async Task RunAsync(
        UserProperties profile,
        string database,
        Dictionary<string, string> environment,
        Func<Task<Version?>> findServerVersion,
        Func<Version, Version, Action<long, long, string>, Task> install,
        Func<Version, bool> isInstalled)
    {
        environment["TORRAVIO_DATABASE"] = database;
        if (!string.IsNullOrWhiteSpace(profile.GrpcLocalhostUrl))
            environment["TORRAVIO_GRPC_URL"] = profile.GrpcLocalhostUrl.Trim();

        string exe;
        // A local path skips the version check, the install and the profile save, so
        // profile.Version stays as it was.
        if (!string.IsNullOrWhiteSpace(profile.LocalTorravioPath))
        {
            // Vývojářská volba: žádná instalace, spustí se lokální Torravio.exe.
            exe = profile.LocalTorravioPath.Trim();
            if (!File.Exists(exe))
                throw new Exception(F("LocalTorravioNotFound", exe));
        }
        else
        {
            _state.SetPhase(LauncherPhase.Installing, T("CheckingVersion"));
            // The server's answer wins, then the highest installed build; for example, null from
            // the server with 1.2.0 installed gives 1.2.0 and installs nothing.
            var serverVersion = await findServerVersion() ?? Installer.GetMaxVersion(database)
                ?? throw new Exception(F("DatabaseVersionMissing", database));

            if (!isInstalled(serverVersion))
            {
                _state.SetProgress(T("PreparingFiles"), null, null);
                // The install base is the profile's stored version when it parses, else the
                // highest installed, else the target itself; for example, Version "1.2.0" and
                // server 1.3.0 give install(1.2.0, 1.3.0), while an empty profile and no install
                // give install(1.3.0, 1.3.0).
                var localVersion = Version.TryParse(profile.Version, out var installed) ? installed
                    : Installer.GetMaxVersion(database) ?? serverVersion;
                // Percent is done*100/total, so 50 of 200 bytes gives 25; a total of 0 gives null
                // instead of dividing by zero.
                await install(localVersion, serverVersion, (done, total, file) =>
                    _state.SetProgress(T("DownloadingNewVersion") + " " + serverVersion, file,
                        total > 0 ? done * 100d / total : null));
            }

            // Saved even when nothing was installed, so the profile records the build last
            // started, which the next run uses as its install base.
            profile.Version = serverVersion.ToString();
            await _store.SaveAsync();
            // Builds live in CurrentDirectory/<version>/, for example
            // CurrentDirectory/1.3.0/Torravio.exe.
            exe = Path.Combine(Installer.CurrentDirectory, serverVersion.ToString(), "Torravio.exe");
        }

        _state.SetPhase(LauncherPhase.Starting, T("StartingApplication"));
        // UseShellExecute must be false for start.Environment to apply; the working directory is
        // the executable's own folder, so its relative paths resolve there.
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exe))!,
        };
        foreach (var (name, value) in environment)
            start.Environment[name] = value;
        // A downloaded build has no execute bit outside Windows.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        // The process is not awaited; the window closes right after the start.
        Process.Start(start);

        if (_store.Current.CloseWindow)
            _host.Close();
    }
}
