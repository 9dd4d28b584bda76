/*
 * Holds small settings-page services. Lang picks the interface language from the UiLanguage
 * setting and looks up English strings by key, while each caller supplies the Chinese fallback.
 * LocalizationService switches the language at run time. LauncherSoftware and IdentityService
 * report assembly versions, and PlusLog keeps the verbose flag and forwards warnings. Every
 * language test is the same: a name starting with en, ignoring case, means English, and anything
 * else means Chinese.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PCL.Presentation
{
}

namespace PCL
{
    /// <summary>
    /// 界面文本：中文写在调用处，英文界面从下表查找。
    /// </summary>
    internal static class Lang
    {
        /// <summary>启动时取上次保存的界面语言（默认值写作 zh_CN）。</summary>
        internal static CultureInfo Culture { get; set; } =
            CultureInfo.GetCultureInfo(Settings.Get<string>("UiLanguage").StartsWith("en", System.StringComparison.OrdinalIgnoreCase) ? "en-US" : "zh-CN");

        /// <summary>
        /// The fallback is returned when the culture is not English or the key is missing, so a key
        /// without an English entry still shows its Chinese text. For example, Text("Plus.Kernel",
        /// "版本") gives Version under en-US and 版本 under zh-CN.
        /// </summary>
        internal static string Text(string Key, string Fallback) =>
            Culture.Name.StartsWith("en", System.StringComparison.OrdinalIgnoreCase) && English.TryGetValue(Key, out var Value) ? Value : Fallback;

        /// <summary>
        /// Keys use the default case-sensitive comparison.
        /// </summary>
        private static readonly Dictionary<string, string> English = new()
        {
            ["Plus.Footer"] = "This page is hosted by the native PCL_Max settings components. Multiplayer network settings have moved to the multiplayer page, and the release branch is chosen on the update page.",
            ["Plus.Interface"] = "Interface",
            ["Plus.Language"] = "Language",
            ["Plus.Language.Hint"] = "Choose the display language. It applies to the navigation and settings pages at once.",
            ["Plus.Language.Changed"] = "The interface language has been changed.",
            ["Plus.Diagnostics"] = "Logs and diagnostics",
            ["Plus.Verbose"] = "Verbose log",
            ["Plus.Verbose.Hint"] = "Records more kernel diagnostics. Written to the local log only; normal use is not affected.",
            ["Plus.Verbose.On"] = "Verbose log is on.",
            ["Plus.Verbose.Off"] = "Verbose log is off.",
            ["Plus.Kernel"] = "Version",
            ["Plus.LauncherVersion"] = "Launcher version",
            ["Plus.LauncherVersion.Hint"] = "The version of PCL_Max itself, updated with each release of this project.",
            ["Plus.KernelVersion"] = "LF kernel version",
            ["Plus.KernelVersion.Hint"] = "The LF baseline the interface is built on, versioned apart from the launcher.",
            ["Plus.OpenDirectory"] = "Open folder",
            ["Plus.OpenFailed"] = "Could not open the data folder: ",
            ["Plus.DataDirectory"] = "Data folder",
            ["Plus.DataDirectory.Hint"] = "Launcher data, multiplayer settings and diagnostic logs are kept here."
        };
    }

    internal static class LocalizationService
    {
        /// <summary>Makes CultureName the interface language; pages built afterwards use it.</summary>
        internal static void Apply(string CultureName)
        {
            // GetCultureInfo throws CultureNotFoundException for an unknown name, leaving both
            // values unchanged.
            Lang.Culture = CultureInfo.GetCultureInfo(CultureName);
            // Setting CurrentUICulture affects only the calling thread.
            CultureInfo.CurrentUICulture = Lang.Culture;
        }
    }

    /// <summary>
    /// LF 内核（界面壳基线）的版本。
    /// </summary>
    internal static class LauncherSoftware
    {
        internal static string CurrentVersion => typeof(PCLLF.Wpf.Glass.ScrollViewerHelper).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}

namespace PCL.Plus
{
    internal static class IdentityService
    {
        internal static string AppName => "PCL_Max";

        /// <summary>"&lt;AppName&gt; x.y.z".</summary>
        internal static string Version =>
            AppName + " " + (typeof(IdentityService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
    }
}

namespace PCL.Multiplayer.Diagnostics
{
    internal static class PlusLog
    {
        /// <summary>Whether diagnostics write their detailed lines.</summary>
        internal static bool Verbose { get; set; } = PCL.Settings.Get<bool>("PlusVerboseLog");

        /// <summary>
        /// The area goes in brackets before the message, so Warning("Net", "lost") logs [Net] lost.
        /// </summary>
        internal static void Warning(string Area, string Message) => MeloongCore.Logger.Warn($"[{Area}] {Message}");
    }
}
