/*
 * Runs the built programs in out/ under mono as child processes, each test in a fresh temporary
 * folder. Repo is found by walking up from the test binaries to the folder that holds build.sh.
 * Mono returns the exit code and both output streams. The tests cover Launch's hand-off to the
 * bundled runtime, an uninstall driven by xdotool key presses, and Setup's exit codes and messages
 * when it refuses.
 */
using System.Diagnostics;
using Xunit;

namespace Prilatix.Tests;

/// <summary>Runs the programs that build.sh puts into out/ under mono, as a user would.</summary>
public sealed class ProgramTests : IDisposable
{
    static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    /// <summary>
    /// TrimEnd('/') matters because GetDirectoryName("/a/b/") gives "/a/b", which would not move up
    /// a level.
    /// </summary>
    static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "build.sh")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);
    readonly string temp = Directory.CreateTempSubdirectory("prilatix-").FullName;
    public void Dispose() => Directory.Delete(temp, true);

    static Process Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }
    static (int Code, string Out, string Err) Mono(string exe, params string[] args)
    {
        using var p = Start("mono", [exe, .. args]);
        // stderr is read asynchronously while stdout is read to its end, so a full stderr pipe
        // cannot block the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
    static string Setup => Path.Combine(Repo, "out", "Setup.exe");

    [Fact]
    public void LaunchStartsTheLauncherThroughTheBundledRuntime()
    {
        string runtime = Directory.CreateDirectory(Path.Combine(temp, "dotnet")).FullName;
        File.Copy(Path.Combine(Repo, "out", "payload", "Launch.exe"), Path.Combine(temp, "Launch.exe"));
        File.Copy(Path.Combine(Repo, "stubs", "dotnet", "dotnet.exe"), Path.Combine(runtime, "dotnet.exe"));
        var (code, output, _) = Mono(Path.Combine(temp, "Launch.exe"), "con espacios");
        Assert.Equal(0, code);
        // The output must have three lines: the launcher dll beside Launch.exe, the argument with
        // its space intact, and DOTNET_ROOT set to the bundled runtime folder.
        Assert.Equal(new[] { Path.Combine(temp, "VIVI2Launcher.dll"), "con espacios", "DOTNET_ROOT=" + runtime }, output.TrimEnd().Split('\n'));
    }

    [Fact]
    public void UninstallFromTheWindowRemovesTheListedFilesOnly()
    {
        foreach (var f in Directory.GetFiles(Path.Combine(Repo, "out", "payload"))) File.Copy(f, Path.Combine(temp, Path.GetFileName(f)));
        Directory.CreateDirectory(Path.Combine(temp, "dotnet", "shared"));
        // The marker file and the dotnet folder copy an installed layout; mio.txt is the user's
        // own file and must survive.
        File.WriteAllText(Path.Combine(temp, ".prilatix-installed"), "");
        File.WriteAllText(Path.Combine(temp, "mio.txt"), "x");
        using var uninstall = Start("mono", Path.Combine(temp, "Uninstall.exe"), "--test-mode", "--dir", temp);
        // "Desinstalar", keeping the data; the closing message is left open.
        using (var x = Start("timeout", "20", "xdotool", "search", "--sync", "--onlyvisible", "--name", "Desinstalar PRILATIX", "windowfocus", "--sync", "key", "Tab", "Return"))
        {
            x.WaitForExit();
            Assert.Equal(0, x.ExitCode);
        }
        // Waits up to 100 × 200 ms = 20 s for only mio.txt to remain, then kills the process,
        // which is still showing its closing message.
        for (int n = 0; n < 100 && Directory.GetFileSystemEntries(temp).Length > 1; n++) Thread.Sleep(200);
        uninstall.Kill();
        Assert.Equal(new[] { Path.Combine(temp, "mio.txt") }, Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public void SetupRefusesAMissingOrForeignFolder()
    {
        Assert.Equal(2, Mono(Setup, "--test-mode", "--silent").Code);
        // A directory given as "/srv/prilatix" must give exit code 3, unlike a missing --dir,
        // which gives 2.
        Assert.Equal(3, Mono(Setup, "--test-mode", "--silent", "--dir", "/srv/prilatix").Code);
        File.WriteAllText(Path.Combine(temp, "ajeno.txt"), "x");
        var (code, _, err) = Mono(Setup, "--test-mode", "--silent", "--dir", temp);
        Assert.Equal(1, code);
        Assert.Contains("archivos ajenos", err);
        // A refused install leaves the folder exactly as it was.
        Assert.Equal(new[] { Path.Combine(temp, "ajeno.txt") }, Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public void SilentInstallChecksThePayloadAndStopsAtTheRuntimeHash()
    {
        string cache = Directory.CreateDirectory(Path.Combine(temp, "cache")).FullName;
        // The cached runtime zips hold plain text, so their SHA512 check must fail.
        File.WriteAllText(Path.Combine(cache, "core-runtime.zip"), "no es de Microsoft");
        File.WriteAllText(Path.Combine(cache, "desktop-runtime.zip"), "tampoco");
        var (code, _, err) = Mono(Setup, "--test-mode", "--silent", "--dir", Path.Combine(temp, "app"), "--runtime-cache", cache);
        Assert.Equal(1, code);
        Assert.Contains("El runtime de Microsoft no pasó la verificación SHA512.", err);
        // After the failure only the cache folder is left, so the app folder is not kept.
        Assert.Equal(new[] { cache }, Directory.GetFileSystemEntries(temp));
    }
}
