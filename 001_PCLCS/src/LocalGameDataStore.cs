using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// 启动器本机数据目录中的 JSON 文件与原子写入。根目录在每次调用时读取。
/// </summary>
internal sealed class LocalGameDataStore
{
    private readonly Func<string> Root;
    private readonly Action<string, string> EnsureWithin;

    public LocalGameDataStore(Func<string> root, Action<string, string> ensureWithin)
    {
        Root = root;
        EnsureWithin = ensureWithin;
    }

    /// <summary>测试根目录不为空时使用它，否则为默认的数据目录。</summary>
    public static string GetRoot(string? testRoot) =>
        testRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PCL_Max");

    /// <summary>根目录中指定文件的路径，且必须位于根目录内。</summary>
    public string Address(string name)
    {
        var root = Root();
        var path = Path.GetFullPath(Path.Combine(root, name));
        EnsureWithin(root, path);
        return path;
    }

    /// <summary>读取 JSON 文件；文件不存在时返回空对象。</summary>
    public JObject ReadJson(string name)
    {
        var path = Address(name);
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject();
    }

    public void WriteJson(string name, JObject value) => AtomicWrite(Address(name), Encoding.UTF8.GetBytes(value.ToString()), null, false);

    /// <summary>小写十六进制 SHA-256。</summary>
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>先写临时文件再替换；expectedHash 不为 null 时，当前内容须与之一致。</summary>
    public static void AtomicWrite(string fileName, byte[] bytes, string? expectedHash, bool backup)
    {
        var exists = File.Exists(fileName);
        // 文件不存在时，预期的哈希须为空字符串
        if (expectedHash != null && !string.Equals(expectedHash, exists ? Hash(File.ReadAllBytes(fileName)) : "", StringComparison.OrdinalIgnoreCase))
            throw new IOException($"文件已被其他程序修改：{fileName}");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName))!);
        var temp = fileName + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllBytes(temp, bytes);
        if (exists) File.Replace(temp, fileName, backup ? fileName + ".bak" : null);
        else File.Move(temp, fileName);
    }

    /// <summary>该进程号的进程仍在运行，且启动时间与记录一致。</summary>
    public static bool ProcessMatches(int id, long startedUtc)
    {
        try
        {
            using var process = Process.GetProcessById(id);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedUtc;
        }
        catch (Exception) { return false; }
    }
}
