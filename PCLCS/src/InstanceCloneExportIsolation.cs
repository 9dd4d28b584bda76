/*
 * Keeps a version-isolation choice across pack export and import. ConfigureExport writes the
 * enabled flag and the short names of extra version folders into a marker ini at the root of the
 * overrides folder. ReadArchiveChoice finds that marker inside the zip and rebuilds a choice
 * through the Create factory. ConfigureTarget then writes the flag into each version's own
 * settings, and GameFolder plus OverrideTarget decide where each override file lands before
 * CopyOverrides copies it. All disk and cache work goes through the host delegates, so the engine
 * itself only builds paths and parses text.
 */
using System.IO.Compression;

namespace PCLCS;

/// <summary>导出时记下的版本隔离选择。</summary>
internal class InstanceCloneExportChoiceData
{
    public InstanceCloneExportChoiceData(bool enabled, IEnumerable<string> extraVersionFolders)
    {
        Enabled = enabled;
        // A null folder list becomes empty, and ToList copies the sequence so the choice does not
        // follow later changes to the caller's collection.
        ExtraVersionFolders = extraVersionFolders?.ToList() ?? [];
    }

    public bool Enabled { get; }
    public IReadOnlyList<string> ExtraVersionFolders { get; }
}

/// <summary>
/// Callbacks the engine invokes without null checks, so each one it reaches must be set.
/// </summary>
internal sealed class InstanceCloneExportIsolationHost
{
    public Action<string, string, object> WriteIni;
    public Action<string> ClearIniCache;
    public Func<string, string> AddSlashSuffix;
    public Action<string, string> RemoveSettingCache;
    public Action<string, string> CopyFile;
}

internal static class InstanceCloneExportIsolationRules
{
    /// <summary>统一为“/”分隔的相对路径；根路径或含“..”的路径返回 null。</summary>
    public static string NormalizeRelative(string value)
    {
        var parts = (value ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // For example, "a\\b//c" gives "a/b/c". Empty input or "/" has no parts and gives null.
        // "C:/x" is rejected by the colon check, and "a/../b" is rejected by the dot-segment
        // check.
        return parts.Length == 0 || Path.IsPathRooted(value) || value.Contains(':') || parts.Any(p => p is "." or "..") ? null : string.Join("/", parts);
    }
}

/// <summary>
/// 整合包导出与导入之间保留“版本隔离”选择：导出时写标记，导入时读回并应用，覆盖文件按选择放到对应游戏文件夹。
/// </summary>
internal sealed class InstanceCloneExportIsolationEngine<TChoice> where TChoice : InstanceCloneExportChoiceData
{
    private readonly InstanceCloneExportIsolationHost Host;
    private readonly Func<bool, IEnumerable<string>, TChoice> Create;

    public InstanceCloneExportIsolationEngine(InstanceCloneExportIsolationHost host, Func<bool, IEnumerable<string>, TChoice> create)
    {
        Host = host;
        Create = create;
    }

    /// <summary>标记写在覆盖文件根目录的 PCL.ini 中，导入时随整合包读回。</summary>
    private const string MarkerFile = "PCL.ini", MarkerKey = "LivingExportVersionIsolation", FoldersKey = "LivingExportVersionIsolationFolders";
    private const string SettingKey = "VersionArgumentIndieV2";

    public void ConfigureExport(string overridesFolder, bool enabled, IEnumerable<string> versionFolders)
    {
        // AddSlashSuffix makes sure a separator sits between the folder and the marker file name.
        var file = Host.AddSlashSuffix(overridesFolder) + MarkerFile;
        Host.WriteIni(file, MarkerKey, enabled);
        // Only the last segment of each folder is stored, with trailing slashes trimmed first, so
        // "versions/Foo/" becomes "Foo". The '|' join is what ReadArchiveChoice splits again.
        Host.WriteIni(file, FoldersKey, string.Join("|", (versionFolders ?? []).Select(f => Path.GetFileName(f.TrimEnd('/', '\\')))));
    }

    /// <summary>整合包中没有标记时返回 null。</summary>
    public TChoice ReadArchiveChoice(ZipArchive archive, string archiveBaseFolder)
    {
        // A null, empty or unsafe base folder gives an empty prefix, so the marker is sought at
        // "overrides/PCL.ini". "pack\\" gives "pack/overrides/PCL.ini".
        var prefix = NormalizeRelativeOrEmpty(archiveBaseFolder);
        // Entry names are normalized too, so backslash-separated entries still match; the
        // comparison itself is case-sensitive.
        var entry = archive.Entries.FirstOrDefault(e => InstanceCloneExportIsolationRules.NormalizeRelative(e.FullName) == prefix + "overrides/" + MarkerFile);
        if (entry is null) return null;
        using var reader = new StreamReader(entry.Open());
        // Reads the marker as key:value lines split at the first colon and drops lines without
        // one. A key that appears twice makes ToDictionary throw.
        var values = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r').Split(':', 2)).Where(l => l.Length == 2).ToDictionary(l => l[0], l => l[1]);
        // A marker without the enabled key is treated like no marker at all.
        if (!values.TryGetValue(MarkerKey, out var enabled)) return null;
        // Only "True", in any letter case, enables isolation. A missing folders key gives no extra
        // folders.
        return Create(enabled.Equals("True", StringComparison.OrdinalIgnoreCase),
            values.GetValueOrDefault(FoldersKey, "").Split('|', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string NormalizeRelativeOrEmpty(string value) => InstanceCloneExportIsolationRules.NormalizeRelative(value) is { } r ? r + "/" : "";

    /// <summary>把选择写入该版本及随包附带的其他版本的实例设置，并清掉旧的缓存。</summary>
    public void ConfigureTarget(string versionFolder, TChoice choice)
    {
        // Trimming the trailing separator first makes ".../versions/A/" yield ".../versions", so
        // the extra folder names resolve as siblings of this version.
        var versions = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(versionFolder));
        // The target version comes first, followed by each extra folder.
        foreach (var folder in choice.ExtraVersionFolders.Select(f => Path.Combine(versions, f)).Prepend(versionFolder))
        {
            var slashed = Host.AddSlashSuffix(folder);
            var file = Path.Combine(slashed, "PCL", "Setup.ini");
            Host.WriteIni(file, SettingKey, choice.Enabled);
            // The cache is cleared only after the write, so a later read sees the new flag rather
            // than a stale one.
            Host.ClearIniCache(file);
            Host.RemoveSettingCache(SettingKey, slashed);
        }
    }

    /// <summary>隔离时游戏文件夹就是版本文件夹，否则是 .minecraft 文件夹。</summary>
    public string GameFolder(string versionFolder, string minecraftFolder, TChoice choice) => choice.Enabled ? versionFolder : minecraftFolder;

    /// <summary>versions 下的文件放回 .minecraft，标记文件不复制，其余放到游戏文件夹；不安全的路径返回 null。</summary>
    public string OverrideTarget(string relative, string versionFolder, string gameFolder, TChoice choice)
    {
        var rel = InstanceCloneExportIsolationRules.NormalizeRelative(relative);
        // Unsafe paths and the marker file (compared case-insensitively) give null, which
        // CopyOverrides skips.
        if (rel is null || rel.Equals(MarkerFile, StringComparison.OrdinalIgnoreCase)) return null;
        // Paths under versions/ are rooted two levels above the version folder. With versionFolder
        // "D:/g/versions/A", "versions/B/B.json" lands at "D:/g/versions/B/B.json" whatever the
        // game folder is.
        var root = rel.StartsWith("versions/", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(Path.Combine(versionFolder, "..", ".."))
            : gameFolder;
        // Forward slashes are turned back into the platform separator.
        return Path.Combine(Host.AddSlashSuffix(root), rel.Replace('/', Path.DirectorySeparatorChar));
    }

    public void CopyOverrides(string overridesFolder, string versionFolder, string gameFolder, TChoice choice)
    {
        // A pack without an overrides folder copies nothing.
        if (!Directory.Exists(overridesFolder)) return;
        // Each file is mapped by its path relative to the overrides folder, and files whose target
        // is null are skipped.
        foreach (var file in Directory.EnumerateFiles(overridesFolder, "*", SearchOption.AllDirectories))
            if (OverrideTarget(Path.GetRelativePath(overridesFolder, file), versionFolder, gameFolder, choice) is { } target)
                Host.CopyFile(file, target);
    }
}
