// Replacement for the outside library MeloongCore.
using System.IO;
using IOPath = System.IO.Path;

namespace MeloongCore;

public static class Paths
{
    public static string Base { get; } = PathUtils.AddSlashSuffix(AppContext.BaseDirectory);
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}

public static class PathUtils
{
    public static string RemoveExtendedPrefix(this string path) =>
        path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + path[8..] : path.StartsWith(@"\\?\") ? path[4..] : path;

    public static string AddSlashSuffix(string path) =>
        path.EndsWith(IOPath.DirectorySeparatorChar) || path.EndsWith(IOPath.AltDirectorySeparatorChar) ? path : path + IOPath.DirectorySeparatorChar;

    private static string Normalize(string path) => IOPath.TrimEndingDirectorySeparator(IOPath.GetFullPath(RemoveExtendedPrefix(path)));
    private static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static bool IsSame(string? first, string? second) =>
        !string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(second) && string.Equals(Normalize(first), Normalize(second), Comparison);

    public static bool IsParentOf(string parent, string child) =>
        !string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(child) && Normalize(child).StartsWith(AddSlashSuffix(Normalize(parent)), Comparison);
}

public static class FileUtils
{
    public static bool Exists(string path) => File.Exists(path);

    public static void Copy(string source, string target)
    {
        Directory.CreateDirectory(IOPath.GetDirectoryName(IOPath.GetFullPath(target))!);
        File.Copy(source, target, true);
    }
}

public static class DirectoryUtils
{
    public static IEnumerable<string> EnumerateDirectories(string folder, bool recursive, string pattern) =>
        Directory.Exists(folder) ? Directory.EnumerateDirectories(folder, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : [];
}

public static class StringUtils
{
    public static string FormatByteSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        for (; Math.Abs(value) >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return unit == 0 ? $"{bytes} B" : $"{value:0.##} {units[unit]}";
    }
}

public static class RegistryUtils
{
    public static void Write(string folder, string name, string value)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\" + folder, true);
        key.SetValue(name, value);
    }
}
