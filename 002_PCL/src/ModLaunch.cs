using static PCL.ModLoader;
using static PCL.ModMinecraft;

namespace PCL;

/// <summary>启动游戏。</summary>
internal static class ModLaunch
{
    internal enum McLoginType { Legacy, Nide, Auth, Ms }

    internal sealed class McLaunchOptions
    {
        public McInstance? Instance { get; set; }
        /// <summary>启动后直接进入的服务器，空字符串表示不进入。</summary>
        public string? ServerIp { get; set; }
        /// <summary>启动后直接进入的世界。</summary>
        public string? QuickPlayWorld { get; set; }
    }

    /// <summary>启动游戏的加载器。</summary>
    internal static readonly LoaderTask<McLaunchOptions, int> McLaunchLoader = new("Minecraft 启动", Loader => throw new NotImplementedException());

    /// <summary>以给定选项开始启动游戏。</summary>
    internal static void McLaunchStart(McLaunchOptions Options)
    {
        Options.Instance ??= McInstanceSelected;
        McLaunchLoader.Start(Options, true);
    }
}
