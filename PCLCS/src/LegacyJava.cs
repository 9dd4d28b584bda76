using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MeloongCore;
using MeloongCore.Extensions;
using Newtonsoft.Json.Linq;

namespace PCLCS
{
    /// <summary>
    /// Java list, requirement and download service. The host binds it to the launcher.
    /// </summary>
    internal sealed class LegacyJavaService<TI>
    {
        /// <summary>Mojang's index of the Java runtimes it serves, per platform and component.</summary>
        private const string RuntimeIndex = "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12d/all.json";
        /// <summary>The instance setting that pins a Java (its java.exe path; empty: chosen automatically).</summary>
        internal const string PinKey = "VersionArgumentJavaSelect";

        private readonly LegacyJavaHost<TI> host;

        public LegacyJavaService(LegacyJavaHost<TI> host) => this.host = host;

        /// <summary>Loads the saved list and rescans it in the background.</summary>
        public void JavaInit() => host.RefreshWorker().Start();

        public void ManuallyImportJava()
        {
            var path = host.SelectJavaExecutable();
            if (path is null) return;
            var java = JavaUtils.Read(path);
            if (java is null)
            {
                host.Message($"无法识别该 Java 的版本：{path}\n请选择 Java 安装目录中 bin 文件夹下的 java.exe。", "导入失败", true, false);
                return;
            }
            Edit(list => { if (!list.Contains(java)) list.Add(java); });
            host.Hint($"已添加 Java {java.Version}", LegacyJavaHintKind.Success);
        }

        public void ManuallyRemoveJava(Java entry) => Edit(list => list.Remove(entry));

        public void ManuallySearchJava(CancellationToken cancellationToken)
        {
            host.DisableJavaSettings();
            try
            {
                Search(cancellationToken);
            }
            finally
            {
                host.RestoreJavaSettings();
            }
        }

        /// <summary>Runs the list refresh (a full scan) and waits for it.</summary>
        private void Search(CancellationToken c)
        {
            var worker = host.RefreshWorker();
            worker.Start(c);
            worker.WaitIfRunningAsync(c).Run();
        }

        public (ValueRange<Version> Range, string Text) GetJavaRequirement(TI instance) =>
            GetManagedJavaRequirement(instance, false, false, host.IsNideLogin());

        /// <summary>
        /// The Java an instance needs: the major version its JSON declares, or else the one its release date
        /// implies; Forge and LiteLoader on 1.12 and older run on Java 8 only; the Nide login needs 8u101+.
        /// A retired heuristic is skipped.
        /// </summary>
        public (ValueRange<Version> Range, string Text) GetManagedJavaRequirement(TI instance,
            bool minecraftJavaRetired, bool forgeJavaRetired, bool nideLogin)
        {
            var version = host.Version(instance);
            var release = host.ReleaseTime(instance);
            int? declared = (int?)host.JsonObject(instance)["javaVersion"]?["majorVersion"] ?? (int?)host.JsonVersion(instance)?["java_version"];
            int major = declared ?? (minecraftJavaRetired ? 8
                : release > DateTime.MinValue ? (release >= new DateTime(2024, 4, 23) ? 21 : release >= new DateTime(2021, 11, 30) ? 17 : release >= new DateTime(2021, 6, 8) ? 16 : 8)
                : version.Vanilla.Major >= 21 ? 21 : version.Vanilla.Major >= 18 ? 17 : version.Vanilla.Major == 17 ? 16 : 8);
            var min = major <= 8 ? new Version(1, 8) : new Version(major, 0);
            if (nideLogin && min < new Version(1, 8, 0, 101)) min = new Version(1, 8, 0, 101);
            Version? max = !forgeJavaRetired && version.Valid && version.Vanilla.Major <= 12 && (version.ModLoaders & (ModLoaders.Forge | ModLoaders.LiteLoader)) != 0
                ? new Version(1, 8, int.MaxValue) : null;
            var range = new ValueRange<Version>(min, max);
            return (range, JavaUtils.Describe(range));
        }

        /// <summary>Null when nothing fits and nothing could be fixed.</summary>
        public Java? SelectOrDownloadJava(OneOf<ValueRange<Version>, TI> target, bool tryFixOrHint,
            CancellationToken c, ProgressProvider? p)
        {
            var range = target.Is<TI>() ? GetJavaRequirement(target.As<TI>()).Range : target.As<ValueRange<Version>>();
            var text = JavaUtils.Describe(range);
            if (target.Is<TI>() && host.ReadString(PinKey, target.As<TI>()) is { Length: > 0 } pinned)
            {
                // A pinned Java is used as it is, whatever the requirement.
                var found = Configs.JavaList.Value?.FirstOrDefault(j => PathUtils.IsSame(j.JavaExePath, pinned) && File.Exists(j.JavaExePath)) ?? JavaUtils.Read(pinned);
                if (found is not null) return found;
                if (tryFixOrHint) host.Hint($"实例 {host.InstanceName(target.As<TI>())} 所选的 Java 已不存在，将自动选择 Java", LegacyJavaHintKind.Warning);
            }
            var selected = Select(range);
            if (selected is not null || !tryFixOrHint) return selected;
            // A Java installed since the last scan is found before anything is downloaded.
            Search(c);
            if (Select(range) is { } fitting) return fitting;
            try
            {
                selected = Download(range, c, p);
            }
            catch (Exception ex) when (!ex.IsCanceled())
            {
                Logger.Warn(ex, $"自动下载 {text} 失败");
            }
            if (selected is not null)
            {
                host.Hint($"已自动下载 Java {selected.Version}", LegacyJavaHintKind.Success);
                return selected;
            }
            host.Hint($"未找到满足要求（{text}）的 Java，请在设置中导入或下载 Java", LegacyJavaHintKind.Warning);
            if (target.Is<TI>()) host.SwitchToInstanceSetup(target.As<TI>());
            return null;
        }

        /// <summary>The first enabled Java in the range, in list order, 64-bit ones first.</summary>
        private static Java? Select(ValueRange<Version> range) =>
            (Configs.JavaList.Value ?? []).Where(j => j.IsEnabled && j.Version is not null && range.Contains(j.Version) && File.Exists(j.JavaExePath))
                .OrderBy(j => !j.Architecture.Contains("64")).FirstOrDefault();

        /// <summary>Downloads the oldest runtime component that fits into runtime\{component}, then selects again.</summary>
        private Java? Download(ValueRange<Version> range, CancellationToken c, ProgressProvider? p)
        {
            var platform = RuntimeInformation.OSArchitecture switch { Architecture.Arm64 => "windows-arm64", Architecture.X86 => "windows-x86", _ => "windows-x64" };
            var index = JObject.Parse(host.RequestJson(host.VersionListOrder([RuntimeIndex], null)));
            var component = (((JObject?)index[platform])?.Properties() ?? [])
                .Select(item => (Name: item.Name, Entry: item.Value.FirstOrDefault(), Version: JavaUtils.ParseVersion((string?)item.Value.FirstOrDefault()?["version"]?["name"])))
                .Where(item => item.Version is not null && range.Contains(item.Version)).OrderBy(item => item.Version).FirstOrDefault();
            if (component.Name is null) return null;
            var files = (JObject)JObject.Parse(host.RequestJson(host.VersionListOrder([(string)component.Entry!["manifest"]!["url"]!], null)))["files"]!;
            var folder = Path.Combine(Paths.AppData, ".minecraft", "runtime", component.Name);
            var plan = new LegacyJavaDownloadPlan
            {
                BaseDirectory = folder,
                Files = files.Properties().Where(f => (string?)f.Value["type"] == "file").Select(f => new LegacyJavaDownloadFile
                {
                    Sources = [.. host.SourceOrder([(string)f.Value["downloads"]!["raw"]!["url"]!], null)],
                    Destination = Path.Combine(folder, f.Name),
                    ActualSize = (long)f.Value["downloads"]!["raw"]!["size"]!,
                    Hash = (string)f.Value["downloads"]!["raw"]!["sha1"]!
                }).ToList()
            };
            host.CreateDownload(plan).Wait(c, p);
            return Select(range);
        }

        private void Edit(Action<ConcurrentList<Java>> change)
        {
            lock (Configs.JavaList) Configs.JavaList.Edit((ref ConcurrentList<Java>? list) => change(list ??= []));
            host.ReloadCurrentJava();
            host.UpdateJavaLists();
        }
    }

    internal sealed class LegacyJavaHost<TI>
    {
        public Func<string, TI?, string> ReadString { get; init; } = null!;
        public Func<string, TI?, int> ReadInteger { get; init; } = null!;
        public Action<string, int, TI?> WriteInteger { get; init; } = null!;
        /// <summary>The instance setup file.</summary>
        public Func<TI, string> Config { get; init; } = null!;
        public Func<TI, McVersion> Version { get; init; } = null!;
        public Func<TI, string> VersionPath { get; init; } = null!;
        public Func<TI, string> InstanceName { get; init; } = null!;
        public Func<TI, string> VersionDisplayName { get; init; } = null!;
        public Func<TI, DateTime> ReleaseTime { get; init; } = null!;
        public Func<TI, JObject> JsonObject { get; init; } = null!;
        public Func<TI, JObject?> JsonVersion { get; init; } = null!;
        public Func<bool> IsNideLogin { get; init; } = null!;
        public Func<RedoableWorker> RefreshWorker { get; init; } = null!;
        public Action UpdateJavaLists { get; init; } = null!;
        public Func<string?> SelectJavaExecutable { get; init; } = null!;
        public Action<string, LegacyJavaHintKind> Hint { get; init; } = null!;
        public Action ReloadCurrentJava { get; init; } = null!;
        public Action<Action> RunInThread { get; init; } = null!;
        public Action<TI> SwitchToInstanceSetup { get; init; } = null!;
        /// <summary>Caption, title, warning, force wait; returns the chosen button.</summary>
        public Func<string, string, bool, bool, int> Message { get; init; } = null!;
        public Action DisableJavaSettings { get; init; } = null!;
        public Action RestoreJavaSettings { get; init; } = null!;
        /// <summary>Official and mirror URLs, ordered by the download source setting.</summary>
        public Func<IEnumerable<string>, IEnumerable<string>?, IEnumerable<string>> VersionListOrder { get; init; } = null!;
        public Func<IEnumerable<string>, IEnumerable<string>?, IEnumerable<string>> SourceOrder { get; init; } = null!;
        /// <summary>The response of the first URL that answers.</summary>
        public Func<IEnumerable<string>, string> RequestJson { get; init; } = null!;
        public Func<LegacyJavaDownloadPlan, LegacyJavaDownloadOperation> CreateDownload { get; init; } = null!;
    }

    internal enum LegacyJavaHintKind { Info, Success, Warning }

    /// <summary>One runtime component to download into BaseDirectory.</summary>
    internal class LegacyJavaDownloadPlan
    {
        public string BaseDirectory { get; set; } = "";
        public List<LegacyJavaDownloadFile> Files { get; set; } = [];

        /// <summary>Drops the partly downloaded component, so no scan lists it and it is fetched again later.</summary>
        public void Incomplete()
        {
            if (Directory.Exists(BaseDirectory)) Directory.Delete(BaseDirectory, true);
        }
    }

    internal class LegacyJavaDownloadFile
    {
        public string[] Sources { get; set; } = [];
        public string Destination { get; set; } = "";
        public long ActualSize { get; set; }
        public string Hash { get; set; } = "";
    }

    internal class LegacyJavaDownloadOperation
    {
        /// <summary>Blocks until the download is done; throws on failure or cancel.</summary>
        public Action<CancellationToken, ProgressProvider?> Wait { get; set; } = null!;
        public Func<Task> Cancel { get; set; } = null!;
    }

    internal static class JavaUtils
    {
        /// <summary>Rescans every Java and writes the checked list to Configs.JavaList.</summary>
        /// <remarks>
        /// Entries whose java.exe is gone are dropped; the others keep their place and switch and get their
        /// version read again; new finds go to the end.
        /// </remarks>
        public static Task RefreshListAsync(CancellationToken cancellationToken, ProgressProvider? p) => Task.Run(() =>
        {
            var found = (Configs.JavaList.Value ?? []).Select(j => j.JavaExePath).Concat(Search()).Select(Read).OfType<Java>().DistinctBy(j => j.JavaExePath.ToLowerInvariant()).ToList();
            cancellationToken.ThrowIfCancellationRequested();
            lock (Configs.JavaList)
            {
                Configs.JavaList.Edit((ref ConcurrentList<Java>? list) =>
                {
                    var old = list ?? [];
                    var kept = old.Where(found.Contains).Select(j => { var now = found[found.IndexOf(j)]; now.IsEnabled = j.IsEnabled; return now; });
                    list = new ConcurrentList<Java>(kept.Concat(found.Where(j => !old.Contains(j))).ToList());
                });
            }
            p?.Set(1);
        }, cancellationToken);

        /// <summary>The java.exe files in JAVA_HOME and PATH, and in the folders Java is installed to (four levels deep).</summary>
        private static IEnumerable<string> Search()
        {
            var direct = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator)
                .Append(System.IO.Path.Combine(Environment.GetEnvironmentVariable("JAVA_HOME") ?? "", "bin"));
            string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                System.IO.Path.Combine(Paths.AppData, ".minecraft", "runtime"), Paths.Base];
            var deep = roots.Where(r => r != "" && Directory.Exists(r)).SelectMany(r => Directory.EnumerateDirectories(r, "bin",
                new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true }));
            return direct.Concat(deep).Where(System.IO.Path.IsPathRooted).Select(d => System.IO.Path.Combine(d, "java.exe")).Where(File.Exists);
        }

        /// <summary>A Java as its install folder's release file describes it; null when java.exe or its version is missing.</summary>
        internal static Java? Read(string javaExe)
        {
            var release = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(javaExe)))!, "release");
            if (!File.Exists(javaExe) || !File.Exists(release)) return null;
            var text = File.ReadAllText(release);
            string Value(string key) => Regex.Match(text, $@"(?m)^{key}=""?([^""\r\n]*)").Groups[1].Value;
            return ParseVersion(Value("JAVA_VERSION")) is { } version
                ? new Java { JavaExePath = System.IO.Path.GetFullPath(javaExe), Version = version, Architecture = Value("OS_ARCH") }
                : null;
        }

        /// <summary>"1.8.0_351" and "8u351" give 1.8.0.351, "17.0.8" gives 17.0.8, "21" gives 21.0.</summary>
        internal static Version? ParseVersion(string? text)
        {
            var match = Regex.Match(Regex.Replace(text ?? "", @"^(\d+)u(\d+)", "1.$1.0.$2").Replace('_', '.'), @"^\d+(\.\d+){0,3}");
            return match.Success && Version.TryParse(match.Value.Contains('.') ? match.Value : match.Value + ".0", out var version) ? version : null;
        }

        /// <summary>The major Java version: 8 for 1.8.x.</summary>
        internal static int Major(Version version) => version.Major == 1 ? version.Minor : version.Major;

        internal static string Describe(ValueRange<Version> range)
        {
            int min = range.Min is null ? 8 : Major(range.Min);
            return range.Max is null ? $"Java {min} 及以上" : Major(range.Max) == min ? $"Java {min}" : $"Java {min} ~ {Major(range.Max)}";
        }
    }
}
