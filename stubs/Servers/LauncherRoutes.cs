// The launcher's routes of the sign-in stand-in (TORRAVIO Auth): sign-in mode of a database, legacy
// sign-in and sign-in as another user, build manifest and artifacts, launcher self-update; from
// data/launcher.json, the builds of UpdateService and the users and tokens of AuthService.
using System.Security.Cryptography;
using System.Text.Json;

namespace Torravio.Stubs.Servers;

public sealed record LegacyUser(string Database, string Login, string Password);
public sealed record SelfUpdate(int Build, string Version, string File);
public sealed record LauncherData(List<string> LegacyDatabases, List<LegacyUser> LegacyUsers, SelfUpdate SelfUpdate);

public static class LauncherRoutes
{
    private sealed record LegacyLogin(string Database, string Login, string? Password);

    public static void Map(WebApplication app, string dataDir)
    {
        var data = JsonSerializer.Deserialize<LauncherData>(File.ReadAllText(Path.Combine(dataDir, "launcher.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        app.MapGet("api/v1/launcher/mode", (string database) =>
            Results.Ok(new { isLegacy = data.LegacyDatabases.Contains(database) }));

        IResult LegacyAnswer(LegacyUser user, bool withPassword) => Results.Ok(new
        {
            isOk = true,
            password = withPassword ? user.Password : null,
            downloadToken = AuthService.Issue(user.Login, user.Database),
            version = UpdateService.VersionOf(user.Database),
        });

        app.MapPost("api/v1/launcher/legacy-login", (LegacyLogin body) =>
        {
            if (!data.LegacyDatabases.Contains(body.Database))
                return AuthService.Error(404, $"Databáze {body.Database} neexistuje.");
            var user = data.LegacyUsers.FirstOrDefault(u => u.Database == body.Database && u.Login == body.Login);
            return user is null || user.Password != body.Password
                ? Results.Ok(new { isOk = false, isInvalidCredentials = true })
                : LegacyAnswer(user, withPassword: false);
        });

        app.MapPost("api/v1/launcher/legacy-login-as", (HttpRequest request, LegacyLogin body) =>
        {
            if (AuthService.Bearer(request) is not { Info.Database: null } admin)
                return AuthService.Error(401, "Neplatný přihlašovací token.");
            if (AuthService.FindUser(admin.Info.Email) is not { Admin: true })
                return AuthService.Error(403, "Účet nemá přístup správce.");
            if (!data.LegacyDatabases.Contains(body.Database))
                return AuthService.Error(404, $"Databáze {body.Database} neexistuje.");
            var user = data.LegacyUsers.FirstOrDefault(u => u.Database == body.Database && u.Login == body.Login);
            return user is null
                ? Results.Ok(new { isOk = false, message = $"Uživatel {body.Login} v databázi {body.Database} neexistuje." })
                : LegacyAnswer(user, withPassword: true);
        });

        app.MapGet("api/v1/launcher/self-update", () =>
            Results.Ok(new { build = data.SelfUpdate.Build, version = data.SelfUpdate.Version }));

        app.MapGet("api/v1/launcher/self-update/download", () =>
            Results.File(Path.Combine(dataDir, data.SelfUpdate.File), "application/octet-stream"));

        app.MapGet("api/v1/launcher/manifest", (HttpRequest request) =>
        {
            if (AuthService.Bearer(request) is not { Info.Database: not null } session)
                return AuthService.Error(401, "Neplatný databázový token.");
            var version = UpdateService.VersionOf(session.Info.Database);
            if (version is null)
                return AuthService.Error(404, $"Databáze {session.Info.Database} nemá build.");
            var files = UpdateService.BuildFiles(version)
                .Where(relative => !relative.StartsWith("UserLibrary/", StringComparison.Ordinal))
                .Select(relative =>
                {
                    using var stream = File.OpenRead(Path.Combine(UpdateService.BuildsDirectory, version, relative));
                    return new
                    {
                        name = Path.GetFileName(relative),
                        targetPath = relative,
                        size = stream.Length,
                        sha256 = Convert.ToHexString(SHA256.HashData(stream)),
                        artifactId = version + "/" + relative,
                    };
                })
                .ToList();
            return Results.Ok(new { version, files });
        });

        app.MapGet("api/v1/launcher/artifacts/{**artifactId}", (HttpRequest request, string artifactId) =>
        {
            if (AuthService.Bearer(request) is not { Info.Database: not null } session)
                return AuthService.Error(401, "Neplatný databázový token.");
            var version = UpdateService.VersionOf(session.Info.Database);
            var relative = Uri.UnescapeDataString(artifactId);
            return version is not null && relative.StartsWith(version + "/", StringComparison.Ordinal)
                    && UpdateService.BuildFiles(version).Contains(relative[(version.Length + 1)..])
                ? Results.File(Path.Combine(UpdateService.BuildsDirectory, relative), "application/octet-stream")
                : AuthService.Error(404, "Artefakt neexistuje.");
        });
    }
}
