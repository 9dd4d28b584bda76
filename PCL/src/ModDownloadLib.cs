// Stand-in for the game installer: it writes the instance json; the game host downloads the files.
using Newtonsoft.Json.Linq;
using PCLCS;
using static PCL.ModBase;
using static PCL.ModLoader;
using static PCL.ModMain;

namespace PCL;

internal static class ModDownloadLib
{
    /// <summary>
    /// Maps a loader's end state to a hint, and other states such as Loading show nothing. The task
    /// button is refreshed in every case when a UI context exists.
    /// </summary>
    internal static void LoaderStateChangedHintOnly(LoaderBase Loader)
    {
        if (Loader.State == LoadState.Finished) Hint(Loader.Name + "成功！", HintType.Finish);
        else if (Loader.State == LoadState.Failed) Hint(Loader.Name + "失败：" + (Loader.Error?.Message ?? "未知错误"), HintType.Critical);
        else if (Loader.State == LoadState.Canceled) Hint(Loader.Name + "已取消！", HintType.Blue);
        if (UiContext != null) RunInUi(() => FrmMain?.RefreshTaskButton());
    }

    /// <summary>
    /// Describes one install: the target name, either an explicit folder or the Minecraft folder
    /// from which versions/&lt;name&gt; is derived, and the selected components.
    /// </summary>
    internal sealed class McInstallRequest
    {
        public string NewInstanceName { get; set; } = "";
        public string InstanceFolder { get; set; } = "";
        public McComponents? Components { get; set; }
        public bool IsIntermediateOutput { get; set; }
        public string MinecraftFolder { get; set; } = "";
    }

    /// <summary>
    /// Returns a single LoaderTask that writes &lt;folder&gt;/&lt;name&gt;.json; an explicit
    /// InstanceFolder overrides versions/&lt;name&gt; under MinecraftFolder.
    /// </summary>
    internal static List<LoaderBase> McInstallLoadersGet(McInstallRequest Request) =>
    [
        new LoaderTask<string, string>("安装 " + Request.NewInstanceName, Loader =>
        {
            // Components must be set; if it is null, the throw happens inside the task and the
            // loader ends as Failed.
            string Mc = Request.Components!.Minecraft;
            string Folder = Request.InstanceFolder != "" ? Request.InstanceFolder : Path.Combine(Request.MinecraftFolder, "versions", Request.NewInstanceName);
            // Each selected loader becomes one library entry whose Maven-style name is built from
            // its version, and Forge and OptiFine also embed the Minecraft version. Any loader
            // kind not listed falls through to the last pattern.
            var Libraries = Request.Components.Loaders.Select(Pair => new JObject
            {
                ["name"] = Pair.Key switch
                {
                    ModLoaders.Forge => $"net.minecraftforge:forge:{Mc}-{Pair.Value}",
                    ModLoaders.NeoForge => $"net.neoforged:neoforge:{Pair.Value}",
                    ModLoaders.Fabric => $"net.fabricmc:fabric-loader:{Pair.Value}",
                    ModLoaders.Quilt => $"org.quiltmc:quilt-loader:{Pair.Value}",
                    ModLoaders.OptiFine => $"optifine:OptiFine:{Mc}_{Pair.Value}",
                    ModLoaders.LiteLoader => $"com.mumfrey:liteloader:{Pair.Value}",
                    ModLoaders.Cleanroom => $"com.cleanroommc:cleanroom:{Pair.Value}",
                    _ => $"net.labymod:labymod:{Pair.Value}"
                }
            });
            Directory.CreateDirectory(Folder);
            // The json names its base version only through inheritsFrom, which McLaunchArguments
            // follows to find the jar and main class.
            File.WriteAllText(Path.Combine(Folder, Request.NewInstanceName + ".json"),
                new JObject { ["id"] = Request.NewInstanceName, ["inheritsFrom"] = Mc, ["libraries"] = new JArray(Libraries) }.ToString());
            // Output is the folder actually used, so the next loader in a combo can receive it as
            // input.
            Loader.Output = Folder;
            // Intermediate installs leave the refresh flag unset; all others ask for the instance
            // list to be rebuilt.
            if (!Request.IsIntermediateOutput) ModMinecraft.McInstanceListForceRefresh = true;
        })
    ];
}
