using System.Windows;
using System.Windows.Controls;

namespace PCLCS;

/// <summary>
/// 整合包对话框内容的基类：标题、副标题、若干标签页，以及“确认”是否可用。
/// </summary>
internal abstract class ModpackDialogView : UserControl
{
    public string Title { get; }
    public string Subtitle { get; }
    public int TabCount { get; }
    public bool Compact { get; }
    public bool CanConfirm { get; private set; } = true;

    protected ModpackDialogView(string title, string subtitle, int tabCount, bool compact)
    {
        Title = title;
        Subtitle = subtitle;
        TabCount = tabCount;
        Compact = compact;
    }

    protected internal void SetCanConfirm(bool value) => CanConfirm = value;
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
{
    public ModpackUpdatePreviewController(ModpackDialogView view, TPlan plan, string currentMinecraft, Dictionary<ModLoaders, string> currentLoaders,
        Dictionary<TKind, int> counts, Action<int> setKind, Func<string, UIElement> notice, Func<TPlan, object> snapshot, Func<TPlan, object, string> review)
    {
        throw new NotImplementedException();
    }

    public List<TChange> Changes { get; }

    public Task CloseAndDrainAsync() => throw new NotImplementedException();
    public void ShowKind(int kind) => throw new NotImplementedException();

    public static string PackageTitle(TPackage package) => throw new NotImplementedException();
    public static string RuntimeSummary(TPackage package, string minecraft, Dictionary<ModLoaders, string> loaders) => throw new NotImplementedException();
    public static int Classify(TChange change) => throw new NotImplementedException();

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
        var index = relative.Replace('\\', '/').IndexOf('/');
        return index < 0 ? "" : relative[..index];
    }
}

internal sealed class ModpackVersionSelectHost<TVersion, TRow>
{
    public Func<TRow> CreateItem;
    public Action<TRow, TVersion, string, string> Configure;
    public Func<TRow, bool> Checked;
    public Action<TRow, EventHandler> OnCheck;
    public Action<TRow, EventHandler> OnChanged;
    public Action<TVersion> Select;
    public Action<int> SetChannel;
    public Action SelectionChanged;
}

/// <summary>
/// 整合包版本选择：按发布通道（0..2）分页列出版本，选中一项后才可确认。
/// </summary>
internal sealed class ModpackVersionSelectController<TVersion, TRow, TButton, TScroll>
{
    public ModpackVersionSelectController(ModpackDialogView view, IEnumerable<TVersion> items, List<TRow> rows, ModpackVersionSelectHost<TVersion, TRow> host)
    {
        throw new NotImplementedException();
    }

    public List<TVersion> Versions { get; }

    public void ShowChannel(int channel) => throw new NotImplementedException();
    public static int ChannelOf(TVersion version) => throw new NotImplementedException();

    public static string ChannelName(int channel) => throw new NotImplementedException();
}
