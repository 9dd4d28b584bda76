/*
 * Holds an instance's Minecraft version and its loader versions. A null loader dictionary is
 * stored as an empty one.
 */
namespace PCLCS;

/// <summary>一个实例的游戏组件：Minecraft 版本与各加载器版本。</summary>
internal sealed class McComponents
{
    public McComponents(string minecraft, Dictionary<ModLoaders, string> loaders)
    {
        Minecraft = minecraft;
        Loaders = loaders ?? [];
    }

    public string Minecraft { get; }
    public Dictionary<ModLoaders, string> Loaders { get; }
}
