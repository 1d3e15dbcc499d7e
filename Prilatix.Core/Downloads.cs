/*
 * Downloads one pack file over HTTP into a local cache path. The file is checked by its byte size
 * and its lowercase hex SHA-256 before it replaces the cache. Fetch streams the response body
 * through a fixed buffer and reports progress and average speed after each chunk. Hash computes
 * the digest, which is used to check both the existing cache file and the new temporary file.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace Prilatix.Core;

public sealed class Downloads(HttpClient http)
{
    /// <summary>
    /// A cache file whose size and hash already match is used as it is. Otherwise the file is
    /// streamed into a temporary sibling of cache and moved there only once it matches.
    /// </summary>
    public async Task Fetch(PackFile f, string cache, IProgress<Transfer>? progress, CancellationToken ct)
    {
        // Size is compared first, so a file of the wrong length is rejected without being hashed.
        // The expected hash is lowercased because Hash returns lowercase hex.
        async Task<bool> Matches(string path) => new FileInfo(path).Length == f.Size && await Hash(path, ct) == f.Sha256.ToLowerInvariant();
        if (File.Exists(cache) && await Matches(cache)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        // The random suffix keeps concurrent fetches of one cache path from writing the same
        // temporary file.
        string temp = cache + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using (var r = await http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                r.EnsureSuccessStatusCode();
                await using var input = await r.Content.ReadAsStreamAsync(ct);
                await using var output = File.Create(temp);
                var buffer = new byte[1 << 17];
                var watch = System.Diagnostics.Stopwatch.StartNew();
                long bytes = 0; int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct); bytes += read;
                    // Elapsed time is clamped to at least 1 ms, so an early report does not divide
                    // by zero.
                    progress?.Report(new("Descargando " + f.Path, bytes, f.Size, bytes / Math.Max(watch.Elapsed.TotalSeconds, 0.001)));
                }
            }
            if (!await Matches(temp))
                throw new IOException("Descarga dañada: " + f.Path + ". Probá de nuevo más tarde.");
            File.Move(temp, cache, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static async Task<string> Hash(string path, CancellationToken ct = default)
    {
        await using var s = File.OpenRead(path);
        var h = await SHA256.HashDataAsync(s, ct);
        return Convert.ToHexString(h).ToLowerInvariant();
    }
}
public sealed record PackFile(string Path, string Url, string Sha256, long Size, bool DefaultOnly = false);
