/*
 * Vets package contents before installation: Child resolves slash-separated relative paths
 * strictly under a root, NoLinks rejects reparse points on a path or its ancestors, and Validate
 * checks a manifest's edition, versions, limits, allowed folders and download URLs, using Child
 * only for its path checks.
 */
using System.Text.RegularExpressions;
namespace Prilatix.Core;
/// <summary>
/// The root gets exactly one trailing separator before the prefix test, so with root C:\inst a path
/// under C:\inst2 is rejected; the comparison ignores case.
/// </summary>
public static class Safety{public static string Child(string root,string relative){if(string.IsNullOrWhiteSpace(relative)||relative.Contains('\\')||relative.Contains(':')||relative.StartsWith('/')||relative.Split('/').Any(x=>x is""or"."or".."||x.EndsWith('.')||x.EndsWith(' ')||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(x,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase)))throw new IOException("Ruta no válida en el paquete.");var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));var a=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!full.StartsWith(a,StringComparison.OrdinalIgnoreCase))throw new IOException("Ruta fuera de la instancia.");return full;}
/// <summary>
/// Walks from the full path up to the volume root, skipping levels that do not exist yet, so it can
/// run before the target is created.
/// </summary>
public static void NoLinks(string path){for(var d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("No se admiten enlaces o junctions en la instalación.");}
public static void Validate(PackManifest m,string edition,bool qa=false){if(m.Schema!=1||m.Edition!=edition||edition is not("lite"or"pro")||!Regex.IsMatch(m.Version,"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")||m.Minecraft!="1.21.1"||m.Fabric!="0.19.5")throw new IOException("Manifiesto incompatible.");if(!m.Approved&&!qa)throw new IOException("Esta edición todavía no tiene una versión aprobada. Revisá las noticias del servidor.");if(m.Files.Count==0||m.Files.Count>20000||m.Files.Sum(f=>f.Size)>4L*1024*1024*1024)throw new IOException("Cantidad o tamaño de archivos inválido.");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in m.Files){Child(Path.GetTempPath(),f.Path);if(!seen.Add(f.Path)||!Regex.IsMatch(f.Sha256,"^[0-9a-fA-F]{64}$")||f.Size<0||f.Size>1024L*1024*1024)throw new IOException("Archivo o hash inválido.");if(!f.Path.StartsWith("mods/")||!f.Path.EndsWith(".jar")){if(!f.Path.StartsWith("config/")&&!f.Path.StartsWith("defaultconfigs/")&&!f.Path.StartsWith("resourcepacks/")&&!f.Path.StartsWith("shaderpacks/")&&!f.Path.StartsWith("fancymenu_data/")&&!f.Path.StartsWith("easy_npc/")&&!f.Path.StartsWith("polymer/")&&f.Path!="options.txt"&&f.Path!="servers.dat"&&!f.Path.StartsWith("docs/"))throw new IOException("El manifiesto intenta administrar una carpeta no permitida.");}if(f.Path=="options.txt"||f.Path.StartsWith("config/")||f.Path=="servers.dat")if(!f.DefaultOnly)throw new IOException("Los ajustes personales deben conservarse.");if(!Uri.TryCreate(f.Url,UriKind.Absolute,out var u)||(u.Scheme!="https"&&(!qa||!u.IsLoopback||u.Scheme!="http")))throw new IOException("La descarga debe usar HTTPS.");}}}
