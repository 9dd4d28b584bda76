using System.Windows.Controls;

namespace PCL;

/// <summary>The mod page of an instance: the local mod list, its filters and loading state.</summary>
public class PageInstanceMod : GlassWorkspacePage
{
    internal enum FilterType { All, CanUpdate, Duplicate }

    internal static readonly HashSet<string> UpdatingInstanceModFolders = new(StringComparer.OrdinalIgnoreCase);

    internal FilterType Filter { get; set; }
    internal Button BtnManageDownload = new();
    internal Button BtnHintDownload = new();
    internal TextBlock LabEmptyHint = new();

    internal void LoaderRun(ModLoader.LoaderFolderRunType Type)
    {
        if (LauncherInstanceContext.Instance is { } Instance)
            ModLoader.LoaderFolderRun(LocalResourceLoaders.LocalResourceLoader, Path.Combine(Instance.PathIndie, "mods"), Type);
    }

    /// <summary>The mods the filter shows: those with a newer version, or sharing a mod id with another file.</summary>
    internal List<LocalResourceFile> Shown()
    {
        var Mods = LocalResourceLoaders.LocalResourceLoader.Output ?? [];
        return Filter switch
        {
            FilterType.CanUpdate => Mods.Where(Mod => Mod.LatestVersion != null).ToList(),
            FilterType.Duplicate => Mods.Where(Mod => Mods.Any(Other => Other != Mod && Other.ModIds.Intersect(Mod.ModIds).Any())).ToList(),
            _ => Mods
        };
    }

    internal void RefreshUI() => LabEmptyHint.Text = Shown().Count == 0 ? "没有符合条件的模组" : "";

    internal void RefreshBars() => BtnManageDownload.IsEnabled = (LocalResourceLoaders.LocalResourceLoader.Output ?? []).Any(Mod => Mod.LatestVersion != null);

    internal void SetLoadingProgress(bool Value) => IsEnabled = !Value;

    internal void SetLoadingCaption(string Value) => LabEmptyHint.Text = Value;
}
