/*
 * Shows a modpack update plan as a dialog that sorts file changes into kinds and passes nearly all
 * work to a generic preview controller. The constructor builds the base dialog's title and runtime
 * summary from the plan's package through the controller's static helpers, then creates the
 * controller with this view, the plan, the shared Counts dictionary and callbacks. Through those
 * callbacks the controller sets the active kind and shows warnings. Snapshot and review steps are
 * supplied only when selection validation is requested.
 */
using PCLCS;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PCL;

internal sealed class ModpackUpdatePreviewView : ModpackDialogView
{
    private readonly List<PackUpdateChange> Changes;
    /// <summary>
    /// Passed to the controller, which reads and writes the per-kind totals that this view exposes.
    /// </summary>
    internal readonly Dictionary<ChangeKind, int> Counts = new();
    private ChangeKind Kind;
    private readonly ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ChangeKind, Button, ScrollViewer> Controller;

    internal ChangeKind ActiveKind { get => Kind; private set => Kind = value; }

    internal ModpackUpdatePreviewView(PackUpdatePlan Plan, string CurrentMinecraft, Dictionary<ModLoaders, string> CurrentLoaders)
        : this(Plan, CurrentMinecraft, CurrentLoaders, false) { }

    internal ModpackUpdatePreviewView(PackUpdatePlan Plan, string CurrentMinecraft, Dictionary<ModLoaders, string> CurrentLoaders, bool ValidateSelection)
        : base(
            ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ChangeKind, Button, ScrollViewer>.PackageTitle(Plan.Package),
            RuntimeSummary(Plan.Package, CurrentMinecraft, CurrentLoaders),
            4, false)
    {
        // The lambda lets the controller switch the active kind by int index. The two engine
        // delegates are null unless ValidateSelection is true.
        Controller = new(this, Plan, CurrentMinecraft, CurrentLoaders, Counts, Value => Kind = (ChangeKind)Value, Text => GlassDialogControls.Notice(Text, DialogTone.Warning),
            ValidateSelection ? ModpackUpdate.Engine.SnapshotForPreview : null,
            ValidateSelection ? ModpackUpdate.Engine.ReviewPreview : null);
        // Kept as a reference to the controller's own change list, not a separate copy.
        Changes = Controller.Changes;
    }

    internal Task CloseAndDrainAsync() => Controller.CloseAndDrainAsync();

    /// <summary>
    /// Passes the raw index 4; the four ChangeKind members occupy 0 to 3.
    /// </summary>
    internal void ShowCompatibility() => Controller.ShowKind(4);

    /// <summary>
    /// The controller classifies by int, so the result is valid only while enum order matches its
    /// indices.
    /// </summary>
    internal static ChangeKind Classify(PackUpdateChange Change) => (ChangeKind)ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ChangeKind, Button, ScrollViewer>.Classify(Change);
    private static string KindName(ChangeKind Value) => ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ChangeKind, Button, ScrollViewer>.KindName((int)Value);

    private static string RuntimeSummary(PackUpdatePackage Package, string Minecraft, Dictionary<ModLoaders, string> Loaders) => ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ChangeKind, Button, ScrollViewer>.RuntimeSummary(Package, Minecraft, Loaders);

    private static string FolderName(string Relative) => ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ChangeKind, Button, ScrollViewer>.FolderName(Relative);

    internal void ShowKind(ChangeKind Value) => Controller.ShowKind((int)Value);

    /// <summary>
    /// Order matters: Added=0, Updated=1, Removed=2 and Preserved=3 are cast to and from the
    /// controller's int indices.
    /// </summary>
    internal enum ChangeKind
    {
        Added,
        Updated,
        Removed,
        Preserved
    }
}
