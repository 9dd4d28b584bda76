using System;
using System.Collections.Generic;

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
        private readonly TInstance? Target;

        public LegacyCrashAnalyzer(LegacyCrashHost<TInstance, TReport> Host, TInstance? Target)
        {
            this.Host = Host;
            this.Target = Target;
        }

        /// <summary>Copies the instance's logs, crash reports and JVM error logs; LatestLog holds the captured game output.</summary>
        public void Collect(string VersionPathIndie, IList<string>? LatestLog) => throw new NotImplementedException();

        /// <summary>Takes a log file or report archive chosen by the user.</summary>
        public void Import(string FilePath) => throw new NotImplementedException();

        /// <summary>Reads the collected files; false when there is nothing to analyse.</summary>
        public bool Prepare() => throw new NotImplementedException();

        public void Analyze() => throw new NotImplementedException();

        public void Output(bool IsManualAnalyze, List<string>? ExtraFiles) => throw new NotImplementedException();
    }
}
