/*
 * Builds the rows of an installed-components list for one version. The first row is the game
 * itself, then one row for each mod loader in the loader map, then up to three extra rows for
 * particular mods found in the mods folder. ReadLocalMods produces the id-to-version map that
 * Describe takes as LocalMods. CreateItem lets callers build their own row subtype.
 */
using System;
using System.Collections.Generic;

namespace PCLCS
{
    /// <summary>
    /// 已安装组件列表中的一行。
    /// </summary>
    internal class InstalledComponentSummaryItemData
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Icon { get; set; } = "";

        public InstalledComponentSummaryItemData() { }
        public InstalledComponentSummaryItemData(string Name, string Version, string Icon)
        {
            this.Name = Name;
            this.Version = Version;
            this.Icon = Icon;
        }
    }

    /// <summary>
    /// 汇总实例装了哪些组件：Minecraft、Mod 加载器与作为组件的 Mod。CreateItem 取名称、版本与图标。
    /// </summary>
    internal sealed class InstalledComponentSummaryEngine<TItem>(Func<string, string, string, TItem> CreateItem)
        where TItem : InstalledComponentSummaryItemData
    {
        private readonly Func<string, string, string, TItem> CreateItem = CreateItem;

        private const string Blocks = "pack://application:,,,/PCL_Max;component/Images/Blocks/";

        /// <summary>Components 给出时以它为准，否则取版本信息；作为组件的 Mod 只在 LocalMods 里有它、且加载器行里没有它时列出。</summary>
        public List<TItem> Describe(McVersion Version, McComponents? Components, IDictionary<string, string>? LocalMods)
        {
            // A null Components, or a null loader map inside it, falls back to the version's own
            // map; the game version text falls back the same way.
            var Loaders = Components?.Loaders ?? Version.ModLoaderVersions;
            var Result = new List<TItem> { CreateItem("Minecraft", Components?.Minecraft ?? Version.VanillaName, Blocks + "Grass.png") };
            // Rows follow the enum's declaration order, not the map's order. None is skipped, and
            // a loader with no icon of its own gets the fallback icon.
            foreach (var Loader in Enum.GetValues<ModLoaders>())
                if (Loader != ModLoaders.None && Loaders.TryGetValue(Loader, out var Text))
                    Result.Add(CreateItem(Loader.ToString(), Text, Blocks + (Loader switch
                    {
                        ModLoaders.Forge => "Anvil", ModLoaders.NeoForge => "NeoForge", ModLoaders.Fabric or ModLoaders.Quilt => "Fabric",
                        ModLoaders.OptiFine => "GrassPath", ModLoaders.LiteLoader => "Egg", _ => "CommandBlock"
                    }) + ".png"));
            // Each extra row is looked up by a lowercase mod id but checked against the names of
            // rows already added, so a mod whose display name matches a loader row is not listed
            // twice.
            foreach (var (Id, Name, Icon) in new[] { ("optifine", "OptiFine", "GrassPath"), ("optifabric", "OptiFabric", "OptiFabric"), ("fabric-api", "Fabric API", "Fabric") })
                if (LocalMods != null && LocalMods.TryGetValue(Id, out var Text) && !Result.Exists(Item => Item.Name == Name))
                    Result.Add(CreateItem(Name, Text, Blocks + Icon + ".png"));
            return Result;
        }

        /// <summary>Mod id to version, read from the jars in ModsFolder by the dependency inspection's reader: a jar's own mods
        /// of its first metadata kind, not the jars nested in it.</summary>
        public static Dictionary<string, string> ReadLocalMods(string ModsFolder)
        {
            var Result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A missing folder gives an empty map rather than an exception.
            if (!Directory.Exists(ModsFolder)) return Result;
            foreach (var Jar in Directory.EnumerateFiles(ModsFolder, "*.jar"))
            {
                // A failure while reading one jar is swallowed, so the scan goes on with the
                // remaining jars.
                try
                {
                    // 损坏或不是 Mod 的 jar 只有按文件名的占位项，不计入
                    var Mods = PCL.ModDependencyInspector.ReadSingleArchive(Jar, null!).Mods.Where(Mod => !Mod.IsNested && !Mod.IsMetadataOnly && Mod.Id != "").ToList();
                    // Only mods of the same loader kind as the first usable entry are kept; when
                    // the filtered list is empty the predicate never runs, so Mods[0] is never
                    // touched. Ids compare ignoring case, the jar enumerated last wins for a
                    // repeated id, and a null version is stored as an empty string.
                    foreach (var Mod in Mods.Where(Mod => Mod.Loader == Mods[0].Loader)) Result[Mod.Id] = Mod.Version ?? "";
                }
                catch (Exception) { }
            }
            return Result;
        }
    }
}
