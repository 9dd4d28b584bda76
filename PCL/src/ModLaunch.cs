/*
 * Launches a Minecraft instance. The McLaunchLoader task checks mod dependencies, picks Java,
 * builds the class path and arguments from the instance json chain, prepares quick play and
 * personal settings, then starts java directly and registers a watcher. World backups, quick play
 * and personal settings are each tracked against the game process and finished from the Exited
 * handler, which also runs crash analysis on a non-zero exit code. An OperationCanceledException
 * thrown during preparation ends the loader as Canceled rather than Failed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using static PCL.ModLoader;
using static PCL.ModMinecraft;

namespace PCL;

internal static class ModLaunch
{
    internal enum McLoginType { Legacy, Nide, Auth, Ms }

    internal sealed class McLaunchOptions
    {
        public McInstance? Instance { get; set; }
        public string? ServerIp { get; set; }
        public string? QuickPlayWorld { get; set; }
    }

    /// <summary>
    /// 依次检查前置、选择 Java、拼接参数、准备快速游戏与个人设置，然后在游戏文件夹中启动游戏并监视它。
    /// </summary>
    internal static readonly LoaderTask<McLaunchOptions, int> McLaunchLoader = new("Minecraft 启动", Loader =>
    {
        var Options = Loader.Input;
        // Throws when neither the options nor McLaunchStart supplied an instance, and the loader
        // then ends as Failed.
        var Instance = Options?.Instance ?? throw new InvalidOperationException("未选择要启动的实例");
        // The token is passed to the long preparation steps and checked again before the process
        // starts, so cancelling this loader stops the launch before java runs.
        var Token = Loader.CreateCancellationToken();
        _ = Instance.JsonObject;
        WorldBackups.RecoverBeforeLaunch(Instance.PathIndie, Token);
        Logger.Info($"[Launch] 启动实例 {Instance.Name}，服务器：{Options.ServerIp}，世界：{Options.QuickPlayWorld}");
        CheckDependencies(Instance, Token);
        // 找不到时 SelectOrDownloadJava 已给出提示并转到实例的 Java 设置。
        var Java = ModJava.SelectOrDownloadJava(Instance, true, Token) ?? throw new OperationCanceledException("没有可用的 Java，已取消启动");
        // Arguments is built before QuickPlayWorlds.Prepare because that call receives the same
        // list.
        var (ClassPath, MainClass, Arguments) = McLaunchArguments(Instance, Options.ServerIp);
        var QuickPlay = string.IsNullOrEmpty(Options.QuickPlayWorld) ? null : QuickPlayWorlds.Prepare(Instance, Options.QuickPlayWorld, Arguments, false);
        var Personal = PersonalGameSettings.Prepare(Instance);
        Token.ThrowIfCancellationRequested();

        // ArgumentList requires UseShellExecute to be false, and .NET quotes each argument as
        // needed. The working directory is the instance's game folder.
        var Info = new ProcessStartInfo(Java.JavaExePath) { WorkingDirectory = Instance.PathIndie, UseShellExecute = false, CreateNoWindow = true };
        // The final command line is -cp <class path> <main class> <game arguments>; no JVM options
        // are added here.
        foreach (var Argument in new[] { "-cp", ClassPath, MainClass }.Concat(Arguments)) Info.ArgumentList.Add(Argument);
        var Game = Process.Start(Info)!;
        Logger.Info($"[Launch] 已启动游戏进程 {Game.Id}：{Java.JavaExePath}");
        var Watcher = new ModWatcher.Watcher { GameProcess = Game, Instance = Instance, State = ModWatcher.Watcher.MinecraftState.Running };
        // The watcher list is shared with other threads, hence the lock.
        lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Add(Watcher);
        if (QuickPlay != null) QuickPlayWorlds.Track(QuickPlay, Game);
        PersonalGameSettings.Track(Personal, Game);
        WorldBackups.Track(Instance, Game);
        // Exited fires only once EnableRaisingEvents is true, and it runs on a thread-pool thread,
        // not the UI thread.
        Game.Exited += (_, _) => OnExited(Watcher, QuickPlay, Personal);
        Game.EnableRaisingEvents = true;
    });

    internal static void McLaunchStart(McLaunchOptions Options)
    {
        // Falls back to the selected instance only when the caller gave none. A forced Start
        // cancels a launch that is still preparing and begins again.
        Options.Instance ??= McInstanceSelected;
        McLaunchLoader.Start(Options, true);
    }

    /// <summary>
    /// 实例的 Mod 前置有未被接受的错误时，询问是补全、仍然启动还是取消。
    /// </summary>
    private static void CheckDependencies(McInstance Instance, CancellationToken Token)
    {
        // Without a mods folder there is nothing to check.
        var Mods = Path.Combine(Instance.PathIndie, "mods");
        if (!Directory.Exists(Mods)) return;
        var Report = ModDependencyInspector.Inspect(Mods, ModDependencyInspector.ContextForInstance(Instance), Token);
        // Only error-level issues count, and duplicate messages are merged.
        var Errors = Report.Issues.Where(Issue => Issue.IsError).Select(Issue => " - " + Issue.Message).Distinct().ToList();
        // Skips the dialog when LaunchDependencyCheck.WasAccepted reports this folder and report
        // as accepted, which case 2 records.
        if (Errors.Count == 0 || LaunchDependencyCheck.WasAccepted(Mods, Report)) return;
        // Any result other than 1 or 2 throws OperationCanceledException, so the loader ends as
        // Canceled.
        switch (ModMain.MyMsgBox("以下 Mod 的前置存在问题，游戏可能无法正常启动：\n" + string.Join("\n", Errors), "Mod 前置检查",
                    "补全前置", "仍然启动", "取消", IsWarn: true))
        {
            case 1:
                // After auto-fill the launch continues without inspecting the mods again.
                ModDependencyAutoFill.Install(ModDependencyActivation.Prepare(Mods, Report, Token), Token);
                break;
            case 2:
                LaunchDependencyCheck.Accept(Mods, Report);
                break;
            default:
                throw new OperationCanceledException("已取消启动");
        }
    }

    /// <summary>
    /// 由实例 json（沿 inheritsFrom 向上）得出类路径、主类与游戏参数，玩家为离线登录（McLoginType.Legacy）。
    /// 不处理规则、natives 与下载。
    /// </summary>
    private static (string ClassPath, string MainClass, List<string> Arguments) McLaunchArguments(McInstance Instance, string? ServerIp)
    {
        // Walks inheritsFrom from the instance up to its root, such as a loader instance and then
        // its vanilla parent. The walk stops at a parent whose folder is missing under versions.
        var Chain = new List<McInstance>();
        for (McInstance? Current = Instance; Current != null;)
        {
            Chain.Add(Current);
            string? Parent = (string?)Current.JsonObject["inheritsFrom"];
            Current = Parent != null && Directory.Exists(Path.Combine(Instance.PathMinecraft, "versions", Parent))
                ? new McInstance(Path.Combine(Instance.PathMinecraft, "versions", Parent)) : null;
        }
        // Returns the value from the nearest json in the chain that has one, so a child overrides
        // its parent.
        string? First(Func<JObject, JToken?> Read) => Chain.Select(Item => (string?)Read(Item.JsonObject)).FirstOrDefault(Value => Value != null);
        // The game jar is the root version's own jar, versions/<root>/<root>.jar.
        var Jar = Path.Combine(Chain[^1].PathVersion, Chain[^1].Name + ".jar");
        // Libraries come first and the game jar last, joined with the platform path separator (";"
        // on Windows).
        var ClassPath = string.Join(Path.PathSeparator, McLibListGet(Instance, true).Select(Library => Library.LocalPath).Append(Jar));

        // An empty or missing name falls back to Player.
        string Player = Settings.Get<string>("LoginLegacyName") is { Length: > 0 } Name ? Name : "Player";
        // The offline UUID is the MD5 of "OfflinePlayer:" plus the name, with the version nibble
        // set to 3 and the variant bits set to 10 as in RFC 4122. It is written as 32 lowercase
        // hex digits without dashes.
        var Hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + Player));
        (Hash[6], Hash[8]) = ((byte)(Hash[6] & 0x0f | 0x30), (byte)(Hash[8] & 0x3f | 0x80));
        var Uuid = Convert.ToHexStringLower(Hash);
        var Assets = Path.Combine(Instance.PathMinecraft, "assets");
        var Values = new Dictionary<string, string>
        {
            ["auth_player_name"] = Player, ["auth_uuid"] = Uuid, ["auth_access_token"] = Uuid, ["auth_session"] = Uuid,
            ["user_type"] = "legacy", ["user_properties"] = "{}", ["version_name"] = Instance.Name, ["version_type"] = "PCL",
            ["game_directory"] = Instance.PathIndie.TrimEnd(Path.DirectorySeparatorChar), ["assets_root"] = Assets, ["game_assets"] = Assets,
            ["assets_index_name"] = First(Json => Json["assetIndex"]?["id"] ?? Json["assets"]) ?? ""
        };
        // Old jsons give one space-separated minecraftArguments string, taken from the nearest
        // json. Newer ones list arguments.game, concatenated from the root down to the instance,
        // keeping only plain strings, so rule-based object entries are dropped.
        var Game = First(Json => Json["minecraftArguments"]) is { } Legacy
            ? Legacy.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()
            : Chain.AsEnumerable().Reverse().SelectMany(Item => Item.JsonObject["arguments"]?["game"] as JArray ?? [])
                .Where(Token => Token.Type == JTokenType.String).Select(Token => (string)Token!).ToList();
        // Each ${name} is replaced from Values, and unknown names become empty; for example,
        // "${auth_player_name}" becomes the player name.
        var Arguments = Game.Select(Argument => Regex.Replace(Argument, @"\$\{(\w+)\}", Match => Values.GetValueOrDefault(Match.Groups[1].Value, ""))).ToList();
        if (!string.IsNullOrEmpty(ServerIp))
        {
            // Example: "host:25566" gives --server host --port 25566; without a colon the port is
            // 25565.
            var Parts = ServerIp.Split(':');
            Arguments.AddRange(["--server", Parts[0], "--port", Parts.Length > 1 ? Parts[1] : "25565"]);
        }
        // The main class also comes from the nearest json that names one, with the vanilla client
        // main class as fallback.
        return (ClassPath, First(Json => Json["mainClass"]) ?? "net.minecraft.client.main.Main", Arguments);
    }

    /// <summary>
    /// 游戏退出后：按返回值标记状态，结束快速游戏与个人设置会话，正常退出时自动备份存档，崩溃时分析日志。
    /// </summary>
    private static void OnExited(ModWatcher.Watcher Watcher, QuickPlaySession? QuickPlay, PersonalOptionsSession? Personal)
    {
        // Exit code 0 counts as a normal exit, and any other code marks the watcher Crashed.
        var Normal = Watcher.GameProcess.ExitCode == 0;
        Watcher.State = Normal ? ModWatcher.Watcher.MinecraftState.Ended : ModWatcher.Watcher.MinecraftState.Crashed;
        Logger.Info($"[Launch] 游戏已退出，返回值：{Watcher.GameProcess.ExitCode}");
        // This runs inside the Exited handler, so failures are logged here rather than escaping
        // the event.
        try
        {
            // Quick play and personal settings finish first, then WorldBackups learns whether the
            // exit was normal; crash analysis runs only for non-zero codes.
            if (QuickPlay != null) QuickPlayWorlds.Finish(QuickPlay);
            if (Personal != null) PersonalGameSettings.Finish(Personal);
            WorldBackups.OnProcessStopped(Watcher.Instance, Watcher.GameProcess, Normal);
            if (Normal) return;
            // The analyzer steps run in this order: collect from the game folder, prepare,
            // analyze, output.
            var Analyzer = new CrashAnalyzer(Watcher.Instance);
            Analyzer.Collect(Watcher.Instance.PathIndie);
            Analyzer.Prepare();
            Analyzer.Analyze();
            Analyzer.Output(false);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "游戏退出后的处理失败");
        }
    }
}
