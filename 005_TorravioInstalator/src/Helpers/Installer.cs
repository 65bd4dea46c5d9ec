/*
 * Installs and updates per-version copies of the application in subdirectories of the executable's
 * folder, each named by its version string. Version information comes from the update API through
 * the shared Client, with or without credentials. One of two update paths then fills the server
 * version's directory: UpdateFilesAsync works from a file list with size and MD5 checks, and
 * UpdateFilesFromAuthAsync works from a manifest with SHA-256 checks through LauncherAuthClient.
 * Each file is kept if already correct, copied from the local version's directory if identical
 * there, or else downloaded with retries, up to ten files at a time. On success the version is
 * stored as the database's maximum in Properties, which must be assigned before these methods run;
 * on failure a directory that did not exist beforehand is deleted.
 */
using Torravio.Instalator.Api;
using Torravio.Instalator.Dto;
using Newtonsoft.Json;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Torravio.Instalator.Helpers
{
    public static class Installer
    {
        /// <summary>
        /// Shared by Client, so every response is transparently decompressed from gzip, deflate or
        /// Brotli.
        /// </summary>
        private static HttpClientHandler handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };

        /// <summary>
        /// Single instance used by most methods here; the ten-minute timeout has to cover whole
        /// files, which DownloadFileAsync buffers fully in memory.
        /// </summary>
        public static HttpClient Client = new HttpClient(handler)
        {
            BaseAddress = new Uri("https://updates-api.example"),
            Timeout = TimeSpan.FromMinutes(10),
        };

        /// <summary>
        /// Build number of this launcher; IsNewLauncherVersionAsync reports an update only when the
        /// server build is strictly greater.
        /// </summary>
        public static int ActualVersion = 28;

        public static Version GetMaxVersion(string database)
        {
            // TryGetValue leaves maxVersion null when the database has no entry, so callers get
            // null for an unknown database.
            Properties.MaxVersions.TryGetValue(database, out Version maxVersion);
            return maxVersion;
        }

        public static bool IsVersionInstalled(Version version)
        {
            // A version counts as installed only when its executable exists, so a directory left
            // half-filled without Torravio.exe is treated as not installed.
            return File.Exists(Path.Combine(CurrentDirectory, version.ToString(), "Torravio.exe"));
        }

        public static bool IsUserLibraryInstalled(Version version, string userLibraryCode)
        {
            // A null, empty or whitespace-only code means no user library is required, so it is
            // reported as installed.
            var library = userLibraryCode?.Trim();
            if (String.IsNullOrEmpty(library))
            {
                return true;
            }

            var directory = Path.Combine(CurrentDirectory, version.ToString());
            // Either naming form is accepted; for code "Abc" this matches Abc.dll or Abc.Core.dll
            // in the version directory.
            return File.Exists(Path.Combine(directory, library + ".dll")) ||
                File.Exists(Path.Combine(directory, library + ".Core.dll"));
        }

        public static async Task SetMaxVersion(string database, Version maxVersion)
        {
            // Adds or overwrites the entry, then persists the whole properties object.
            Properties.MaxVersions[database] = maxVersion;

            await Properties.SaveAsync();
        }

        public static Properties Properties { get; set; }
        /// <summary>
        /// BaseDirectory normally ends with a separator, so GetDirectoryName strips it and yields
        /// the application folder itself.
        /// </summary>
        public static string CurrentDirectory => Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
        public static string TempDirectory => Path.GetTempPath();

        public static async Task<ActualVersionInfoDto> GetVersionInfoAsync(string database, string login, string password, bool isTest = false)
        {
            // Encoding each value keeps characters such as & or = inside a password from breaking
            // the query string.
            database = WebUtility.UrlEncode(database);
            login = WebUtility.UrlEncode(login);
            password = WebUtility.UrlEncode(password);

            var response = await Client.GetAsync($"api/Installer/GetActualVersionWithCredentials?database={database}&login={login}&password={password}&isTest={isTest}");

            // A 401 from the first endpoint is retried once against a second endpoint with the
            // same credentials; isTest is not sent there.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response = await Client.GetAsync($"api/Installer/GetActualVersionWithCredentialsKlubko?database={database}&login={login}&password={password}");
            }

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();

                var versionInfoDto = JsonConvert.DeserializeObject<ActualVersionInfoDto>(content);

                // A JSON body of null deserializes to null and is turned into an exception instead
                // of being returned.
                return versionInfoDto ?? throw new Exception("Server returned empty version information.");
            }

            var errorContent = await response.Content.ReadAsStringAsync();

            // Any other status, including a failure from the second endpoint, surfaces as an
            // exception carrying the status code and response body.
            throw new Exception($"{response.StatusCode}  {errorContent}");
        }

        public static async Task<ActualVersionInfoDto> GetVersionInfoAsync(string database)
        {
            // Anonymous lookup by database name only; results and errors are handled the same way
            // as in the credentialed overload.
            var response = await Client.GetAsync("api/Installer/GetActualVersionWithoutCredentials?database=" + WebUtility.UrlEncode(database));

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var versionInfoDto = JsonConvert.DeserializeObject<ActualVersionInfoDto>(content);

                return versionInfoDto ?? throw new Exception("Server returned empty version information.");
            }

            var errorContent = await response.Content.ReadAsStringAsync();

            throw new Exception($"{response.StatusCode}  {errorContent}");
        }

        public static async Task<string> LoginLegacyUserAsync(string database, string login, string password)
        {
            // A separate client keeps the bearer header set below off the shared Client's default
            // headers.
            using var client = new HttpClient
            {
                BaseAddress = Client.BaseAddress,
                Timeout = Client.Timeout,
            };

            var encodedLogin = WebUtility.UrlEncode(login);
            var encodedPassword = WebUtility.UrlEncode(password);
            // The first call returns the raw token text, which authorizes the second call; that
            // call's response string is returned unchanged.
            var legacyAccessToken = await client.GetStringAsync(
                $"api/auth/Authenticate?login={encodedLogin}&password={encodedPassword}");

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                legacyAccessToken);

            return await client.GetStringAsync(
                $"api/auth/Authorize?databaseName={WebUtility.UrlEncode(database)}");
        }

        public static async Task<bool> IsNewLauncherVersionAsync(
            LauncherAuthClient auth,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var selfUpdate = await auth.GetSelfUpdateAsync(cancellationToken);
                // No self-update information from the server means there is nothing newer.
                if (selfUpdate is null)
                {
                    return false;
                }

                // Build is preferred; otherwise Version is parsed as an integer. With Build null
                // and Version "31", 31 > 28 gives true; "1.2" fails to parse and becomes 0.
                var serverBuild = selfUpdate.Build
                    ?? (Int32.TryParse(selfUpdate.Version, out var parsedBuild) ? parsedBuild : 0);

                return serverBuild > ActualVersion;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as no update, so a failed check never throws
                // to the caller.
                Logger.LogException(ex);
                return false;
            }
        }

        public static async Task<bool> IsNewVersionAsync(Version localVersion, ActualVersionInfoDto versionInfo)
        {
            var serverVersion = versionInfo.Version;

            // Any difference counts as new, so a server version older than the local one also
            // triggers an update.
            return serverVersion != localVersion;
        }

        public static async Task<List<FileInfoDto>> GetNewVersionAsync(string version)
        {
            try
            {
                var response = await Client.GetStringAsync("api/Installer/GetVersionInfo?version=" + version);

                return JsonConvert.DeserializeObject<List<FileInfoDto>>(response);
            }
            catch (HttpRequestException ex)
            {
                // A 404 becomes an exception naming the requested version; other HTTP errors are
                // rethrown.
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new Exception("Nepodařilo se najít instalaci pro verzi " + version);
                }

                throw ex;
            }
        }

        public static async Task DownloadFileAsync(string url, string path)
        {
            // The file's server-side path is passed URL-encoded as a query parameter.
            var request = new HttpRequestMessage(HttpMethod.Get, "api/Installer/DownloadFile?file=" + WebUtility.UrlEncode(url));

            request.Content = new ByteArrayContent(Array.Empty<byte>());
            request.Headers.AcceptEncoding.ParseAdd("gzip");

            var response = await Client.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new Exception("Požadovaná verze nebyla nalezena");
            }
            response.EnsureSuccessStatusCode();

            // The whole body is read into memory before writing, so the file on disk appears only
            // after the transfer completes.
            var data = await response.Content.ReadAsByteArrayAsync();

            var directoryPath = Path.GetDirectoryName(path);

            // Missing parent folders are created so nested relative paths can be written.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            await File.WriteAllBytesAsync(path, data);
        }

        public static async Task UpdateFilesFromAuthAsync(
            LauncherAuthClient auth,
            string database,
            string token,
            Version localVersion,
            Version serverVersion,
            Action<long, long, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var localVersionDirectory = Path.Combine(CurrentDirectory, localVersion.ToString());
            var serverVersionDirectory = Path.Combine(CurrentDirectory, serverVersion.ToString());
            // Captured before anything is written, so the failure handlers delete only a directory
            // this call created.
            var preexisting = IsVersionInstalled(serverVersion);

            try
            {
                var manifest = await auth.GetManifestAsync(token, cancellationToken);

                // An empty manifest is rejected rather than recorded as a successful update.
                if (manifest.Files.Count == 0)
                {
                    throw new Exception($"Manifest verze {serverVersion} je prázdný.");
                }

                var totalBytes = manifest.Files.Sum(file => file.Size);
                long byteCounter = 0;

                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 10,
                    CancellationToken = cancellationToken,
                };

                // Up to ten files run concurrently, so onProgress can be called from several
                // threads at once and in completion order.
                await Parallel.ForEachAsync(manifest.Files, parallelOptions, async (file, itemCancellation) =>
                {
                    await UpdateFileFromAuthAsync(
                        auth,
                        token,
                        file,
                        localVersionDirectory,
                        serverVersionDirectory,
                        itemCancellation);

                    // Interlocked keeps the running total correct under concurrency; with files of
                    // 100 and 300 bytes it reports 100 then 400, or 300 then 400.
                    var transferred = Interlocked.Add(ref byteCounter, file.Size);

                    onProgress?.Invoke(
                        transferred,
                        totalBytes,
                        $"{file.Name ?? file.TargetPath} ({file.Size / 1024.0:N2} KB)");
                });

                // The maximum version is recorded only after every file has succeeded.
                await SetMaxVersion(database, serverVersion);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial is reported with a message about the application still running; in
                // both handlers a newly created version directory is removed first.
                if (preexisting is false)
                {
                    await CleanupAsync(serverVersion);
                }

                throw new Exception("Nelze aktualizovat aplikaci, protože aplikace Torravio právě běží (možná na pozadí)");
            }
            catch (Exception)
            {
                if (preexisting is false)
                {
                    await CleanupAsync(serverVersion);
                }

                throw;
            }
        }

        private static async Task UpdateFileFromAuthAsync(
            LauncherAuthClient auth,
            string token,
            LauncherManifestFileDto file,
            string localVersionDirectory,
            string serverVersionDirectory,
            CancellationToken cancellationToken)
        {
            // Both paths are validated to stay inside their own version directories before
            // anything is read or written.
            var targetPath = ResolveInsideVersionDirectory(serverVersionDirectory, file.TargetPath);
            var previousPath = ResolveInsideVersionDirectory(localVersionDirectory, file.TargetPath);

            if (await HashHelper.MatchesAsync(targetPath, file.Size, file.Sha256, cancellationToken))
            {
                return;
            }

            // A file with wrong content is removed first so it cannot remain if the copy or
            // download below fails.
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            // An identical file from the current version is copied instead of downloaded.
            if (await HashHelper.MatchesAsync(previousPath, file.Size, file.Sha256, cancellationToken))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                File.Copy(previousPath, targetPath, overwrite: true);
                return;
            }

            // Retries up to five times, waiting 1, 2, 3, 4 and 5 seconds; cancellation and 401,
            // 403 or 404 auth errors fail immediately.
            await Policy
                .Handle<Exception>(exception =>
                    exception is not OperationCanceledException &&
                    exception is not TorravioAuthException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound })
                .WaitAndRetryAsync(5, attempt => TimeSpan.FromSeconds(attempt))
                .ExecuteAsync(async () =>
                {
                    // The download goes to a side file, and only a hash-verified file is moved
                    // onto the target path.
                    var temporaryPath = targetPath + ".download";
                    try
                    {
                        await auth.DownloadArtifactToFileAsync(token, file.ArtifactId, temporaryPath, cancellationToken);
                        if (await HashHelper.MatchesAsync(temporaryPath, file.Size, file.Sha256, cancellationToken) is false)
                        {
                            throw new Exception("Stažený soubor " + file.TargetPath + " neodpovídá kontrolnímu součtu z manifestu.");
                        }

                        File.Move(temporaryPath, targetPath, overwrite: true);
                    }
                    finally
                    {
                        // Removes a partial or mismatched download; after a successful move the
                        // temporary file no longer exists.
                        if (File.Exists(temporaryPath))
                        {
                            File.Delete(temporaryPath);
                        }
                    }
                });
        }

        private static string ResolveInsideVersionDirectory(string versionDirectory, string relativePath)
        {
            if (String.IsNullOrWhiteSpace(relativePath))
            {
                throw new Exception("Manifest obsahuje soubor bez cílové cesty.");
            }

            var baseDirectory = Path.GetFullPath(versionDirectory);
            var resolved = Path.GetFullPath(Path.Combine(
                baseDirectory,
                relativePath.Replace('/', Path.DirectorySeparatorChar)));

            var prefix = baseDirectory + Path.DirectorySeparatorChar;
            if (resolved.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) is false)
            {
                throw new Exception("Manifest obsahuje cestu mimo adresář verze: " + relativePath);
            }

            return resolved;
        }

        public static async Task UpdateFilesAsync(string database, Version localVersion, Version serverVersion, string userLibraryName, Action<long, long, string> onProgress = null)
        {
            // Same cleanup rule as the manifest path: only a directory absent before this call is
            // deleted on failure.
            var preexisting = IsVersionInstalled(serverVersion);
            try
            {
                var newVersionFilesInfo = await GetNewVersionAsync(serverVersion.ToString());

                long totalBytes = 0;
                foreach (var fileInfo in newVersionFilesInfo)
                {
                    totalBytes += fileInfo.FileSize;
                }

                long byteCounter = 0;
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 10
                };

                await Parallel.ForEachAsync(newVersionFilesInfo, parallelOptions, async (fileInfo, cancelationToken) =>
                {
                    // UserLibrary files are skipped unless the path contains "/" plus the library
                    // name, ignoring case. A null name skips all of them, and skipped sizes are
                    // never added, so progress can end below the total.
                    if (fileInfo.RelativePath.Contains("/UserLibrary/"))
                    {
                        if (userLibraryName == null || (userLibraryName != null && !fileInfo.RelativePath.ToLower().Contains("/" + userLibraryName.ToLower())))
                        {
                            return;
                        }
                    }

                    await UpdateFileAsync(fileInfo, localVersion, serverVersion, userLibraryName);

                    // Thread-safe running total, as in the manifest path.
                    var bytes = Interlocked.Add(ref byteCounter, fileInfo.FileSize);
                    onProgress?.Invoke(bytes, totalBytes, $"{fileInfo.Name} ({(fileInfo.FileSize / 1024d):N2} KB)");
                });

                await SetMaxVersion(database, serverVersion);
            }
            catch (UnauthorizedAccessException)
            {
                if (preexisting is false)
                {
                    await CleanupAsync(serverVersion);
                }

                throw new Exception("Nelze aktualizovat aplikaci, protože aplikace Torravio právě běží (možná na pozadí)");
            }
            catch (Exception)
            {
                if (preexisting is false)
                {
                    await CleanupAsync(serverVersion);
                }

                throw;
            }
        }

        public static async Task UpdateFileAsync(FileInfoDto fileInfoDto, Version localVersion, Version serverVersion, string userLibraryName)
        {
            var localVersionDirectory = Path.Combine(CurrentDirectory, localVersion.ToString()); //lokální adresař pro lokální verzi
            var serverVersionDirectory = Path.Combine(CurrentDirectory, serverVersion.ToString()); //lokální adresář pro serverovou verzi
            var relativePart = "Torravio_" + serverVersion.ToString().Replace(".", "_") + "/";

            var relativeFilePath = fileInfoDto.RelativePath.Replace(relativePart, String.Empty);

            if (userLibraryName != null && fileInfoDto.RelativePath.Contains("UserLibrary/") && fileInfoDto.RelativePath.ToLower().Contains("/" + userLibraryName.ToLower()))
            {
                // The selected library's files are flattened into the version root;
                // "UserLibrary/abc.dll" with name "abc" becomes "abc.dll".
                relativeFilePath = relativeFilePath.Replace("UserLibrary/", String.Empty);
            }

            var localVersionFilePath = ResolveInsideVersionDirectory(localVersionDirectory, relativeFilePath); //cesta k lokálnímu souboru ke kontrole aktuálnosti
            var serverVersionFilePath = ResolveInsideVersionDirectory(serverVersionDirectory, relativeFilePath); //cesta k aktuálnímu souboru lokálně na disku

            if (File.Exists(serverVersionFilePath))
            {
                var fileInfo = new FileInfo(serverVersionFilePath);

                // Here a matching size alone keeps an existing file; no hash is checked.
                if (fileInfo.Length == fileInfoDto.FileSize)
                {
                    return;
                }
                File.Delete(serverVersionFilePath);
            }

            if (File.Exists(localVersionFilePath) && new FileInfo(localVersionFilePath).Length == fileInfoDto.FileSize)
            {
                var localMD5 = HashHelper.GetHashFromFile(localVersionFilePath);

                // The hash is dash-separated hex bytes such as "0A-1B-…", and each part is parsed
                // base 16 for comparison with the local MD5.
                var hashParts = fileInfoDto.Hash.Split('-');

                var serverMD5 = hashParts.Select(x => Convert.ToByte(x, 16)).ToArray();

                if (localMD5.SequenceEqual(serverMD5))
                {
                    var directoryPath = Path.GetDirectoryName(serverVersionFilePath);

                    Directory.CreateDirectory(directoryPath);
                    File.Copy(localVersionFilePath, serverVersionFilePath, overwrite: true);
                    return;
                }
            }

            // Any exception is retried up to ten times, one second apart, so a missing file takes
            // about ten seconds to fail.
            await Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(10, i => TimeSpan.FromSeconds(1))
                .ExecuteAsync(async () =>
                {
                    await DownloadFileAsync(fileInfoDto.RelativePath, serverVersionFilePath);
                });
        }

        public static Task CleanUnusedVersionsAsync()
        {
            // Versions still referenced by any saved user are kept; the match ignores case.
            var usedVersions = Properties.Users
                .Where(x => !string.IsNullOrEmpty(x.Version))
                .Select(x => x.Version)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var versionDirectory in Directory.GetDirectories(CurrentDirectory))
            {
                var versionName = Path.GetFileName(versionDirectory);

                // Only directories whose names parse as a Version are candidates, so other folders
                // beside the executable are left alone.
                if (!Version.TryParse(versionName, out var _))
                {
                    continue;
                }

                if (usedVersions.Contains(versionName))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(versionDirectory, recursive: true);
                }
                catch (Exception ex)
                {
                    // A directory that cannot be deleted, for example one in use, is logged and
                    // the loop moves on.
                    Logger.LogException(ex);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the given version's whole directory if present; the update methods call it only
        /// for directories they created.
        /// </summary>
        public static async Task CleanupAsync(Version newVersion)
        {
            var localVersionDirectory = Path.Combine(CurrentDirectory, newVersion.ToString()); //lokální adresář pro novou verzi

            if (Directory.Exists(localVersionDirectory))
            {
                Directory.Delete(localVersionDirectory, recursive: true);
            }
        }
    }
}
