namespace PCL;

/// <summary>
/// Empty subclass so the Core's item factories below build launcher-side objects.
/// </summary>
internal class InstanceKeybinding : PCLCS.InstanceKeybindingData {}

/// <summary>
/// Enumerates Minecraft's per-instance keybindings and persists renames.
/// </summary>
internal static class InstanceKeybindings {
    /// <summary>Reads the instance's keybindings through the Core reader; titles have their
    /// line endings replaced by spaces.</summary>
    internal static List<InstanceKeybinding> ReadBindings(string GameFolder, CancellationToken Token) {
        // Cast throws InvalidCastException for any item not made by the factory lambda passed
        // here.
        return PCLCS.InstanceKeybindingReader
            .ReadBindings(GameFolder, Token, (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName), (ErrorValue, Message) => Logger.Warn(ErrorValue, Message), Title => MeloongCore.Extensions.StringExtensions.ReplaceLineEndings(Title, " "), () => new InstanceKeybinding())
            .Cast<InstanceKeybinding>()
            .ToList();
    }

    /// <summary>Writes the rename into options.txt under LocalGameData's gate, passing the
    /// running-game check and the INI-cache invalidation.</summary>
    internal static void Save(string GameFolder, string Key, string Previous, string Replacement) {
        // The running-game check is passed as a callback, so it is evaluated when the Core saves,
        // not when this method is called.
        PCLCS.InstanceKeybindingFiles.Save(
            GameFolder,
            Key,
            Previous,
            Replacement,
            LocalGameData.Gate,
            () => ModWatcher.HasRunningMinecraft,
            (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName),
            ModBase.IniClearCache);
    }

    private static List<InstanceKeybinding> DefaultBindings() {
        return PCLCS.InstanceKeybindingReader.DefaultBindings(() => new InstanceKeybinding())
            .Cast<InstanceKeybinding>()
            .ToList();
    }
}
