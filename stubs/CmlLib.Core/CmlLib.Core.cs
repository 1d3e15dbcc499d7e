// Stand-in for the CmlLib.Core library, which the package registry here does not serve and whose real work, installing
// Minecraft from its maker's servers, cannot be done here. It holds only the members the launcher calls: installing a
// version creates its folder, and the game's process starts the java found on PATH with the options it was given.
using System.Diagnostics;
using CmlLib.Core.Auth;

namespace CmlLib.Core
{
    /// <summary>BasePath is the game folder; Versions may point elsewhere so that installs share it.</summary>
    public class MinecraftPath(string basePath)
    {
        public string BasePath { get; set; } = Path.GetFullPath(basePath);
        public string Versions { get; set; } = Path.Combine(Path.GetFullPath(basePath), "versions");
    }

    public readonly record struct ByteProgress(long TotalBytes, long ProgressedBytes)
    {
        public double ToRatio() => TotalBytes <= 0 ? 0 : (double)ProgressedBytes / TotalBytes;
    }

    public sealed record MinecraftVersion(string Id, string Folder);

    public sealed class MLaunchOption
    {
        public MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
    }

    public class MinecraftLauncher(MinecraftPath path)
    {
        public event EventHandler<ByteProgress>? ByteProgressChanged;

        /// <summary>Creates the version's folder and reports the bytes it holds.</summary>
        public Task InstallAsync(string version, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var dir = Directory.CreateDirectory(Path.Combine(path.Versions, version));
            long bytes = dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            ByteProgressChanged?.Invoke(this, new(bytes, bytes));
            return Task.CompletedTask;
        }

        public Task<MinecraftVersion> GetVersionAsync(string version, CancellationToken ct)
        {
            string dir = Path.Combine(path.Versions, version);
            return Directory.Exists(dir) ? Task.FromResult(new MinecraftVersion(version, dir)) : throw new KeyNotFoundException("Versión no instalada: " + version);
        }

        /// <summary>The first java on PATH, or null when there is none.</summary>
        public string? GetJavaPath(MinecraftVersion version) => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d, OperatingSystem.IsWindows() ? "java.exe" : "java")).FirstOrDefault(File.Exists);

        public Process BuildProcess(MinecraftVersion version, MLaunchOption option)
        {
            var s = option.Session ?? throw new ArgumentException("Falta la sesión.");
            var info = new ProcessStartInfo(GetJavaPath(version) ?? throw new IOException("No se encontró Java.")) { WorkingDirectory = path.BasePath, UseShellExecute = false };
            foreach (var a in new[] { "-Xmx" + option.MaximumRamMb + "m", "--version", version.Id, "--gameDir", path.BasePath, "--username", s.Username, "--uuid", s.UUID,
                "--accessToken", s.AccessToken, "--xuid", s.Xuid ?? "", "--server", option.ServerIp ?? "", "--port", option.ServerPort.ToString() })
                info.ArgumentList.Add(a);
            return new Process { StartInfo = info };
        }
    }
}

namespace CmlLib.Core.Auth
{
    public sealed class MSession(string username, string accessToken, string uuid)
    {
        public string Username { get; } = username;
        public string AccessToken { get; } = accessToken;
        public string UUID { get; } = uuid;
        public string? Xuid { get; set; }
    }
}
