using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// One file of a modpack version: where it goes, how to check it and where to fetch it.
/// </summary>
internal class PackUpdateFileData
{
    public string Relative = "";
    public string? Hash;
    public string HashAlgorithm = "sha1";
    public long Size;
    public List<string> Urls = new();
    public string? ProjectId;
    public string? FileId;
    public bool Override;
}

/// <summary>
/// A modpack version read from its archive.
/// </summary>
internal class PackUpdatePackageData<TFile>
{
    public string Name = "";
    public string Version = "";
    public string Minecraft = "";
    public Dictionary<ModLoaders, string> Loaders = new();
    public List<TFile> Files = new();
    public ResourcePlatforms Format;
    public JObject? Source;
    /// <summary>覆盖文件解压到、远程文件下载到的暂存文件夹：Stage/相对路径。</summary>
    public string Stage = "";
}

/// <summary>
/// What an update does to one relative path.
/// </summary>
internal class PackUpdateChangeData<TFile>
{
    /// <summary>0 新增、1 更新、2 删除、3 保留。</summary>
    public int Kind;
    public string Relative = "";
    public TFile? Old;
    public TFile? New;
    public string Reason = "";
    public bool Selected = true;
}

internal class PackUpdatePlanData<TPackage, TChange>
{
    public TPackage Package;
    public List<TChange> Changes = new();
    public string Root = "";
    public JObject? Baseline;
}
