/*
 * Reads and writes JSON files under a data root. The root callback is read again on every call.
 * Any file is written atomically: a temporary file is written beside it and then swapped in.
 * AtomicWrite can refuse to write when the current content's SHA-256 no longer matches a hash
 * taken earlier. ProcessMatches checks a recorded process id together with its start time.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>启动器本机数据目录中的 JSON 文件与原子写入。根目录在每次调用时读取。</summary>
internal sealed class LocalGameDataStore(Func<string> root, Action<string, string> ensureWithin)
{
    public static string GetRoot(string? testRoot) =>
        testRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PCL_Max");

    /// <summary>须位于根目录内。</summary>
    public string Address(string name)
    {
        var folder = root();
        // GetFullPath collapses segments such as "..". The resolved path is then passed with the
        // root to ensureWithin before it is returned.
        var path = Path.GetFullPath(Path.Combine(folder, name));
        ensureWithin(folder, path);
        return path;
    }

    public JObject ReadJson(string name)
    {
        var path = Address(name);
        // A missing file reads as an empty object.
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject();
    }

    public void WriteJson(string name, JObject value) => AtomicWrite(Address(name), Encoding.UTF8.GetBytes(value.ToString()), null, false);

    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>先写临时文件再替换；expectedHash 不为 null 时，当前内容须与之一致（文件不存在时为空字符串）。</summary>
    public static void AtomicWrite(string fileName, byte[] bytes, string? expectedHash, bool backup)
    {
        var exists = File.Exists(fileName);
        // Hashes are compared case-insensitively. A missing file matches only an empty expected
        // hash.
        if (expectedHash != null && !string.Equals(expectedHash, exists ? Hash(File.ReadAllBytes(fileName)) : "", StringComparison.OrdinalIgnoreCase))
            throw new IOException($"文件已被其他程序修改：{fileName}");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName))!);
        // The temporary file sits beside the target with a random eight-character suffix, so
        // Replace and Move stay within one folder.
        var temp = fileName + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllBytes(temp, bytes);
        // Replace swaps in the new content for an existing file, keeping the old one as .bak when
        // backup is set. A new file is simply moved into place.
        if (exists) File.Replace(temp, fileName, backup ? fileName + ".bak" : null);
        else File.Move(temp, fileName);
    }

    /// <summary>进程仍在运行，且启动时间与记录一致。</summary>
    public static bool ProcessMatches(int id, long startedUtc)
    {
        try
        {
            using var process = Process.GetProcessById(id);
            // Matching the start ticks as well as the id stops a reused process id from counting
            // as the recorded process. Any failure, including a missing process, gives false.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedUtc;
        }
        catch (Exception) { return false; }
    }
}
