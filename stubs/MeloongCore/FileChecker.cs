// Replacement for the outside library MeloongCore.
using System.IO;
using System.Security.Cryptography;

namespace MeloongCore;

public class FileChecker
{
    public long MinSize { get; set; } = -1;
    public long ActualSize { get; set; } = -1;
    public string? Hash { get; set; }

    public string? Check(string localPath)
    {
        var info = new FileInfo(localPath);
        if (!info.Exists) return "文件不存在：" + localPath;
        if (info.Length < MinSize) return $"文件大小 {info.Length} B 小于最小要求 {MinSize} B";
        if (ActualSize >= 0 && info.Length != ActualSize) return $"文件大小 {info.Length} B 与期望的 {ActualSize} B 不一致";
        if (string.IsNullOrWhiteSpace(Hash)) return null;
        using var stream = File.OpenRead(localPath);
        var actual = Convert.ToHexString(Hash.Trim().Length switch
        {
            32 => MD5.HashData(stream),
            40 => SHA1.HashData(stream),
            64 => SHA256.HashData(stream),
            128 => SHA512.HashData(stream),
            _ => throw new FormatException("无法识别的校验值：" + Hash)
        });
        return actual.Equals(Hash.Trim(), StringComparison.OrdinalIgnoreCase) ? null : $"文件校验值 {actual} 与期望的 {Hash} 不一致";
    }
}
