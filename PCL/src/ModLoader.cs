/*
 * A background task framework. LoaderBase holds state, progress, error and a cancellation source
 * and raises state events; LoaderTask runs one delegate on its own thread, and LoaderCombo runs
 * child loaders in order, starting non-blocking children alongside. Callers either Start a loader
 * and listen for state changes, or block on WaitForExit, which polls State every 20 ms and turns
 * Failed and Canceled into exceptions. LoaderFolderRun reruns a loader when a folder's write time
 * changes, and LoaderFileOperation wraps a blocking run in an Action.
 */
using static PCL.ModBase;

namespace PCL;

internal static class ModLoader
{
    internal abstract class LoaderBase
    {
        public string Name { get; set; }
        public bool Show { get; set; } = true;
        public Exception? Error { get; set; }
        public double ProgressWeight { get; set; } = 1;
        /// <summary>
        /// Progress is virtual so LoaderCombo can compute it from its children; LoaderTask sets 0
        /// at start and 1 on success.
        /// </summary>
        public virtual double Progress { get; set; }
        public Action<LoaderBase>? OnStateChanged { get; set; }
        /// <summary>
        /// In a LoaderCombo, false makes the child start without waiting, and the combo waits for
        /// it only after all blocking children are done.
        /// </summary>
        public bool Block { get; set; } = true;
        /// <summary>(加载器, 新状态, 旧状态)。</summary>
        public event Action<LoaderBase, LoadState, LoadState>? OnStateChangedThread, OnStateChangedUi;

        protected LoaderBase(string Name) => this.Name = Name;

        private LoadState _State = LoadState.Waiting;
        public LoadState State
        {
            get => _State;
            set
            {
                // Setting the current state again is ignored, so no event fires twice for one
                // state. OnStateChanged and OnStateChangedThread run on the setting thread;
                // OnStateChangedUi is posted to the UI thread, or run inline when there is no UI
                // context.
                var Old = _State;
                if (Old == value) return;
                _State = value;
                OnStateChanged?.Invoke(this);
                OnStateChangedThread?.Invoke(this, value, Old);
                if (OnStateChangedUi != null) RunInUi(() => OnStateChangedUi?.Invoke(this, value, Old));
            }
        }

        /// <summary>
        /// Each start replaces the source, so a token captured by an earlier run is not tied to the
        /// new run.
        /// </summary>
        protected CancellationTokenSource Cancellation = new();
        public bool IsCanceled => Cancellation.IsCancellationRequested;
        public CancellationToken CreateCancellationToken() => Cancellation.Token;

        public abstract void Start(object? Input = null, bool isForceRestart = false);

        /// <summary>在新线程运行工作：完成时 Finished，取消时 Canceled，出错时 Failed。</summary>
        protected Thread RunWork(Action<CancellationToken> Work, string ThreadName)
        {
            // Error is cleared and Loading set before the thread starts, so a WaitForExit that
            // follows sees Loading at once.
            Cancellation = new CancellationTokenSource();
            var Token = Cancellation.Token;
            Error = null;
            State = LoadState.Loading;
            return RunInNewThread(() =>
            {
                try
                {
                    Work(Token);
                    // A cancelled run that returns normally leaves the state to Cancel, which has
                    // already set Canceled.
                    if (!Token.IsCancellationRequested) State = LoadState.Finished;
                }
                catch (Exception ex)
                {
                    // Any exception after cancellation, or any OperationCanceledException, counts
                    // as a cancel, and the exception is not kept in Error.
                    if (Token.IsCancellationRequested || ex is OperationCanceledException) { State = LoadState.Canceled; return; }
                    Error = ex;
                    State = LoadState.Failed;
                }
            }, ThreadName);
        }

        public virtual void Cancel()
        {
            Cancellation.Cancel();
            // Finished and Failed loaders keep their state; only waiting or running ones become
            // Canceled.
            if (State == LoadState.Loading || State == LoadState.Waiting) State = LoadState.Canceled;
        }

        public void WaitForExit(object? Input = null, LoaderBase? RelatedLoader = null, bool IsForceRestart = false,
            CancellationToken Token = default, ProgressProvider? Progress = null, bool StartIfNeeded = true)
        {
            // Starts when a restart is forced or the loader never started; a loader already
            // Loading is simply waited on.
            if (StartIfNeeded && (IsForceRestart || State == LoadState.Waiting)) Start(Input, IsForceRestart);
            // By precedence this reads Loading || (Waiting && !StartIfNeeded), so with
            // StartIfNeeded false a Waiting loader that someone else will start is also waited on.
            while (State == LoadState.Loading || State == LoadState.Waiting && !StartIfNeeded)
            {
                // External cancellation cancels this loader too, then throws
                // OperationCanceledException.
                if (Token.IsCancellationRequested) { Cancel(); Token.ThrowIfCancellationRequested(); }
                // When the related loader, such as a parent combo, is cancelled, this loader stops
                // as well.
                if (RelatedLoader != null && RelatedLoader.IsCanceled) { Cancel(); throw new OperationCanceledException(); }
                Progress?.Set(this.Progress);
                Thread.Sleep(20);
            }
            switch (State)
            {
                // Failed rethrows the stored exception, so the caller sees the original error.
                case LoadState.Failed: throw Error ?? new Exception($"{Name} 失败");
                case LoadState.Canceled: throw new OperationCanceledException($"{Name} 已取消");
            }
        }
    }

    internal class LoaderTask<TInput, TOutput>(string Name, Action<LoaderTask<TInput, TOutput>> Work, Func<TInput>? InputGetter = null,
        ThreadPriority Priority = ThreadPriority.Normal) : LoaderBase(Name)
    {
        public TInput Input { get; set; }
        public TOutput Output { get; set; }
        private readonly object StartLock = new();

        /// <summary>上次成功后这么多毫秒内，相同输入的 Start 不执行；小于 0 时总是执行。</summary>
        public int ReloadTimeout { get; set; } = -1;
        private DateTime LastFinish = DateTime.MinValue;
        private Thread? RunThread;

        /// <summary>
        /// A worker can call this to stop when its loader was cancelled or restarted, because a
        /// restart replaces RunThread with the newer thread.
        /// </summary>
        public bool IsCanceledWithThread(Thread Worker) => IsCanceled || !ReferenceEquals(Worker, RunThread);

        public ProgressProvider CreateSyncProgressProvider(double Start, double Finish)
        {
            var Provider = new ProgressProvider(Start, Finish);
            // Maps the provider's 0..1 value into this loader's range: with Start 0.2 and Finish
            // 0.6, a value of 0.5 sets Progress to 0.4.
            Provider.ProgressChanged += Value => Progress = Start + Value * (Finish - Start);
            return Provider;
        }

        public override void Start(object? Input = null, bool isForceRestart = false)
        {
            // The lock serializes starts, so two callers cannot both launch a worker for one run.
            lock (StartLock)
            {
                if (State == LoadState.Loading && !isForceRestart) return;
                // Example: with ReloadTimeout 5000, a Start 3 seconds after success with the same
                // or a null input returns without work, while one after 6 seconds runs again.
                if (!isForceRestart && State == LoadState.Finished && ReloadTimeout >= 0 &&
                    (DateTime.Now - LastFinish).TotalMilliseconds < ReloadTimeout && (Input == null || Equals(Input, this.Input))) return;
                // A forced restart cancels the running worker's token. The old thread runs until
                // its Work returns, but because its token is cancelled its end does not change
                // State.
                if (State == LoadState.Loading) Cancellation.Cancel();
                Cancellation = new CancellationTokenSource();
                var Token = Cancellation.Token;
                // Input comes from the argument when it is a TInput, else from InputGetter, else
                // the previous Input is kept, so a null argument never clears it.
                this.Input = Input is TInput Value ? Value : InputGetter != null ? InputGetter() : this.Input;
                Error = null;
                Progress = 0;
                State = LoadState.Loading;
                RunInNewThread(() =>
                {
                    // RunThread is set on the worker itself, and IsCanceledWithThread compares
                    // against it.
                    RunThread = Thread.CurrentThread;
                    try
                    {
                        Work(this);
                        // A cancelled run leaves State to whoever cancelled it: Cancel has set
                        // Canceled, or a restart has already set Loading again.
                        if (Token.IsCancellationRequested) return;
                        Progress = 1;
                        LastFinish = DateTime.Now;
                        State = LoadState.Finished;
                    }
                    catch (Exception ex)
                    {
                        // Interrupts and cancellations end as Canceled, unless the token was
                        // cancelled, in which case Cancel or a restart already owns the state.
                        if (Token.IsCancellationRequested || ex is OperationCanceledException || ex is ThreadInterruptedException)
                        {
                            if (!Token.IsCancellationRequested) State = LoadState.Canceled;
                            return;
                        }
                        Error = ex;
                        Logger.Warn(ex, $"{Name} 失败");
                        State = LoadState.Failed;
                    }
                }, "Loader " + Name, Priority);
            }
        }
    }

    internal class LoaderCombo<T>(string Name, IEnumerable<LoaderBase> Loaders) : LoaderBase(Name)
    {
        public T Input { get; set; }
        public List<LoaderBase> Loaders { get; } = Loaders.ToList();

        /// <summary>
        /// A weighted mean of the children: weights 1 and 3 with progress 1 and 0 give 0.25. With a
        /// total weight of 0 it is 1 only when Finished, and the setter ignores writes.
        /// </summary>
        public override double Progress
        {
            get
            {
                double Total = Loaders.Sum(L => L.ProgressWeight);
                return Total <= 0 ? (State == LoadState.Finished ? 1 : 0) : Loaders.Sum(L => L.Progress * L.ProgressWeight) / Total;
            }
            set { }
        }

        public override void Start(object? Input = null, bool isForceRestart = false)
        {
            // Unlike LoaderTask there is no lock and no reload timeout, and an input that is not a
            // T keeps the previous Input.
            if (State == LoadState.Loading && !isForceRestart) return;
            if (Input is T Value) this.Input = Value;
            RunWork(Token =>
            {
                // Current is passed along: a blocking child that is a LoaderTask<T,T> hands its
                // Output to the next child as input, and other children leave it unchanged.
                object? Current = this.Input;
                var Parallel = new List<LoaderBase>();
                foreach (var Loader in Loaders)
                {
                    // Non-blocking children are force-started with the current input and are not
                    // waited on until the end.
                    if (!Loader.Block) { Loader.Start(Current, true); Parallel.Add(Loader); continue; }
                    // Each blocking child is force-restarted and waited on. Its failure or
                    // cancellation throws, which ends the combo as Failed or Canceled.
                    Loader.WaitForExit(Current, this, true, Token);
                    if (Loader is LoaderTask<T, T> Task) Current = Task.Output;
                }
                // Waits for the parallel children without restarting them; StartIfNeeded false
                // also covers a child that is still Waiting.
                foreach (var Loader in Parallel) Loader.WaitForExit(null, this, false, Token, null, false);
            }, "Loader Combo " + Name);
        }

        public override void Cancel()
        {
            // Cancelling the combo cancels every child, and finished children keep their state.
            base.Cancel();
            foreach (var Loader in Loaders) Loader.Cancel();
        }
    }

    /// <summary>
    /// The list behind the task button; it is guarded by locking the list itself.
    /// </summary>
    internal static readonly List<LoaderBase> LoaderTaskbar = [];

    internal static void LoaderTaskbarAdd(LoaderBase Loader)
    {
        lock (LoaderTaskbar)
        {
            // A new loader replaces an older one of the same name unless that one is still
            // running, in which case both stay listed.
            LoaderTaskbar.RemoveAll(L => L.Name == Loader.Name && L.State != LoadState.Loading);
            LoaderTaskbar.Add(Loader);
        }
        if (UiContext != null) RunInUi(() => ModMain.FrmMain?.RefreshTaskButton(true));
    }

    internal enum LoaderFolderRunType { RunOnUpdated, ForceRun, UpdateOnly }

    private static readonly Dictionary<string, DateTime> FolderWriteTimes = [];

    /// <summary>
    /// Uses the latest write time of the folder and its subfolders up to MaxDepth levels: MaxDepth
    /// 1 looks at direct subfolders only, and 2 also at their children. A missing folder counts as
    /// DateTime.MinValue.
    /// </summary>
    internal static bool LoaderFolderRun(LoaderBase Loader, string FolderPath, LoaderFolderRunType Type, int MaxDepth = 0, string ExtraPath = "", bool WaitForExit = false)
    {
        string Folder = Path.Combine(FolderPath, ExtraPath.Replace('\\', Path.DirectorySeparatorChar));
        DateTime Time = Directory.Exists(Folder) ? Directory.GetLastWriteTime(Folder) : DateTime.MinValue;
        if (MaxDepth > 0 && Directory.Exists(Folder))
            foreach (var Sub in Directory.EnumerateDirectories(Folder, "*", new EnumerationOptions { RecurseSubdirectories = MaxDepth > 1, MaxRecursionDepth = MaxDepth - 1 }))
            {
                var SubTime = Directory.GetLastWriteTime(Sub);
                if (SubTime > Time) Time = SubTime;
            }
        bool Changed;
        lock (FolderWriteTimes)
        {
            // The first call for a folder always counts as changed. The stored time is updated on
            // every call, so UpdateOnly records the current state without running the loader.
            Changed = !FolderWriteTimes.TryGetValue(Folder, out var Old) || Old != Time;
            FolderWriteTimes[Folder] = Time;
        }
        // RunOnUpdated runs only on a change and ForceRun always runs. The loader gets the base
        // FolderPath as input, not the combined folder.
        if (Type == LoaderFolderRunType.UpdateOnly || Type == LoaderFolderRunType.RunOnUpdated && !Changed) return false;
        // Waiting blocks the caller and rethrows the loader's failure or cancellation.
        if (WaitForExit) Loader.WaitForExit(FolderPath, null, true);
        else Loader.Start(FolderPath, true);
        return true;
    }
}

internal static class LoaderFileOperation
{
    internal static Action CreateWorkload(ModLoader.LoaderBase Loader, string Folder) => CreateWorkloadWithProgress(Loader, Folder, _ => { });

    /// <summary>
    /// The returned Action force-restarts the loader and blocks until it ends. The progress that
    /// WaitForExit polls is forwarded to the callback through the provider, and failures surface as
    /// exceptions from the Action.
    /// </summary>
    internal static Action CreateWorkloadWithProgress(ModLoader.LoaderBase Loader, string Folder, Action<double> Progress) => () =>
    {
        Logger.Info($"[Loader] 开始在 {Folder} 上的任务：{Loader.Name}");
        var Provider = new ProgressProvider();
        Provider.ProgressChanged += Progress;
        Loader.WaitForExit(null, null, true, default, Provider);
    };
}
