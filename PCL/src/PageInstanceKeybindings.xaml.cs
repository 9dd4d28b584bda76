/*
 * Shows a game instance's keybindings in a four-column grid and lets the user search, show only
 * conflicts, capture a new key or clear one. Nearly all behaviour lives in a
 * KeybindingPageController. The page gives it a view record of WPF controls and row, button and
 * group factories (CreateView), plus a host record of launcher services (CreateHost). Bindings are
 * read by a LoaderTask keyed on a game folder string. Its UI-thread state callback passes finished
 * output to the controller and switches between the list and the loading/retry panel. Through the
 * host, the controller also gets BindExternalEvents for hooking main-window key and mouse input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MeloongCore;
using static PCL.ModLoader;
using static PCL.ModMinecraft;
using PCLCS;
using PCLLF.Wpf.Glass;

namespace PCL;

public partial class PageInstanceKeybindings : GlassWorkspacePage, IRefreshable
{
    /// <summary>
    /// Holds the entries, key buttons, owner instance, capture target and filter flag that the
    /// forwarding properties further down expose.
    /// </summary>
    private readonly KeybindingPageController<McInstance, InstanceKeybinding> Controller;
    /// <summary>
    /// The input is the game folder passed in by the host's StartLoader; the output is the list
    /// handed to the controller once loading finishes.
    /// </summary>
    private readonly LoaderTask<string, List<InstanceKeybinding>> BindingsLoader;
    /// <summary>
    /// The main window the preview handlers are attached to; non-null means they are currently
    /// attached, which stops a second attach.
    /// </summary>
    private FormMain KeyboardOwner;
    private KeyEventHandler KeyboardKeyHandler;
    private MouseButtonEventHandler KeyboardMouseHandler;
    private readonly Button BtnClear;
    private readonly Button BtnCancel;

    public PageInstanceKeybindings()
    {
        InitializeComponent();
        CardCapture.SetBackdropSource(PanBack);
        (BtnClear, BtnCancel) = CardCapture.AddKeyCaptureCommands(this, nameof(BtnClear), nameof(BtnCancel));
        // The header is added only when PanBindings sits in a Panel, and is inserted just before
        // it so the column labels sit directly above the rows.
        if (PanBindings.Parent is Panel PageStack)
        {
            var header = ColumnHeader();
            header.Margin = new Thickness(0, 12, 0, 4);
            PageStack.Children.Insert(PageStack.Children.IndexOf(PanBindings), header);
            // Hides the header whenever the empty-state label is visible. The callback fires only
            // on later changes, so the next statement sets the starting state.
            DependencyPropertyDescriptor.FromProperty(VisibilityProperty, typeof(TextBlock))
                .AddValueChanged(LabEmpty, (_, _) => header.Visibility = LabEmpty.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
            header.Visibility = LabEmpty.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
        AttachScroll(PanBack, true);
        // The placeholder is not hit-testable, so clicks pass through it to the search box it
        // overlays.
        var placeholder = Theme.Note("搜索按键 / 模组名 / 文件名", 13);
        placeholder.IsHitTestVisible = false;
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        placeholder.Margin = new Thickness(12, 0, 12, 0);
        GlassPageResources.BindTextPlaceholder(SearchBox, placeholder);
        SearchHost.Children.Add(placeholder);
        Controller = new KeybindingPageController<McInstance, InstanceKeybinding>(CreateView(), CreateHost());
        BindingsLoader = new LoaderTask<string, List<InstanceKeybinding>>("读取版本按键", ReadBindings);
        // Ignores stale notifications: nothing happens once the page is unloaded, or if the loader
        // has already moved to another state. Only Finished pushes output to the controller; every
        // accepted state refreshes the loading panel.
        BindingsLoader.OnStateChangedUi += delegate(LoaderBase _, ModBase.LoadState state, ModBase.LoadState _)
        {
            if (!IsLoaded || BindingsLoader.State != state) return;
            if (state == ModBase.LoadState.Finished) BindingsLoaded();
            UpdateLoading();
        };
        Loaded += delegate { PageLoaded(); };
        Unloaded += delegate { PageUnloaded(); };
        SearchBox.TextChanged += delegate { FilterChanged(); };
        // Each filter button reports only when it becomes checked, and passes whether the list
        // should be limited to conflicts.
        BtnFilterAll.Checked += delegate { Controller.FilterChecked(false); };
        BtnFilterConflicts.Checked += delegate { Controller.FilterChecked(true); };
        BtnCancel.Click += delegate { CancelCapture(); };
        BtnClear.Click += delegate { ClearBinding(); };
        BtnRetry.Click += delegate { RetryLoad(); };
    }

    /// <summary>
    /// Gives the controller the page's controls and factories as delegates. RefreshCaptureBar
    /// ignores the previous count and returns the count it was given unchanged.
    /// </summary>
    private KeybindingPageView<InstanceKeybinding> CreateView() => new()
    {
        Root = this,
        CardBindings = CardBindings,
        Bindings = PanBindings,
        CancelButton = BtnCancel,
        ClearButton = BtnClear,
        Empty = LabEmpty,
        Capture = CardCapture.Status,
        Search = () => SearchBox.Text,
        SetAllText = Value => BtnFilterAll.Content = Value,
        SetConflictsText = Value => BtnFilterConflicts.Content = Value,
        ScrollHome = PanBack.ScrollToTop,
        PrepareRow = PrepareBindingRow,
        CreateButton = CreateNativeButton,
        CreateGroup = CreateNativeGroup,
        RefreshCaptureBar = (Count, Previous, Animate) => { CardCapture.ShowSelection(Count, Animate); return Count; },
    };

    /// <summary>
    /// Builds a key button and returns it wrapped with a content setter and the Set state switcher.
    /// Accent selects the accent style. Warning keeps the normal style but uses the warning text
    /// colour. Normal clears the colour.
    /// </summary>
    internal static KeybindingPageButton CreateNativeButton(InstanceKeybinding entry, string text, bool conflict, string tooltip, Action clicked)
    {
        Button button = GlassDialogControls.Button(text);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Height = 30; button.MinHeight = 30; button.FontSize = 13; button.VerticalAlignment = VerticalAlignment.Center;
        button.Tag = entry; button.ToolTip = tooltip;
        button.Click += delegate { clicked(); };
        void Set(KeybindingPageButtonState state)
        {
            button.Style = GlassDialogControls.Style(state == KeybindingPageButtonState.Accent ? "GlassPresentationAccentButton" : "GlassPresentationButton");
            // ClearValue removes the local foreground so the style's colour shows again after the
            // warning state is left.
            if (state == KeybindingPageButtonState.Warning) button.SetResourceReference(Control.ForegroundProperty, "GlassPresentationWarnText");
            else button.ClearValue(Control.ForegroundProperty);
        }
        Set(conflict ? KeybindingPageButtonState.Warning : KeybindingPageButtonState.Normal);
        return new KeybindingPageButton(button, Value => button.Content = Value, Set);
    }

    /// <summary>
    /// A group is a StackPanel tagged with the normalized key and topped by a title that collapses
    /// when blank. The returned callback appends a rows panel after resetting its margin.
    /// </summary>
    private KeybindingPageGroup CreateNativeGroup(string title, string normalized)
    {
        StackPanel group = new() { Tag = normalized };
        var titleText = Theme.Text(title);
        titleText.FontWeight = FontWeights.SemiBold;
        titleText.TextWrapping = TextWrapping.NoWrap;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titleText.Margin = new Thickness(0, 12, 0, 4);
        titleText.Visibility = string.IsNullOrWhiteSpace(title) ? Visibility.Collapsed : Visibility.Visible;
        group.Children.Add(titleText);
        return new KeybindingPageGroup(group, rows =>
        {
            rows.Margin = default;
            group.Children.Add(rows);
        });
    }

    /// <summary>
    /// Header and rows share this layout so their columns line up: a star-sized action column, then
    /// fixed widths of 100 for personal scheme, 76 for sync state and 96 for the current key. Only
    /// missing columns are added, and any beyond four keep their widths.
    /// </summary>
    private static Grid Columns(Grid grid)
    {
        while (grid.ColumnDefinitions.Count < 4) grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        grid.ColumnDefinitions[1].Width = new GridLength(100);
        grid.ColumnDefinitions[2].Width = new GridLength(76);
        grid.ColumnDefinitions[3].Width = new GridLength(96);
        return grid;
    }

    private Grid ColumnHeader()
    {
        var grid = Columns(new Grid { Margin = new Thickness(0, 12, 0, 4) });
        string[] labels = ["动作", "个人方案", "同步状态", "当前按键"];
        for (int i = 0; i < labels.Length; i += 1)
        {
            var text = Theme.Note(labels[i], 12);
            text.TextWrapping = TextWrapping.NoWrap;
            text.VerticalAlignment = VerticalAlignment.Center;
            // Centred to sit over the key buttons in column 3.
            if (i == 3) text.TextAlignment = TextAlignment.Center;
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return grid;
    }

    /// <summary>
    /// Restyles a row built by the controller. It expects Children[0] to be a StackPanel whose
    /// first TextBlock is the action and whose second is a secondary line. The row's content is
    /// rebuilt inside a bottom-bordered Border holding a four-column grid.
    /// </summary>
    private void PrepareBindingRow(KeybindingPageRow row)
    {
        var labels = (StackPanel)row.Children[0];
        var name = labels.Children.OfType<TextBlock>().Skip(1).FirstOrDefault();
        if (name is not null)
        {
            name.Style = Theme.Style("GlassPresentationTextStyle");
            name.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationSecondary");
            name.Margin = default;
            name.TextWrapping = TextWrapping.NoWrap;
        }
        // Rows with personal data use the secondary line for Detail, and drop it entirely when
        // Detail is empty.
        if (row.Personal is not null && name is not null)
        {
            if (string.IsNullOrEmpty(row.Detail)) labels.Children.Remove(name);
            else name.Text = row.Detail;
        }
        // Clearing Children detaches the labels panel and key button from the row so they can be
        // re-parented into the new grid. Height NaN returns the row to automatic sizing.
        row.Children.Clear(); row.ColumnDefinitions.Clear(); row.Height = double.NaN; row.Margin = default;
        var grid = Columns(new Grid());
        GlassPageLayout.PreserveRowSize(grid);
        var divider = new Border { MinHeight = 40, Padding = new Thickness(0, 3, 0, 3), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        divider.SetResourceReference(Border.BorderBrushProperty, "GlassPresentationSeparator");
        row.Children.Add(divider);
        // The first label is the action name and gets the primary text style at size 14.
        if (labels.Children.Count > 0 && labels.Children[0] is TextBlock action)
        {
            action.Style = Theme.Style("GlassPresentationTextStyle");
            action.FontSize = 14;
            action.TextWrapping = TextWrapping.NoWrap;
            action.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationText");
        }
        labels.Margin = new Thickness(0, 0, 12, 0);
        labels.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(labels);
        Grid.SetColumn(row.KeyButton, 3);
        grid.Children.Add(row.KeyButton);
        var personal = row.Personal;
        // Rows without personal data leave the personal and sync columns empty.
        if (personal is null) return;
        // A null DisplayKey means the personal scheme has not saved this key, so a note is shown
        // and the sync badge below is skipped.
        var keyText = personal.DisplayKey is null ? Theme.Note("未保存", 12) : Theme.Text(personal.DisplayKey);
        keyText.TextWrapping = TextWrapping.NoWrap;
        keyText.Margin = new Thickness(0, 0, 10, 0);
        keyText.TextTrimming = TextTrimming.CharacterEllipsis;
        keyText.VerticalAlignment = VerticalAlignment.Center;
        keyText.ToolTip = personal.DisplayKey ?? "个人方案尚未保存此键位";
        Grid.SetColumn(keyText, 1);
        grid.Children.Add(keyText);
        if (personal.DisplayKey is null) return;
        var state = new Border
        {
            Child = personal.Participates ? Theme.Text("参与") : Theme.Note("未参与", 12),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1, 7, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = personal.Participates ? "参与同步" : "未参与同步",
        };
        // The badge background tells the two states apart: the selected brush when the key takes
        // part in sync, the field brush when it does not.
        state.SetResourceReference(Border.BackgroundProperty, personal.Participates ? "GlassPresentationSelected" : "GlassPresentationField");
        Grid.SetColumn(state, 2);
        grid.Children.Add(state);
    }

    /// <summary>
    /// Maps the controller's needs onto launcher services. The page counts as current when it is
    /// the main window's right page or its current glass page. Animation counts as enabled only
    /// when AniControlEnabled is 0. Messages are forced to wait, and the success flag picks a
    /// Finish or Critical hint.
    /// </summary>
    private KeybindingPageHost<McInstance> CreateHost() => new()
    {
        CurrentInstance = () => LauncherInstanceContext.Instance,
        GameFolder = Value => Value.PathIndie,
        VersionPath = Value => Value.PathVersion,
        AllowsInstance = Value => ModModpackMode.AllowsInstance(Value.PathVersion),
        IsLocked = Value => McInstanceLock.IsLocked(Value),
        VersionValid = Value => Value.Version.Valid,
        Modern = PersonalGameSettings.Modern,
        HasRunningGame = () => ModWatcher.HasRunningMinecraft,
        IsCurrentPage = () => ModMain.FrmMain is { } main && (ReferenceEquals(main.PageRight, this) || main.IsCurrentGlassPage(this)),
        AnimationEnabled = () => ModAnimation.AniControlEnabled == 0,
        LoaderFailed = () => BindingsLoader.State == ModBase.LoadState.Failed,
        StartLoader = Folder => BindingsLoader.Start(Folder, true),
        CancelLoader = () => BindingsLoader.Cancel(),
        BindExternalEvents = BindExternalEvents,
        BindingForVersion = PersonalGameSettings.BindingForVersion,
        Save = InstanceKeybindings.Save,
        CaptureEditedBinding = PersonalGameSettings.CaptureEditedBinding,
        Message = (Text, Title, First, Second, Warning) => ModMain.MyMsgBox(Text, Title, First, Second, "", Warning, ForceWait: true),
        Hint = (Text, Success) => ModMain.Hint(Text, Success ? ModMain.HintType.Finish : ModMain.HintType.Critical),
        Warn = (ErrorValue, Message) => Logger.Warn(ErrorValue, Message, LogBehavior.Hint),
        Error = (ErrorValue, Message) => Logger.Error(ErrorValue, Message, LogBehavior.MsgBox),
        CapturePersonalOnEdit = false,
        PersonalBindingAnnotations = PersonalGameSettings.BindingAnnotations,
    };

    /// <summary>
    /// Attaches only when the main window exists and nothing is attached yet, so repeated attach
    /// calls change nothing. Detaches only when attached. The wrappers drop input while a glass
    /// dialog is open.
    /// </summary>
    private void BindExternalEvents(bool Attach, KeyEventHandler KeyHandler, MouseButtonEventHandler MouseHandler)
    {
        if (Attach && ModMain.FrmMain is { } main && KeyboardOwner is null)
        {
            KeyboardOwner = main;
            // The wrappers are kept in fields so the same delegate instances can be removed later;
            // unsubscribing with a new lambda would leave the originals attached.
            KeyboardKeyHandler = (sender, args) => { if (KeyboardOwner?.HasOpenGlassDialog != true) KeyHandler(sender, args); };
            KeyboardMouseHandler = (sender, args) => { if (KeyboardOwner?.HasOpenGlassDialog != true) MouseHandler(sender, args); };
            KeyboardOwner.PreviewKeyDown += KeyboardKeyHandler;
            KeyboardOwner.PreviewMouseDown += KeyboardMouseHandler;
        }
        else if (!Attach && KeyboardOwner is not null)
        {
            KeyboardOwner.PreviewKeyDown -= KeyboardKeyHandler;
            KeyboardOwner.PreviewMouseDown -= KeyboardMouseHandler;
            KeyboardOwner = null;
            KeyboardKeyHandler = null;
            KeyboardMouseHandler = null;
        }
    }

    /// <summary>
    /// Forwarding properties: this state is stored on the controller, not on the page.
    /// </summary>
    private List<InstanceKeybinding> Entries { get => Controller.Entries; set => Controller.Entries = value; }
    private Dictionary<string, KeybindingPageButton> KeyButtons => Controller.KeyButtons;
    private McInstance Owner { get => Controller.Owner; set => Controller.Owner = value; }
    private string GameFolder { get => Controller.GameFolder; set => Controller.GameFolder = value; }
    private InstanceKeybinding Captured { get => Controller.Captured; set => Controller.Captured = value; }
    private bool ConflictsOnly { get => Controller.ConflictsOnly; set => Controller.ConflictsOnly = value; }

    private void PageLoaded() { Controller.PageLoaded(); UpdateLoading(); }
    /// <summary>
    /// Stops the spinner while the page is off screen; UpdateLoading restores it only when the page
    /// is loaded again.
    /// </summary>
    private void PageUnloaded() { Controller.PageUnloaded(); Load.IsActive = false; }
    public void RefreshBindings() { Controller.RefreshBindings(); UpdateLoading(); }
    void IRefreshable.Refresh() => RefreshBindings();
    /// <summary>
    /// Runs as the loader's work. Loader.Input is the folder, and the cancellation token lets
    /// CancelLoader interrupt the read.
    /// </summary>
    private void ReadBindings(LoaderTask<string, List<InstanceKeybinding>> Loader) => Loader.Output = InstanceKeybindings.ReadBindings(Loader.Input, Loader.CreateCancellationToken());
    private void BindingsLoaded() => Controller.BindingsLoaded(BindingsLoader.Output);
    private void FilterChanged() => Controller?.RenderList();

    /// <summary>
    /// Loading or failed hides the list and shows the load panel; the spinner shows only while
    /// loading and spins only when the page is loaded. For example, Failed hides PanBack, shows
    /// PanLoad and BtnRetry, hides Load and shows the failure text.
    /// </summary>
    private void UpdateLoading()
    {
        bool loading = BindingsLoader.State == ModBase.LoadState.Loading;
        bool failed = BindingsLoader.State == ModBase.LoadState.Failed;
        PanBack.Visibility = loading || failed ? Visibility.Collapsed : Visibility.Visible;
        PanLoad.Visibility = loading || failed ? Visibility.Visible : Visibility.Collapsed;
        Load.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        Load.IsActive = loading && IsLoaded;
        BtnRetry.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        LabLoad.Text = failed ? "读取按键失败，请重试。" : "正在读取按键和本地模组信息…";
    }

    /// <summary>
    /// These wrappers forward to the controller so page code can call its members directly.
    /// </summary>
    private void RenderList() => Controller.RenderList();
    private Grid CreateBindingRow(InstanceKeybinding Entry) => Controller.CreateBindingRow(Entry);
    private string DisplayKey(string Value) => KeybindingPageController<McInstance, InstanceKeybinding>.DisplayKey(Value);
    private void BeginCapture(InstanceKeybinding Entry) => Controller.BeginCapture(Entry);
    private void CancelCapture() => Controller.CancelCapture();
    private void UpdateCaptureUi() => Controller.UpdateCaptureUi();
    private void ClearBinding() => Controller.ClearBinding();
    private void CaptureKey(object Sender, KeyEventArgs e) => Controller.CaptureKey(Sender, e);
    private void HandleCapturedMouse(object Sender, MouseButtonEventArgs e) => Controller.HandleCapturedMouse(Sender, e);
    private void SaveBinding(string Value) => Controller.SaveBinding(Value);
    private string KeyboardName(Key Value) => KeybindingPageController<McInstance, InstanceKeybinding>.KeyboardName(Value);
    private void RetryLoad() => Controller.RetryLoad();
}
