/*
 * Runs the actions that a custom page binds to its elements. CustomEventObject keeps an event's
 * type and argument in dependency properties that CustomEventProperties registers. Its getters
 * read those properties through ReadInUi, so any thread can read them. CustomEventController.Raise
 * takes a type and an argument string, replaces ${...} variables for text events, splits the
 * argument on |, and calls the matching delegate on a CustomEventHost that the launcher fills in.
 * The controller's Variables table lasts across calls, so a variable set by one event is read by
 * later ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace PCLCS
{
    /// <summary>
    /// 自定义页面中可绑定到元素的事件：Type 与 Data 存放在子类注册的依赖属性里。
    /// </summary>
    public abstract class CustomEventObject<TEvent> : DependencyObject where TEvent : struct, Enum
    {
        /// <summary>
        /// Each subclass returns the properties it registered with CustomEventProperties. The
        /// getters below read them only inside ReadInUi, while the setters call SetValue directly
        /// and so must already run on the owning thread.
        /// </summary>
        protected abstract DependencyProperty TypeKey { get; }
        protected abstract DependencyProperty DataKey { get; }

        /// <summary>Runs Work on the thread that owns the dependency properties and waits for it.</summary>
        protected abstract void ReadInUi(Action Work);

        public TEvent Type
        {
            // GetValue on a DependencyObject works only on the thread that owns it, so the read
            // runs inside ReadInUi and copies the value into a captured local that the getter then
            // returns.
            get { TEvent Value = default; ReadInUi(() => Value = (TEvent)GetValue(TypeKey)); return Value; }
            set => SetValue(TypeKey, value);
        }

        public string? Data
        {
            // Same pattern as Type; Data reads as null when never set, because ObjectData
            // registers null as the default.
            get { string? Value = null; ReadInUi(() => Value = (string?)GetValue(DataKey)); return Value; }
            set => SetValue(DataKey, value);
        }
    }

    /// <summary>
    /// 注册事件对象的 Type 与 Data 依赖属性，名字与 CLR 包装属性一致。
    /// </summary>
    internal static class CustomEventProperties
    {
        /// <summary>
        /// The name must be "Type" to match the wrapper property, and WPF rejects a second
        /// registration of the same name on the same owner type, so each owner should call this
        /// only once.
        /// </summary>
        public static DependencyProperty ObjectType<TEvent>(Type OwnerType, TEvent DefaultValue) where TEvent : struct, Enum =>
            DependencyProperty.Register("Type", typeof(TEvent), OwnerType, new PropertyMetadata(DefaultValue));

        public static DependencyProperty ObjectData(Type OwnerType) =>
            DependencyProperty.Register("Data", typeof(string), OwnerType, new PropertyMetadata(null));
    }

    /// <summary>
    /// 启动器为自定义事件提供的回调。
    /// </summary>
    internal sealed class CustomEventHost<TPage, TSubPage, TInstance, THint>
    {
        /// <summary>
        /// Every callback defaults to null! and Raise calls them without null checks, so each
        /// callback an event uses must be set at construction; a missing one throws inside Raise
        /// and is reported by its catch.
        /// </summary>
        public Action<Action> RunInThread { get; init; } = null!;
        public Action<Action> RunInUi { get; init; } = null!;
        public Action<Action> RunInUiWait { get; init; } = null!;
        public Func<bool> IsUiThread { get; init; } = null!;
        /// <summary>Text, title and up to three buttons; returns the 1-based button clicked.</summary>
        public Func<string, string, string, string, string, int> Message { get; init; } = null!;
        public Action<string, THint> Hint { get; init; } = null!;
        /// <summary>
        /// Blue, Green and Red are the hint styles that 弹出提示 chooses between; Blue is also the
        /// fallback for any other colour word.
        /// </summary>
        public THint Blue { get; init; } = default!;
        public THint Green { get; init; } = default!;
        public THint Red { get; init; } = default!;
        public Action<string> Info { get; init; } = null!;
        public Action<string> OpenWebsite { get; init; } = null!;
        public Action<string> Clipboard { get; init; } = null!;
        public Action<string?> EnterHelp { get; init; } = null!;
        public Action<Exception, string> ErrorAlert { get; init; } = null!;
        public Action<Exception, string> WarnToast { get; init; } = null!;
        /// <summary>File name and arguments.</summary>
        public Action<string, string> StartProcess { get; init; } = null!;
        public Func<TInstance?> SelectedInstance { get; init; } = null!;
        public Func<TInstance, string> InstanceName { get; init; } = null!;
        public Func<string, TInstance> CreateInstance { get; init; } = null!;
        /// <summary>Instance and server address (may be empty).</summary>
        public Action<TInstance, string?> Launch { get; init; } = null!;
        public Action RefreshHome { get; init; } = null!;
        public Action RefreshCurrent { get; init; } = null!;
        public Func<bool> CanRefreshCurrent { get; init; } = null!;
        public Action RefreshHelp { get; init; } = null!;
        public Action Jrrp { get; init; } = null!;
        public Action MemoryOptimize { get; init; } = null!;
        public Action RubbishClear { get; init; } = null!;
        /// <summary>Modpack file; null lets the user choose.</summary>
        public Action<string?> InstallModpack { get; init; } = null!;
        public Action CheckUpdates { get; init; } = null!;
        public Func<bool> HintCustomCommand { get; init; } = null!;
        public Action RememberCustomCommand { get; init; } = null!;
        public Func<TInstance, bool> Locked { get; init; } = null!;
        public Action<TInstance> SetEditedInstance { get; init; } = null!;
        /// <summary>
        /// InstanceSetup is the page that 切换页面 guards: switching to it needs a selected, unlocked
        /// instance, which is first passed to SetEditedInstance.
        /// </summary>
        public TPage InstanceSetup { get; init; } = default!;
        public TSubPage DefaultSubPage { get; init; } = default!;
        public Action<TPage, TSubPage> ChangePage { get; init; } = null!;
        /// <summary>Address and file name.</summary>
        public Action<string, string> Download { get; init; } = null!;
        /// <summary>Key, value and target instance (null for the launcher).</summary>
        public Action<string, string, TInstance?> SetSetting { get; init; } = null!;
        public Func<string> RegistryFolder { get; init; } = null!;
        /// <summary>Folder, name and value.</summary>
        public Action<string, string, string> WriteRegistry { get; init; } = null!;
        public Func<string> BaseFolder { get; init; } = null!;
        public Func<string> CacheFolder { get; init; } = null!;
        public Func<string> RequestTempFolder { get; init; } = null!;
        public Action ExtractHelp { get; init; } = null!;
        /// <summary>
        /// Used to pick among the candidate paths from GetAbsoluteUrls, so the first existing local
        /// file wins.
        /// </summary>
        public Func<string, bool> FileExists { get; init; } = null!;
        /// <summary>Address and local path; waits for the download and throws on failure.</summary>
        public Action<string, string> DownloadFile { get; init; } = null!;
    }

    /// <summary>
    /// 执行自定义页面的事件：按事件类型分派到宿主回调。
    /// </summary>
    internal sealed class CustomEventController<TEvent, TPage, TSubPage, TInstance, THint>
        where TEvent : struct, Enum where TPage : struct, Enum where TSubPage : struct, Enum
    {
        private readonly CustomEventHost<TPage, TSubPage, TInstance, THint> Host;

        public CustomEventController(CustomEventHost<TPage, TSubPage, TInstance, THint> Host) => this.Host = Host;

        /// <summary>Values set by 修改变量 / 写入变量; ${Name} in the text of a text event reads them.</summary>
        private readonly Dictionary<string, string> Variables = [];

        /// <summary>Runs one event; Arg may be null. Parts of Arg are separated by |.</summary>
        public void Raise(TEvent Type, string? Arg)
        {
            // Logged before the try, so events that later fail are still recorded.
            Host.Info($"[Control] 执行自定义事件：{Type}，{Arg}");
            var Name = Type.ToString();
            try
            {
                // Only text events read variables, so a variable cannot carry an address or a program past the safety rules.
                Arg ??= "";
                // Substitution runs before the split, so a variable's value may itself contain |
                // and add parts; unknown names become empty. With Variables["n"] = "Steve", "Hi
                // ${n}|${x}" becomes "Hi Steve|".
                if (Name is "复制文本" or "弹出窗口" or "弹出提示" or "修改变量" or "写入变量")
                    Arg = Regex.Replace(Arg, @"\$\{([^}]+)\}", Match => Variables.GetValueOrDefault(Match.Groups[1].Value, ""));
                var Parts = Arg.Split('|');
                // Part returns Default both for a missing index and for an empty part: with Arg
                // "a||c", Part(1, "x") and Part(5, "x") both give "x", while Part(2) gives "c".
                string Part(int Index, string Default = "") => Parts.Length > Index && Parts[Index] != "" ? Parts[Index] : Default;
                switch (Name)
                {
                    // The whole argument, not Part(0), is resolved. Candidates are tried in order:
                    // the first one that starts with http or exists as a file is opened, otherwise
                    // the raw argument is passed on unchanged.
                    case "打开网页": Host.OpenWebsite(GetAbsoluteUrls(Arg, Type).FirstOrDefault(Url => Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || Host.FileExists(Url)) ?? Arg); break;
                    case "打开文件":
                    case "执行命令":
                        // Only 执行命令 asks for confirmation, and only while HintCustomCommand
                        // returns false. Declining returns before any process starts; continuing
                        // calls RememberCustomCommand.
                        if (Name == "执行命令" && !Host.HintCustomCommand())
                        {
                            if (!SafetyConfirm($"自定义页面请求执行以下命令：\n{Arg}\n\n请确认其来源可信。")) return;
                            Host.RememberCustomCommand();
                        }
                        // Part(0) is the file or program and Part(1) its arguments; the process is
                        // started through RunInThread rather than by Raise itself.
                        var File = GetAbsoluteUrls(Part(0), Type).FirstOrDefault(Host.FileExists) ?? Part(0);
                        Host.RunInThread(() => Host.StartProcess(File, Part(1)));
                        break;
                    case "启动游戏":
                        // An empty first part uses the selected instance; otherwise CreateInstance
                        // builds one from the given name. Part(1) is the server address passed to
                        // Launch and is empty when absent.
                        var Instance = Part(0) == "" ? Host.SelectedInstance() : Host.CreateInstance(Part(0));
                        if (Instance is null) { Host.Hint("请先选择一个实例！", Host.Red); return; }
                        Host.Info($"[Control] 自定义事件启动实例：{Host.InstanceName(Instance)}");
                        Host.Launch(Instance, Part(1));
                        break;
                    case "复制文本": Host.Clipboard(Arg); break;
                    case "刷新主页": Host.RunInUi(Host.RefreshHome); break;
                    case "刷新页面":
                        // CanRefreshCurrent is checked inside the UI callback, so it sees whatever
                        // page is current when the callback runs.
                        Host.RunInUi(() => { if (Host.CanRefreshCurrent()) Host.RefreshCurrent(); else Host.Hint("当前页面不支持刷新！", Host.Red); });
                        break;
                    case "刷新帮助": Host.RunInUi(Host.RefreshHelp); break;
                    case "今日人品": Host.Jrrp(); break;
                    case "内存优化": Host.MemoryOptimize(); break;
                    case "清理垃圾": Host.RubbishClear(); break;
                    // Parts are title, text, then up to three buttons: "标题|正文" shows one 确定
                    // button. The index of the clicked button is discarded.
                    case "弹出窗口": Host.Message(Part(1), Part(0, "提示"), Part(2, "确定"), Part(3), Part(4)); break;
                    case "弹出提示":
                        // Colour words are lower-cased before matching; anything other than
                        // green/绿 or red/红, an empty part included, gives Blue.
                        Host.Hint(Part(0), Part(1).ToLowerInvariant() switch { "green" or "绿" => Host.Green, "red" or "红" => Host.Red, _ => Host.Blue });
                        break;
                    case "切换页面":
                        // Page and subpage names are parsed ignoring case. An unknown name makes
                        // Enum.Parse throw, and the outer catch reports it as a failed event.
                        var Page = Enum.Parse<TPage>(Part(0), true);
                        var SubPage = Part(1) == "" ? Host.DefaultSubPage : Enum.Parse<TSubPage>(Part(1), true);
                        if (Page.Equals(Host.InstanceSetup))
                        {
                            var Edited = Host.SelectedInstance();
                            if (Edited is null) { Host.Hint("请先选择一个实例！", Host.Red); return; }
                            // Both checks return without switching, so the setup page opens only
                            // after SetEditedInstance has been given an instance.
                            if (Host.Locked(Edited)) { Host.Hint("该实例正在被其他操作占用，请稍后再试！", Host.Red); return; }
                            Host.SetEditedInstance(Edited);
                        }
                        Host.RunInUi(() => Host.ChangePage(Page, SubPage));
                        break;
                    case "导入整合包":
                        // An empty argument passes null so the host lets the user choose;
                        // otherwise an existing local file is preferred over the raw text.
                        Host.InstallModpack(Arg == "" ? null : GetAbsoluteUrls(Arg, Type).FirstOrDefault(Host.FileExists) ?? Arg);
                        break;
                    case "安装整合包":
                        Host.RunInThread(() =>
                        {
                            // This work is handed to RunInThread rather than run inside Raise's
                            // try block, so download and install failures are reported by this
                            // catch.
                            try
                            {
                                // Part(1) names the file inside a temp folder from
                                // RequestTempFolder and defaults to modpack.zip. DownloadFile
                                // waits for the download, so InstallModpack only runs once the
                                // file is complete.
                                var Target = Path.Combine(Host.RequestTempFolder(), Part(1, "modpack.zip"));
                                Host.DownloadFile(Part(0), Target);
                                Host.InstallModpack(Target);
                            }
                            catch (Exception Ex) { Host.ErrorAlert(Ex, "下载整合包失败"); }
                        });
                        break;
                    // Without a second part, the name is the last segment of the address path,
                    // unescaped: a path ending in /My%20Pack.zip gives "My Pack.zip". An address
                    // that new Uri cannot parse as absolute throws into the outer catch.
                    case "下载文件": Host.Download(Part(0), Part(1, Uri.UnescapeDataString(Path.GetFileName(new Uri(Part(0)).AbsolutePath)))); break;
                    // 修改设置 passes default as the instance, which the host reads as the launcher;
                    // 写入设置 targets the selected instance instead.
                    case "修改设置": Host.SetSetting(Part(0), Part(1), default); break;
                    case "写入设置": Host.SetSetting(Part(0), Part(1), Host.SelectedInstance()); break;
                    case "修改变量":
                    case "写入变量":
                        // Both events update the in-memory table that ${...} reads; only 写入变量 also
                        // writes the value under RegistryFolder.
                        Variables[Part(0)] = Part(1);
                        if (Name == "写入变量") Host.WriteRegistry(Host.RegistryFolder(), Part(0), Part(1));
                        break;
                    case "检查更新": Host.CheckUpdates(); break;
                    // Event types with no case here produce a red hint instead of an error.
                    default: Host.Hint($"当前版本不支持此操作：{Type}", Host.Red); break;
                }
            }
            catch (Exception Ex)
            {
                // Exceptions from the synchronous dispatch, such as a bad enum name or a host
                // callback failing, are reported here instead of reaching Raise's caller.
                Host.ErrorAlert(Ex, $"执行自定义事件失败（{Type}）");
            }
        }

        /// <summary>Candidate absolute addresses for a relative one, in the order they are tried.</summary>
        public string[] GetAbsoluteUrls(string RelativeUrl, TEvent Type)
        {
            // Rooted paths and anything containing :// come back as the only candidate, so
            // absolute files and web addresses skip the folder search.
            if (Path.IsPathRooted(RelativeUrl) || RelativeUrl.Contains("://")) return [RelativeUrl];
            // Both slash styles are accepted and leading ones dropped: "\docs/a.txt" becomes
            // "docs/a.txt", which is then rewritten with the platform separator.
            var Relative = RelativeUrl.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            // Ordinary events look under BaseFolder first, then under CacheFolder.
            if (Type.ToString() != "打开帮助") return [Path.Combine(Host.BaseFolder(), Relative), Path.Combine(Host.CacheFolder(), Relative)];
            // Only 打开帮助 extracts the help files first and then searches the Help subfolder of both
            // roots.
            Host.ExtractHelp();
            return [Path.Combine(Host.BaseFolder(), "Help", Relative), Path.Combine(Host.CacheFolder(), "Help", Relative)];
        }

        /// <summary>Shows a warning; true when the user goes on.</summary>
        public bool SafetyConfirm(string Message) => Host.Message(Message, "安全确认", "继续", "取消", "") == 1;
    }
}
