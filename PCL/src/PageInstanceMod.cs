/*
 * Shows the mods folder of the current instance as loaded by
 * LocalResourceLoaders.LocalResourceLoader. Refresh and page load force a loader run on the
 * instance's mods folder. RefreshUI lists the loader's Output through the chosen filter.
 * RefreshBars, SetLoadingProgress and SetLoadingCaption are hooks that set the manage button,
 * whole-page enabling and the hint text.
 */
using System.Windows.Controls;

namespace PCL;

/// <summary>The mod page of an instance: the local mod list, its filters and loading state.</summary>
public class PageInstanceMod : GlassWorkspacePage, IRefreshable
{
    internal enum FilterType { All, CanUpdate, Duplicate }

    /// <summary>
    /// Entries compare without regard to letter case.
    /// </summary>
    internal static readonly HashSet<string> UpdatingInstanceModFolders = new(StringComparer.OrdinalIgnoreCase);

    internal FilterType Filter { get; set; }
    internal Button BtnManageDownload = new();
    internal Button BtnHintDownload = new();
    internal TextBlock LabEmptyHint = new();
    private readonly ListBox ListMods = new();

    public PageInstanceMod()
    {
        var ComboFilter = new ComboBox { ItemsSource = new[] { "全部", "可更新", "重复" }, SelectedIndex = 0, MinWidth = 96 };
        // The combo index is cast straight to FilterType, so the three items must stay in the
        // enum's order.
        ComboFilter.SelectionChanged += (_, _) => { Filter = (FilterType)ComboFilter.SelectedIndex; RefreshUI(); };
        ListLayout(ListMods, ComboFilter, LabEmptyHint);
        Loaded += (_, _) => Refresh();
    }

    public void Refresh() => LoaderRun(ModLoader.LoaderFolderRunType.ForceRun);

    internal void LoaderRun(ModLoader.LoaderFolderRunType Type)
    {
        if (LauncherInstanceContext.Instance is { } Instance)
            ModLoader.LoaderFolderRun(LocalResourceLoaders.LocalResourceLoader, Path.Combine(Instance.PathIndie, "mods"), Type);
    }

    /// <summary>The mods the filter shows: those with a newer version, or sharing a mod id with another file.</summary>
    internal List<LocalResourceFile> Shown()
    {
        // Before the loader has any output, every filter gives an empty list.
        var Mods = LocalResourceLoaders.LocalResourceLoader.Output ?? [];
        return Filter switch
        {
            FilterType.CanUpdate => Mods.Where(Mod => Mod.LatestVersion != null).ToList(),
            FilterType.Duplicate => Mods.Where(Mod => Mods.Any(Other => Other != Mod && Other.ModIds.Intersect(Mod.ModIds).Any())).ToList(),
            _ => Mods
        };
    }

    /// <summary>Lists each shown mod: file name, version, and the newer version when known.</summary>
    internal void RefreshUI()
    {
        var Mods = Shown();
        ListMods.Items.Clear();
        foreach (var Mod in Mods)
            ListMods.Items.Add($"{Path.GetFileName(Mod.Path)}  {Mod.CurrentVersion?.Version}{(Mod.LatestVersion == null ? "" : "  → " + Mod.LatestVersion.Version)}");
        // The hint is overwritten on every refresh, replacing any loading caption.
        LabEmptyHint.Text = Mods.Count == 0 ? "没有符合条件的模组" : "";
    }

    /// <summary>
    /// The button is enabled when any loaded mod has a newer version, whatever filter is shown.
    /// </summary>
    internal void RefreshBars() => BtnManageDownload.IsEnabled = (LocalResourceLoaders.LocalResourceLoader.Output ?? []).Any(Mod => Mod.LatestVersion != null);

    internal void SetLoadingProgress(bool Value) => IsEnabled = !Value;

    internal void SetLoadingCaption(string Value) => LabEmptyHint.Text = Value;
}
