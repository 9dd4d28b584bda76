/*
 * Adapts a generic component-summary engine to this project's Item type, so callers get summary
 * rows for a game version, an optional component set and an optional local mod map without
 * handling the engine's type parameter.
 */
namespace PCL;

internal sealed class InstalledComponentSummary
{
    internal static System.Collections.Generic.List<Item> Describe(
        PCLCS.McVersion Version,
        PCLCS.McComponents? Components = null,
        System.Collections.Generic.IDictionary<string, string>? LocalMods = null)
    {
        return Engine.Describe(Version, Components, LocalMods);
    }

    internal static System.Collections.Generic.Dictionary<string, string> ReadLocalMods(string ModsFolder)
    {
        return PCLCS.InstalledComponentSummaryEngine<Item>.ReadLocalMods(ModsFolder);
    }

    /// <summary>
    /// The factory lambda is how the shared engine builds each summary row as an Item; Describe and
    /// the engine's results both depend on it.
    /// </summary>
    internal static readonly PCLCS.InstalledComponentSummaryEngine<Item> Engine = new(
        (string Name, string Version, string Icon) => new Item(Name, Version, Icon));

    internal sealed class Item : PCLCS.InstalledComponentSummaryItemData
    {
        internal Item(string Name, string Version, string Icon) : base(Name, Version, Icon) { }
    }
}
