// Stand-in for the game host, which starts the game: the loader checks the instance and logs the request.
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
