/*
 * Opens a music site's login page in an embedded WebView2 inside a modal window, and reads the
 * session cookies once the user has signed in. After the window loads, a 1.2-second timer and
 * every successful navigation both call DetectAsync. DetectAsync collects the cookies for the
 * login URL and the current page and checks them for that site's session cookie names. When one is
 * found, it stores the joined header and sets DialogResult, which ends the dialog. The "done"
 * button runs the same check on demand and shows a hint instead of closing. TrySignIn wraps all of
 * this and passes the error text back out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Meloong = MeloongCore;

namespace PCL.Music;

/// <summary>
/// 内置网页登录窗口。用户不必再去找开发者工具、复制 Cookie：
/// 就在我们自己的窗口里打开对应音乐平台登录页，由用户在页面里登录，
/// 我们只按名字取下会话 Cookie。
/// </summary>
internal sealed class WebLoginWindow : Window
{
    /// <summary>
    /// Stays empty unless a detection or the done button found a session cookie.
    /// </summary>
    internal string CookieHeader { get; private set; } = "";

    /// <summary>
    /// Set only when WebView2 setup fails. TrySignIn hands it back through its out parameter.
    /// </summary>
    internal string Failure { get; private set; } = "";

    private WebLoginWindow(WebMusicSite site)
    {
        _site = site;
        var name = WebMusicSites.DisplayName(site);
        Title = "登录 " + name;
        Width = 1000;
        Height = 720;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.White;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;

        var bar = new Grid { Margin = new Thickness(14, 10, 14, 10) };
        // The first column has star width, so the status text takes the leftover space and trims
        // with an ellipsis while the three buttons keep their natural widths.
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _status.Text = "正在打开 " + name + " 官网…";
        _status.FontSize = 12.5;
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        _status.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationSecondary");
        bar.Children.Add(_status);

        var done = SimpleButton("我已完成登录", true);
        done.Click += async (_, _) => await FinishAsync();
        Grid.SetColumn(done, 1);
        bar.Children.Add(done);

        var back = SimpleButton("后退", false);
        back.Click += (_, _) =>
        {
            try
            {
                if (_view.CoreWebView2?.CanGoBack == true) _view.CoreWebView2.GoBack();
            }
            catch (Exception)
            {
                // WebView2 未就绪时不强求。
            }
        };
        Grid.SetColumn(back, 2);
        bar.Children.Add(back);

        var cancel = SimpleButton("取消", false);
        cancel.Click += (_, _) => Close();
        Grid.SetColumn(cancel, 3);
        bar.Children.Add(cancel);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(bar);
        Grid.SetRow(_view, 1);
        root.Children.Add(_view);
        Content = root;

        // The WebView2 environment and control are set up asynchronously only after the window has
        // loaded.
        Loaded += OnLoadedAsync;
        // 会话 Cookie 在登录跳转链里才齐，只靠 NavigationCompleted 会漏中间态；
        // 用短周期探测兜底。
        // A detection still awaiting cookies when the window closes must not set DialogResult.
        Closed += (_, _) => { _finished = true; _poll.Stop(); };
    }

    /// <summary>弹出登录窗口，阻塞到登录成功/关闭。成功时返回会话 Cookie 头。</summary>
    internal static string? TrySignIn(Window owner, WebMusicSite site, out string failure)
    {
        var window = new WebLoginWindow(site);
        if (owner != null && !ReferenceEquals(owner, window)) window.Owner = owner;
        var ok = window.ShowDialog();
        failure = window.Failure;
        var cookie = window.CookieHeader;
        // ShowDialog returns true only when DialogResult was set to true, so Cancel, the close box
        // and a setup failure all return null.
        return ok == true && cookie.Length > 0 ? cookie : null;
    }

    private static Button SimpleButton(string text, bool primary)
    {
        var button = GlassPageResources.Pill(text, primary);
        button.MinWidth = 96;
        button.Height = 32;
        button.Padding = new Thickness(12, 0, 12, 0);
        button.Margin = new Thickness(8, 0, 0, 0);
        return button;
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the WebView2 setup run at most once, even if Loaded is raised
        // again.
        Loaded -= OnLoadedAsync;
        try
        {
            var env = await WebMusicEnvironment.GetAsync();
            await _view.EnsureCoreWebView2Async(env);
            if (_view.CoreWebView2 == null)
            {
                Failure = "内置浏览器没有初始化成功。";
                Close();
                return;
            }
            _view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // The handler is attached before Source is assigned, so the first page load is also
            // checked.
            _view.CoreWebView2.NavigationCompleted += OnNavigationCompletedAsync;
            _view.Source = new Uri(WebMusicSites.LoginUrl(_site));
            // `_ready` is set only after navigation starts. Until then DetectAsync returns at
            // once, and the timer is started last.
            _ready = true;
            _status.Text = "请在这个窗口里登录；登录成功后会自动保存并关闭。";
            _poll.Tick += async (_, _) => await DetectAsync();
            _poll.Start();
        }
        catch (Exception ex)
        {
            Meloong.Logger.Warn(ex, "内置登录窗口初始化失败");
            Failure = "内置登录窗口打不开（" + ex.Message + "）。请改用下面的手动粘贴。";
            Close();
        }
    }

    private async Task DetectAsync()
    {
        // Both the timer and NavigationCompleted call this; _finished stops a second detection
        // after success, checked again after the await because the other caller may have finished.
        if (!_ready || _finished) return;
        var cookie = await HarvestAsync();
        if (cookie.Length == 0 || _finished) return;
        if (!HasSessionCookie(cookie)) return;
        _finished = true;
        _poll.Stop();
        CookieHeader = cookie;
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    /// <summary>汇总当前会话里这家站点名下的可见 Cookie，拼成 <c>name=value; name=value</c> 头。</summary>
    private async Task<string> HarvestAsync()
    {
        var core = _view.CoreWebView2;
        if (core == null) return "";
        // Duplicates are dropped by exact cookie name, and the login URL is queried first. If both
        // URLs return MUSIC_U, the value from the login URL is the one kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var parts = new List<string>();
        var urls = new List<string> { WebMusicSites.LoginUrl(_site) };
        try
        {
            var current = _view.Source?.AbsoluteUri;
            // The prefix test also accepts https pages and leaves out non-web addresses such as
            // about:blank.
            if (!string.IsNullOrEmpty(current) && current.StartsWith("http", StringComparison.OrdinalIgnoreCase)) urls.Add(current);
        }
        catch (Exception)
        {
        }
        foreach (var url in urls)
        {
            IReadOnlyList<CoreWebView2Cookie> cookies;
            try
            {
                cookies = await core.CookieManager.GetCookiesAsync(url);
            }
            catch (Exception)
            {
                // A failed lookup for one URL skips only that URL; cookies from the other URL are
                // still used.
                continue;
            }
            foreach (var cookie in cookies)
            {
                if (string.IsNullOrEmpty(cookie.Name) || !seen.Add(cookie.Name)) continue;
                parts.Add(cookie.Name + "=" + cookie.Value);
            }
        }
        // With no cookies this returns an empty string, which DetectAsync treats as "not signed in
        // yet".
        return string.Join("; ", parts);
    }

    /// <summary>Cookie names are matched whole, so "wxuin" does not count as "uin".</summary>
    private bool HasSessionCookie(string header) => MusicSession.HasSessionCookie(header, _site);

    private async Task FinishAsync()
    {
        if (_finished) return;
        var cookie = await HarvestAsync();
        // The timer or a navigation may have finished detection during the await. This check stops
        // a second success from setting the result again.
        if (_finished) return;
        if (!HasSessionCookie(cookie))
        {
            // The window stays open, so the user can finish signing in and press the button again.
            _status.Text = "还没有读到 " + WebMusicSites.DisplayName(_site) + " 的登录凭据，请先在网页里完成登录。";
            return;
        }
        _finished = true;
        _poll.Stop();
        CookieHeader = cookie;
        DialogResult = true;
    }

    private async void OnNavigationCompletedAsync(object sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // Failed or cancelled navigations skip detection; the timer still keeps checking.
        if (!args.IsSuccess) return;
        await DetectAsync();
    }

    private readonly WebMusicSite _site;
    private readonly WebView2 _view = new WebView2();
    private readonly TextBlock _status = new TextBlock();
    private readonly DispatcherTimer _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
    private bool _ready;
    private bool _finished;
}
