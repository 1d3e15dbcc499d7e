using System.Net.Http;
using System.Security.Cryptography;

namespace Prilatix.Core;

public sealed class Downloads(HttpClient http)
{
    /// <summary>
    /// Returns the SHA-256 of the file as 64 lowercase hex characters, even for an empty file.
    /// </summary>
    public static async Task<string> Hash(string path, CancellationToken ct = default)
    {
        await using var s = File.OpenRead(path);
        var h = await SHA256.HashDataAsync(s, ct);
        return Convert.ToHexString(h).ToLowerInvariant();
    }
}
public sealed record PackFile(string Path, string Url, string Sha256, long Size, bool DefaultOnly = false);
