// Stand-in for the game host: starting the Minecraft process is not part of this program. The launch loader
// checks the instance and records the request; the game itself is started by the host.
using static PCL.ModLoader;
using static PCL.ModMinecraft;

namespace PCL;

internal static class ModLaunch
{
    internal enum McLoginType { Legacy, Nide, Auth, Ms }

    internal sealed class McLaunchOptions
    {
        public McInstance? Instance { get; set; }
        /// <summary>启动后直接进入的服务器，空字符串表示不进入。</summary>
        public string? ServerIp { get; set; }
        public string? QuickPlayWorld { get; set; }
    }

    /// <summary>启动游戏的加载器。游戏进程由游戏宿主启动，不在本程序中：这里核对实例的 json 并记下启动请求。</summary>
    internal static readonly LoaderTask<McLaunchOptions, int> McLaunchLoader = new("Minecraft 启动", Loader =>
    {
        var Options = Loader.Input;
        var Instance = Options?.Instance ?? throw new InvalidOperationException("未选择要启动的实例");
        _ = Instance.JsonObject;
        WorldBackups.RecoverBeforeLaunch(Instance.PathIndie, Loader.CreateCancellationToken());
        Logger.Info($"[Launch] 启动实例 {Instance.Name}，服务器：{Options.ServerIp}，世界：{Options.QuickPlayWorld}");
    });

    internal static void McLaunchStart(McLaunchOptions Options)
    {
        Options.Instance ??= McInstanceSelected;
        McLaunchLoader.Start(Options, true);
    }
}
