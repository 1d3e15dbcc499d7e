/*
 * Runs the launcher window: it reads launcher-config.json, fetches an edition's channel manifest,
 * installs or updates that edition through PackStore, signs in with Microsoft and starts the game.
 * The refresh, play, login and manual-export buttons go through Run, which holds the busy flag,
 * one cancellation source and the disabled controls for the length of one operation. manifest and
 * edition are shared state: changing edition or rolling back clears manifest, and UpdateAction
 * reads both, with the store's installed record, to label the main button. RuntimeVerification
 * installs vanilla 1.21.1 plus the Fabric loader profile, both for Play and for a standalone
 * check.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CmlLib.Core;
using CmlLib.Core.Auth;
using Prilatix.Core;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Prilatix.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Deserialized once in the constructor; an empty MicrosoftClientId only relabels the login
    /// button and does not disable the other actions.
    /// </summary>
    private sealed record Config(int Schema, string MicrosoftClientId, string ChannelBaseUrl, string ServerHost, int ServerPort, string Website, string Discord);
    /// <summary>
    /// The 15-minute timeout covers a whole request; a request that exceeds it throws
    /// TaskCanceledException, which Run reports with the same message as a user cancel.
    /// </summary>
    private Config config=null!; private readonly HttpClient http=new()
    {
        Timeout=TimeSpan.FromMinutes(15)
    }; private PackStore store=null!; private PackManifest? manifest; private CancellationTokenSource? operation;
    /// <summary>
    /// busy covers one Run operation and gameRunning a started game process; both block closing,
    /// edition changes, logout and rollback.
    /// </summary>
    private bool busy, gameRunning; private readonly string data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VIVI2Rennenex"); private MicrosoftSession? session; private string edition="lite";
    public MainWindow()
    {
        // The user agent is added to the shared client before PackStore is given that same client.
        InitializeComponent(); config=JsonIO.Read<Config>(Path.Combine(AppContext.BaseDirectory,"launcher-config.json")); http.DefaultRequestHeaders.UserAgent.ParseAdd("DORMERIO2Skymon/0.1.0"); store=new(data,http);
        if(String.IsNullOrWhiteSpace(config.MicrosoftClientId)){LoginButton.Content="Microsoft · pendiente"; LoginButton.ToolTip="Falta el Client ID público de PRILATIX. No se piden contraseñas.";}
        // Closing is cancelled while an operation or the game is running, so the user must cancel
        // or quit the game first.
        Closing+=(s,e)=>{if(busy||gameRunning){e.Cancel=true;MessageBox.Show("Esperá a que termine la operación o cerrá Minecraft. Podés cancelar una descarga.","PRILATIX");}};
    }
    private void SetStatus(string s)=>StatusLabel.Text=s;
    private async Task Run(Func<CancellationToken,Task> action)
    {
        // Only one operation at a time: a call made while busy or while the game runs returns at
        // once without running action.
        if(busy||gameRunning)return;
        busy=true;
        operation=new CancellationTokenSource();
        // Only Cancel stays live, and CancelClick signals this operation's token.
        LiteRadio.IsEnabled=ProRadio.IsEnabled=false; ActionButton.IsEnabled=RefreshButton.IsEnabled=LoginButton.IsEnabled=false; CancelButton.IsEnabled=true;
        try
        {
            await action(operation.Token);
        }
        catch(OperationCanceledException)
        {
            SetStatus("Operación cancelada. La versión anterior permanece intacta.");
        }
        catch(Exception x)
        {
            // HttpRequestException gets a generic connection message; any other exception text,
            // such as the sign-in or validation messages, is shown as is.
            SetStatus(x is HttpRequestException ? "No se pudo conectar. Revisá tu conexión o probá de nuevo más tarde." : x.Message);
        }
        finally {
            // finally re-enables the controls even after a failure and recomputes the button
            // label, since Install may have changed the installed version.
            busy=false; operation.Dispose(); operation=null; LiteRadio.IsEnabled=ProRadio.IsEnabled=ActionButton.IsEnabled=RefreshButton.IsEnabled=LoginButton.IsEnabled=true; CancelButton.IsEnabled=false; UpdateAction();
        }
    }
    /// <summary>
    /// Progress&lt;T&gt; created on the UI thread posts each report back to it, so the handler can
    /// touch controls; byte figures appear only when Total exceeds 1024, e.g. Bytes 52428800 of
    /// 104857600 shows 50.0/100.0 MB.
    /// </summary>
    private IProgress<Transfer> Progress()=>new Progress<Transfer>(p=>{ProgressBar.Value=p.Percent;SetStatus(p.Message+(p.Total>1024?$" · {p.Bytes/1048576.0:0.0}/{p.Total/1048576.0:0.0} MB · {p.BytesPerSecond/1048576.0:0.0} MB/s":""));});
    private void UpdateAction()
    {
        // No installed copy gives download; an approved manifest whose Version differs from the
        // installed one gives update; anything else, including no manifest yet or an unapproved
        // one, gives play.
        var c=store.Current(edition); ActionButton.Content=c is null?"Descargar última versión":manifest is{Approved:true}&&manifest.Version!=c.Version?"Actualizar a "+manifest.Version:"Jugar";
        // Size is the sum of every file's Size in MB, rounded to a whole number.
        if(manifest is not null)VersionLabel.Text=$"{edition.ToUpperInvariant()} · {manifest.Version} · {(manifest.Approved?"Publicada":"En validación")} · {manifest.Files.Sum(f=>f.Size)/1048576.0:0} MB";
    }
    private async Task Load(CancellationToken ct)
    {
        SetStatus("Buscando una versión aprobada…");
        manifest=await store.Channel(config.ChannelBaseUrl,edition,ct);
        // An unapproved manifest is still stored, so UpdateAction labels it as in validation and
        // never offers an update for it.
        if(!manifest.Approved)SetStatus("Esta edición está en validación. No se descargará ni iniciará una versión sin aprobar.");else
        {
            Safety.Validate(manifest,edition,false);SetStatus(manifest.ReleaseNotes);
        }
        UpdateAction();
    }
    private async void RefreshClick(object s,RoutedEventArgs e)=>await Run(Load);
    private void EditionChanged(object sender,RoutedEventArgs e)
    {
        // Events raised before initialization finishes, during an operation or while the game is
        // open leave edition unchanged; only the busy case explains why.
        if(!IsInitialized||busy||gameRunning){if(IsInitialized&&busy)
                SetStatus("Esperá o cancelá la operación antes de cambiar de edición.");return;}
        // Clearing manifest keeps the old edition's version from being shown or compared against
        // the new edition's install until the next Load.
        edition=ProRadio.IsChecked==true?"pro":"lite"; manifest=null;
        LiteCard.BorderBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(edition=="lite"?"#61DFFC":"#263853"));
        ProCard.BorderBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(edition=="pro"?"#F5CF64":"#263853"));
        // Default memory: lite picks index 1, (4+2*1)*1024 = 6144 MB; pro picks index 2, 8192 MB.
        MemoryBox.SelectedIndex=edition=="lite"?1:2;
        VersionLabel.Text="Buscá la última versión de "+edition.ToUpperInvariant(); UpdateAction();
    }
    private async void ActionClick(object sender,RoutedEventArgs e)=>await Run(async ct=>
    {
        // The manifest is reloaded first, so the install-or-play choice uses the channel's current
        // version rather than one fetched earlier.
        await Load(ct);
        if(manifest is null)
            return;
        Safety.Validate(manifest,edition,false);
        var current = store.Current(edition);
        // A missing install or any version difference, newer or older, leads to Install; only an
        // exact match launches.
        if(current is null||current.Version!=manifest.Version)
        {
            await store.Install(manifest,Progress(),ct,false);
            SetStatus("Edición instalada y verificada. Iniciá sesión con Microsoft para jugar.");
        }else
        {
            await Launch(current,ct);
        }
    });
    private async void LoginClick(object sender,RoutedEventArgs e)=>await Run(async ct=>
    {
        // Dispatcher.Invoke runs the device-code prompt on the UI thread and is synchronous, so
        // the callback waits until the dialog is dismissed.
        session=await new MicrosoftLogin(http,config.MicrosoftClientId).Login(p=>Dispatcher.Invoke(()=>{Clipboard.SetText(p.Code);MessageBox.Show("Código: "+p.Code+"\nYa se copió al portapapeles. Ingresalo únicamente en Microsoft para autorizar PRILATIX SKYMON.\n\nSe abrirá "+p.VerificationUri,"Acceso Microsoft");Open(p.VerificationUri);}),ct);
        // Only the refresh token is persisted; Authenticate later trades it for a new session.
        SaveRefresh(session.RefreshToken); AccountLabel.Text="Conectado como "+session.Username; SetStatus("Cuenta Microsoft y licencia de Minecraft Java verificadas.");
    });
    private void LogoutClick(object s,RoutedEventArgs e)
    {
        if(busy||gameRunning)
            return;
        session=null;
        // Removing the file means the next Play cannot sign in silently, because Authenticate
        // falls back to it when session is null.
        var path=Path.Combine(data,"account.dpapi");
        if(File.Exists(path))
            File.Delete(path);
        AccountLabel.Text="Sin sesión de Microsoft"; SetStatus("Sesión local eliminada. Las sesiones de tu navegador se administran desde Microsoft.");
    }
    /// <summary>
    /// CurrentUser scope ties the encrypted file to this Windows user; Authenticate reverses it
    /// with the same scope.
    /// </summary>
    private void SaveRefresh(string token){Directory.CreateDirectory(data);var b=System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(token),null,System.Security.Cryptography.DataProtectionScope.CurrentUser);File.WriteAllBytes(Path.Combine(data,"account.dpapi"),b);}
    private async Task Authenticate(CancellationToken ct)
    {
        // Fails before any network call when there is neither an in-memory session nor a saved
        // token.
        var path=Path.Combine(data,"account.dpapi"); if(session is null&&!File.Exists(path))throw new IOException("Iniciá sesión con Microsoft antes de jugar. No hay acceso offline o sin licencia.");
        // Every Play refreshes, even with a live session, and the refresh token returned
        // overwrites the saved one.
        var refresh=session?.RefreshToken??Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path),null,System.Security.Cryptography.DataProtectionScope.CurrentUser)); session=await new MicrosoftLogin(http,config.MicrosoftClientId).Refresh(refresh,ct); SaveRefresh(session.RefreshToken); AccountLabel.Text="Conectado como "+session.Username;
    }
    /// <summary>
    /// Play: the game's own files are shared under the store's root, while the prepared release is
    /// the game folder. gameRunning stays set until the game exits.
    /// </summary>
    private async Task Launch(Installed current,CancellationToken ct)
    {
        // Sign-in runs first, so an expired or unlicensed account stops before any file
        // verification or preparation.
        SetStatus("Verificando tu cuenta de Microsoft…"); await Authenticate(ct);
        SetStatus("Verificando archivos del modpack…"); await store.Verify(current,ct); string game=store.Prepare(current);
        // The game directory is the prepared release, but Versions points at the store's shared
        // minecraft/versions folder, so vanilla and Fabric files are shared by both editions and
        // all releases.
        var mc=new MinecraftPath(game){Versions=Path.Combine(store.Root,"minecraft","versions")}; var launcher=new MinecraftLauncher(mc); launcher.ByteProgressChanged+=InstallProgressChanged;
        var version=await RuntimeVerification.Install(mc,launcher,http,ct);
        // Indexes follow the MemoryBox items: 0, 1 and 2 are 4, 6 and 8 GB.
        var process=launcher.BuildProcess(version,new MLaunchOption{Session=new MSession(session!.Username,session.MinecraftToken,session.Uuid){Xuid=session.Xuid},MaximumRamMb=(4+2*MemoryBox.SelectedIndex)*1024,ServerIp=config.ServerHost,ServerPort=config.ServerPort});
        // EnableRaisingEvents is needed for Exited to fire; the handler runs off the UI thread,
        // hence Dispatcher.Invoke.
        process.EnableRaisingEvents=true; process.Exited+=(s,e)=>Dispatcher.Invoke(()=>{gameRunning=false;UpdateAction();SetStatus("Minecraft se cerró.");});
        process.Start(); gameRunning=true;
        // Pairing the process id with its UTC start ticks lets a reader tell this process from a
        // later one that reuses the id.
        JsonIO.Atomic(Path.Combine(store.EditionRoot(current.Edition),"game.pid"),new PackStore.GamePid(process.Id,process.StartTime.ToUniversalTime().Ticks));
        SetStatus("Minecraft está abierto. El launcher queda abierto hasta que cierres el juego.");
    }
    /// <summary>
    /// Exports a zip from the same validated manifest without installing; dismissing the save
    /// dialog ends the operation.
    /// </summary>
    private async void ManualClick(object s,RoutedEventArgs e)=>await Run(async ct=>{await Load(ct);if(manifest is null)return;Safety.Validate(manifest,edition,false);var dlg=new Microsoft.Win32.SaveFileDialog{Filter="Modpack ZIP|*.zip",FileName=$"PRILATIX-SKYMON-{edition}-{manifest.Version}.zip"};if(dlg.ShowDialog()==true){await store.Export(manifest,dlg.FileName,Progress(),ct);SetStatus("Archivo manual verificado y guardado. Usá un launcher con autenticación oficial.");}});
    /// <summary>
    /// userdata is created first so there is a folder to open even for an edition that was never
    /// installed.
    /// </summary>
    private void FolderClick(object s,RoutedEventArgs e){var u=Path.Combine(store.EditionRoot(edition),"userdata");Directory.CreateDirectory(u);Open(u);}
    /// <summary>
    /// Runs synchronously outside Run; clearing manifest stops the label from offering an update
    /// against the restored version until the next Load.
    /// </summary>
    private void RollbackClick(object s,RoutedEventArgs e){if(busy||gameRunning)return;try{store.Rollback(edition);manifest=null;UpdateAction();SetStatus("Versión anterior restaurada. Los datos personales se conservan.");}catch(Exception x){SetStatus(x.Message);}}
    private void HomeClick(object s,RoutedEventArgs e)=>SetStatus("Elegí Lite o Pro y buscá la última versión aprobada.");
    private void HelpClick(object s,RoutedEventArgs e)=>Open(config.Website+"/#ayuda");
    /// <summary>
    /// Only signals the token; Run's catch shows the cancelled message once the awaited work
    /// observes it.
    /// </summary>
    private void CancelClick(object s,RoutedEventArgs e)=>operation?.Cancel();
    /// <summary>
    /// UseShellExecute lets the same call open a URL in the default browser or a folder in
    /// Explorer.
    /// </summary>
    private static void Open(string target)=>Process.Start(new ProcessStartInfo(target){UseShellExecute=true});
    /// <summary>
    /// CmlLib progress events can arrive off the UI thread; the ratio is scaled to the 0–100 bar.
    /// </summary>
    private void InstallProgressChanged(object s,ByteProgress p)=>Dispatcher.Invoke(()=>{ProgressBar.Value=p.ToRatio()*100;SetStatus($"Minecraft y Java oficiales · {p.ProgressedBytes/1048576.0:0.0}/{p.TotalBytes/1048576.0:0.0} MB");});
}

public static class RuntimeVerification
{
    /// <summary>
    /// Uses its own client and a 15-minute token; throws if the version's Java path is null or
    /// missing, otherwise writes RUNTIME-PASS.json with fixed version strings and file-existence
    /// flags.
    /// </summary>
    public static async Task Run(string root)
    {
        Directory.CreateDirectory(root);
        var mc=new MinecraftPath(root);
        var launcher=new MinecraftLauncher(mc);
        using var http=new HttpClient();
        using var ct=new CancellationTokenSource(TimeSpan.FromMinutes(15));
        var version=await Install(mc,launcher,http,ct.Token);
        var java=launcher.GetJavaPath(version);
        if(java==null||!File.Exists(java))
            throw new IOException("Java runtime missing");
        File.WriteAllText(Path.Combine(root,"RUNTIME-PASS.json"),JsonSerializer.Serialize(new
        {
            minecraft="1.21.1",loader="0.19.5",java=File.Exists(java),vanilla=File.Exists(Path.Combine(root,"versions","1.21.1","1.21.1.jar")),launchedWindow=false,account="No Microsoft account configured; no offline session created"
        }));
    }
    /// <summary>
    /// The install steps that Run checks and Play uses.
    /// </summary>
    public static async Task<MinecraftVersion> Install(MinecraftPath mc,MinecraftLauncher launcher,HttpClient http,CancellationToken ct)
    {
        // Vanilla 1.21.1 is installed first because the Fabric profile inherits from it.
        await launcher.InstallAsync("1.21.1",ct);
        var dir=Path.Combine(mc.Versions,"fabric-loader-0.19.5-1.21.1");
        Directory.CreateDirectory(dir);
        var bytes=await http.GetByteArrayAsync("https://meta.fabricmc.net/v2/versions/loader/1.21.1/0.19.5/profile/json",ct);
        using var doc=JsonDocument.Parse(bytes);
        // The profile is saved only if its id matches the folder and file name under which the
        // launcher looks it up.
        if(doc.RootElement.GetProperty("id").GetString()!="fabric-loader-0.19.5-1.21.1")
            throw new IOException("Fabric profile mismatch");
        await File.WriteAllBytesAsync(Path.Combine(dir,"fabric-loader-0.19.5-1.21.1.json"),bytes);
        // Installing by the Fabric id fetches the loader libraries listed in the saved profile.
        await launcher.InstallAsync("fabric-loader-0.19.5-1.21.1",ct);
        return await launcher.GetVersionAsync("fabric-loader-0.19.5-1.21.1",ct);
    }
}
