/*
 * Gathers a game instance's logs, or a log file or zip the user imports, into a temp folder,
 * matches them against known crash patterns, and shows the verdict in a message box that can
 * export a zipped report. Collect or Import sets Folder. Prepare then reads the folder's .log and
 * .txt files into Logs and reports whether any has text. Analyze fills Causes and Result and, when
 * a Target exists, builds Report of recent changes. Output shows Result and wires button 2 to
 * Export; every path, dialog, URL and masking step comes through the Host callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace PCLCS
{
    /// <summary>
    /// 游戏崩溃分析：收集日志、分析原因并输出结果。
    /// </summary>
    internal interface ILegacyCrashAnalyzer
    {
        void Collect(string VersionPathIndie, IList<string>? LatestLog = null);
        void Import(string FilePath);
        bool Prepare();
        void Analyze();
        void Output(bool IsManualAnalyze, List<string>? ExtraFiles = null);
    }

    /// <summary>
    /// 崩溃分析所需的启动器回调。
    /// </summary>
    internal sealed class LegacyCrashHost<TInstance, TReport>
    {
        public Func<string> RequestTaskTempFolder { get; init; } = null!;
        public Func<string> TempPath { get; init; } = null!;
        public Func<string> LauncherIssuesUrl { get; init; } = null!;
        public Func<int> NewUuid { get; init; } = null!;
        public Action ShowWindowToTop { get; init; } = null!;
        public Func<string> FeedbackInfo { get; init; } = null!;
        public Func<TInstance, TReport> BuildRecentChanges { get; init; } = null!;
        public Func<string, TReport, string> AppendRecentAnalysis { get; init; } = null!;
        public Func<TReport, bool> HasBaseline { get; init; } = null!;
        /// <summary>Report and the most change lines to show.</summary>
        public Func<TReport, int, string> ChangesText { get; init; } = null!;
        /// <summary>Called on the UI thread.</summary>
        public Action<TInstance, TReport> OpenRestorePoint { get; init; } = null!;
        /// <summary>Detail, title, three buttons and the action of button 2; returns the 1-based button clicked.</summary>
        public Func<string, string, string, string, string, Action?, int> MessageBox { get; init; } = null!;
        /// <summary>Title and default file name; null when cancelled.</summary>
        public Func<string, string, string?> SaveReportPath { get; init; } = null!;
        public Action<Action> RunInUi { get; init; } = null!;
        public Action<Action> RunInUiWait { get; init; } = null!;
        public Action<string> StartProcess { get; init; } = null!;
        public Action<string> OpenExplorer { get; init; } = null!;
        public Action<string> ExportedHint { get; init; } = null!;
        public Func<string, string> FilterUserName { get; init; } = null!;
        public Func<string, string> FilterAccessToken { get; init; } = null!;
    }

    /// <summary>
    /// 崩溃分析器：Target 为空时按手动导入的文件分析。
    /// </summary>
    internal sealed class LegacyCrashAnalyzer<TInstance, TReport>
    {
        private readonly LegacyCrashHost<TInstance, TReport> Host;
        /// <summary>
        /// Null for imported files: Analyze then never builds Report, so HasBaseline stays false
        /// and no restore-point button or changes file appears.
        /// </summary>
        private readonly TInstance? Target;

        public LegacyCrashAnalyzer(LegacyCrashHost<TInstance, TReport> Host, TInstance? Target)
        {
            this.Host = Host;
            this.Target = Target;
        }

        /// <summary>Known causes: a pattern over the collected logs and its text ($1, $2 are its groups).</summary>
        private static readonly (string Pattern, string Text)[] Rules =
        [
            (@"java\.lang\.OutOfMemoryError|Could not reserve enough space", "内存不足，请增加游戏内存或减少 Mod。"),
            (@"Mod '([^']+)' \([^)]*\) \S+ requires .*? of (?:mod )?'?([\w\-]+)'?, which is missing", "Mod $1 缺少前置 Mod：$2。"),
            (@"Mod ID: '([\w\-]+)', Requested by: '([\w\-]+)'", "Mod $2 缺少前置 Mod：$1。"),
            (@"UnsupportedClassVersionError|compiled by a more recent version of the Java Runtime", "Java 版本过低，请换用更新的 Java。"),
            (@"Pixel format not accelerated|GLFW error 65542|Couldn't set pixel format", "显卡驱动不支持，请更新显卡驱动。"),
            (@"DuplicateModsFoundException|Found duplicate mods", "有 Mod 被重复安装。"),
            (@"Mixin apply for mod ([\w\-]+) failed", "Mod $1 注入失败，可能与游戏或其他 Mod 不兼容。"),
            (@"EXCEPTION_ACCESS_VIOLATION", "Java 虚拟机崩溃，可能由显卡驱动或 Mod 的本地库导致。")
        ];

        /// <summary>Folder holding the collected files, with user names and tokens masked.</summary>
        private string? Folder;
        /// <summary>Text of every collected log, by its path in Folder.</summary>
        private readonly Dictionary<string, string> Logs = [];
        /// <summary>
        /// Distinct rule texts with their groups filled in, in rule order and then match order;
        /// Output offers the feedback button only when this is empty.
        /// </summary>
        private readonly List<string> Causes = [];
        private string Result = "";
        private TReport? Report;
        /// <summary>
        /// Stays false until Analyze has built a Report, so calling Output before Analyze never
        /// offers the restore point.
        /// </summary>
        private bool HasBaseline => Report is not null && Host.HasBaseline(Report);

        /// <summary>
        /// Needs Folder to be set by Collect or Import first; the user name is masked before the
        /// access token.
        /// </summary>
        private void Save(string Name, string Text) =>
            File.WriteAllText(Path.Combine(Folder!, Name), Host.FilterAccessToken(Host.FilterUserName(Text)));

        /// <summary>
        /// Picks the file written most recently; gives null when the folder is missing or nothing
        /// matches, and File.Exists(null) is false, so such entries are skipped in Collect.
        /// </summary>
        private static string? Newest(string Folder, string Pattern) => Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, Pattern).OrderByDescending(File.GetLastWriteTime).FirstOrDefault() : null;

        /// <summary>Copies the instance's logs, crash reports and JVM error logs; LatestLog holds the captured game output.</summary>
        public void Collect(string VersionPathIndie, IList<string>? LatestLog)
        {
            Folder = Host.RequestTaskTempFolder();
            foreach (var File in new[] { Path.Combine(VersionPathIndie, "logs", "latest.log"),
                Newest(Path.Combine(VersionPathIndie, "crash-reports"), "*.txt"), Newest(VersionPathIndie, "hs_err_pid*.log") })
                if (System.IO.File.Exists(File)) Save(Path.GetFileName(File), System.IO.File.ReadAllText(File));
            // The captured output is saved only when it has at least one line, joined with "\n".
            if (LatestLog is { Count: > 0 }) Save("游戏输出.log", string.Join("\n", LatestLog));
        }

        /// <summary>Takes a log file or report archive chosen by the user.</summary>
        public void Import(string FilePath)
        {
            Folder = Host.RequestTaskTempFolder();
            // A zip is extracted as it is, overwriting files already there; its logs are masked
            // only later, when Export writes them.
            if (FilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ZipFile.ExtractToDirectory(FilePath, Folder, true);
            else Save(Path.GetFileName(FilePath), File.ReadAllText(FilePath));
        }

        /// <summary>Reads the collected files; false when there is nothing to analyse.</summary>
        public bool Prepare()
        {
            // Cleared first so a second Prepare does not keep logs from an earlier folder; with no
            // Folder the dictionary stays empty and Prepare returns false.
            Logs.Clear();
            // The extension test is case-sensitive; keys are paths relative to Folder, so logs
            // from zip subfolders keep their folder in the key.
            if (Folder is not null)
                foreach (var File in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories).Where(Name => Name.EndsWith(".log") || Name.EndsWith(".txt")))
                    Logs[Path.GetRelativePath(Folder, File)] = System.IO.File.ReadAllText(File);
            // Whitespace-only files count as empty, so a folder of blank logs also gives false.
            return Logs.Values.Any(Text => Text.Trim() != "");
        }

        /// <summary>Finds the known causes in the logs and writes the result text.</summary>
        public void Analyze()
        {
            Causes.Clear();
            var All = string.Join("\n", Logs.Values);
            // Match.Result fills $1 and $2: "Mod ID: 'foo', Requested by: 'bar'" gives "Mod bar
            // 缺少前置 Mod：foo。"; the same text from repeated lines is added once.
            foreach (var (Pattern, Text) in Rules)
                foreach (Match Found in Regex.Matches(All, Pattern))
                    if (!Causes.Contains(Found.Result(Text))) Causes.Add(Found.Result(Text));
            Result = Causes.Count == 0
                ? "未能找到游戏崩溃的具体原因。你可以导出错误报告并向他人求助，或向启动器反馈此问题。"
                : "你的游戏遇到了以下问题：\n" + string.Join("\n", Causes.Select(Cause => " - " + Cause));
            // Imported reports stop here, keeping Result without recent-change analysis.
            if (Target is null) return;
            Report = Host.BuildRecentChanges(Target);
            Result = Host.AppendRecentAnalysis(Result, Report);
        }

        /// <summary>Shows the result; button 2 exports the report, button 3 opens the restore point or the issue page.</summary>
        public void Output(bool IsManualAnalyze, List<string>? ExtraFiles)
        {
            // Only an automatic crash report pulls the launcher window to the front.
            if (!IsManualAnalyze) Host.RunInUi(Host.ShowWindowToTop);
            // The third button reads restore point when there is a baseline, feedback when no
            // cause was found, and is empty otherwise; Export runs as button 2's action.
            var Clicked = Host.MessageBox(Result, IsManualAnalyze ? "错误报告分析结果" : "Minecraft 出现错误", "确定", "导出错误报告",
                HasBaseline ? "打开还原点" : Causes.Count == 0 ? "反馈问题" : "", () => Export(ExtraFiles));
            // Buttons 1 and 2 end here; only button 3 leads on.
            if (Clicked != 3) return;
            // With a baseline the restore point opens on the UI thread; otherwise the launcher's
            // issue page opens.
            if (HasBaseline) Host.RunInUi(() => Host.OpenRestorePoint(Target!, Report!));
            else Host.StartProcess(Host.LauncherIssuesUrl());
        }

        /// <summary>Writes the collected logs, the extra files, the launcher info and the result into a zip.</summary>
        private void Export(List<string>? ExtraFiles)
        {
            // The default name carries the current time, month and day without leading zeros; a
            // null path means the dialog was cancelled and nothing is written.
            var ZipPath = Host.SaveReportPath("保存错误报告", $"错误报告-{DateTime.Now:yyyy-M-d_HH.mm.ss}.zip");
            if (ZipPath is null) return;
            // Any earlier file at that path is removed so the archive can be opened in Create
            // mode.
            File.Delete(ZipPath);
            using (var Zip = ZipFile.Open(ZipPath, ZipArchiveMode.Create))
            {
                // Every entry passes through the same user-name and token masking as Save,
                // including files that came from an imported zip.
                void Write(string Name, string Text)
                {
                    using var Writer = new StreamWriter(Zip.CreateEntry(Name).Open());
                    Writer.Write(Host.FilterAccessToken(Host.FilterUserName(Text)));
                }
                foreach (var (Name, Text) in Logs) Write(Name, Text);
                // Missing extra files are skipped, and each is stored under its bare file name.
                foreach (var Extra in ExtraFiles ?? []) if (File.Exists(Extra)) Write(Path.GetFileName(Extra), File.ReadAllText(Extra));
                Write("启动器信息.txt", Host.FeedbackInfo());
                Write("分析结果.txt", Result);
                // int.MaxValue lifts the cap so every change line is exported.
                if (HasBaseline) Write("环境变化.txt", Host.ChangesText(Report!, int.MaxValue));
            }
            // Runs only after the using block has disposed the archive, so the zip is complete
            // when Explorer shows it.
            Host.ExportedHint("错误报告已导出！");
            Host.OpenExplorer(ZipPath);
        }
    }
}
