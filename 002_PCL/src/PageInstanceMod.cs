using System.Windows.Controls;

namespace PCL;

/// <summary>
/// The mod page of an instance: the local mod list, its filters and loading state.
/// </summary>
public class PageInstanceMod : GlassWorkspacePage
{
    internal enum FilterType { All, CanUpdate, Duplicate }

    /// <summary>
    /// Mods folders whose mods are being updated.
    /// </summary>
    internal static readonly HashSet<string> UpdatingInstanceModFolders = new(StringComparer.OrdinalIgnoreCase);

    internal FilterType Filter { get; set; }
    internal Button BtnManageDownload = new();
    internal Button BtnHintDownload = new();
    internal TextBlock LabEmptyHint = new();

    internal void LoaderRun(ModLoader.LoaderFolderRunType Type) => throw new NotImplementedException();

    internal void RefreshUI() => throw new NotImplementedException();

    internal void RefreshBars() => throw new NotImplementedException();

    internal void SetLoadingProgress(bool Value) => throw new NotImplementedException();

    internal void SetLoadingCaption(string Value) => throw new NotImplementedException();
}
