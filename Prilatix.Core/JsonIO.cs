/*
 * Defines the pack manifest, installed-state and transfer-progress records, and reads and writes
 * them as JSON through one shared options object: camel-case names, case-insensitive on read,
 * indented on write.
 */
using System.Text.Json;
namespace Prilatix.Core;
public sealed record PackManifest(int Schema,string Edition,string Version,string Minecraft,string Fabric,bool Approved,string ReleaseNotes,List<PackFile> Files);
public sealed record Installed(string Edition,string Version,string Release,List<string> ManagedPaths);
/// <summary>
/// Percent is 0 when Total is zero or negative and is clamped to 0–100; for example, 50 of 200
/// bytes gives 25.
/// </summary>
public sealed record Transfer(string Message,long Bytes,long Total,double BytesPerSecond=0){public double Percent=>Total<=0?0:Math.Clamp(100.0*Bytes/Total,0,100);}
public static class JsonIO{public static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true};
public static T Read<T>(string path)=>JsonSerializer.Deserialize<T>(File.ReadAllText(path),Options)??throw new IOException("Archivo JSON vacío.");
/// <summary>
/// Serializes to path plus .tmp and flushes it to disk before moving it over the target, so a
/// failed write leaves any existing file in place.
/// </summary>
public static void Atomic<T>(string path,T value){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var t=path+".tmp";using(var f=new FileStream(t,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,value,Options);f.Flush(true);}File.Move(t,path,true);}}
