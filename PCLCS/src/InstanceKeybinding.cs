/*
 * Reads, shows and edits an instance's key bindings. InstanceKeybindingReader builds entries from
 * the options.txt keys that begin with "key_", taking titles from a built-in vanilla table or from
 * language files inside mod jars. InstanceKeybindingFiles writes one changed value back under a
 * lock and a stale-value check. KeybindingPageController drives the page through view and host
 * delegates: RefreshBindings starts a load, BindingsLoaded receives the entries, RenderList
 * rebuilds the grouped rows and the conflict set, BeginCapture arms capture, and the key and mouse
 * handlers feed SaveBinding. Captured, Conflicts and KeyButtons are state shared by RenderList and
 * UpdateCaptureUi and must be kept in step.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// 实例的一项按键绑定。
/// </summary>
internal class InstanceKeybindingData
{
    /// <summary>options.txt 中的键名，如 key_key.jump。</summary>
    public string Key { get; set; } = "";
    /// <summary>当前绑定，如 key.keyboard.space。</summary>
    public string Value { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>分组标题。</summary>
    public string Category { get; set; } = "";
    /// <summary>
    /// Mod id, taken from the assets folder of the language file, and the jar file name. Both stay
    /// empty for vanilla keys and for keys without a title.
    /// </summary>
    public string ModName { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// Filled only for keys found in the vanilla table.
    /// </summary>
    public string Default { get; set; } = "";
}

/// <summary>
/// 读取实例的按键绑定（options.txt 与本地模组信息）。
/// </summary>
internal static class InstanceKeybindingReader
{
    /// <summary>原版按键：键名|标题|默认按键|分组。</summary>
    private const string Vanilla =
        "attack|攻击/摧毁|mouse.left|游戏内容;use|使用物品/放置方块|mouse.right|游戏内容;pickItem|选取方块|mouse.middle|游戏内容;" +
        "forward|向前|keyboard.w|移动;left|向左|keyboard.a|移动;back|向后|keyboard.s|移动;right|向右|keyboard.d|移动;" +
        "jump|跳跃|keyboard.space|移动;sneak|潜行|keyboard.left.shift|移动;sprint|疾跑|keyboard.left.control|移动;" +
        "drop|丢弃所选物品|keyboard.q|物品栏;inventory|开启/关闭物品栏|keyboard.e|物品栏;swapOffhand|与副手交换物品|keyboard.f|物品栏;" +
        "hotbar.1|快捷栏 1|keyboard.1|物品栏;hotbar.2|快捷栏 2|keyboard.2|物品栏;hotbar.3|快捷栏 3|keyboard.3|物品栏;" +
        "hotbar.4|快捷栏 4|keyboard.4|物品栏;hotbar.5|快捷栏 5|keyboard.5|物品栏;hotbar.6|快捷栏 6|keyboard.6|物品栏;" +
        "hotbar.7|快捷栏 7|keyboard.7|物品栏;hotbar.8|快捷栏 8|keyboard.8|物品栏;hotbar.9|快捷栏 9|keyboard.9|物品栏;" +
        "chat|打开聊天栏|keyboard.t|多人游戏;playerlist|显示玩家列表|keyboard.tab|多人游戏;command|输入命令|keyboard.slash|多人游戏;" +
        "socialInteractions|社交屏幕|keyboard.p|多人游戏;saveToolbarActivator|保存快捷栏|keyboard.c|创造模式;loadToolbarActivator|加载快捷栏|keyboard.x|创造模式;" +
        "screenshot|截图|keyboard.f2|杂项;togglePerspective|切换视角|keyboard.f5|杂项;smoothCamera|切换电影视角|keyboard.unknown|杂项;" +
        "fullscreen|切换全屏|keyboard.f11|杂项;spectatorOutlines|高亮玩家（旁观者）|keyboard.unknown|杂项;advancements|进度|keyboard.l|杂项";

    /// <summary>
    /// Each ';' item is split on '|' into name, title, default and category, and the prefixes are
    /// added, so "attack|…|mouse.left|…" becomes key "key_key.attack" with default
    /// "key.mouse.left". A repeated name would make ToDictionary throw when the type is
    /// initialized.
    /// </summary>
    public static readonly Dictionary<string, (string Title, string Default, string Category)> Defaults = Vanilla.Split(';')
        .Select(item => item.Split('|')).ToDictionary(part => "key_key." + part[0], part => (part[1], "key." + part[2], part[3]), StringComparer.Ordinal);

    /// <summary>
    /// ensureWithin is called with the game folder and each path before that path is used. warn
    /// receives per-jar read failures, and factory creates every entry.
    /// </summary>
    public static List<InstanceKeybindingData> ReadBindings(string gameFolder, CancellationToken token, Action<string, string> ensureWithin, Action<Exception, string> warn, Func<string, string> normalizeTitle, Func<InstanceKeybindingData> factory)
    {
        var options = Path.Combine(gameFolder, "options.txt");
        ensureWithin(gameFolder, options);
        // Without options.txt there are no "key_" values, so the result is empty even if mods
        // define titles.
        var values = File.Exists(options) ? PersonalOptionsRules.Parse(File.ReadAllText(options)) : [];
        // 模组按键的标题来自模组的语言文件，zh_cn 优先。
        var titles = new Dictionary<string, (string Title, string Mod, string File)>(StringComparer.Ordinal);
        var mods = Path.Combine(gameFolder, "mods");
        ensureWithin(gameFolder, mods);
        // Jars are visited in ordinal name order, and later writes overwrite earlier ones, so when
        // two jars define the same title key the one sorting last wins.
        foreach (var jar in Directory.Exists(mods) ? Directory.GetFiles(mods, "*.jar").Order(StringComparer.Ordinal).ToArray() : [])
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var zip = ZipFile.OpenRead(jar);
                // Only en_us or zh_cn .json or .lang files directly under assets/<id>/lang
                // qualify. Ordering false before true reads en_us first, so zh_cn titles overwrite
                // them.
                foreach (var entry in zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^assets/[^/]+/lang/(en_us|zh_cn)\.(json|lang)$", RegexOptions.IgnoreCase))
                    .OrderBy(e => e.FullName.Contains("zh_cn", StringComparison.OrdinalIgnoreCase)))
                {
                    using var reader = new StreamReader(entry.Open());
                    var text = reader.ReadToEnd();
                    // JSON files contribute their top-level properties. .lang lines are split at
                    // the first '=', and lines without '=' are skipped.
                    var pairs = entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        ? JObject.Parse(text).Properties().Select(p => (p.Name, Value: p.Value.ToString()))
                        : text.Split('\n').Where(line => line.Contains('=')).Select(line => (Name: line[..line.IndexOf('=')], Value: line[(line.IndexOf('=') + 1)..].TrimEnd('\r')));
                    foreach (var (name, value) in pairs)
                        if (name.StartsWith("key.", StringComparison.Ordinal)) titles[name] = (value, entry.FullName.Split('/')[1], Path.GetFileName(jar));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A bad zip or malformed JSON only skips the rest of that jar, keeping titles
                // already read from it, while cancellation still propagates.
                warn(ex, "读取模组语言文件失败：" + jar);
            }
        }
        var result = new List<InstanceKeybindingData>();
        // Only options that start with "key_" become entries.
        foreach (var (key, value) in values.Where(pair => pair.Key.StartsWith("key_", StringComparison.Ordinal)))
        {
            token.ThrowIfCancellationRequested();
            var item = factory();
            item.Key = key;
            item.Value = value;
            // The vanilla table wins. Otherwise the lang lookup strips "key_", so "key_key.jump"
            // is looked up as "key.jump". Keys found nowhere get the stripped name as title and
            // the 其他 category.
            if (Defaults.TryGetValue(key, out var vanilla))
                (item.Title, item.Default, item.Category) = vanilla;
            else if (titles.TryGetValue(key[4..], out var mod))
                (item.Title, item.ModName, item.FileName, item.Category) = (mod.Title, mod.Mod, mod.File, mod.Mod);
            else
                (item.Title, item.Category) = (key[4..], "其他");
            // normalizeTitle is applied to every title, whatever its source.
            item.Title = normalizeTitle(item.Title);
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Current value and default are both the vanilla default, for a fresh set of bindings.
    /// </summary>
    public static List<InstanceKeybindingData> DefaultBindings(Func<InstanceKeybindingData> factory) => Defaults.Select(pair =>
    {
        var item = factory();
        (item.Key, item.Title, item.Value, item.Default, item.Category) = (pair.Key, pair.Value.Title, pair.Value.Default, pair.Value.Default, pair.Value.Category);
        return item;
    }).ToList();
}

/// <summary>
/// 把修改后的按键写回 options.txt。
/// </summary>
internal static class InstanceKeybindingFiles
{
    /// <summary>当前值不是 previous 时拒绝，以免覆盖别处的修改。</summary>
    public static void Save(string gameFolder, string key, string previous, string replacement, object gate, Func<bool> hasRunningGame, Action<string, string> ensureWithin, Action<string> iniClearCache)
    {
        var options = Path.Combine(gameFolder, "options.txt");
        ensureWithin(gameFolder, options);
        // The lock spans the running-game check, the read, the comparison and the write, so saves
        // sharing the same gate cannot interleave.
        lock (gate)
        {
            if (hasRunningGame()) throw new IOException("游戏正在运行，请关闭游戏后再修改按键。");
            var text = File.Exists(options) ? File.ReadAllText(options) : "";
            // A missing key and a null previous both count as empty. Any other mismatch throws
            // before anything is written.
            if ((PersonalOptionsRules.Parse(text).GetValueOrDefault(key) ?? "") != (previous ?? ""))
                throw new IOException("按键已被其他程序修改，请刷新后重试。");
            // Only this key is changed in the text read under the lock; other lines are passed to
            // SetValues unchanged.
            File.WriteAllText(options, PersonalOptionsRules.SetValues(text, new Dictionary<string, string> { [key] = replacement }));
            // The cache for options.txt is cleared after the write, so later reads see the new
            // value.
            iniClearCache(options);
        }
    }
}

/// <summary>
/// 按键绑定的显示文本。
/// </summary>
internal static class InstanceKeybindingView
{
    /// <summary>如 key.keyboard.left.shift → Left Shift。</summary>
    public static string DisplayKey(string binding)
    {
        var name = PersonalOptionsRules.NormalizeBinding(binding ?? "");
        // An empty or unknown binding is shown as 无.
        if (name is "" or "key.keyboard.unknown") return "无";
        if (name.StartsWith("key.mouse.", StringComparison.Ordinal))
            return name[10..] switch { "left" => "鼠标左键", "right" => "鼠标右键", "middle" => "鼠标中键", var n => "鼠标按键 " + n };
        if (name.StartsWith("key.keyboard.", StringComparison.Ordinal)) name = name[13..];
        // Each dot segment is capitalized and joined with spaces, so "key.keyboard.page.up"
        // becomes "Page Up". The length check covers empty segments left by doubled dots.
        return string.Join(" ", name.Split('.').Select(part => part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..]));
    }
}

/// <summary>
/// 个人方案中某个按键的状态：保存的显示按键（未保存为 null）及是否参与同步。
/// </summary>
internal sealed record KeybindingPersonalState(string? DisplayKey, bool Participates);

/// <summary>
/// UpdateCaptureUi sets Accent on the button being captured and Warning on conflicting keys.
/// </summary>
internal enum KeybindingPageButtonState
{
    Normal,
    Accent,
    Warning
}

/// <summary>
/// 按键列表中的按键按钮，控制器通过它改写文本和状态。
/// </summary>
internal sealed class KeybindingPageButton(Button button, Action<string> setText, Action<KeybindingPageButtonState> setState)
{
    public Button Button { get; } = button;
    public void SetText(string text) => setText(text);
    public void SetState(KeybindingPageButtonState state) => setState(state);
}

/// <summary>
/// 按键列表中的一个分组。
/// </summary>
internal sealed class KeybindingPageGroup(Panel element, Action<FrameworkElement> addRows)
{
    public Panel Element { get; } = element;
    public void AddRows(FrameworkElement rows) => addRows(rows);
}

/// <summary>
/// 按键列表中的一行：第一个子元素是名称标签栈，KeyButton 是当前按键按钮。
/// </summary>
internal sealed class KeybindingPageRow : Grid
{
    /// <summary>
    /// Set from the personal annotations for this key, or null when there are none.
    /// </summary>
    public KeybindingPersonalState? Personal { get; set; }
    /// <summary>
    /// Mod name and jar text, or empty for keys without a mod.
    /// </summary>
    public string? Detail { get; set; }
    public UIElement KeyButton { get; set; }
}

/// <summary>
/// 按键页面的控件。
/// </summary>
internal sealed class KeybindingPageView<TEntry>
{
    public FrameworkElement Root { get; init; }
    public FrameworkElement CardBindings { get; init; }
    public Panel Bindings { get; init; }
    public Button CancelButton { get; init; }
    public Button ClearButton { get; init; }
    public TextBlock Empty { get; init; }
    public TextBlock Capture { get; init; }
    /// <summary>
    /// Read on every RenderList and trimmed; null counts as no search.
    /// </summary>
    public Func<string> Search { get; init; }
    public Action<string> SetAllText { get; init; }
    public Action<string> SetConflictsText { get; init; }
    public Action ScrollHome { get; init; }
    public Action<KeybindingPageRow> PrepareRow { get; init; }
    /// <summary>(条目, 文本, 是否冲突, 提示, 点击) → 按钮。</summary>
    public Func<TEntry, string, bool, string, Action, KeybindingPageButton> CreateButton { get; init; }
    /// <summary>(标题, 规范化标题) → 分组。</summary>
    public Func<string, string, KeybindingPageGroup> CreateGroup { get; init; }
    /// <summary>(数量, 之前的数量, 是否动画) → 显示的数量。</summary>
    public Func<int, int, bool, int> RefreshCaptureBar { get; init; }
}

/// <summary>
/// 按键页面回调启动器的入口。
/// </summary>
internal sealed class KeybindingPageHost<TInstance>
{
    public Func<TInstance?> CurrentInstance { get; init; }
    public Func<TInstance, string> GameFolder { get; init; }
    public Func<TInstance, string> VersionPath { get; init; }
    public Func<TInstance, bool> AllowsInstance { get; init; }
    public Func<TInstance, bool> IsLocked { get; init; }
    public Func<TInstance, bool> VersionValid { get; init; }
    public Func<TInstance, bool> Modern { get; init; }
    public Func<bool> HasRunningGame { get; init; }
    public Func<bool> IsCurrentPage { get; init; }
    public Func<bool> AnimationEnabled { get; init; }
    public Func<bool> LoaderFailed { get; init; }
    public Action<string> StartLoader { get; init; }
    public Action CancelLoader { get; init; }
    public Action<bool, KeyEventHandler, MouseButtonEventHandler> BindExternalEvents { get; init; }
    /// <summary>
    /// The controller passes true when comparing or displaying a binding, and Modern when turning
    /// it into the value to save.
    /// </summary>
    public Func<string, bool, string> BindingForVersion { get; init; }
    /// <summary>(游戏目录, 键名, 原按键, 新按键)。</summary>
    public Action<string, string, string, string> Save { get; init; }
    public Action<TInstance, string, string> CaptureEditedBinding { get; init; }
    /// <summary>
    /// SaveBinding treats only a return of 1 as confirmation to bind a key that is already in use.
    /// </summary>
    public Func<string, string, string, string, bool, int> Message { get; init; }
    public Action<string, bool> Hint { get; init; }
    public Action<Exception, string> Warn { get; init; }
    public Action<Exception, string> Error { get; init; }
    public bool CapturePersonalOnEdit { get; init; }
    public Func<TInstance, IReadOnlyDictionary<string, KeybindingPersonalState>> PersonalBindingAnnotations { get; init; }
}

/// <summary>
/// 按键页面的逻辑：读取、列出、搜索、冲突筛选、捕获并保存按键。
/// </summary>
internal sealed class KeybindingPageController<TInstance, TEntry> where TEntry : InstanceKeybindingData
{
    private readonly KeybindingPageView<TEntry> View;
    private readonly KeybindingPageHost<TInstance> Host;

    public KeybindingPageController(KeybindingPageView<TEntry> view, KeybindingPageHost<TInstance> host)
    {
        View = view;
        Host = host;
    }

    /// <summary>
    /// Replaced whole by BindingsLoaded or by a refresh that is rejected. SaveBinding updates
    /// entries in place.
    /// </summary>
    public List<TEntry> Entries { get; set; } = [];
    /// <summary>
    /// Option key to button, rebuilt on each RenderList, so UpdateCaptureUi only reaches buttons
    /// currently shown.
    /// </summary>
    public Dictionary<string, KeybindingPageButton> KeyButtons { get; } = new(StringComparer.Ordinal);
    public TInstance Owner { get; set; }
    public string GameFolder { get; set; }
    /// <summary>
    /// Null whenever no capture is in progress; every key and mouse handler checks it first.
    /// </summary>
    public TEntry Captured { get; set; }
    public bool ConflictsOnly { get; set; }

    public void FilterChecked(bool conflictsOnly)
    {
        ConflictsOnly = conflictsOnly;
        RenderList();
    }

    /// <summary>
    /// Computed from all entries, not only the filtered ones.
    /// </summary>
    private HashSet<string> Conflicts = new(StringComparer.Ordinal);
    /// <summary>
    /// The value RefreshCaptureBar returned last time, passed back to it as the previous count.
    /// </summary>
    private int CaptureShown;
    private IReadOnlyDictionary<string, KeybindingPersonalState>? Personal;

    /// <summary>
    /// False when there is no instance, so saving then uses the non-modern form.
    /// </summary>
    private bool Modern => Owner is not null && Host.Modern(Owner);
    /// <summary>
    /// Bindings are compared and displayed in one form, whatever the format of the stored value.
    /// </summary>
    private string Binding(TEntry entry) => Host.BindingForVersion(entry.Value, true);

    public void PageLoaded()
    {
        Host.BindExternalEvents(true, CaptureKey, HandleCapturedMouse);
        RefreshBindings();
    }

    public void PageUnloaded()
    {
        // Capture is cancelled before the handlers are unbound, so no capture stays armed without
        // input.
        CancelCapture();
        Host.BindExternalEvents(false, null, null);
        Host.CancelLoader();
    }

    public void RefreshBindings()
    {
        Captured = null;
        Owner = Host.CurrentInstance();
        // No instance, a disallowed, locked or invalid one empties the list and stops any running
        // load instead of loading.
        if (Owner is null || !Host.AllowsInstance(Owner) || Host.IsLocked(Owner) || !Host.VersionValid(Owner))
        {
            Host.CancelLoader();
            Entries = [];
            RenderList();
            UpdateCaptureUi();
            return;
        }
        GameFolder = Host.GameFolder(Owner);
        // The list is not replaced here but only when BindingsLoaded receives the loaded entries.
        Host.StartLoader(GameFolder);
    }

    public void BindingsLoaded(List<TEntry> entries)
    {
        Entries = entries ?? [];
        // Any capture refers to the old entries, so it is dropped.
        Captured = null;
        RenderList();
        UpdateCaptureUi();
        View.ScrollHome();
    }

    /// <summary>多个键使用同一按键即为冲突。</summary>
    public void RenderList()
    {
        // Two entries bound to key.keyboard.space both land in Conflicts. Unbound keys, which
        // share key.keyboard.unknown, never count as conflicts.
        Conflicts = Entries.GroupBy(Binding).Where(group => group.Key != "key.keyboard.unknown" && group.Count() > 1)
            .SelectMany(group => group).Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
        View.SetAllText($"全部 ({Entries.Count})");
        View.SetConflictsText($"冲突 ({Conflicts.Count})");
        View.Bindings.Children.Clear();
        KeyButtons.Clear();
        Personal = null;
        // If the annotations fail to load, rows are built without them and a warning is shown.
        try { if (Owner is not null) Personal = Host.PersonalBindingAnnotations(Owner); }
        catch (Exception ex) { Host.Warn(ex, "读取个人方案失败"); }
        var search = View.Search()?.Trim() ?? "";
        // The search matches title, option key, mod name and jar name, ignoring case.
        var shown = Entries.Where(entry => (!ConflictsOnly || Conflicts.Contains(entry.Key)) && (search == "" ||
            new[] { entry.Title, entry.Key, entry.ModName, entry.FileName }.Any(text => text.Contains(search, StringComparison.OrdinalIgnoreCase)))).ToList();
        // Groups appear in the order of the first entry in each category.
        foreach (var group in shown.GroupBy(entry => entry.Category))
        {
            var rows = new StackPanel();
            foreach (var entry in group) rows.Children.Add(CreateBindingRow(entry));
            var element = View.CreateGroup(group.Key, group.Key.ToLowerInvariant());
            element.AddRows(rows);
            View.Bindings.Children.Add(element.Element);
        }
        // The wording tells "nothing loaded" apart from "nothing matches".
        View.Empty.Text = Owner is null || Entries.Count == 0 ? "没有可显示的按键，请先选择可用的版本并启动一次游戏。" : "没有符合条件的按键。";
        // Any loaded entry hidden by the filter or the search still shows the message if no row is
        // left.
        View.Empty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public Grid CreateBindingRow(TEntry entry)
    {
        var labels = new StackPanel();
        labels.Children.Add(new TextBlock { Text = entry.Title });
        var detail = entry.ModName == "" ? "" : $"{entry.ModName} ({entry.FileName})";
        if (detail != "") labels.Children.Add(new TextBlock { Text = detail });
        // The option key serves as the tip text. Clicking starts capture for this entry.
        var button = View.CreateButton(entry, DisplayKey(Binding(entry)), Conflicts.Contains(entry.Key), entry.Key, () => BeginCapture(entry));
        KeyButtons[entry.Key] = button;
        // Personal must be set before rows are built; RenderList loads it first.
        var row = new KeybindingPageRow { KeyButton = button.Button, Personal = Personal?.GetValueOrDefault(entry.Key), Detail = detail };
        row.Children.Add(labels);
        View.PrepareRow(row);
        return row;
    }

    public static string DisplayKey(string binding) => InstanceKeybindingView.DisplayKey(binding);

    /// <summary>
    /// Capture is refused while a game is running, because the save would also be refused then.
    /// </summary>
    public void BeginCapture(TEntry entry)
    {
        if (Host.HasRunningGame())
        {
            Host.Hint("游戏正在运行，请关闭游戏后再修改按键。", false);
            return;
        }
        Captured = entry;
        UpdateCaptureUi();
    }

    public void CancelCapture()
    {
        Captured = null;
        UpdateCaptureUi();
    }

    public void UpdateCaptureUi()
    {
        // Accent takes precedence, so a conflicting key being captured is shown as captured.
        foreach (var (key, button) in KeyButtons)
            button.SetState(Captured?.Key == key ? KeybindingPageButtonState.Accent : Conflicts.Contains(key) ? KeybindingPageButtonState.Warning : KeybindingPageButtonState.Normal);
        View.Capture.Text = Captured is null ? "" : $"请按下要绑定到“{Captured.Title}”的按键或鼠标键";
        CaptureShown = View.RefreshCaptureBar(Captured is null ? 0 : 1, CaptureShown, Host.AnimationEnabled());
    }

    /// <summary>
    /// Clearing writes the unknown key, which RenderList never counts as a conflict.
    /// </summary>
    public void ClearBinding() => SaveBinding("key.keyboard.unknown");

    public void CaptureKey(object sender, KeyEventArgs e)
    {
        // While capturing, every key press is consumed.
        if (Captured is null) return;
        e.Handled = true;
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Keys without a name are swallowed and leave capture armed.
        if (key == Key.Escape) CancelCapture();
        else if (KeyboardName(key) is { } name) SaveBinding(name);
    }

    public void HandleCapturedMouse(object sender, MouseButtonEventArgs e)
    {
        // 捕获栏上的“清除”和“取消”按钮照常点击。
        if (Captured is null || e.OriginalSource is Visual source && (View.CancelButton.IsAncestorOf(source) || View.ClearButton.IsAncestorOf(source))) return;
        e.Handled = true;
        // XButton2 and any other button fall through to key.mouse.5.
        SaveBinding(e.ChangedButton switch
        {
            MouseButton.Left => "key.mouse.left",
            MouseButton.Right => "key.mouse.right",
            MouseButton.Middle => "key.mouse.middle",
            MouseButton.XButton1 => "key.mouse.4",
            _ => "key.mouse.5"
        });
    }

    public void SaveBinding(string value)
    {
        // Captured is read once, so the rest of the method works on one entry.
        var entry = Captured;
        if (entry is null || Owner is null) return;
        if (Host.HasRunningGame())
        {
            Host.Hint("游戏正在运行，请关闭游戏后再修改按键。", false);
            return;
        }
        // Unbinding skips the conflict check. Otherwise the first other entry whose normalized
        // binding equals value is the clash.
        var other = value == "key.keyboard.unknown" ? null : Entries.FirstOrDefault(item => item != entry && Binding(item) == value);
        if (other is not null && Host.Message($"“{DisplayKey(value)}”已被“{other.Title}”使用，仍要绑定吗？", "按键冲突", "继续", "取消", true) != 1) return;
        // The value is saved in the form the instance's version expects.
        var replacement = Host.BindingForVersion(value, Modern);
        try
        {
            // The current Value goes as the expected old value. On failure the entry and the
            // capture stay unchanged.
            Host.Save(GameFolder, entry.Key, entry.Value, replacement);
        }
        catch (Exception ex)
        {
            Host.Error(ex, "保存按键失败");
            return;
        }
        // The in-memory value changes only after the save succeeds.
        entry.Value = replacement;
        if (Host.CapturePersonalOnEdit)
        {
            // A failure here only warns; the options.txt change is kept.
            try { Host.CaptureEditedBinding(Owner, entry.Key, replacement); }
            catch (Exception ex) { Host.Warn(ex, "写入个人方案失败"); }
        }
        Captured = null;
        RenderList();
        UpdateCaptureUi();
        // The hint shows the captured value, not the version-specific replacement.
        Host.Hint($"已将“{entry.Title}”设为 {DisplayKey(value)}", true);
    }

    /// <summary>把 WPF 按键转换为 Minecraft 的按键名。</summary>
    public static string? KeyboardName(Key key)
    {
        // For example, Key.Q gives "q", D7 gives "7", F5 gives "f5" and NumPad3 gives "keypad.3".
        var name = key switch
        {
            >= Key.A and <= Key.Z => key.ToString().ToLowerInvariant(),
            >= Key.D0 and <= Key.D9 => ((int)(key - Key.D0)).ToString(),
            >= Key.F1 and <= Key.F24 => "f" + (key - Key.F1 + 1),
            >= Key.NumPad0 and <= Key.NumPad9 => "keypad." + (key - Key.NumPad0),
            Key.Space => "space", Key.Enter => "enter", Key.Tab => "tab", Key.Back => "backspace",
            Key.Insert => "insert", Key.Delete => "delete", Key.Home => "home", Key.End => "end",
            Key.PageUp => "page.up", Key.PageDown => "page.down", Key.Up => "up", Key.Down => "down", Key.Left => "left", Key.Right => "right",
            Key.LeftShift => "left.shift", Key.RightShift => "right.shift", Key.LeftCtrl => "left.control", Key.RightCtrl => "right.control",
            Key.LeftAlt => "left.alt", Key.RightAlt => "right.alt", Key.LWin => "left.win", Key.RWin => "right.win",
            Key.CapsLock => "caps.lock", Key.NumLock => "num.lock", Key.Scroll => "scroll.lock", Key.PrintScreen => "print.screen", Key.Pause => "pause", Key.Apps => "menu",
            Key.OemTilde => "grave.accent", Key.OemMinus => "minus", Key.OemPlus => "equal", Key.OemOpenBrackets => "left.bracket", Key.OemCloseBrackets => "right.bracket",
            Key.OemPipe => "backslash", Key.OemSemicolon => "semicolon", Key.OemQuotes => "apostrophe", Key.OemComma => "comma", Key.OemPeriod => "period", Key.OemQuestion => "slash",
            Key.Multiply => "keypad.multiply", Key.Add => "keypad.add", Key.Subtract => "keypad.subtract", Key.Divide => "keypad.divide", Key.Decimal => "keypad.decimal",
            _ => null
        };
        // Keys outside the table give null, which CaptureKey ignores.
        return name is null ? null : "key.keyboard." + name;
    }

    /// <summary>
    /// A retry just runs the same guarded refresh again.
    /// </summary>
    public void RetryLoad() => RefreshBindings();
}
