/*
 * Gives the rest of the launcher static access to one shared isolation engine, and every public
 * method forwards to it unchanged. The engine reaches launcher INI files, setting caches and file
 * copying only through the host callbacks supplied here. ReadArchiveChoice builds a Choice, and
 * the target-side methods take a Choice as their Policy argument.
 */
using MeloongCore.Extensions;
using Microsoft.VisualBasic.CompilerServices;

namespace PCL;
internal sealed class ExportedVersionIsolation
{
    internal const string MarkerKey = "LivingExportVersionIsolation";
    /// <summary>
    /// The host lambdas connect the engine to the launcher's INI, path, setting-cache and copy
    /// helpers, and Conversions.ToString turns each object value into text before it is written.
    /// The last lambda is the factory the engine uses to build Choice instances.
    /// </summary>
    private static readonly PCLCS.InstanceCloneExportIsolationEngine<Choice> Service = new(new PCLCS.InstanceCloneExportIsolationHost { WriteIni = (FileName, Key, Value) => ModBase.WriteIni(FileName, Key, Conversions.ToString(Value)), ClearIniCache = FileName => ModBase.IniClearCache(FileName), AddSlashSuffix = Value => MeloongCore.PathUtils.AddSlashSuffix(Value), RemoveSettingCache = (Key, Folder) => Settings.Entries[Key].ValueCache.Remove(Folder), CopyFile = (Source, Target) => MeloongCore.FileUtils.Copy(Source, Target) }, (Enabled, Folders) => new Choice(Enabled, Folders));
    internal static void ConfigureExport(string OverridesFolder, bool Enabled, IEnumerable<string> VersionFolders = null) => Service.ConfigureExport(OverridesFolder, Enabled, VersionFolders);
    internal static Choice ReadArchiveChoice(System.IO.Compression.ZipArchive Archive, string ArchiveBaseFolder) => Service.ReadArchiveChoice(Archive, ArchiveBaseFolder);
    internal static void ConfigureTarget(string VersionFolder, Choice Policy) => Service.ConfigureTarget(VersionFolder, Policy);
    internal static string GameFolder(string VersionFolder, string MinecraftFolder, Choice Policy) => Service.GameFolder(VersionFolder, MinecraftFolder, Policy);
    private static string NormalizeRelative(string Value) => PCLCS.InstanceCloneExportIsolationRules.NormalizeRelative(Value);
    internal static string OverrideTarget(string Relative, string VersionFolder, string GameFolder, Choice Policy) => Service.OverrideTarget(Relative, VersionFolder, GameFolder, Policy);
    internal static void CopyOverrides(string OverridesFolder, string VersionFolder, string GameFolder, Choice Policy) => Service.CopyOverrides(OverridesFolder, VersionFolder, GameFolder, Policy);
    /// <summary>
    /// Adds no members. It gives the engine's generic parameter a concrete type, which the factory
    /// in Service constructs.
    /// </summary>
    internal sealed class Choice : PCLCS.InstanceCloneExportChoiceData
    {
        internal Choice(bool Enabled, IEnumerable<string> ExtraVersionFolders = null) : base(Enabled, ExtraVersionFolders) { }
    }
}
