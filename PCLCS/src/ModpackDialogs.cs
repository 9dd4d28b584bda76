/*
 * Builds the content of the modpack update-preview and version-select dialogs. ModpackDialogView
 * stacks a heading, a subtitle, a wrapping row of tab buttons, a notice slot and a body slot.
 * Through CanConfirm and CanConfirmChanged it reports whether the dialog's confirm button may be
 * enabled. The two controllers fill that view: each constructor adds one tab per category and
 * shows the first non-empty category at once. Each tab click then replaces the body with a newly
 * built scrolling list. Tab and scroll types are generic and get content and click handling only
 * when they turn out to be ButtonBase or ScrollViewer; any other type is added to the view bare.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PCLCS;

/// <summary>
/// 整合包对话框内容的基类：标题、副标题、若干标签页，以及“确认”是否可用。
/// </summary>
internal abstract class ModpackDialogView : UserControl, PCL.IGlassDialogContent
{
    /// <summary>
    /// Tab buttons wrap onto extra rows when they do not fit the dialog width.
    /// </summary>
    private readonly WrapPanel Tabs = new() { Margin = new Thickness(0, 10, 0, 8) };
    private readonly ContentControl Notice = new();
    /// <summary>
    /// The body is capped at 420, so a long list scrolls inside the scroll viewer the controllers
    /// place here instead of growing the dialog.
    /// </summary>
    private readonly ContentControl Body = new() { MaxHeight = 420 };

    public string Title { get; }
    public string Subtitle { get; }
    public int TabCount { get; }
    public bool Compact { get; }
    /// <summary>
    /// Starts true, so a dialog that never calls SetCanConfirm can always be confirmed.
    /// </summary>
    public bool CanConfirm { get; private set; } = true;

    /// <summary>
    /// The visual tree is built once. The tab, notice and body slots stay in place and only their
    /// content is swapped, so AddTab, SetNotice and SetBody may be called any number of times after
    /// construction.
    /// </summary>
    protected ModpackDialogView(string title, string subtitle, int tabCount, bool compact)
    {
        Title = title;
        Subtitle = subtitle;
        TabCount = tabCount;
        Compact = compact;
        var heading = PCL.Theme.Text(title);
        heading.FontSize = 16;
        var root = new StackPanel();
        root.Children.Add(heading);
        root.Children.Add(PCL.Theme.Note(subtitle));
        root.Children.Add(Tabs);
        root.Children.Add(Notice);
        root.Children.Add(Body);
        Content = root;
    }

    /// <summary>
    /// The width depends on Compact alone: 440 when compact, 620 otherwise.
    /// </summary>
    public double PreferredWidth => Compact ? 440 : 620;

    /// <summary>CanConfirm 改变后触发；对话框的确认按钮随之启用或禁用。</summary>
    public event Action? CanConfirmChanged;

    /// <summary>
    /// The event fires even when the value does not change, so listeners must tolerate repeated
    /// notifications.
    /// </summary>
    protected internal void SetCanConfirm(bool value) { CanConfirm = value; CanConfirmChanged?.Invoke(); }

    /// <summary>加入一个标签页按钮。</summary>
    public void AddTab(UIElement tab) => Tabs.Children.Add(tab);
    /// <summary>列表上方的提示；null 时不显示。</summary>
    public void SetNotice(UIElement notice) => Notice.Content = notice;
    public void SetBody(UIElement body) => Body.Content = body;
}

/// <summary>
/// 整合包更新预览：按变化类型（0..3）列出计划中的变化，4 为兼容性视图。
/// </summary>
internal sealed class ModpackUpdatePreviewController<TFile, TPackage, TChange, TPlan, TKind, TButton, TScroll>
    where TFile : PackUpdateFileData
    where TPackage : PackUpdatePackageData<TFile>
    where TChange : PackUpdateChangeData<TFile>
    where TPlan : PackUpdatePlanData<TPackage, TChange>
    where TKind : struct, Enum
    where TButton : new()
    where TScroll : new()
{
    /// <summary>
    /// Only these four loaders are compared and summarised. Any other key in the loader
    /// dictionaries is ignored by RuntimeSummary and by the compatibility warning.
    /// </summary>
    private static readonly ModLoaders[] PackLoaders = [ModLoaders.Forge, ModLoaders.NeoForge, ModLoaders.Fabric, ModLoaders.Quilt];
    private readonly ModpackDialogView View;
    private readonly TPlan Plan;
    private readonly string CurrentMinecraft;
    private readonly Dictionary<ModLoaders, string> CurrentLoaders;
    private readonly Action<int> SetKind;
    private readonly Func<string, UIElement> Notice;
    /// <summary>
    /// Review is kept only when a snapshot function was given, so without one ReviewSelection never
    /// shows a warning.
    /// </summary>
    private readonly Func<TPlan, object, string> Review;
    /// <summary>
    /// Holds the snapshot taken once in the constructor. Every later review compares against the
    /// state at the moment the dialog opened.
    /// </summary>
    private readonly object Before;

    /// <summary>填写每类变化的数量，为 0..3 类与兼容性各建一个标签页，并显示第一个有内容的类别。snapshot 为 null 时不检查选择。</summary>
    public ModpackUpdatePreviewController(ModpackDialogView view, TPlan plan, string currentMinecraft, Dictionary<ModLoaders, string> currentLoaders,
        Dictionary<TKind, int> counts, Action<int> setKind, Func<string, UIElement> notice, Func<TPlan, object> snapshot, Func<TPlan, object, string> review)
    {
        View = view;
        Plan = plan;
        CurrentMinecraft = currentMinecraft;
        CurrentLoaders = currentLoaders;
        SetKind = setKind;
        Notice = notice;
        // Changes is the plan's own list, not a copy, so toggling Selected in the preview edits
        // the plan that will later be committed.
        Changes = plan.Changes;
        Before = snapshot?.Invoke(plan);
        Review = snapshot == null ? null : review;
        // Indices 0..3 are change kinds and 4 is the compatibility tab. The caller's counts
        // dictionary receives entries only for 0..3.
        for (int kind = 0; kind <= 4; kind++)
        {
            // A per-iteration copy for the lambdas. Capturing the loop variable itself would make
            // every handler see its final value, 5.
            int value = kind;
            if (kind < 4) counts[(TKind)Enum.ToObject(typeof(TKind), kind)] = Changes.Count(change => Classify(change) == value);
            var tab = new TButton();
            if (tab is ButtonBase button)
            {
                // Example: three changes of kind 1 give the label 更新（3）. The compatibility tab
                // shows no count.
                button.Content = kind < 4 ? $"{KindName(kind)}（{counts[(TKind)Enum.ToObject(typeof(TKind), kind)]}）" : KindName(kind);
                button.Margin = new Thickness(0, 0, 6, 6);
                button.Click += (_, _) => ShowKind(value);
            }
            // The double cast goes through object because TButton has no UIElement constraint. A
            // tab that is not a UIElement throws InvalidCastException here.
            view.AddTab((UIElement)(object)tab);
        }
        // Opens the first kind that has changes. When all four are empty, FirstOrDefault returns
        // 0, so the 新增 tab opens with its empty note.
        ShowKind(Enumerable.Range(0, 4).FirstOrDefault(kind => Changes.Any(change => Classify(change) == kind)));
    }

    public List<TChange> Changes { get; }

    /// <summary>预览不在后台做事，没有要等待的工作。</summary>
    public Task CloseAndDrainAsync() => Task.CompletedTask;

    /// <summary>显示一类变化（0..3，可勾选是否应用；保留项只列出）或兼容性（4）。</summary>
    public void ShowKind(int kind)
    {
        // SetKind reports the chosen tab to the caller before the body is rebuilt.
        SetKind(kind);
        var list = new StackPanel();
        // Kind 4, and any larger value, shows the runtime comparison instead of a file list.
        if (kind >= 4)
        {
            list.Children.Add(PCL.Theme.Text(RuntimeSummary(Plan.Package, CurrentMinecraft, CurrentLoaders)));
            // Warns when the Minecraft version differs, or when any of the four loaders differs in
            // version or in presence. A loader missing on one side compares as null.
            if (CurrentMinecraft != Plan.Package.Minecraft || PackLoaders.Any(loader => CurrentLoaders.GetValueOrDefault(loader) != Plan.Package.Loaders.GetValueOrDefault(loader)))
                list.Children.Add(Notice("游戏版本或模组加载器将改变：更新时会重新安装游戏组件，旧存档在新版本中打开前请先备份。"));
        }
        else
            foreach (var group in Changes.Where(change => Classify(change) == kind).GroupBy(change => FolderName(change.Relative)))
            {
                // Groups appear in order of first appearance. Files at the game root have the key
                // "" and are headed 游戏文件夹.
                list.Children.Add(PCL.Theme.Note(group.Key == "" ? "游戏文件夹" : group.Key));
                foreach (var change in group)
                {
                    var text = string.IsNullOrEmpty(change.Reason) ? change.Relative : $"{change.Relative}（{change.Reason}）";
                    // Kept items (kind 3) are plain text with no checkbox, so their Selected flag
                    // cannot be changed here.
                    if (kind == 3) { list.Children.Add(PCL.Theme.Text(text)); continue; }
                    // Each checkbox writes straight to the change object, and every toggle re-runs
                    // the review.
                    var box = new CheckBox { Content = text, IsChecked = change.Selected, Margin = new Thickness(0, 2, 0, 2) };
                    box.Checked += (_, _) => { change.Selected = true; ReviewSelection(); };
                    box.Unchecked += (_, _) => { change.Selected = false; ReviewSelection(); };
                    list.Children.Add(box);
                }
            }
        // Also reached for kind 4 only if the summary line were missing; for kinds 0..3 it means
        // no change has that kind.
        if (list.Children.Count == 0) list.Children.Add(PCL.Theme.Note("没有此类变化。"));
        var scroll = new TScroll();
        if (scroll is ScrollViewer viewer) viewer.Content = list;
        View.SetBody((UIElement)(object)scroll);
        // The review also runs on every tab switch, so the notice reflects the current selection
        // and disk state.
        ReviewSelection();
    }

    /// <summary>
    /// A null warning, either because Review is absent or because it finds nothing, clears the
    /// notice slot.
    /// </summary>
    private void ReviewSelection()
    {
        var warning = Review?.Invoke(Plan, Before);
        View.SetNotice(warning == null ? null : Notice(warning));
    }

    /// <summary>
    /// Falls back to 整合包更新 when the name is blank. Trim removes the trailing space left when
    /// Version is empty.
    /// </summary>
    public static string PackageTitle(TPackage package) => string.IsNullOrWhiteSpace(package.Name) ? "整合包更新" : $"{package.Name} {package.Version}".Trim();

    /// <summary>当前与新整合包的 Minecraft 和模组加载器，例如“Minecraft 1.20.1 → 1.20.4，Fabric 0.15.0”。</summary>
    public static string RuntimeSummary(TPackage package, string minecraft, Dictionary<ModLoaders, string> loaders)
    {
        // An unchanged value is printed once; otherwise the text is old → new, with null shown as
        // 无. Example: no local Fabric and 0.15.0 in the pack give Fabric 无 → 0.15.0.
        static string Pair(string name, string old, string @new) => old == @new ? $"{name} {old}" : $"{name} {old ?? "无"} → {@new ?? "无"}";
        var parts = new List<string> { Pair("Minecraft", minecraft, package.Minecraft) };
        // Lists only loaders present on at least one side, in the fixed PackLoaders order.
        foreach (var loader in PackLoaders.Where(loader => loaders.ContainsKey(loader) || package.Loaders.ContainsKey(loader)))
            parts.Add(Pair(loader.ToString(), loaders.GetValueOrDefault(loader), package.Loaders.GetValueOrDefault(loader)));
        return string.Join("，", parts);
    }

    /// <summary>
    /// The kind as set by the engine's Plan; PreserveModCollisions may later change an addition to
    /// 3.
    /// </summary>
    public static int Classify(TChange change) => change.Kind;

    /// <summary>
    /// Every value other than 0..3 gets the compatibility name.
    /// </summary>
    public static string KindName(int kind) => kind switch
    {
        0 => "新增",
        1 => "更新",
        2 => "删除",
        3 => "保留",
        _ => "兼容性"
    };

    /// <summary>相对路径的顶层文件夹；位于根目录时为空字符串。</summary>
    public static string FolderName(string relative)
    {
        // Backslashes count as separators when searching, but the slice is taken from the original
        // string. So mods\a.jar gives mods, config/x/y.toml gives config, and a.jar gives "".
        var index = relative.Replace('\\', '/').IndexOf('/');
        return index < 0 ? "" : relative[..index];
    }
}

/// <summary>
/// Callbacks through which the version-select controller creates, configures and observes rows of
/// the caller's row type. Every member must be set before the controller is built, because its
/// constructor already calls them through ShowChannel.
/// </summary>
internal sealed class ModpackVersionSelectHost<TVersion, TRow>
{
    public Func<TRow> CreateItem;
    public Action<TRow, TVersion, string, string> Configure;
    public Func<TRow, bool> Checked;
    public Action<TRow, EventHandler> OnCheck;
    public Action<TRow, EventHandler> OnChanged;
    /// <summary>
    /// Receives default(TVersion) to clear the selection.
    /// </summary>
    public Action<TVersion> Select;
    public Action<int> SetChannel;
    public Action SelectionChanged;
}

/// <summary>
/// 整合包版本选择：按发布通道（0..2）分页列出版本，选中一项后才可确认。
/// </summary>
internal sealed class ModpackVersionSelectController<TVersion, TRow, TButton, TScroll>
    where TButton : new()
    where TScroll : new()
{
    private readonly ModpackDialogView View;
    /// <summary>
    /// This is the caller's own list. It is refilled on every channel switch, so the caller always
    /// sees the rows currently on screen.
    /// </summary>
    private readonly List<TRow> Rows;
    private readonly ModpackVersionSelectHost<TVersion, TRow> Host;

    /// <summary>为三个发布通道各建一个标签页，显示第一个有版本的通道；选中前不可确认。</summary>
    public ModpackVersionSelectController(ModpackDialogView view, IEnumerable<TVersion> items, List<TRow> rows, ModpackVersionSelectHost<TVersion, TRow> host)
    {
        View = view;
        Rows = rows;
        Host = host;
        // Materialised once, so the tab counts and the channel lists read the same items.
        Versions = items.ToList();
        for (int channel = 0; channel < 3; channel++)
        {
            int value = channel;
            var tab = new TButton();
            if (tab is ButtonBase button)
            {
                // Each tab label carries the number of versions in that channel, counted over the
                // whole list.
                button.Content = $"{ChannelName(channel)}（{Versions.Count(version => ChannelOf(version) == value)}）";
                button.Margin = new Thickness(0, 0, 6, 6);
                button.Click += (_, _) => ShowChannel(value);
            }
            view.AddTab((UIElement)(object)tab);
        }
        // Opens the first channel that has versions, or channel 0 when none has any.
        ShowChannel(Enumerable.Range(0, 3).FirstOrDefault(channel => Versions.Any(version => ChannelOf(version) == channel)));
    }

    public List<TVersion> Versions { get; }

    /// <summary>列出一个通道的版本；换通道时清除选择。</summary>
    public void ShowChannel(int channel)
    {
        Host.SetChannel(channel);
        // The selection is cleared before the rows are rebuilt, so a version from the previous
        // channel is never left selected.
        Host.Select(default);
        Rows.Clear();
        var list = new StackPanel();
        foreach (var version in Versions.Where(version => ChannelOf(version) == channel))
        {
            var row = Host.CreateItem();
            var resource = version as PCL.ResourceVersion;
            // For a PCL.ResourceVersion the detail line is the release date as yyyy-MM-dd, two
            // spaces, then the comma-separated game versions. Other types get an empty detail line
            // and a null file name.
            Host.Configure(row, version, resource == null ? "" : $"{resource.ReleaseDate:yyyy-MM-dd}  {string.Join(", ", resource.GameVersions)}", resource?.FileName);
            // Checking a row selects its version directly.
            Host.OnCheck(row, (_, _) => Host.Select(version));
            // After any change, the selection is cleared once no row is still checked, and then
            // the caller is notified.
            Host.OnChanged(row, (_, _) => { if (!Rows.Any(Host.Checked)) Host.Select(default); Host.SelectionChanged(); });
            Rows.Add(row);
            list.Children.Add((UIElement)(object)row);
        }
        // Rows.Count is used rather than the panel, because only version rows are added to Rows.
        if (Rows.Count == 0) list.Children.Add(PCL.Theme.Note("这个通道没有可用的版本。"));
        var scroll = new TScroll();
        if (scroll is ScrollViewer viewer) viewer.Content = list;
        View.SetBody((UIElement)(object)scroll);
        // A final notification lets the caller refresh its confirm state after the cleared
        // selection.
        Host.SelectionChanged();
    }

    /// <summary>版本的发布通道：0 正式版、1 测试版、2 早期测试版。</summary>
    public static int ChannelOf(TVersion version) => version is PCL.ResourceVersion resource ? (int)resource.ReleaseType : 0;

    /// <summary>
    /// Every channel number above 1 maps to 早期测试版.
    /// </summary>
    public static string ChannelName(int channel) => channel switch { 0 => "正式版", 1 => "测试版", _ => "早期测试版" };
}
