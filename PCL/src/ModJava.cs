/*
 * Connects the launcher's Java management to a LegacyJavaService through a host object of
 * delegates. These delegates read and write settings, describe instances, show dialogs and hints,
 * and build downloads. A synchronized RedoableWorker runs the Java list refresh, and both its
 * Started and Stopped events redraw the Java pages on the UI thread. For an instance target,
 * selection first tries MmcJavaDiscovery and then falls back to the service. Downloads are checked
 * so that the target folder and every file lie inside the runtime folder, and they run inside a
 * pin-store maintenance scope. A successful download must then pass a list refresh, while a
 * started but unfinished one marks its plan incomplete.
 */
using MeloongCore;
using MeloongCore.Extensions;
using MeloongCore.Wpf;
using Newtonsoft.Json.Linq;
using PCLCS;
using PCLLF.MMCC.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static PCL.ModBase;
using static PCL.ModLaunch;
using static PCL.ModMinecraft;
using static PCL.ModNet;

namespace PCL;

public static partial class ModJava
{
    /// <summary>
    /// Backing field for JavaListRefreshWorker. Assign it only through the property, so that event
    /// handlers move along with the worker.
    /// </summary>
    private static RedoableWorker? _JavaListRefreshWorker;

    /// <summary>
    /// Static field initializers run before the static constructor body, so Service exists before
    /// the worker is assigned. The host's RefreshWorker delegate reads the property only when it is
    /// called, so it still sees the worker.
    /// </summary>
    private static readonly LegacyJavaService<McInstance> Service = new(CreateJavaHost());

    static ModJava()
    {
        // Each run passes the worker's cancellation argument, unwrapped with c!.Value, and its
        // progress into JavaUtils.RefreshListAsync.
        JavaListRefreshWorker = new RedoableWorker((c, p) =>
        {
            JavaUtils.RefreshListAsync(c!.Value, p).Run();
        });
    }

    /// <summary>
    /// Java 列表刷新专用串行工作器。
    /// </summary>
    public static RedoableWorker? JavaListRefreshWorker
    {
        // On a static member, Synchronized locks on the type, so the getter and the setter never
        // interleave.
        [MethodImpl(MethodImplOptions.Synchronized)]
        get => _JavaListRefreshWorker;
        [MethodImpl(MethodImplOptions.Synchronized)]
        set
        {
            // Detaches the old worker first, so a replaced worker no longer triggers page
            // refreshes and handlers are never subscribed twice.
            if (_JavaListRefreshWorker != null)
            {
                _JavaListRefreshWorker.Started -= UpdateJavaLists;
                _JavaListRefreshWorker.Stopped -= UpdateJavaLists;
            }

            _JavaListRefreshWorker = value;
            if (_JavaListRefreshWorker != null)
            {
                // Subscribing to both events refreshes the pages once when a scan begins and again
                // when it ends.
                _JavaListRefreshWorker.Started += UpdateJavaLists;
                _JavaListRefreshWorker.Stopped += UpdateJavaLists;
            }
        }
    }

    /// <summary>
    /// Each host delegate forwards to a launcher setting, an instance member or a UI helper, so the
    /// service itself never touches these directly.
    /// </summary>
    private static LegacyJavaHost<McInstance> CreateJavaHost()
    {
        return new LegacyJavaHost<McInstance>
        {
            ReadString = static (Key, Instance) => Settings.Get<string>(Key, Instance),
            ReadInteger = static (Key, Instance) => Settings.Get<int>(Key, Instance),
            WriteInteger = static (Key, Value, Instance) => Settings.Set(Key, Value, Instance),
            Config = static (Instance) => Instance.Config,
            Version = static (Instance) => Instance.Version,
            VersionPath = static (Instance) => Instance.PathVersion,
            InstanceName = static (Instance) => Instance.Name,
            VersionDisplayName = static (Instance) => Instance.VersionDisplayName(),
            ReleaseTime = static (Instance) => Instance.ReleaseTime,
            JsonObject = static (Instance) => Instance.JsonObject,
            JsonVersion = static (Instance) => Instance.JsonVersion,
            IsNideLogin = static () => Settings.Get<McLoginType>("LoginType") == McLoginType.Nide,
            RefreshWorker = static () => JavaListRefreshWorker!,
            UpdateJavaLists = UpdateJavaLists,
            SelectJavaExecutable = static () => Dialogs.SelectFile("选择 java.exe（可能在 bin 文件夹中）", false, null, "java.exe|java.exe").FirstOrDefault(),
            Hint = PublishJavaHint,
            ReloadCurrentJava = () => LauncherInstanceContext.ReloadCurrentJava(),
            RunInThread = static (Work) =>
            {
                ModBase.RunInThread(Work);
            },
            SwitchToInstanceSetup = SwitchToInstanceSetup,
            Message = static (Caption, Title, IsWarn, ForceWait) =>
                ModMain.MyMsgBox(Caption, Title, "确定", IsWarn: IsWarn, ForceWait: ForceWait),
            DisableJavaSettings = DisableJavaSettings,
            RestoreJavaSettings = RestoreJavaSettings,
            VersionListOrder = static (Official, Mirror) => ModDownload.DlVersionListOrder(Official, Mirror!),
            SourceOrder = static (Official, Mirror) => ModDownload.DlSourceOrder(Official, Mirror!),
            RequestJson = static (Urls) => ModNet.NetRequestByLoader([.. Urls]),
            CreateDownload = CreateJavaDownload
        };
    }

    /// <summary>
    /// 初始化 Java 服务。
    /// </summary>
    public static void JavaInit() => Service.JavaInit();

    /// <summary>
    /// 刷新 Java 列表。
    /// </summary>
    public static void UpdateJavaLists()
    {
        // RefreshJavaPages touches the UI, so it is marshalled to the UI thread. If the main form
        // does not exist yet, nothing happens.
        ModBase.RunInUi(() =>
        {
            ModMain.FrmMain?.RefreshJavaPages();
        });
    }

    /// <summary>
    /// 手动从文件系统中添加 Java。
    /// </summary>
    public static void ManuallyImportJava() => Service.ManuallyImportJava();

    /// <summary>
    /// 移除手动添加的 Java。
    /// </summary>
    /// <param name="JavaEntry">要移除的目标 Java。</param>
    public static void ManuallyRemoveJava(Java JavaEntry) => Service.ManuallyRemoveJava(JavaEntry);

    /// <summary>
    /// 扫描系统中可用的 Java。
    /// </summary>
    public static void ManuallySearchJava(CancellationToken CancellationToken = default) => Service.ManuallySearchJava(CancellationToken);

    /// <summary>
    /// 获取指定实例的大致 Java 版本需求。
    /// </summary>
    public static (ValueRange<Version> Range, string Text) GetJavaRequirement(McInstance Instance) =>
        Service.GetJavaRequirement(Instance);

    /// <summary>
    /// 根据 Minecraft 与 Forge 的启发规则退休情况及统一通行证登录情况推导 Java 要求。
    /// </summary>
    public static (ValueRange<Version> Range, string Text) GetManagedJavaRequirement(McInstance Instance, MmcLaunchAuthorityResult? Authority, bool NideLogin) =>
        Service.GetManagedJavaRequirement(Instance,
            Authority?.Retires("net.minecraft", MmcRetiredHeuristicKind.Java) == true,
            Authority?.Retires("net.minecraftforge", MmcRetiredHeuristicKind.Java) == true,
            NideLogin);

    /// <summary>
    /// 获取最适合相应版本需求的 Java，找不到时返回 null。
    /// </summary>
    /// <param name="Target">Java 要求的版本范围，或对应的 Minecraft 实例。</param>
    /// <param name="TryFixOrHint">是否尝试根据要求自动修复或寻找 Java，如果为 false，就在找不到时返回 null；如果为 true，找不到时会尝试搜索或自动下载，并且显示提示信息。</param>
    public static Java SelectOrDownloadJava(OneOf<ValueRange<Version>, McInstance> Target, bool TryFixOrHint, CancellationToken c = default, ProgressProvider? p = null)
    {
        // Only an instance target is offered to MmcJavaDiscovery, and TryFixOrHint does not affect
        // that attempt. A version-range target always goes to the service.
        if (Target.Is<McInstance>() && MmcJavaDiscovery.TrySelect(
                Target.As<McInstance>(), c, p, out Java mmcSelected))
        {
            return mmcSelected;
        }

        return Service.SelectOrDownloadJava(Target, TryFixOrHint, c, p);
    }

    /// <summary>
    /// Warning hints show as red, and every other kind shows as CheckedOut.
    /// </summary>
    private static void PublishJavaHint(string Text, LegacyJavaHintKind Kind) => ModMain.Hint(Text, Kind == LegacyJavaHintKind.Warning ? ModMain.HintType.Red : ModMain.HintType.CheckedOut);

    private static void SwitchToInstanceSetup(McInstance Instance) =>
        ModBase.RunInUi(() =>
        {
            // The current instance is set before the page change, so the Java subpage opens for
            // this instance.
            LauncherInstanceContext.Instance = Instance;
            ModMain.FrmMain.PageChange(FormMain.PageType.InstanceSetup, FormMain.PageSubType.InstanceJava);
        });

    /// <summary>
    /// Disabling and restoring both only refresh the pages, which then redraw from the current
    /// state.
    /// </summary>
    private static void DisableJavaSettings() => UpdateJavaLists();

    private static void RestoreJavaSettings() => UpdateJavaLists();

    /// <summary>
    /// Each read creates a new store object for the pin file inside the runtime folder.
    /// </summary>
    public static MmcJavaPinStore MmcPins =>
        new(Path.Combine(Paths.AppData, ".minecraft", "runtime", ".pcllf-mmc-pins"));

    /// <summary>
    /// 创建 Java 下载操作，下载完成后刷新 Java 列表。
    /// </summary>
    private static LegacyJavaDownloadOperation CreateJavaDownload(LegacyJavaDownloadPlan Plan)  => CreateProtectedJavaDownload(Plan, MmcPins, Path.Combine(Paths.AppData, ".minecraft", "runtime"));

    /// <summary>
    /// Example: with root …\.minecraft\runtime, a BaseDirectory of …\runtime\java-17 passes.
    /// …\runtime\.pcllf-mmc-pins fails the dot check, and …\runtime\a\b fails because its parent is
    /// not the root. The comparisons ignore case.
    /// </summary>
    private static LegacyJavaDownloadOperation CreateProtectedJavaDownload(
        LegacyJavaDownloadPlan plan, MmcJavaPinStore pins, string runtimeRoot)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtimeRoot));
        string target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.BaseDirectory));
        if (!string.Equals(Path.GetDirectoryName(target), root, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(target).StartsWith(".", StringComparison.Ordinal))
        {
            throw new IOException("Java 下载目标不在运行时组件目录内。");
        }
        foreach (var file in plan.Files)
        {
            string destination = Path.GetFullPath(file.Destination);
            // Appending the separator stops a sibling such as …\java-17b from matching the prefix
            // …\java-17.
            if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Java 下载文件超出了组件目录。");
        }
        // stop is triggered by Cancel. started makes the operation single-use.
        var stop = new CancellationTokenSource();
        int started = 0;
        return new LegacyJavaDownloadOperation
        {
            Wait = (c, p) =>
            {
                // Interlocked.Exchange makes a second Wait throw even when two calls race.
                if (Interlocked.Exchange(ref started, 1) != 0)
                    throw new InvalidOperationException("Java 下载操作不能重复使用。");
                // Running on the pool and blocking with GetResult rethrows the original exception
                // to the caller, not an AggregateException.
                Task.Run(async () =>
                {
                    // Either the caller's token or Cancel aborts every step below.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(c, stop.Token);
                    // The maintenance scope stays open until the end of this lambda, after the
                    // finally block. That means plan.Incomplete runs while the scope is still
                    // held.
                    using var maintenance = pins.EnterMaintenance(
                        target, TimeSpan.FromSeconds(10), linked.Token);
                    // changed means the loader was started. maintenanceReady means it finished
                    // without cancellation, which is the only case where partial files are not
                    // reported.
                    bool maintenanceReady = false, changed = false;
                    try
                    {
                        linked.Token.ThrowIfCancellationRequested();
                        MmcJavaPinStore.ValidateMaintenanceTarget(target);
                        List<NetFile> nativeFiles = plan.Files.Select(file =>
                            new NetFile(file.Sources, file.Destination,
                                new FileChecker { ActualSize = file.ActualSize, Hash = file.Hash })).ToList();
                        var loader = new LoaderDownload("下载 Java 文件", nativeFiles);
                        object cancelGate = new();
                        Task cancelWork = Task.CompletedTask;
                        CancellationTokenRegistration registration = default;
                        try
                        {
                            // A cancellation starts loader.Cancel on the pool and records that
                            // task under cancelGate, so the cleanup below can await it.
                            registration = linked.Token.Register(() =>
                            {
                                lock (cancelGate)
                                {
                                    cancelWork = Task.Run(loader.Cancel);
                                }
                            });
                            Exception? failure = null;
                            try
                            {
                                // The last cancellation check and Start happen together under the
                                // loader's state lock. If cancellation arrives before this point,
                                // it throws and nothing is marked as changed.
                                lock (loader.LockState)
                                {
                                    linked.Token.ThrowIfCancellationRequested();
                                    changed = true;
                                    loader.Start();
                                }
                                while (loader.State == LoadState.Loading)
                                {
                                    // Download progress fills only the first 95%, and it is polled
                                    // every 10 ms.
                                    p?.Set(loader.Progress * .95);
                                    await Task.Delay(10).ConfigureAwait(false);
                                }
                                loader.WaitForExit();
                                // The check is repeated because a loader stopped by the
                                // cancellation callback can still exit normally.
                                linked.Token.ThrowIfCancellationRequested();
                                maintenanceReady = true;
                            }
                            catch (Exception ex)
                            {
                                // The failure is held here, not thrown, so that cancelling,
                                // awaiting and draining the loader always happen first.
                                failure = ex;
                            }
                            // DisposeAsync waits for a callback that is already running, so
                            // cancelWork read below is final.
                            await registration.DisposeAsync().ConfigureAwait(false);
                            // This covers a loader left running when something failed during
                            // polling.
                            if (loader.State is LoadState.Waiting or LoadState.Loading)
                                await Task.Run(loader.Cancel).ConfigureAwait(false);
                            Task pending;
                            lock (cancelGate)
                            {
                                pending = cancelWork;
                            }
                            Exception? cancelFailure = null;
                            try
                            {
                                await pending.ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                cancelFailure = ex;
                            }
                            // The loader is drained before any rethrow. A cancellation failure is
                            // rethrown in preference to the download failure.
                            await MmcDownloads.DrainAsync(loader).ConfigureAwait(false);
                            if (cancelFailure is not null)
                                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cancelFailure).Throw();
                            if (failure is not null)
                                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                        }
                        finally
                        {
                            // Disposing a registration again is harmless. This call covers exits
                            // that skip the DisposeAsync above.
                            registration.Dispose();
                        }
                        linked.Token.ThrowIfCancellationRequested();
                        // The downloaded Java only counts as usable after a refresh run completes
                        // and reports success. Otherwise an IOException is thrown, even though the
                        // files are on disk.
                        var worker = JavaListRefreshWorker!;
                        worker.Start(linked.Token, p);
                        await worker.WaitIfRunningAsync(cancellationToken: linked.Token).ConfigureAwait(false);
                        linked.Token.ThrowIfCancellationRequested();
                        if (!worker.LastSucceeded)
                        {
                            throw new IOException("Java 文件已下载，但刷新 Java 列表失败。");
                        }
                    }
                    finally
                    {
                        // A started download that did not finish cleanly rechecks the target and
                        // then calls plan.Incomplete.
                        if (changed && !maintenanceReady)
                        {
                            MmcJavaPinStore.ValidateMaintenanceTarget(target);
                            plan.Incomplete();
                        }
                    }
                }).GetAwaiter().GetResult();
            },
            Cancel = () => stop.CancelAsync()
        };
    }
}
