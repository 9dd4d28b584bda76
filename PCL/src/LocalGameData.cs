/*
 * A static front over one shared LocalGameDataStore. Its root comes from
 * LocalGameDataStore.GetRoot(TestRoot), and file names are resolved against the current Root on
 * each use, with InstanceResourceStore.EnsureWithin checking them. Gate is the lock that other
 * classes take around this data.
 */
using Newtonsoft.Json.Linq;
using PCLCS;

namespace PCL;

internal sealed class LocalGameData
{
    public static string TestRoot { get; set; }
    public static LocalGameDataStore Service => Store;
    /// <summary>
    /// Root is computed again on every access, so setting TestRoot takes effect on the next call.
    /// </summary>
    public static string Root => LocalGameDataStore.GetRoot(TestRoot);
    public static string Address(string Name) => Store.Address(Name);
    public static readonly object Gate = new();
    public static JObject ReadJson(string Name) => Store.ReadJson(Name);
    public static void WriteJson(string Name, JObject Value) => Store.WriteJson(Name, Value);
    public static string Hash(byte[] Bytes) => LocalGameDataStore.Hash(Bytes);
    public static void AtomicWrite(string FileName, byte[] Bytes, string ExpectedHash = null, bool Backup = false) => LocalGameDataStore.AtomicWrite(FileName, Bytes, ExpectedHash, Backup);
    public static bool ProcessMatches(int Id, long StartedUtc) => LocalGameDataStore.ProcessMatches(Id, StartedUtc);
    private static readonly LocalGameDataStore Store = new(() => Root, (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName, false));
}
