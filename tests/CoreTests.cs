/*
 * Tests for Prilatix.Core that run offline against a fake HTTP handler and a temporary folder.
 * xUnit builds a new instance for each test, so each test gets a fresh root folder, a Host whose
 * Routes answer every request, and a PackStore that reads channels and downloads through that
 * Host; Dispose deletes the root. Serve publishes a file's bytes and returns the matching
 * PackFile, and Pack wraps such files into an approved manifest for edition "lite". SignIn wires
 * every sign-in endpoint, so MicrosoftLogin runs its whole token chain without a network.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prilatix.Core;
using Xunit;

namespace Prilatix.Tests;

/// <summary>Stand-in for the channel, the download host and the sign-in services: answers from the test's own routes.</summary>
sealed class Host : HttpMessageHandler
{
    public readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Routes = new();
    /// <summary>
    /// Counts every request, matched or not, so a test can prove that a refusal happened before
    /// anything was sent.
    /// </summary>
    public int Requests;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        Requests++;
        // An unknown URL gets a 404 rather than an exception, so the code under test sees an
        // ordinary HTTP failure; after Routes.Clear, every request fails this way.
        return Task.FromResult(Routes.TryGetValue(r.RequestUri!.GetLeftPart(UriPartial.Path), out var f) ? f(r) : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
    /// <summary>
    /// JsonSerializerOptions.Default has no naming policy, so anonymous objects keep their C#
    /// property names, such as Token and DisplayClaims; lower-case keys are written as
    /// dictionaries.
    /// </summary>
    public static HttpResponseMessage Json(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body, options: JsonSerializerOptions.Default) };
}

/// <summary>
/// Report locks the list, so reports that arrive concurrently are all kept.
/// </summary>
sealed class Reports : List<Transfer>, IProgress<Transfer> { public void Report(Transfer t) { lock (this) Add(t); } }

public sealed class CoreTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("prilatix-").FullName;
    readonly Host host = new();
    readonly PackStore store;
    /// <summary>
    /// The store's HttpClient goes through the same Host, so Serve's routes answer its downloads
    /// and tests can count its requests.
    /// </summary>
    public CoreTests() => store = new(root, new HttpClient(host));
    public void Dispose() => Directory.Delete(root, true);

    PackFile Serve(string path, string text, bool defaultOnly = false)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The URL and the hash both come from the lowercase hex SHA-256 of the UTF-8 text, so
        // equal contents share one route; "a" is 1 byte, which is why a Bytes and Total of 1 is
        // expected later.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var url = "https://cdn.test/" + sha;
        host.Routes[url] = _ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        return new(path, url, sha, bytes.Length, defaultOnly);
    }
    /// <summary>
    /// Approved is true and the Minecraft version is 1.21.1, so Safety.Validate accepts the
    /// manifest outside QA mode; the tests change these fields with "with" to provoke refusals.
    /// </summary>
    static PackManifest Pack(string version, params PackFile[] files) => new(1, "lite", version, "1.21.1", "0.19.5", true, "Notas " + version, files.ToList());
    /// <summary>
    /// Install tests expect this folder to be empty after an install, whether it succeeded, failed
    /// or was cancelled.
    /// </summary>
    string Staging => Path.Combine(store.EditionRoot("lite"), "staging");

    [Fact]
    public async Task ChannelReadsTheEditionManifest()
    {
        var m = Pack("1.0.0", Serve("mods/a.jar", "a"));
        host.Routes["https://channel.test/packs/lite.json"] = _ => Host.Json(m);
        // Channel asks for the base URL plus the edition and ".json", which is the route
        // registered just above.
        var got = await store.Channel("https://channel.test/packs/", "lite", default);
        Assert.Equal(m.Files, got.Files);
        Safety.Validate(got, "lite");
    }

    [Fact]
    public async Task InstallPutsTheVerifiedFilesIntoANewCurrentRelease()
    {
        var reports = new Reports();
        // config/b.txt is passed with defaultOnly set, and it is still expected in the release
        // folder and counted in the 2/2 verification.
        var i = await store.Install(Pack("1.0.0", Serve("mods/a.jar", "a"), Serve("config/b.txt", "b", true)), reports, default);
        Assert.Equal(i.Release, store.Current("lite")!.Release);
        Assert.Equal("a", File.ReadAllText(Path.Combine(store.Release(i), "mods", "a.jar")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(store.Release(i), "config", "b.txt")));
        Assert.Equal("Archivos verificados: 2/2", reports.Last().Message);
        Assert.Contains(reports, t => t.Message == "Descargando mods/a.jar" && t.Bytes == 1 && t.Total == 1);
        Assert.Empty(Directory.GetFileSystemEntries(Staging));
    }

    [Fact]
    public async Task UpdateKeepsThePreviousReleaseForRollback()
    {
        var v1 = await store.Install(Pack("1.0.0", Serve("mods/a.jar", "a")), null, default);
        var v2 = await store.Install(Pack("1.1.0", Serve("mods/a.jar", "a2")), null, default);
        Assert.Equal("1.1.0", store.Current("lite")!.Version);
        // Rollback swaps the current and the previous release, so a second call brings v2 back.
        store.Rollback("lite");
        Assert.Equal(v1.Release, store.Current("lite")!.Release);
        store.Rollback("lite");
        Assert.Equal(v2.Release, store.Current("lite")!.Release);
    }

    [Fact]
    public async Task PlayVerifiesThePackAndPreparesTheGameFolder()
    {
        var i = await store.Install(Pack("1.0.0", Serve("mods/a.jar", "a"), Serve("options.txt", "defaults", true)), null, default);
        await store.Verify(i, default);
        // Prepare returns the release folder itself as the game folder, and on its first run it
        // copies the defaultOnly options.txt into the edition's userdata.
        string game = store.Prepare(i), options = Path.Combine(store.EditionRoot("lite"), "userdata", "options.txt");
        Assert.Equal(store.Release(i), game);
        Assert.Equal("defaults", File.ReadAllText(options));
        // What the player changed in the last session is kept at the next start.
        File.WriteAllText(Path.Combine(game, "options.txt"), "mine");
        // This second Prepare must copy the game folder's options.txt back into userdata rather
        // than restoring the defaults.
        store.Prepare(i);
        Assert.Equal("mine", File.ReadAllText(options));
        File.WriteAllText(Path.Combine(game, "mods", "a.jar"), "b");
        // Changing an installed mod must make Verify fail with an IOException that names the
        // file's pack path.
        var e = await Assert.ThrowsAsync<IOException>(() => store.Verify(i, default));
        Assert.Contains("mods/a.jar", e.Message);
    }

    [Fact]
    public async Task UpdateBringsItsOwnPackOverTheOneAnEarlierSessionPlayed()
    {
        var v1 = await store.Install(Pack("1.0.0", Serve("resourcepacks/p.zip", "p1")), null, default);
        store.Prepare(v1);
        var v2 = await store.Install(Pack("1.1.0", Serve("resourcepacks/p.zip", "p2")), null, default);
        // v1's Prepare left its own p.zip in play; preparing v2 must bring v2's copy, which Verify
        // then accepts against v2's hashes.
        string game = store.Prepare(v2);
        Assert.Equal("p2", File.ReadAllText(Path.Combine(game, "resourcepacks", "p.zip")));
        await store.Verify(v2, default);
    }

    [Fact]
    public async Task ExportZipsThePackWithItsInstructions()
    {
        string dest = Path.Combine(root, "manual.zip");
        await store.Export(Pack("1.0.0", Serve("mods/a.jar", "a")), dest, null, default);
        using var zip = ZipFile.OpenRead(dest);
        // The zip holds the pack files under their pack paths, in manifest order, followed by
        // INSTALACION.txt.
        Assert.Equal(new[] { "mods/a.jar", "INSTALACION.txt" }, zip.Entries.Select(x => x.FullName));
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public async Task FetchRefusesAWrongFileAndReusesAGoodCache()
    {
        var good = Serve("mods/a.jar", "a");
        var downloads = new Downloads(new HttpClient(host));
        string cache = Path.Combine(root, "cache", good.Sha256);
        // A hash that the served bytes do not match; the download must be refused and nothing may
        // be left in the cache folder.
        var wrong = good with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<IOException>(() => downloads.Fetch(wrong, cache, null, default));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "cache")));
        await downloads.Fetch(good, cache, null, default);
        // With every route gone, any request now gets a 404, so the next Fetch can only succeed by
        // reusing the cached, verified file.
        host.Routes.Clear();
        await downloads.Fetch(good, cache, null, default);
        Assert.Equal("a", File.ReadAllText(cache));
    }

    [Fact]
    public async Task FailedOrCancelledInstallLeavesTheCurrentReleaseAlone()
    {
        var v1 = await store.Install(Pack("1.0.0", Serve("mods/a.jar", "a")), null, default);
        // The served "a2" is 2 bytes while the manifest claims 5, so the install must fail on the
        // size.
        var bad = Pack("1.1.0", Serve("mods/a.jar", "a2") with { Size = 5 });
        await Assert.ThrowsAsync<IOException>(() => store.Install(bad, null, default));
        // The token is already cancelled, so the install must stop with an
        // OperationCanceledException and leave v1 current.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.Install(Pack("1.2.0", Serve("mods/a.jar", "a3")), null, new CancellationToken(true)));
        Assert.Equal(v1.Release, store.Current("lite")!.Release);
        Assert.Empty(Directory.GetFileSystemEntries(Staging));
    }

    [Fact]
    public async Task ChannelRefusesPlainHttpAndOversizedManifests()
    {
        var e = await Assert.ThrowsAsync<IOException>(() => store.Channel("http://channel.test/", "lite", default));
        Assert.Equal("El canal debe usar HTTPS.", e.Message);
        // A plain-HTTP channel must be refused before any request is sent.
        Assert.Equal(0, host.Requests);
        // A body of this size must be refused with "Manifiesto demasiado grande.".
        host.Routes["https://channel.test/pro.json"] = _ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[8_388_609]) };
        e = await Assert.ThrowsAsync<IOException>(() => store.Channel("https://channel.test/", "pro", default));
        Assert.Equal("Manifiesto demasiado grande.", e.Message);
    }

    [Fact]
    public void ValidateAndChildRefuseUnsafePacks()
    {
        var ok = Pack("1.0.0", Serve("mods/a.jar", "a"));
        // Refused checks the exact message, and qa is passed through to Validate as its third
        // argument.
        void Refused(PackManifest m, string message, bool qa = false) => Assert.Equal(message, Assert.Throws<IOException>(() => Safety.Validate(m, "lite", qa)).Message);
        Refused(ok with { Approved = false }, "Esta edición todavía no tiene una versión aprobada. Revisá las noticias del servidor.");
        // With qa set, an unapproved manifest is accepted.
        Safety.Validate(ok with { Approved = false }, "lite", true);
        Refused(ok with { Minecraft = "1.20.1" }, "Manifiesto incompatible.");
        // A "lite" manifest must be refused when the expected edition is "pro".
        Assert.Throws<IOException>(() => Safety.Validate(ok, "pro"));
        Refused(Pack("1", Serve("saves/w.dat", "w")), "El manifiesto intenta administrar una carpeta no permitida.");
        Refused(Pack("1", Serve("options.txt", "o")), "Los ajustes personales deben conservarse.");
        // Paths that differ only in case count as duplicates and are refused.
        Refused(Pack("1", Serve("mods/a.jar", "a"), Serve("MODS/A.jar", "b")), "Archivo o hash inválido.");
        var plain = Serve("mods/a.jar", "a") with { Url = "http://127.0.0.1/a.jar" };
        Refused(Pack("1", plain), "La descarga debe usar HTTPS.");
        Safety.Validate(Pack("1", plain), "lite", true);
        Refused(Pack("1", plain with { Url = "http://cdn.test/a.jar" }), "La descarga debe usar HTTPS.", true);
        // Child must refuse parent steps, backslashes, absolute and drive paths, dot segments, a
        // trailing dot, a reserved device name and an empty path.
        foreach (var path in new[] { "../a.jar", "mods\\a.jar", "/etc/passwd", "mods/./a.jar", "mods/a.", "mods/CON.jar", "C:/a.jar", "" })
            Assert.Throws<IOException>(() => Safety.Child(root, path));
        Assert.Equal(Path.Combine(root, "mods", "a.jar"), Safety.Child(root, "mods/a.jar"));
    }

    [Fact]
    public void EnsureNotRunningRefusesWhileTheGameRuns()
    {
        string er = store.EditionRoot("lite");
        using var me = Process.GetCurrentProcess();
        // The pid file holds the process id and the UTC start time in ticks; only when both match
        // a live process does EnsureNotRunning refuse.
        JsonIO.Atomic(Path.Combine(er, "game.pid"), new PackStore.GamePid(me.Id, me.StartTime.ToUniversalTime().Ticks));
        Assert.Throws<IOException>(() => PackStore.EnsureNotRunning(er));
        // A reused PID with another start time is not the game.
        JsonIO.Atomic(Path.Combine(er, "game.pid"), new PackStore.GamePid(me.Id, 1));
        PackStore.EnsureNotRunning(er);
    }

    /// <summary>Answers Microsoft's device code flow, Xbox, XSTS and Minecraft from the request it gets.</summary>
    MicrosoftLogin SignIn(string tokenError = "", bool owns = true, string clientId = "00000000-0000-0000-0000-000000000001")
    {
        const string Ms = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";
        // The first token poll answers authorization_pending, so Login must poll again; interval 0
        // lets that happen at once.
        int polls = 0;
        static async Task<JsonElement> Body(HttpRequestMessage r) => JsonDocument.Parse(await r.Content!.ReadAsStringAsync()).RootElement;
        host.Routes[Ms + "devicecode"] = _ => Host.Json(new Dictionary<string, object> { ["user_code"] = "ABCD", ["verification_uri"] = "https://www.microsoft.com/link", ["expires_in"] = 60, ["interval"] = 0, ["device_code"] = "dev" });
        host.Routes[Ms + "token"] = r =>
        {
            var form = r.Content!.ReadAsStringAsync().Result;
            // A refresh gets only a new access token, "ms2", with no refresh token, so the session
            // must keep r1.
            if (form.Contains("refresh_token=r1")) return Host.Json(new Dictionary<string, object> { ["access_token"] = "ms2" });
            // On the second poll, tokenError replaces the tokens when it is set; otherwise the
            // device code "dev" must have been sent to get "ms".
            return Host.Json(polls++ == 0 ? new Dictionary<string, object> { ["error"] = "authorization_pending" }
                : tokenError != "" ? new Dictionary<string, object> { ["error"] = tokenError }
                : new Dictionary<string, object> { ["access_token"] = form.Contains("device_code=dev") ? "ms" : "?", ["refresh_token"] = "r1" });
        };
        // Each later step echoes the token it received, so the final Minecraft token shows the
        // whole chain: rpsTicket "d=ms" gives "xbl-d=ms", then XSTS gives "xsts-xbl-d=ms", and the
        // identity token "XBL3.0 x=h;xsts-xbl-d=ms" is built from uhs "h".
        host.Routes["https://user.auth.xboxlive.com/user/authenticate"] = r => Host.Json(new { Token = "xbl-" + Body(r).Result.GetProperty("properties").GetProperty("rpsTicket").GetString() });
        host.Routes["https://xsts.auth.xboxlive.com/xsts/authorize"] = r => Host.Json(new { Token = "xsts-" + Body(r).Result.GetProperty("properties").GetProperty("userTokens")[0].GetString(), DisplayClaims = new { xui = new[] { new { uhs = "h", xid = "x1" } } } });
        host.Routes["https://api.minecraftservices.com/authentication/login_with_xbox"] = r => Host.Json(new Dictionary<string, object> { ["access_token"] = "mc:" + Body(r).Result.GetProperty("identityToken").GetString() });
        // When owns is false the items list is empty, which must end sign-in with the licence
        // message.
        host.Routes["https://api.minecraftservices.com/entitlements/mcstore"] = r => Host.Json(new { items = owns ? new[] { new { name = "game_minecraft", by = r.Headers.Authorization!.Parameter } } : [] });
        host.Routes["https://api.minecraftservices.com/minecraft/profile"] = _ => Host.Json(new { name = "Jugador", id = "0123abcd" });
        return new MicrosoftLogin(new HttpClient(host), clientId);
    }

    [Fact]
    public async Task SignInWithADeviceCodeReturnsTheMinecraftSession()
    {
        DevicePrompt? shown = null;
        var s = await SignIn().Login(p => shown = p, default);
        Assert.Equal("ABCD", shown!.Code);
        // The xid "x1" from the XSTS claims becomes the session's last field, and "r1" is kept as
        // its refresh token.
        Assert.Equal(new MicrosoftSession("Jugador", "0123abcd", "mc:XBL3.0 x=h;xsts-xbl-d=ms", "r1", "x1"), s);
        // A refresh answer without a new refresh token keeps the old one.
        Assert.Equal(new MicrosoftSession("Jugador", "0123abcd", "mc:XBL3.0 x=h;xsts-xbl-d=ms2", "r1", "x1"), await SignIn().Refresh("r1", default));
    }

    [Fact]
    public async Task SignInReportsDeclinedUnlicensedAndUnconfiguredAccounts()
    {
        var e = await Assert.ThrowsAsync<IOException>(() => SignIn("authorization_declined").Login(_ => { }, default));
        Assert.Equal("Cancelaste el acceso en Microsoft.", e.Message);
        e = await Assert.ThrowsAsync<IOException>(() => SignIn(owns: false).Login(_ => { }, default));
        Assert.Equal("Esta cuenta no tiene una licencia o suscripción activa de Minecraft Java.", e.Message);
        host.Requests = 0;
        // With clientId set to an empty string, Login must throw InvalidOperationException before
        // sending anything, so Requests was reset just above and must stay at zero.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SignIn(clientId: "").Login(_ => { }, default));
        Assert.Equal(0, host.Requests);
    }
}
