/*
 * Manages per-edition installs of a file pack under one data root. A manifest is fetched from a
 * channel, its files are downloaded into a cache keyed by hash, staged into a new release
 * directory, and then made active by rewriting current.json, with previous.json kept so Rollback
 * can swap the two. Install and Rollback hold an exclusive operation.lock and refuse to act while
 * the recorded game process is alive. Prepare and Capture move user files between a shared
 * userdata folder and the active release around each launch, and Export zips the same cached
 * files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prilatix.Core;

public sealed class PackStore(string dataRoot, HttpClient http)
{
    public string Root { get; } = Path.GetFullPath(dataRoot);
    /// <summary>
    /// Only "lite" and "pro" are accepted, so any other edition string fails here before any path
    /// is built.
    /// </summary>
    public string EditionRoot(string e) => (e is not ("lite" or "pro")) ? throw new IOException("Edición inválida") : Safety.Child(Root, "instances/" + e);
    /// <summary>
    /// Returns null when the edition has never been installed, which Install and Rollback treat as
    /// having no current release to save.
    /// </summary>
    public Installed? Current(string e) { string p=Path.Combine(EditionRoot(e),"current.json"); return File.Exists(p)?JsonIO.Read<Installed>(p):null; }
    public string Release(Installed i) => Safety.Child(EditionRoot(i.Edition), "releases/" + i.Release);
    public async Task<PackManifest> Channel(string baseUrl,string e,CancellationToken ct)
    { Uri u=new(new Uri(baseUrl),e+".json"); if(u.Scheme!="https")throw new IOException("El canal debe usar HTTPS."); byte[]b=await http.GetByteArrayAsync(u,ct); if(b.Length>8_388_608)throw new IOException("Manifiesto demasiado grande."); return JsonSerializer.Deserialize<PackManifest>(b,JsonIO.Options)??throw new IOException("Canal vacío."); }
    public async Task<Installed> Install(PackManifest m,IProgress<Transfer>? progress,CancellationToken ct,bool qa=false)
    {
        Safety.Validate(m,m.Edition,qa);
        // The lock stream lives until the method returns, and FileShare.None makes a concurrent
        // Install or Rollback on the same edition fail when it opens the file.
        string er=EditionRoot(m.Edition); Safety.NoLinks(er); Directory.CreateDirectory(er); using FileStream gate=new(Path.Combine(er,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); EnsureNotRunning(er);
        string stage=Path.Combine(er,"staging",Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        try
        {
            Downloads download=new(http); int done=0;
            // Cached copies are named by lowercase hash, so a file shared by several releases is
            // reused. File.Copy does not overwrite, so a repeated path in the manifest throws.
            foreach(PackFile f in m.Files){ct.ThrowIfCancellationRequested();string cache=Safety.Child(Root,"cache/"+f.Sha256.ToLowerInvariant()); await download.Fetch(f,cache,progress,ct);string dst=Safety.Child(stage,f.Path);Directory.CreateDirectory(Path.GetDirectoryName(dst)!);File.Copy(cache,dst);progress?.Report(new($"Archivos verificados: {++done}/{m.Files.Count}",done,m.Files.Count));}
            JsonIO.Atomic(Path.Combine(stage,"pack.json"),m);
            // Eight hex characters from a new GUID keep reinstalling the same version from
            // colliding, for example "1.2-3fa9c01b". After the move the stage path no longer
            // exists, so the finally block leaves the release alone.
            string release=m.Version+"-"+Guid.NewGuid().ToString("N")[..8];string final=Safety.Child(er,"releases/"+release);Directory.CreateDirectory(Path.GetDirectoryName(final)!);Directory.Move(stage,final);
            // previous.json is written before current.json, so a failure between the two still
            // leaves the old current in place.
            Installed? old=Current(m.Edition);if(old is not null)JsonIO.Atomic(Path.Combine(er,"previous.json"),old);
            // A cancellation here leaves the new release directory on disk without pointing
            // current.json at it.
            Installed current=new(m.Edition,m.Version,release,m.Files.Select(f=>f.Path).ToList());ct.ThrowIfCancellationRequested();JsonIO.Atomic(Path.Combine(er,"current.json"),current);return current;
        }
        finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
    }
    public void Rollback(string e)
    { string er=EditionRoot(e);Safety.NoLinks(er);EnsureNotRunning(er);using FileStream gate=new(Path.Combine(er,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);Installed previous=JsonIO.Read<Installed>(Path.Combine(er,"previous.json"));if(!Directory.Exists(Release(previous)))throw new IOException("No existe una versión anterior completa.");Installed? current=Current(e);JsonIO.Atomic(Path.Combine(er,"current.json"),previous);if(current is not null)JsonIO.Atomic(Path.Combine(er,"previous.json"),current); }
    public static void EnsureNotRunning(string er)
    { string p=Path.Combine(er,"game.pid"); if(!File.Exists(p))return; try{GamePid g=JsonIO.Read<GamePid>(p);using Process proc=Process.GetProcessById(g.Pid);if(!proc.HasExited&&proc.StartTime.ToUniversalTime().Ticks==g.StartTicks)throw new IOException("Cerrá Minecraft antes de cambiar esta edición.");}catch(ArgumentException){} }
    public sealed record GamePid(int Pid,long StartTicks);
    public async Task Verify(Installed i,CancellationToken ct)
    { string dir=Release(i);PackManifest m=JsonIO.Read<PackManifest>(Path.Combine(dir,"pack.json"));Safety.Validate(m,i.Edition,true);foreach(PackFile f in m.Files.Where(f=>!f.DefaultOnly)){string p=Safety.Child(dir,f.Path);if(!File.Exists(p)||new FileInfo(p).Length!=f.Size||await Downloads.Hash(p,ct)!=f.Sha256.ToLowerInvariant())throw new IOException("Archivo modificado: "+f.Path+". Volvé a instalar la edición para repararla.");} }
    public string Prepare(Installed i)
    { string er=EditionRoot(i.Edition);Safety.NoLinks(er);EnsureNotRunning(er);string r=Release(i);string u=Path.Combine(er,"userdata");Directory.CreateDirectory(u);
      // The marker from the previous launch means that release may hold newer user files, so they
      // are captured into userdata before anything is copied back.
      string pend=Path.Combine(er,"pending-game.json"); if(File.Exists(pend)){Installed old=JsonIO.Read<Installed>(pend);Capture(old);File.Delete(pend);}
      // Defaults are seeded only when missing, so later user edits in userdata survive.
      PackManifest m=JsonIO.Read<PackManifest>(Path.Combine(r,"pack.json"));foreach(PackFile f in m.Files.Where(f=>f.DefaultOnly)){string local=Safety.Child(u,f.Path);if(!File.Exists(local)){Directory.CreateDirectory(Path.GetDirectoryName(local)!);File.Copy(Safety.Child(r,f.Path),local);}}
      // The marker is written last, so the next Prepare captures what this launch changes.
      CopyUser(u,r);JsonIO.Atomic(pend,i);return r; }
    public void Capture(Installed i)
    { string r=Release(i),u=Path.Combine(EditionRoot(i.Edition),"userdata");Safety.NoLinks(r);Directory.CreateDirectory(u);
      // Files the release manages stay out of userdata, so an update's own packs are not
      // overwritten with the old ones.
      PackManifest m=JsonIO.Read<PackManifest>(Path.Combine(r,"pack.json"));CopyUser(r,u,m.Files.Where(f=>!f.DefaultOnly).Select(f=>Safety.Child(r,f.Path)).ToHashSet()); }
    /// <summary>
    /// Only these top-level names travel between userdata and a release; anything else in a release
    /// is never carried over.
    /// </summary>
    private static readonly string[] UserNames={"options.txt","servers.dat","optionsof.txt","config","screenshots","saves","resourcepacks","shaderpacks","XaeroWaypoints","XaeroWorldMap"};
    /// <summary>
    /// The managed set holds full source paths, so only files inside the release being captured are
    /// matched and skipped.
    /// </summary>
    private static void CopyUser(string from,string to,ISet<string>? managed=null){foreach(string n in UserNames){string s=Path.Combine(from,n),d=Path.Combine(to,n);if(File.Exists(s)){if(managed?.Contains(s)==true)continue;if((File.GetAttributes(s)&FileAttributes.ReparsePoint)!=0)throw new IOException("Enlace de archivo no admitido.");Directory.CreateDirectory(Path.GetDirectoryName(d)!);File.Copy(s,d,true);}else if(Directory.Exists(s))CopyTree(s,d,managed);}}
    private static void CopyTree(string from,string to,ISet<string>? managed){Safety.NoLinks(from);Directory.CreateDirectory(to);foreach(string f in Directory.EnumerateFiles(from)){if(managed?.Contains(f)==true)continue;if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new IOException("Enlace no admitido.");File.Copy(f,Path.Combine(to,Path.GetFileName(f)),true);}foreach(string d in Directory.EnumerateDirectories(from))CopyTree(d,Path.Combine(to,Path.GetFileName(d)),managed);}
    public async Task Export(PackManifest m,string dest,IProgress<Transfer>? progress,CancellationToken ct)
    { Safety.Validate(m,m.Edition,false);Downloads download=new(http);string temp=dest+".part";try{using(ZipArchive zip=ZipFile.Open(temp,ZipArchiveMode.Create)){foreach(PackFile f in m.Files){ct.ThrowIfCancellationRequested();string c=Safety.Child(Root,"cache/"+f.Sha256.ToLowerInvariant());await download.Fetch(f,c,progress,ct);zip.CreateEntryFromFile(c,f.Path);}using StreamWriter w=new(zip.CreateEntry("INSTALACION.txt").Open());w.Write($"PRILATIX SKYMON BETA {m.Edition} {m.Version}\nMinecraft {m.Minecraft}, Fabric {m.Fabric}, Java21. Usar instancia limpia y launcher con autenticación oficial.\nServidor play.game-server.example:25566. No incluye Minecraft ni Java; tu launcher debe obtenerlos de fuentes oficiales.\n");}File.Move(temp,dest,true);}finally{if(File.Exists(temp))File.Delete(temp);} }
}
