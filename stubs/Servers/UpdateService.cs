// Stand-in for the update service behind the launcher's Installer.Client (routes under api/Installer/):
// the build of each database from data/updates.json, its files served from data/builds/<version>/
// with their real sizes and MD5.
using System.Security.Cryptography;
using System.Text.Json;

namespace Torravio.Stubs.Servers;

public sealed record ApiUser(string Database, string Login, string Password, string? UserLibrary);
public sealed record UpdateData(Dictionary<string, string> Databases, List<ApiUser> ApiUsers);

public static class UpdateService
{
    public static UpdateData Data { get; private set; } = new(new(), new());
    public static string BuildsDirectory { get; private set; } = "";

    /// <summary>The build of a database, or null for an unknown one.</summary>
    public static string? VersionOf(string? database) =>
        database is not null && Data.Databases.TryGetValue(database, out var version) ? version : null;

    /// <summary>The files of a build, as paths relative to its folder with '/' separators.</summary>
    public static IEnumerable<string> BuildFiles(string version)
    {
        var root = Path.Combine(BuildsDirectory, version);
        return Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
                .Where(path => path != "started.txt")
                .Order()
            : [];
    }

    public static void Map(WebApplication app, string dataDir)
    {
        Data = JsonSerializer.Deserialize<UpdateData>(File.ReadAllText(Path.Combine(dataDir, "updates.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        BuildsDirectory = Path.Combine(dataDir, "builds");

        app.MapGet("api/Installer/GetActualVersionWithCredentials", (string database, string login, string password) =>
        {
            var user = Data.ApiUsers.FirstOrDefault(u => u.Database == database && u.Login == login && u.Password == password);
            return user is null
                ? Results.Text("Neplatné přihlašovací údaje.", statusCode: 401)
                : Results.Json(new { version = VersionOf(database), userLibrary = user.UserLibrary });
        });

        // The TORRAVIO Auth users, for databases that they may open.
        app.MapGet("api/Installer/GetActualVersionWithCredentialsKlubko", (string database, string login, string password) =>
        {
            var user = AuthService.FindUser(login);
            return user is null || user.Password != password || user.Databases.All(d => d.Name != database)
                ? Results.Text("Neplatné přihlašovací údaje.", statusCode: 401)
                : Results.Json(new { version = VersionOf(database) });
        });

        app.MapGet("api/Installer/GetActualVersionWithoutCredentials", (string database) =>
            VersionOf(database) is { } version
                ? Results.Json(new { version })
                : Results.Text($"Databáze {database} neexistuje.", statusCode: 404));

        app.MapGet("api/Installer/GetVersionInfo", (string version) =>
        {
            var prefix = "Torravio_" + version.Replace('.', '_') + "/";
            var files = BuildFiles(version).Select(relative =>
            {
                var path = Path.Combine(BuildsDirectory, version, relative);
                using var stream = File.OpenRead(path);
                return new
                {
                    name = Path.GetFileName(relative),
                    relativePath = prefix + relative,
                    fileSize = stream.Length,
                    hash = BitConverter.ToString(MD5.HashData(stream)),
                };
            }).ToList();
            return files.Count == 0 ? Results.NotFound() : Results.Json(files);
        });

        app.MapGet("api/Installer/DownloadFile", (string file) =>
        {
            // "Torravio_2_1_0_0/UserLibrary/Klasik.dll" is the file UserLibrary/Klasik.dll of build 2.1.0.0.
            var slash = file.IndexOf('/');
            if (!file.StartsWith("Torravio_", StringComparison.Ordinal) || slash < 0)
                return Results.NotFound();
            var version = file["Torravio_".Length..slash].Replace('_', '.');
            var relative = file[(slash + 1)..];
            return BuildFiles(version).Contains(relative)
                ? Results.File(Path.Combine(BuildsDirectory, version, relative), "application/octet-stream")
                : Results.NotFound();
        });
    }
}
