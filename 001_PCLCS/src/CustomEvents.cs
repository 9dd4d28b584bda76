using System;
using System.Windows;

namespace PCLCS
{
    /// <summary>
    /// 自定义页面中可绑定到元素的事件：Type 与 Data 存放在子类注册的依赖属性里。
    /// </summary>
    public abstract class CustomEventObject<TEvent> : DependencyObject where TEvent : struct, Enum
    {
        protected abstract DependencyProperty TypeKey { get; }
        protected abstract DependencyProperty DataKey { get; }

        /// <summary>Runs Work on the thread that owns the dependency properties and waits for it.</summary>
        protected abstract void ReadInUi(Action Work);

        public TEvent Type
        {
            get { TEvent Value = default; ReadInUi(() => Value = (TEvent)GetValue(TypeKey)); return Value; }
            set => SetValue(TypeKey, value);
        }

        public string? Data
        {
            get { string? Value = null; ReadInUi(() => Value = (string?)GetValue(DataKey)); return Value; }
            set => SetValue(DataKey, value);
        }
    }

    /// <summary>
    /// 注册事件对象的 Type 与 Data 依赖属性，名字与 CLR 包装属性一致。
    /// </summary>
    internal static class CustomEventProperties
    {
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
        public Action<Action> RunInThread { get; init; } = null!;
        public Action<Action> RunInUi { get; init; } = null!;
        public Action<Action> RunInUiWait { get; init; } = null!;
        public Func<bool> IsUiThread { get; init; } = null!;
        /// <summary>Text, title and up to three buttons; returns the 1-based button clicked.</summary>
        public Func<string, string, string, string, string, int> Message { get; init; } = null!;
        public Action<string, THint> Hint { get; init; } = null!;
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

        /// <summary>Runs one event; Arg may be null.</summary>
        public void Raise(TEvent Type, string? Arg) => throw new NotImplementedException();

        /// <summary>Candidate absolute addresses for a relative one, in the order they are tried.</summary>
        public string[] GetAbsoluteUrls(string RelativeUrl, TEvent Type) => throw new NotImplementedException();

        /// <summary>Shows a warning; true when the user goes on.</summary>
        public bool SafetyConfirm(string Message) => throw new NotImplementedException();
    }
}
