using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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
    public string ModName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Default { get; set; } = "";
}

/// <summary>
/// 读取实例的按键绑定（options.txt 与本地模组信息）。
/// </summary>
internal static class InstanceKeybindingReader
{
    public static List<InstanceKeybindingData> ReadBindings(string gameFolder, CancellationToken token, Action<string, string> ensureWithin, Action<Exception, string> warn, Func<string, string> normalizeTitle, Func<InstanceKeybindingData> factory)
        => throw new NotImplementedException();

    public static List<InstanceKeybindingData> DefaultBindings(Func<InstanceKeybindingData> factory) => throw new NotImplementedException();
}

/// <summary>
/// 把修改后的按键写回 options.txt。
/// </summary>
internal static class InstanceKeybindingFiles
{
    public static void Save(string gameFolder, string key, string previous, string replacement, object gate, Func<bool> hasRunningGame, Action<string, string> ensureWithin, Action<string> iniClearCache)
        => throw new NotImplementedException();
}

/// <summary>
/// 按键绑定的显示文本。
/// </summary>
internal static class InstanceKeybindingView
{
    public static string DisplayKey(string binding) => throw new NotImplementedException();
}

/// <summary>
/// 个人方案中某个按键的状态：保存的显示按键（未保存为 null）及是否参与同步。
/// </summary>
internal sealed record KeybindingPersonalState(string? DisplayKey, bool Participates);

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
    public KeybindingPersonalState? Personal { get; set; }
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
    public Func<TInstance, int> VersionMajor { get; init; }
    public Func<bool> HasRunningGame { get; init; }
    public Func<bool> IsCurrentPage { get; init; }
    public Func<bool> AnimationEnabled { get; init; }
    public Func<bool> LoaderFailed { get; init; }
    public Action<string> StartLoader { get; init; }
    public Action CancelLoader { get; init; }
    public Action<bool, KeyEventHandler, MouseButtonEventHandler> BindExternalEvents { get; init; }
    public Func<string, bool, string> BindingForVersion { get; init; }
    /// <summary>(游戏目录, 键名, 原按键, 新按键)。</summary>
    public Action<string, string, string, string> Save { get; init; }
    public Action<TInstance, string, string> CaptureEditedBinding { get; init; }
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

    public List<TEntry> Entries { get; set; } = [];
    public Dictionary<string, KeybindingPageButton> KeyButtons { get; } = new(StringComparer.Ordinal);
    public TInstance Owner { get; set; }
    public string GameFolder { get; set; }
    public TEntry Captured { get; set; }
    public bool ConflictsOnly { get; set; }

    public void FilterChecked(bool conflictsOnly)
    {
        ConflictsOnly = conflictsOnly;
        RenderList();
    }

    public void PageLoaded() => throw new NotImplementedException();

    public void PageUnloaded() => throw new NotImplementedException();

    public void RefreshBindings() => throw new NotImplementedException();

    public void BindingsLoaded(List<TEntry> entries) => throw new NotImplementedException();

    public void RenderList() => throw new NotImplementedException();

    public Grid CreateBindingRow(TEntry entry) => throw new NotImplementedException();

    public static string DisplayKey(string binding) => InstanceKeybindingView.DisplayKey(binding);

    public void BeginCapture(TEntry entry) => throw new NotImplementedException();

    public void CancelCapture() => throw new NotImplementedException();

    public void UpdateCaptureUi() => throw new NotImplementedException();

    public void ClearBinding() => throw new NotImplementedException();

    public void CaptureKey(object sender, KeyEventArgs e) => throw new NotImplementedException();

    public void HandleCapturedMouse(object sender, MouseButtonEventArgs e) => throw new NotImplementedException();

    public void SaveBinding(string value) => throw new NotImplementedException();

    /// <summary>把 WPF 按键转换为 Minecraft 的按键名。</summary>
    public static string KeyboardName(Key key) => throw new NotImplementedException();

    public void RetryLoad() => throw new NotImplementedException();
}
