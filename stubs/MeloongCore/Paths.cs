// Replacement for the outside library MeloongCore, written from the launcher's calls.
using System.IO;

namespace MeloongCore;

/// <summary>Well-known folders.</summary>
public static class Paths
{
    /// <summary>The launcher's folder: where its executable and assemblies sit, with a trailing separator.</summary>
    public static string Base { get; } = PathUtils.AddSlashSuffix(AppContext.BaseDirectory);

    /// <summary>The roaming application data folder.</summary>
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}

/// <summary>Path string helpers.</summary>
public static class PathUtils
{
    /// <summary>Drops a leading \\?\ (or \\?\UNC\) from a path.</summary>
    public static string RemoveExtendedPrefix(this string path)
    {
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path[8..];
        return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }

    /// <summary>Ends the path with a directory separator.</summary>
    public static string AddSlashSuffix(string path) =>
        path.EndsWith(System.IO.Path.DirectorySeparatorChar) || path.EndsWith(System.IO.Path.AltDirectorySeparatorChar)
            ? path : path + System.IO.Path.DirectorySeparatorChar;

    private static string Normalize(string path) =>
        System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(RemoveExtendedPrefix(path)));

    private static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Whether two paths name the same place.</summary>
    public static bool IsSame(string? first, string? second)
    {
        if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return false;
        return string.Equals(Normalize(first), Normalize(second), Comparison);
    }

    /// <summary>Whether child lies inside parent (not the same path).</summary>
    public static bool IsParentOf(string parent, string child)
    {
        if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(child)) return false;
        return Normalize(child).StartsWith(AddSlashSuffix(Normalize(parent)), Comparison);
    }
}

/// <summary>File helpers.</summary>
public static class FileUtils
{
    public static bool Exists(string path) => File.Exists(path);

    /// <summary>Copies a file, creating the target folder and overwriting the target.</summary>
    public static void Copy(string source, string target)
    {
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.Copy(source, target, true);
    }
}

/// <summary>Folder helpers.</summary>
public static class DirectoryUtils
{
    /// <summary>Full paths of the subfolders matching the pattern; none for a missing folder.</summary>
    public static IEnumerable<string> EnumerateDirectories(string folder, bool recursive, string pattern) =>
        Directory.Exists(folder)
            ? Directory.EnumerateDirectories(folder, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            : [];
}

/// <summary>String helpers.</summary>
public static class StringUtils
{
    /// <summary>A byte count in B, KB, MB, GB or TB.</summary>
    public static string FormatByteSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes} B" : $"{value:0.##} {units[unit]}";
    }
}

/// <summary>Registry helpers (Windows only).</summary>
public static class RegistryUtils
{
    /// <summary>Writes a string value under HKEY_CURRENT_USER\Software\{folder}.</summary>
    public static void Write(string folder, string name, string value)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\" + folder, true);
        key.SetValue(name, value);
    }
}
