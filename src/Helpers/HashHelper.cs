/*
 * Hashes a file's contents with SHA-256 by streaming it asynchronously, returning lowercase hex;
 * the token can cancel the hashing.
 */
using System.IO;
using System.Security.Cryptography;

namespace TverDownloader.Helpers;

public static class HashHelper
{
    /// <summary>파일의 SHA-256 (소문자 16진수).</summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }
}
