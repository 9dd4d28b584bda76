/*
 * Builds a music page whose body is thrown away and rebuilt for whichever sidebar section is
 * selected. Search, Daily and Favorites share a search bar, a results card and a
 * now-playing/lyrics area, Account handles platform choice and sign-in, and Settings edits volume
 * and shuffle. A few long-lived elements (status line, results, lyrics, cover, title, artist) are
 * reused across rebuilds, so they are detached from their old parents before being re-added.
 * Playing a result hands the whole list to OnlineQueue and then loads lyrics, which a 250 ms loop
 * highlights against ModMusic's playback position while the page is loaded.
 */
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PCL.Music;
using PCLLF.Wpf.Glass;
using MeloongCore;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PCL;

/// <summary>
/// 音乐页面：左侧导航＋内容面板，发现 / 播放两组，左侧切换板块，内容里看专辑和歌词。
/// </summary>
public sealed class PageMusic : GlassWorkspacePage
{
    /// <summary>当前选中的板块。</summary>
    private MusicSection _section = MusicSection.Account;

    /// <summary>
    /// Replaced by a new box on every rebuild that includes the search section; SearchAsync reads
    /// whichever box was built last, and it stays null until then.
    /// </summary>
    private TextBox? _search;

    /// <summary>正在进行的搜索，新搜索会把上一次取消。</summary>
    private CancellationTokenSource? _searchCancellation;

    /// <summary>当前歌曲的歌词，用来高亮正在唱的那一行。</summary>
    private LyricDocument? _currentLyric;

    // 图标路径取自新版主页那一套 glass 描边风格。
    private const string IconSearch = "M10,2 A8,8 0 1,0 10,18 A8,8 0 1,0 10,2 Z M10,4 A6,6 0 1,1 10,16 A6,6 0 1,1 10,4 Z M15.5,14.1 L22,20.6 L20.6,22 L14.1,15.5 Z";
    private const string IconStar = "M12,2 L14.9,8.6 L22,9.3 L16.6,14 L18.2,21 L12,17.3 L5.8,21 L7.4,14 L2,9.3 L9.1,8.6 Z";
    private const string IconHeart = "M12,21 C12,21 3,14.5 3,8.5 A5,5 0 0,1 12,5.5 A5,5 0 0,1 21,8.5 C21,14.5 12,21 12,21 Z";
    private const string IconAccount = "M12,2 A4.5,4.5 0 1,0 12,11 A4.5,4.5 0 1,0 12,2 Z M12,13 C6.5,13 2,16.5 2,21 H22 C22,16.5 17.5,13 12,13 Z";
    private const string IconPlay = "M8,5 L19,12 L8,19 Z";
    private const string IconGear = "M12,2 L13.5,4.5 L16.5,4 L18,6.5 L21,7 L20.5,10 L22.5,12 L20.5,14 L21,17 L18,17.5 L16.5,20 L13.5,19.5 L12,22 L10.5,19.5 L7.5,20 L6,17.5 L3,17 L3.5,14 L1.5,12 L3.5,10 L3,7 L6,6.5 L7.5,4 L10.5,4.5 Z M12,8 A4,4 0 1,0 12,16 A4,4 0 1,0 12,8 Z";

    /// <summary>
    /// Field initializers run first, so _provider already holds MusicProviders.All[0] before the
    /// setting is read; the catch keeps that choice if reading the setting or resolving the id
    /// throws.
    /// </summary>
    internal PageMusic()
    {
        // 平台跟随启动器的"背景音乐"设置。独立的第二份选择会让两个地方对着
        // 同一个问题给出不同答案，用户切过一次之后就分不清哪个才是真的。
        try { _provider = MusicProviders.For(Settings.Get<int>("UiMusicProvider")); }
        catch (Exception) { _provider = MusicProviders.All[0]; }
        // The provider id is cast straight to WebMusicSite, so the code treats the two numberings
        // as the same values; the account combo box does the same when the platform changes.
        _webSite = (WebMusicSite)_provider.Id;

        // The page's content is _root inside a scroll viewer, and each section builder fills
        // _root.
        var scroll = GlassDialogControls.Scroll();
        scroll.Content = _root;
        Child = scroll;
        AttachScroll(scroll, true);

        // These shared text blocks are styled once here rather than in the section builders,
        // because the same instances are reused by every rebuild.
        _status.FontSize = 12.0;
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Margin = new Thickness(2, 2, 0, 10);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationSecondary");
        _nowPlaying.FontSize = 18;
        _nowPlaying.FontWeight = FontWeights.SemiBold;
        _nowPlaying.TextWrapping = TextWrapping.Wrap;
        _nowPlaying.Text = "未在播放";
        _artist.FontSize = 13;
        _artist.Margin = new Thickness(0, 4, 0, 0);
        _artist.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationSecondary");
        // _section starts as Account, so the first body built is the sign-in section.
        RebuildBody();
        // 页面每次载入都重新开始推进歌词高亮。
        Loaded += (_, _) => TickLoopAsync();
    }

    /// <summary>当前选用的音乐平台。</summary>
    private IMusicProvider _provider = MusicProviders.All[0];
    /// <summary>当前登录的网站。关掉登录页重开时要显示它自己的登录状态。</summary>
    private WebMusicSite _webSite;
    /// <summary>是否展开"手动粘贴凭据"的入口。登录窗口没拿到凭据时会自动展开。</summary>
    private bool ShowPasteFallback;
    /// <summary>
    /// Holds only the current section's elements; RebuildBody clears it before building the next
    /// section.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(25, 8, 25, 20) };
    private readonly StackPanel _results = new();
    private readonly StackPanel _lyrics = new();
    private readonly TextBlock _status = new();
    private readonly TextBlock _nowPlaying = new();
    private readonly TextBlock _artist = new();
    /// <summary>
    /// The 132-unit size matches the rounded Border in BuildPlayerSection and the 264-pixel decode
    /// width in LoadCover.
    /// </summary>
    private readonly Image _cover = new() { Width = 132, Height = 132, Stretch = Stretch.UniformToFill };
    /// <summary>
    /// One entry per lyric line, in the same order as _currentLyric.Lines; translation blocks are
    /// never added here, so index i is the view for Lines[i].
    /// </summary>
    private readonly List<TextBlock> _lineViews = [];
    /// <summary>
    /// -1 means no lyric line is highlighted; Tick compares against it to skip restyling when the
    /// current line has not changed.
    /// </summary>
    private int _highlighted = -1;

    /// <summary>页面侧栏。</summary>
    internal IReadOnlyList<GlassSidebarItem> SidebarItems() =>
        [
            new GlassSidebarItem { Label = "账号与登录", IconData = IconAccount,
                IsSelected = _section is MusicSection.Account, Invoked = () => Switch(MusicSection.Account) },
            new GlassSidebarItem { Label = "发现", IsHeader = true },
            new GlassSidebarItem { Label = "搜索", IconData = IconSearch,
                IsSelected = _section is MusicSection.Search, Invoked = () => Switch(MusicSection.Search) },
            new GlassSidebarItem { Label = "每日推荐", IconData = IconStar,
                IsSelected = _section is MusicSection.Daily, Invoked = () => Switch(MusicSection.Daily) },
            new GlassSidebarItem { Label = "我的收藏", IconData = IconHeart,
                IsSelected = _section is MusicSection.Favorites, Invoked = () => Switch(MusicSection.Favorites) },
            new GlassSidebarItem { Label = "播放", IsHeader = true },
            new GlassSidebarItem { Label = "播放设置", IconData = IconGear,
                IsSelected = _section is MusicSection.Settings, Invoked = () => Switch(MusicSection.Settings) },
        ];

    private void Switch(MusicSection section)
    {
        // Selecting the section already shown does nothing; a rebuild would otherwise clear the
        // search results and lyric lines.
        if (_section == section) return;
        _section = section;
        RebuildBody();
        // SidebarItems computes IsSelected from _section when it is called, so the shell is
        // refreshed after the section changes.
        ModMain.FrmMain?.RefreshGlassShell();
    }

    /// <summary>
    /// 各板块共用的一块区域。把它们同时挂在多个 Panel 下会让同一个 UIElement 出现
    /// 两个父级；切板块前先从旧父级脱开。
    /// </summary>
    private void RebuildBody()
    {
        // WPF gives an element one parent, and the old plates built by Card still hold these
        // shared elements; detaching them first is what lets the new section wrap them again.
        Detach(_results);
        Detach(_lyrics);
        Detach(_status);
        Detach(_nowPlaying);
        Detach(_artist);
        Detach(_cover);
        _root.Children.Clear();
        // Switching sections drops the search results and lyric views. _currentLyric is kept, but
        // Tick stops highlighting because _lineViews is empty until BuildLyricView runs again.
        _results.Children.Clear();
        _lyrics.Children.Clear();
        _lineViews.Clear();
        _highlighted = -1;

        // Search, Daily and Favorites build the same layout; they differ only in the status text
        // set afterwards. Settings is reached through the default branch.
        switch (_section)
        {
            case MusicSection.Search:
                BuildSearchSection();
                BuildPlayerSection();
                break;
            case MusicSection.Daily:
                BuildSearchSection();
                BuildPlayerSection();
                // Set after BuildSearchSection, so it overwrites the sign-in message that method
                // may have chosen.
                _status.Text = "点击「刷新」获取今日推荐。";
                break;
            case MusicSection.Favorites:
                BuildSearchSection();
                BuildPlayerSection();
                _status.Text = "登录后显示你收藏的歌曲。";
                break;
            case MusicSection.Account:
                BuildAccountSection();
                break;
            default:
                BuildSettingsSection();
                break;
        }
    }

    /// <summary>
    /// Builds a text box with an overlaid placeholder plus a search button, then the shared status
    /// line and the results card.
    /// </summary>
    private void BuildSearchSection()
    {
        _root.Children.Add(Heading("搜索音乐"));

        var bar = new Grid { Margin = new Thickness(0, 6, 0, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, MaxWidth = 720 };
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var box = new TextBox
        {
            Style = Theme.Style("GlassPresentationTextBox"),
            Height = 40,
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinWidth = 320,
        };
        // TextBox 自己带边框模板，占位提示单独叠在它上面而不是改模板。
        var placeholder = new TextBlock
        {
            Text = "搜索歌曲、歌手或专辑",
            Margin = new Thickness(14, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            FontSize = 13.5,
        };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationSecondary");
        GlassPageResources.BindTextPlaceholder(box, placeholder);
        // Enter runs the same search as the button. Handled marks the key as consumed, and the
        // returned task is discarded because SearchAsync catches its own failures.
        box.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter) return;
            args.Handled = true;
            _ = SearchAsync();
        };
        _search = box;
        // The box and its placeholder share one grid cell, so the placeholder lies over the box's
        // text area.
        bar.Children.Add(new Grid { Children = { box, placeholder } });

        var button = GlassPageResources.Pill("搜索", true);
        button.MinWidth = 96;
        button.Height = 40;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Margin = new Thickness(10, 0, 0, 0);
        button.Click += (_, _) => SearchAsync();
        Grid.SetColumn(button, 1);
        bar.Children.Add(button);
        _root.Children.Add(bar);

        // A status left by an earlier search (for example "找到 12 首" or a failure message) survives
        // the section switch; any other text is replaced by the provider's sign-in state.
        if (!_status.Text.Contains("失败") && !_status.Text.Contains("找到") && !_status.Text.Contains("没有找到"))
            _status.Text = _provider.SignedIn ? "已登录。" : "未登录，部分内容可能无法播放。";
        _root.Children.Add(_status);

        // Card detaches _results from the plate built in the previous rebuild before wrapping it
        // again.
        _root.Children.Add(Card(_results));
    }

    /// <summary>
    /// Reuses _cover, _nowPlaying and _artist, so the current track's title, artist and cover
    /// remain after a section switch, while the lyric lines in _lyrics have already been cleared.
    /// </summary>
    private void BuildPlayerSection()
    {
        _root.Children.Add(Heading("正在播放"));

        var bar = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition());

        // ClipToBounds with the corner radius clips the square cover image to rounded corners.
        var art = new Border
        {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Width = 132,
            Height = 132,
            Margin = new Thickness(0, 0, 18, 0),
            Background = Brushes.Transparent,
            Child = _cover,
        };
        bar.Children.Add(art);

        var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(_nowPlaying);
        meta.Children.Add(_artist);
        Grid.SetColumn(meta, 1);
        bar.Children.Add(meta);
        _root.Children.Add(Card(bar));

        _root.Children.Add(Heading("歌词"));
        _lyrics.Margin = new Thickness(0, 6, 0, 0);
        _root.Children.Add(Card(_lyrics));
    }

    /// <summary>
    /// Section heading with the theme's primary text brush, resolved by resource reference so it
    /// follows theme changes.
    /// </summary>
    private static TextBlock Heading(string text)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 16, 0, 0),
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationText");
        return block;
    }

    private static GlassSurface Card(FrameworkElement child)
    {
        // The child may still sit in a plate from an earlier rebuild; it is detached first so the
        // new plate can take it.
        Detach(child);
        var plate = GlassPageResources.Plate(child, new Thickness(0, 0, 0, 14));
        plate.CornerRadius = new CornerRadius(18);
        plate.Padding = new Thickness(20, 16, 20, 16);
        plate.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        return plate;
    }

    /// <summary>把一个已经摆在容器里的元素摘下来——布局容器偶尔会把上一轮内容留在那儿，重挂会直接抛 InvalidOperationException。</summary>
    private static void Detach(FrameworkElement element)
    {
        // Handles three parent kinds, removing from a Panel or clearing a Decorator's Child or a
        // ContentControl's Content; an element with any other parent, or none, is left as it is.
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case Decorator decorator when decorator.Child is not null:
                decorator.Child = null;
                break;
            case ContentControl content when content.Content is not null:
                content.Content = null;
                break;
        }
    }

    // ========================================================= 账号与登录

    /// <summary>账号与登录板块：平台选择和登录卡片。</summary>
    private void BuildAccountSection()
    {
        // Shows an explanation, a platform picker, the account card, and the shared status line
        // under the card so sign-in messages appear there.
        _root.Children.Add(Heading("账号与登录"));
        _root.Children.Add(new TextBlock
        {
            Text = "在这里扫码登录一次即可。登录状态只保存在启动器自己的配置里，不会影响你平时用的浏览器；" +
                   "拿到登录凭据后网页会被立即关闭，之后听歌全部走原生界面。",
            FontSize = 13, Margin = new Thickness(2, 6, 0, 12),
            TextWrapping = TextWrapping.Wrap,
        }.WithSecondary());

        var picker = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 12) };
        picker.Children.Add(new TextBlock { Text = "音乐平台", FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0) }.WithSecondary());
        var box = new ComboBox { Style = Theme.Style("GlassPresentationComboBox"), Width = 180, Height = 34, VerticalAlignment = VerticalAlignment.Center };
        // Each item carries its provider id in Tag. The initial selection uses the current
        // provider's id as the item index, which assumes MusicProviders.All is ordered by id.
        foreach (var provider in MusicProviders.All)
            box.Items.Add(new ComboBoxItem { Content = provider.DisplayName, Tag = provider.Id });
        box.SelectedIndex = _provider.Id;
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // re-save the setting or rebuild the page.
        box.SelectionChanged += (_, _) =>
        {
            // Ignores items without an int tag and re-selection of the active provider.
            if (box.SelectedItem is not ComboBoxItem { Tag: int id } || id == _provider.Id) return;
            _provider = MusicProviders.For(id);
            _webSite = (WebMusicSite)id;
            // The provider and web-site settings both get the same id, which keeps the launcher's
            // music setting and this page pointing at one platform.
            Settings.Set("UiMusicProvider", id);
            Settings.Set("UiMusicWebSite", id);
            RebuildBody();
            ModMain.FrmMain?.RefreshGlassShell();
        };
        picker.Children.Add(box);
        _root.Children.Add(picker);

        _root.Children.Add(BuildAccountCard());
        _root.Children.Add(_status);
    }

    /// <summary>
    /// Returns one of three cards: a sign-out card when MusicSession already has a cookie for the
    /// site, the QR panel for Netease, or the login-window flow with an optional cookie-paste form
    /// for other sites.
    /// </summary>
    private FrameworkElement BuildAccountCard()
    {
        var panel = new StackPanel();

        if (MusicSession.HasCookie(_webSite))
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"已登录 {WebMusicSites.DisplayName(_webSite)}",
                FontSize = 15, FontWeight = FontWeights.SemiBold,
            });
            panel.Children.Add(new TextBlock
            {
                Text = "听歌时会自动带上这个登录状态。", FontSize = 12.5,
                Margin = new Thickness(0, 4, 0, 14),
            }.WithSecondary());

            var logout = GlassPageResources.Pill("退出登录");
            logout.MinWidth = 110; logout.Height = 36; logout.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            logout.Click += (_, _) =>
            {
                // Clearing the stored session makes HasCookie false, so the rebuild shows the
                // sign-in card again.
                MusicSession.Clear(_webSite);
                RebuildBody();
                ModMain.FrmMain?.RefreshGlassShell();
            };
            panel.Children.Add(logout);
            return Card(panel);
        }

        // 扫码登录是网易云的接口，其他平台没有对应做法。
        if (_webSite is WebMusicSite.Netease)
        {
            panel.Children.Add(BuildQrPanel());
            return Card(panel);
        }

        panel.Children.Add(new TextBlock
        {
            Text = $"点下面的按钮，会弹出一个登录窗口。在那个窗口里用你平时的方式登录 {WebMusicSites.DisplayName(_webSite)}（扫码、账号密码、手机验证码都行）；登录成功后窗口会自己关掉，凭据自动存到启动器里。",
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        }.WithSecondary());

        var open = GlassPageResources.Pill("一键登录（推荐）", true);
        open.MinWidth = 180; open.Height = 36; open.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        open.Margin = new Thickness(0, 0, 0, 14);
        open.Click += (_, _) =>
        {
            string? captured;
            string message;
            // TrySignIn returns its result directly, so the code below runs once the login window
            // has finished. It reports through message, and a thrown exception is turned into a
            // message with no credentials.
            try { captured = WebLoginWindow.TrySignIn(Window.GetWindow(this), _webSite, out message); }
            catch (Exception ex)
            {
                Logger.Warn(ex, "内置登录窗口失败");
                message = $"内置登录窗口打不开：{ex.Message}";
                captured = null;
            }

            // A message from the window or the exception is shown whether or not credentials came
            // back.
            if (message.Length > 0) _status.Text = message;

            if (captured is null)
            {
                // An empty message with no credentials counts as the user cancelling.
                if (message.Length == 0) _status.Text = "已取消登录。";
                // 没拿到凭据时展开手动粘贴的入口，免得反复点同一个失败的流程。
                ShowPasteFallback = true;
                RebuildBody();
                return;
            }

            // Whatever was captured is stored first. HasCookie then decides whether it counts as a
            // sign-in; if it does not, the paste form is expanded and the shell is not refreshed.
            MusicSession.Store(_webSite, captured);
            if (!MusicSession.HasCookie(_webSite))
            {
                _status.Text = $"拿到了数据，但里面没有 {WebMusicSites.DisplayName(_webSite)} 的登录凭据。请重新登录一次，或者改用下面的手动粘贴。";
                ShowPasteFallback = true;
                RebuildBody();
                return;
            }
            // On success the rebuild shows the signed-in card, and the shell is refreshed so other
            // views see the new state.
            _status.Text = $"已登录 {WebMusicSites.DisplayName(_webSite)}。";
            RebuildBody();
            ModMain.FrmMain?.RefreshGlassShell();
        };
        panel.Children.Add(open);

        var fallbackRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // The label follows the current flag, and the click flips it and rebuilds, so the card
        // redraws with or without the paste form.
        var toggle = GlassPageResources.Pill(ShowPasteFallback ? "收起手动粘贴" : "登录窗口打不开？改用手动粘贴", false);
        toggle.MinWidth = 210; toggle.Height = 32; toggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        toggle.Click += (_, _) => { ShowPasteFallback = !ShowPasteFallback; RebuildBody(); };
        fallbackRow.Children.Add(toggle);
        panel.Children.Add(fallbackRow);

        // When collapsed, only a short hint is shown under the toggle.
        if (!ShowPasteFallback)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "网页登录失败时还可以自己复制凭据：登录后在浏览器开发者工具里把 Cookie 请求头整段复制，再粘贴到启动器里即可。",
                FontSize = 12.0, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            }.WithSecondary());
            return Card(panel);
        }

        panel.Children.Add(new TextBlock
        {
            Text = $"在浏览器里登录 {WebMusicSites.DisplayName(_webSite)} 后，按 F12 打开开发者工具，在「网络」里任选一个请求，复制它的 Cookie 请求头粘贴到下面的输入框。",
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        }.WithSecondary());

        // Multi-line so a long Cookie header can be pasted whole; AcceptsReturn lets pasted line
        // breaks stay in the text.
        var input = new TextBox
        {
            Style = Theme.Style("GlassPresentationTextBox"),
            Height = 76,
            FontSize = 12.5,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 10),
        };
        panel.Children.Add(input);

        var save = GlassPageResources.Pill("保存登录状态");
        save.MinWidth = 140; save.Height = 36; save.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        save.Click += (_, _) =>
        {
            // Empty output means nothing in the pasted text was recognised as a cookie, and
            // nothing is stored in that case.
            var normalised = MusicSession.NormalisePastedCookies(input.Text);
            if (normalised.Length == 0)
            {
                _status.Text = "没有识别到 Cookie，请确认粘贴的内容里含有 name=value。";
                return;
            }

            // Unlike the login-window path, a paste that holds no usable credential stays stored,
            // and only the status explains the problem.
            MusicSession.Store(_webSite, normalised);
            if (!MusicSession.HasCookie(_webSite))
            {
                _status.Text = $"已保存，但没有找到 {WebMusicSites.DisplayName(_webSite)} 的登录凭据，请确认复制的是登录后的 Cookie。";
                return;
            }

            _status.Text = "登录状态已保存。";
            RebuildBody();
            ModMain.FrmMain?.RefreshGlassShell();
        };
        panel.Children.Add(save);
        return Card(panel);
    }

    /// <summary>
    /// 网易云扫码登录面板：显示二维码并轮询扫码状态。
    /// </summary>
    private FrameworkElement BuildQrPanel()
    {
        // The row is the unit whose Loaded and Unloaded events control polling, so the poll lives
        // exactly as long as the row is in the visual tree.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var frame = new Border
        {
            Width = 168, Height = 168, CornerRadius = new CornerRadius(10),
            Background = Brushes.White, Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 18, 0),
        };
        var image = new Image { Stretch = Stretch.Uniform };
        frame.Child = image;
        row.Children.Add(frame);

        var side = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var line = new TextBlock { Text = "正在获取二维码…", FontSize = 14, TextWrapping = TextWrapping.Wrap };
        var hint = new TextBlock
        {
            Text = "打开网易云音乐手机客户端，扫一扫这个二维码即可登录。", FontSize = 12.5,
            Margin = new Thickness(0, 8, 0, 12), TextWrapping = TextWrapping.Wrap,
        }.WithSecondary();

        var refresh = GlassPageResources.Pill("重新获取", false);
        refresh.MinWidth = 104; refresh.Height = 34; refresh.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        side.Children.Add(line);
        side.Children.Add(hint);
        side.Children.Add(refresh);
        Grid.SetColumn(side, 1);
        row.Children.Add(side);

        // 轮询跟随面板的生命周期：切换平台会把整张卡片摘掉，
        // 不取消的话轮询会继续往已经不在界面上的元素写字。
        // Each load or refresh stops the previous poll and starts with a fresh token.
        CancellationTokenSource? cancellation = null;
        // Cancelling before replacing the source stops a poll started by an earlier load or an
        // earlier click on 重新获取.
        void Start() { cancellation?.Cancel(); cancellation = new(); _ = LoadQrAsync(image, line, cancellation.Token); }
        row.Loaded += (_, _) => Start();
        refresh.Click += (_, _) => Start();
        row.Unloaded += (_, _) => cancellation?.Cancel();
        return row;
    }

    /// <summary>
    /// Fetches a QR code, renders it, and then polls every 2 seconds until the code's state ends
    /// the loop or the token is cancelled. Image and line belong to the panel that started the
    /// call.
    /// </summary>
    private async Task LoadQrAsync(Image image, TextBlock line, CancellationToken token)
    {
        line.Text = "正在获取二维码…";
        try
        {
            var qr = await NeteaseProvider.Shared.CreateQrCodeAsync(token);
            // A null result is reported as a failure, and polling never starts.
            if (qr is null)
            {
                line.Text = "获取二维码失败，请点「重新获取」。";
                return;
            }

            // The QR code's URL is rendered at 320 pixels into the 168-unit frame, so
            // Stretch.Uniform scales it down.
            image.Source = QrCodeRenderer.Render(qr.Url, 320);
            line.Text = "等待扫码…";
            while (!token.IsCancellationRequested)
            {
                // A cancelled token makes the delay throw OperationCanceledException, which ends
                // the method through the quiet catch below.
                await Task.Delay(2000, token);
                var state = await NeteaseProvider.Shared.CheckQrCodeAsync(qr, token);
                // The code maps states as follows: 803 signs in, 802 means scanned but not yet
                // confirmed, 801 means waiting, and any other value is treated as expired and ends
                // polling.
                switch (state.Code)
                {
                    case 803:
                        // A missing cookie is stored as an empty string. The rebuild then replaces
                        // this panel with the signed-in card if HasCookie accepts what was stored.
                        MusicSession.Store(WebMusicSite.Netease, state.Cookie ?? "");
                        line.Text = "登录成功。";
                        RebuildBody();
                        ModMain.FrmMain?.RefreshGlassShell();
                        return;
                    case 802:
                        line.Text = "已扫码，请在手机上确认…";
                        break;
                    case 801:
                        line.Text = "等待扫码…";
                        break;
                    default:
                        line.Text = "二维码已过期，请点「重新获取」。";
                        return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Warn(ex, "获取登录二维码失败");
            line.Text = $"获取二维码失败：{ex.Message}";
        }
    }

    // ========================================================= 设置

    private void BuildSettingsSection()
    {
        // The volume slider writes ModMusic.MusicVolume on every value change, truncating the
        // double (for example, 42.7 becomes 42). The shuffle switch is bound to the
        // "UiMusicRandom" setting.
        _root.Children.Add(Heading("播放设置"));

        var card = GlassSettingRows.Group(_root, "背景音乐");
        var volume = new Slider { Minimum = 0, Maximum = 100, Width = 160, VerticalAlignment = VerticalAlignment.Center, Value = ModMusic.MusicVolume };
        volume.ValueChanged += (_, e) => ModMusic.MusicVolume = (int)e.NewValue;
        GlassSettingRows.Row(card, "音量", "影响所有音乐，包括本地文件与在线曲目。", volume);
        GlassSettingRows.Row(card, "随机播放", "按随机顺序播放音乐文件夹中的曲目。",
            GlassSettingRows.Switch("UiMusicRandom"));
    }

    /// <summary>拉一页搜索结果并渲染。</summary>
    private async Task SearchAsync()
    {
        // A missing box or blank text does nothing, and an earlier search is not cancelled in that
        // case.
        var keyword = _search?.Text.Trim() ?? "";
        if (keyword.Length == 0) return;

        // Cancelling the previous source lets its await end or be ignored, so two searches do not
        // both fill _results.
        _searchCancellation?.Cancel();
        _searchCancellation = new CancellationTokenSource();
        var token = _searchCancellation.Token;

        _status.Text = "正在搜索……";
        _results.Children.Clear();
        try
        {
            // Asks for at most 30 results from the current provider.
            var found = await _provider.SearchAsync(keyword, 30, token);
            // A newer search may have started while this one awaited; in that case this search
            // leaves the status and results to it.
            if (token.IsCancellationRequested) return;
            if (found.Count == 0) { _status.Text = "没有找到结果。"; return; }

            _status.Text = $"找到 {found.Count} 首";
            // Each row gets its index and the whole result list, so playing one row queues every
            // result and starts from that position.
            for (var i = 0; i < found.Count; i++)
                _results.Children.Add(TrackRow(found[i], i, found));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Logger.Warn(ex, "音乐搜索失败");
            _status.Text = $"搜索失败：{ex.Message}";
        }
    }

    /// <summary>搜索结果里的一行：标题、歌手与专辑，以及播放按钮。</summary>
    private FrameworkElement TrackRow(MusicTrack track, int index, IReadOnlyList<MusicTrack> list)
    {
        // Text in the first column and a Play button in an auto-width second column.
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 54 };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 12, 8) };
        // An empty name shows "(无标题)", and VIP tracks get a "·VIP" suffix.
        var name = Theme.Text((string.IsNullOrEmpty(track.Name) ? "(无标题)" : track.Name) + (track.Vip ? "  ·VIP" : ""));
        name.FontSize = 14.5;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var sub = Theme.Note(track.Artists + " · " + track.Album, 12.0);
        sub.Margin = new Thickness(0, 2, 0, 0);
        sub.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Children.Add(name);
        label.Children.Add(sub);
        row.Children.Add(label);

        var play = GlassPageResources.Pill("播放");
        play.MinWidth = 78; play.Height = 34; play.VerticalAlignment = VerticalAlignment.Center;
        // The click starts PlayAtAsync without awaiting it.
        play.Click += (_, _) => PlayAtAsync(list, index);
        Grid.SetColumn(play, 1);
        row.Children.Add(play);
        return row;
    }

    /// <summary>
    /// 把整份列表设为在线播放队列并从第 <paramref name="index"/> 首开始播放，随后读取它的歌词。
    /// </summary>
    private async Task PlayAtAsync(IReadOnlyList<MusicTrack> list, int index)
    {
        // An index outside the list is ignored before anything on screen changes.
        if (index < 0 || index >= list.Count) return;
        var track = list[index];

        // Title, artist and cover change at once, and old lyric state is cleared so Tick cannot
        // highlight the previous song's lines while the queue and lyrics load.
        _nowPlaying.Text = track.Name;
        _artist.Text = $"{track.Artists} · {track.Album}";
        LoadCover(track.CoverUrl);
        _lyrics.Children.Clear();
        _lineViews.Clear();
        _highlighted = -1;
        _currentLyric = null;

        // Every track is paired with the provider active at click time, even if the platform is
        // changed later.
        var queue = new List<OnlineTrack>(list.Count);
        foreach (var item in list) queue.Add(new OnlineTrack(item, _provider));
        await OnlineQueue.SetAsync(queue, index);

        _status.Text = "已开始播放";

        // 开始播放后再读取歌词。
        try
        {
            // Lyrics are fetched only after the queue has been set, and a failed fetch only logs
            // and leaves the lyric card empty.
            var lyric = await _provider.GetLyricAsync(track);
            // A later click may have replaced the queue while this lyric was loading.
            if (!ReferenceEquals(OnlineQueue.Current?.Track, track)) return;
            _currentLyric = lyric;
            BuildLyricView(_currentLyric);
        }
        catch (Exception ex) { Logger.Warn(ex, "读取歌词失败"); }
    }

    /// <summary>
    /// Loads the cover into the shared _cover image; an empty URL clears it.
    /// </summary>
    private void LoadCover(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            _cover.Source = null;
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // A relative or malformed URL throws UriFormatException here and ends in the catch
            // below, which clears the cover.
            bitmap.UriSource = new Uri(url, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // 264 is twice the 132-unit display size, so the cover stays sharp when scaled up. The
            // frozen bitmap can be shared across threads; a remote cover still downloading can't be
            // frozen and shows once it arrives.
            bitmap.DecodePixelWidth = 264;
            bitmap.EndInit();
            if (bitmap.CanFreeze) bitmap.Freeze();
            _cover.Source = bitmap;
        }
        catch (Exception ex) when (ex is UriFormatException or System.NotSupportedException or System.IO.IOException)
        {
            _cover.Source = null;
        }
    }

    /// <summary>
    /// Rebuilds the lyric card. Lyric lines go into both _lyrics and _lineViews, while translations
    /// go only into _lyrics, which keeps _lineViews indices aligned with lyric.Lines.
    /// </summary>
    private void BuildLyricView(LyricDocument lyric)
    {
        _lyrics.Children.Clear();
        _lineViews.Clear();

        // A lyric with no lines shows a note and leaves _lineViews empty, so Tick has nothing to
        // highlight.
        if (lyric.Lines.Count == 0)
        {
            _lyrics.Children.Add(Theme.Note("这首歌没有歌词。", 13.0));
            return;
        }

        foreach (var line in lyric.Lines)
        {
            var text = Theme.Text(line.Text);
            text.FontSize = 15;
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 5, 0, 5);
            // 还没唱到的行先淡化，唱到时再高亮。
            text.Opacity = 0.55;
            _lyrics.Children.Add(text);
            _lineViews.Add(text);

            // An empty translation adds no sub-line.
            if (line.Translation.Length > 0)
            {
                var sub = Theme.Note(line.Translation, 12.0);
                sub.Margin = new Thickness(0, 0, 0, 7);
                sub.Opacity = 0.45;
                _lyrics.Children.Add(sub);
            }
        }
    }

    /// <summary>
    /// One static client with a 20-second timeout, shared by every instance of the page and passed
    /// to the static NeteaseMusicClient below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly NeteaseMusicClient Netease = new(Http);

    /// <summary>每 250 毫秒取一次播放位置，把高亮挪到正在唱的那一行。</summary>
    private async Task TickLoopAsync()
    {
        // Runs until the page unloads. Loaded starts a new loop each time the page is shown, and
        // an old loop exits after its next delay once IsLoaded is false.
        while (IsLoaded)
        {
            Tick();
            try { await Task.Delay(250); }
            catch (TaskCanceledException) { break; }
        }
    }

    private void Tick()
    {
        // Returns early when no lyric is loaded or the views were cleared by a rebuild or a new
        // song.
        if (_currentLyric is null || _lineViews.Count == 0) return;

        var position = ModMusic.MusicPosition;
        var line = -1;
        for (var i = 0; i < _currentLyric.Lines.Count; i++)
        {
            // The scan stops at the first later start, which relies on Lines being sorted by
            // StartMs.
            if (_currentLyric.Lines[i].StartMs > position.TotalMilliseconds) break;
            line = i;
        }
        // When the current line is unchanged, nothing is restyled.
        if (line == _highlighted) return;

        // Bounds are checked because _lineViews may have been rebuilt since _highlighted was set.
        // The old line is returned to the faded style that BuildLyricView applied.
        if (_highlighted >= 0 && _highlighted < _lineViews.Count)
        {
            _lineViews[_highlighted].Opacity = 0.55;
            _lineViews[_highlighted].FontWeight = FontWeights.Normal;
        }
        _highlighted = line;
        if (line >= 0 && line < _lineViews.Count)
        {
            // Full opacity and a semibold weight mark the line being sung.
            _lineViews[line].Opacity = 1.0;
            _lineViews[line].FontWeight = FontWeights.SemiBold;
        }
    }

    /// <summary>左侧导航一次只在一个板块上，导航和内容必须指向同一个值。</summary>
    private enum MusicSection { Search, Daily, Favorites, Settings, Account }
}
