/*
 * Lets the user pick one release of a modpack, grouped by release channel, and signals when the
 * choice changes. The view passes the versions, its shared row list and a set of callbacks to a
 * generic controller. The controller builds and configures the rows through those callbacks and
 * reports selection back through them. A selection stores the chosen version and enables confirm
 * only when one exists, then the view's SelectionChanged event is raised.
 */
using PCLCS;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PCL;

internal sealed class ModpackVersionSelectView : ModpackDialogView
{
    private readonly List<ResourceVersion> Versions;
    /// <summary>
    /// Null until a row is chosen, which keeps the confirm button disabled.
    /// </summary>
    private ResourceVersion? SelectedVersion;
    private ResourceVersion.ReleaseTypes Channel;
    private readonly ModpackVersionSelectController<ResourceVersion, GlassDialogChoiceRow, Button, ScrollViewer> Controller;
    internal event EventHandler? SelectionChanged;
    internal ResourceVersion? Selected => SelectedVersion;
    internal ResourceVersion.ReleaseTypes ActiveChannel { get => Channel; private set => Channel = value; }
    /// <summary>
    /// Filled by the controller with the rows it creates through CreateItem.
    /// </summary>
    internal readonly List<GlassDialogChoiceRow> Selections = new();

    /// <summary>
    /// A null or whitespace CurrentVersion shows a fixed placeholder instead of an empty label.
    /// </summary>
    internal ModpackVersionSelectView(IEnumerable<ResourceVersion> Items, string ProjectName, string CurrentVersion)
        : base(ProjectName, "当前版本：" + (string.IsNullOrWhiteSpace(CurrentVersion) ? "未记录" : CurrentVersion), 3, false)
    {
        // Every row built for this dialog shares one group name, with ModBase.GetUuid() appended.
        var group = $"Modpack releases {ModBase.GetUuid()}";
        Controller = new(
            this, Items, Selections,
            new() {
                CreateItem = () => new(group),
                Configure = (item, version, info, tooltip) => item.Configure(version.Display, info, version, tooltip),
                Checked = item => item.IsSelected,
                OnCheck = (item, work) => item.Selected += work,
                OnChanged = (item, work) => item.SelectionChanged += work,
                Select = value => { SelectedVersion = value; SetCanConfirm(value != null); },
                SetChannel = Value => Channel = (ResourceVersion.ReleaseTypes)Value,
                SelectionChanged = () => SelectionChanged?.Invoke(this, EventArgs.Empty)
            });
        Versions = Controller.Versions;
    }

    private static ResourceVersion.ReleaseTypes ChannelOf(ResourceVersion Version) => (ResourceVersion.ReleaseTypes)ModpackVersionSelectController<ResourceVersion, GlassDialogChoiceRow, Button, ScrollViewer>.ChannelOf(Version);

    private static string ChannelName(ResourceVersion.ReleaseTypes Kind) => ModpackVersionSelectController<ResourceVersion, GlassDialogChoiceRow, Button, ScrollViewer>.ChannelName((int)Kind);

    internal void ShowChannel(ResourceVersion.ReleaseTypes Kind) => Controller.ShowChannel((int)Kind);
}
