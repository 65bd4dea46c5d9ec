/*
 * File hash helpers: a SHA-256 check of a file against an expected size and hex hash, and the raw
 * MD5 of a file.
 */
using System.IO;
using System.Security.Cryptography;

namespace Torravio.Instalator.Helpers;

public static class HashHelper
{
    /// <summary>Whether the file exists with this size and SHA-256 (hex, any case).</summary>
    public static async Task<bool> MatchesAsync(string path, long size, string sha256, CancellationToken cancellationToken = default)
    {
        // A missing file or a different length fails before any hashing is done.
        if (!File.Exists(path) || new FileInfo(path).Length != size)
            return false;

        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // ToHexString gives uppercase hex without separators, so the comparison ignores case.
        return string.Equals(Convert.ToHexString(hash), sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static byte[] GetHashFromFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Returns the 16 raw MD5 bytes, not text.
        return MD5.HashData(stream);
    }
}
