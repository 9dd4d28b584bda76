/*
 * Tells whether an instance folder lies directly in the versions folder of the .minecraft folder
 * beside the launcher, comparing normalized full paths without regard to case.
 */
namespace PCL;
internal sealed class MinecraftFolderPolicy
{
    internal static string PackFolder(string LauncherFolder) => Path.GetFullPath(Path.Combine(LauncherFolder, ".minecraft")).TrimEnd('\\') + @"\";
    private static string Normalize(string Value)
    {
        // Removes extended-length prefixes, so "\\?\UNC\srv\share" becomes "\\srv\share" and
        // "\\?\C:\x" becomes "C:\x" before the comparison.
        if (Value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) Value = @"\\" + Value.Substring(8);
        else if (Value.StartsWith(@"\\?\", StringComparison.Ordinal)) Value = Value.Substring(4);
        return Path.GetFullPath(Value.Replace("/", @"\")).TrimEnd('\\');
    }
    internal static bool IsPackVersion(string LauncherFolder, string InstanceFolder)
    {
        if (string.IsNullOrWhiteSpace(InstanceFolder)) return false;
        // Any malformed or unsupported path counts as not a pack version instead of throwing.
        try { return string.Equals(Path.GetDirectoryName(Normalize(InstanceFolder)), Normalize(Path.Combine(PackFolder(LauncherFolder), "versions")), StringComparison.OrdinalIgnoreCase); } catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return false; }
    }
}
