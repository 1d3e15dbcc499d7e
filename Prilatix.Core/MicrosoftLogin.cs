/*
 * Signs a user in with the OAuth device code flow against Microsoft's consumer endpoint, or renews
 * a session from a refresh token. The resulting Microsoft access token is then exchanged for Xbox,
 * XSTS and Minecraft tokens. Login and Refresh both check the client ID, call the token endpoint
 * through Form, and pass the access and refresh tokens to Minecraft. Minecraft chains Post calls
 * for the token exchanges, then makes Get calls with the Minecraft bearer token to check ownership
 * and read the profile. Expected failures surface as IOException carrying a message for the user.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Prilatix.Core;

/// <summary>Flujo oficial Microsoft → Xbox → XSTS → Minecraft. La identidad sale solo de Mojang.</summary>
public sealed class MicrosoftLogin(HttpClient http, string clientId)
{
    private const string Authority = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";
    /// <summary>
    /// offline_access is the scope that makes the token endpoint also return a refresh token.
    /// </summary>
    private const string Scope = "XboxLive.signin offline_access";
    public async Task<MicrosoftSession> Login(Action<DevicePrompt> prompt, CancellationToken ct)
    {
        // Fails before any network call if clientId is not a GUID.
        Configured();
        using var code = await Form("devicecode?mkt=es-UY", new() { ["client_id"] = clientId, ["scope"] = Scope }, ct);
        // Form does not check the HTTP status, so a rejection is detected by an error field in the
        // JSON body.
        if (code.RootElement.TryGetProperty("error", out _))
            throw new IOException("Microsoft rechazó la solicitud de acceso. Revisá el registro de la aplicación.");
        var uri = RequiredString(code.RootElement, "verification_uri");
        var parsed = new Uri(uri);
        // The verification URI is shown to the user, so only https addresses on microsoft.com, its
        // subdomains or login.microsoftonline.com pass. The suffix check requires the leading dot,
        // so a host such as notmicrosoft.com fails.
        if (parsed.Scheme != "https" || !(parsed.Host == "microsoft.com" || parsed.Host.EndsWith(".microsoft.com") || parsed.Host == "login.microsoftonline.com"))
            throw new IOException("Microsoft devolvió una dirección no reconocida.");
        // For example, an expires_in of 900 sets the polling deadline 15 minutes from now.
        var expires = DateTimeOffset.UtcNow.AddSeconds(code.RootElement.GetProperty("expires_in").GetInt32());
        prompt(new(RequiredString(code.RootElement, "user_code"), uri, expires));
        var device = RequiredString(code.RootElement, "device_code");
        int seconds = code.RootElement.TryGetProperty("interval", out var iv) ? iv.GetInt32() : 5;
        while (DateTimeOffset.UtcNow < expires)
        {
            // The wait comes before every poll, including the first.
            await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
            using var token = await Form("token", new()
            {
                ["client_id"] = clientId,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["device_code"] = device
            }, ct);
            if (token.RootElement.TryGetProperty("error", out var e))
            {
                string value = e.GetString()!;
                // The user has not finished yet, so the loop polls again at the same interval.
                if (value == "authorization_pending") continue;
                // The added delay is kept, so repeated slow_down replies give intervals of 5, 10,
                // 15 seconds and so on.
                if (value == "slow_down") { seconds += 5; continue; }
                throw new IOException(value == "authorization_declined"
                    ? "Cancelaste el acceso en Microsoft."
                    : value == "expired_token"
                        ? "El código venció. Iniciá sesión de nuevo."
                        : "Microsoft no pudo completar la autenticación. Revisá cuenta y configuración de la aplicación.");
            }
            // The first response without an error ends polling, and it must carry both tokens.
            return await Minecraft(RequiredString(token.RootElement, "access_token"), RequiredString(token.RootElement, "refresh_token"), ct);
        }
        // Reached only when the deadline passes while authorization is still pending.
        throw new IOException("El código de Microsoft venció.");
    }

    public async Task<MicrosoftSession> Refresh(string refresh, CancellationToken ct)
    {
        Configured();
        using var token = await Form("token", new()
        {
            ["client_id"] = clientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refresh,
            ["scope"] = Scope
        }, ct);
        if (token.RootElement.TryGetProperty("error", out _))
            throw new IOException("La sesión venció. Volvé a iniciar sesión con Microsoft.");
        // A new refresh token replaces the old one if one is returned. Otherwise the token passed
        // in is kept.
        return await Minecraft(RequiredString(token.RootElement, "access_token"), token.RootElement.TryGetProperty("refresh_token", out var r) ? r.GetString() : refresh, ct);
    }

    private static string RequiredString(JsonElement e, string name)
        => e.GetProperty(name).GetString() ?? throw new IOException("Respuesta de autenticación incompleta.");
    private void Configured()
    {
        if (!Guid.TryParse(clientId, out _)) throw new InvalidOperationException("Microsoft pendiente de configuración: falta el Client ID público de PRILATIX. No se puede iniciar sesión hasta registrarlo y autorizar Minecraft.");
    }

    /// <summary>
    /// Returns the parsed body whatever the status code, unlike Post and Get. The caller disposes
    /// the document.
    /// </summary>
    private async Task<JsonDocument> Form(string route, Dictionary<string,string> fields, CancellationToken ct)
    {
        using var r = await http.PostAsync(Authority + route, new FormUrlEncodedContent(fields), ct);
        await using var s = await r.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(s, cancellationToken: ct);
    }
    private async Task<JsonDocument> Post(string url, object payload, CancellationToken ct)
    {
        using var r = await http.PostAsJsonAsync(url, payload, ct);
        if (!r.IsSuccessStatusCode) throw new IOException($"El servicio de acceso rechazó la solicitud ({(int)r.StatusCode}). Verificá permisos Xbox y autorización Minecraft de la aplicación.");
        await using var s = await r.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(s, cancellationToken: ct);
    }
    private async Task<JsonDocument> Get(string url, string token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new("Bearer", token);
        using var r = await http.SendAsync(req, ct);
        if (!r.IsSuccessStatusCode) throw new IOException("No se pudo consultar tu licencia o perfil de Minecraft Java.");
        await using var s = await r.Content.ReadAsStreamAsync(ct);
        return await JsonDocument.ParseAsync(s, cancellationToken: ct);
    }
    private async Task<MicrosoftSession> Minecraft(string access, string refresh, CancellationToken ct)
    {
        // Gets an Xbox user token by sending the Microsoft access token as the RPS ticket with a
        // d= prefix.
        using var xbox = await Post("https://user.auth.xboxlive.com/user/authenticate", new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + access },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        }, ct);
        // The XSTS token is requested for the Minecraft services relying party, using the Xbox
        // token from the previous step.
        using var xsts = await Post("https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { RequiredString(xbox.RootElement, "Token") } },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT"
        }, ct);
        // Reads the first xui claim. The user hash is required, while xid is optional and becomes
        // an empty string when absent.
        var xui = xsts.RootElement.GetProperty("DisplayClaims").GetProperty("xui")[0];
        string uhs = RequiredString(xui, "uhs");
        string xuid = xui.TryGetProperty("xid", out var xid) ? xid.GetString() ?? "" : "";
        // The identity token joins the user hash and the XSTS token in the XBL3.0 format.
        using var mc = await Post("https://api.minecraftservices.com/authentication/login_with_xbox", new
        {
            identityToken = "XBL3.0 x=" + uhs + ";" + RequiredString(xsts.RootElement, "Token")
        }, ct);
        string token = RequiredString(mc.RootElement, "access_token");
        using var owns = await Get("https://api.minecraftservices.com/entitlements/mcstore", token, ct);
        // An empty entitlement list means the account owns no Minecraft Java license.
        if (owns.RootElement.GetProperty("items").GetArrayLength() == 0)
            throw new IOException("Esta cuenta no tiene una licencia o suscripción activa de Minecraft Java.");
        using var profile = await Get("https://api.minecraftservices.com/minecraft/profile", token, ct);
        // The session keeps the Microsoft refresh token so that Refresh can renew it later.
        return new MicrosoftSession(RequiredString(profile.RootElement, "name"), RequiredString(profile.RootElement, "id"), token, refresh, xuid);
    }
}
public sealed record DevicePrompt(string Code, string VerificationUri, DateTimeOffset Expires);
public sealed record MicrosoftSession(string Username, string Uuid, string MinecraftToken, string RefreshToken, string Xuid);
