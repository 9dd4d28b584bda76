/*
 * Rewrites logo addresses that point at built-in block images into one canonical pack URI. The
 * input may use any of several accepted address forms. ReadVersionLogo and WriteVersionLogo apply
 * this to a single setup INI file. RepairFolders scans each version's PCL/Setup.ini under the
 * given game folders and rewrites Logo lines in place. Reparse points are skipped, and unavailable
 * entries are passed over, so one bad folder does not stop the scan.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PCL;
internal sealed class MinecraftLogoCompatibility
{
    internal const string OfficialImageRoot = "pack://application:,,,/Plain Craft Launcher 2;component/Images/";
    private MinecraftLogoCompatibility() { }
    private static readonly Dictionary<string, string> BuiltInFiles = new(StringComparer.OrdinalIgnoreCase)
    { {"Anvil.png","Anvil.png"},{"CobbleStone.png","CobbleStone.png"},{"CommandBlock.png","CommandBlock.png"},{"Egg.png","Egg.png"},{"Fabric.png","Fabric.png"},{"GoldBlock.png","GoldBlock.png"},{"Grass.png","Grass.png"},{"GrassPath.png","GrassPath.png"},{"NeoForge.png","NeoForge.png"},{"OptiFabric.png","OptiFabric.png"},{"RedstoneBlock.png","RedstoneBlock.png"},{"RedstoneLampOff.png","RedstoneLampOff.png"},{"RedstoneLampOn.png","RedstoneLampOn.png"} };
    /// <summary>
    /// Accepts full pack URIs with or without the assembly segment, or a relative
    /// "/assembly;component/" path, with spaces or %20, ignoring case. For example,
    /// "/PCL_Max;component/images/blocks/grass.png" matches with File = "grass.png".
    /// </summary>
    private static readonly Regex BuiltInAddress = new(@"\A(?:pack://application:,,,/(?:(?:Plain(?: |%20)Craft(?: |%20)Launcher(?: |%20)2|PCL_Max|LivingPCL);component/)?|/(?:Plain(?: |%20)Craft(?: |%20)Launcher(?: |%20)2|PCL_Max|LivingPCL);component/)images/blocks/(?<File>[a-z0-9]+\.png)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static string ToStorageUri(string Value)
    {
        if (string.IsNullOrEmpty(Value)) return Value;
        var Match = BuiltInAddress.Match(Value);
        // The case-insensitive lookup also restores canonical casing: "grass.png" becomes
        // ".../Images/Blocks/Grass.png". Unknown names and non-matching strings are returned
        // unchanged.
        return Match.Success && BuiltInFiles.TryGetValue(Match.Groups["File"].Value, out var Replacement) ? OfficialImageRoot + "Blocks/" + Replacement : Value;
    }
    internal static string ReadVersionLogo(string SetupFile, string DefaultValue = "")
    {
        var Original = ModBase.ReadIni(SetupFile, "Logo", null);
        if (Original is null) return DefaultValue;
        var Value = ToStorageUri(Original);
        // The file is written only when the ordinal comparison shows an actual rewrite, so old
        // addresses migrate on the first read.
        if (!string.Equals(Original, Value, StringComparison.Ordinal)) ModBase.WriteIni(SetupFile, "Logo", Value);
        return Value;
    }
    internal static void WriteVersionLogo(string SetupFile, string Value) => ModBase.WriteIni(SetupFile, "Logo", ToStorageUri(Value));
    /// <summary>
    /// Returns how many Setup.ini files were actually rewritten. Seen skips roots that repeat after
    /// full-path normalization. The checked add throws on overflow, and IsUnavailable does not
    /// catch that exception.
    /// </summary>
    internal static int RepairFolders(IEnumerable<string> Folders)
    {
        var Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int Repaired = 0;
        foreach (string Folder in Folders)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Folder) || !Path.IsPathRooted(Folder)) continue;
                string Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Folder));
                // Reparse points are checked at the root, versions, version and PCL levels, so the
                // scan does not follow links at any of those levels.
                if (!Seen.Add(Root) || IsLink(Root)) continue;
                string VersionsFolder = Path.Combine(Root, "versions");
                if (!Directory.Exists(VersionsFolder) || IsLink(VersionsFolder)) continue;
                foreach (string VersionFolder in Directory.EnumerateDirectories(VersionsFolder))
                {
                    try
                    {
                        string PclFolder = Path.Combine(VersionFolder, "PCL");
                        if (IsLink(VersionFolder) || !Directory.Exists(PclFolder) || IsLink(PclFolder)) continue;
                        if (RepairFile(Path.Combine(PclFolder, "Setup.ini"))) Repaired = checked(Repaired + 1);
                    }
                    catch (Exception ex) when (IsUnavailable(ex)) { }
                }
            }
            catch (Exception ex) when (IsUnavailable(ex)) { }
        }
        return Repaired;
    }
    private static bool IsLink(string FileName) => (File.GetAttributes(FileName) & FileAttributes.ReparsePoint) != 0;
    private static bool IsUnavailable(Exception ex) => ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException;
    private static bool RepairFile(string SetupFile)
    {
        if (!File.Exists(SetupFile) || IsLink(SetupFile)) return false;
        string Temporary = null;
        try
        {
            using var Stream = new FileStream(SetupFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Files larger than 4 MiB are left untouched.
            if (Stream.Length > 4194304L) return false;
            byte[] Original;
            using (var Memory = new MemoryStream()) { Stream.CopyTo(Memory); Original = Memory.ToArray(); }
            string Content;
            Encoding Encoding;
            // The strict decoder throws DecoderFallbackException, an ArgumentException, on invalid
            // UTF-8, so the caller's catch skips such files. BOM detection may pick a different
            // encoding.
            using (var Input = new MemoryStream(Original)) using (var Reader = new StreamReader(Input, new UTF8Encoding(false, true), true)) { Content = Reader.ReadToEnd(); Encoding = Reader.CurrentEncoding; }
            var Preamble = Encoding.GetPreamble();
            var Body = Encoding.GetBytes(Content);
            var Expected = Preamble.Concat(Body).ToArray();
            // A round-trip check: re-encoding must reproduce the original bytes exactly, either
            // with the preamble or without it. Otherwise the file is left alone, so a rewrite
            // never changes bytes outside Logo values.
            var ActualPreamble = Original.SequenceEqual(Expected) ? Preamble : Array.Empty<byte>();
            if (!Original.SequenceEqual(ActualPreamble.Concat(Body))) return false;
            // Only the text after "Logo:" at a line start is replaced. The value stops before \r
            // or \n, so line endings are preserved.
            string Updated = Regex.Replace(Content, @"(?m)^(Logo:)([^\r\n]*)", Match => Match.Groups[1].Value + ToStorageUri(Match.Groups[2].Value));
            if (Updated == Content) return false;
            // The new content goes to a uniquely named temp file beside the target and is flushed
            // to disk before File.Replace swaps it in. The finally deletes the temp file if it
            // still exists.
            Temporary = SetupFile + ".livingpcl-icons-" + Guid.NewGuid().ToString("N") + ".tmp";
            using (var Temp = new FileStream(Temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { var UpdatedBytes = ActualPreamble.Concat(Encoding.GetBytes(Updated)).ToArray(); Temp.Write(UpdatedBytes, 0, UpdatedBytes.Length); Temp.Flush(true); }
            File.Replace(Temporary, SetupFile, null);
            // Clears cached INI values so later reads see the new Logo.
            ModBase.IniClearCache(SetupFile);
            return true;
        }
        finally { if (Temporary is not null && File.Exists(Temporary)) try { File.Delete(Temporary); } catch (Exception ex) when (IsUnavailable(ex)) { } }
    }
}
