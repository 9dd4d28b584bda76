using System.IO.Compression;

namespace PCLCS;

/// <summary>导出时记下的版本隔离选择。</summary>
internal class InstanceCloneExportChoiceData
{
    public InstanceCloneExportChoiceData(bool enabled, IEnumerable<string> extraVersionFolders)
    {
        Enabled = enabled;
        ExtraVersionFolders = extraVersionFolders?.ToList() ?? [];
    }

    public bool Enabled { get; }
    public IReadOnlyList<string> ExtraVersionFolders { get; }
}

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
    public static string NormalizeRelative(string value) => throw new NotImplementedException();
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

    public void ConfigureExport(string overridesFolder, bool enabled, IEnumerable<string> versionFolders) => throw new NotImplementedException();
    public TChoice ReadArchiveChoice(ZipArchive archive, string archiveBaseFolder) => throw new NotImplementedException();
    public void ConfigureTarget(string versionFolder, TChoice choice) => throw new NotImplementedException();

    /// <summary>隔离时游戏文件夹就是版本文件夹，否则是 .minecraft 文件夹。</summary>
    public string GameFolder(string versionFolder, string minecraftFolder, TChoice choice) => choice.Enabled ? versionFolder : minecraftFolder;

    public string OverrideTarget(string relative, string versionFolder, string gameFolder, TChoice choice) => throw new NotImplementedException();
    public void CopyOverrides(string overridesFolder, string versionFolder, string gameFolder, TChoice choice) => throw new NotImplementedException();
}
