/*
 * Checks for, downloads and installs new builds of the launcher itself, using two release hosts,
 * CNB and GitHub. Release JSON is fetched through an UpdateTransport and checked by
 * ValidateReleaseMetadata and ValidateReleaseInfo: the tag must parse, the draft and prerelease
 * flags must agree with it, and there must be exactly one executable plus a SHA256SUMS.txt whose
 * URLs match the tag on the chosen host. CompareReleaseVersions then ranks the tag against the
 * running build. CheckForUpdates and RequestSelectedUpdate share the CheckRunning flag, ask the
 * user for a download source, and hand off to DownloadAndUpdate. DownloadAndUpdate stages the
 * executable, verifies its hash and starts the staged copy with "--livingpcl-update"; that copy
 * runs HandleUpdateCommand and ReplaceExecutable, which swap the file and keep a backup for
 * rollback. A shared deferredRelease field remembers a postponed release for the settings
 * indicator.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 启动器本身的发布更新。
/// </summary>
public static class ModLauncherUpdate
{
    /// <summary>
    /// Used to build the release-page and tag links in the release-notes fallback.
    /// </summary>
    private const string Repository = "torranor/PCL-Max";
    private const string CompatibilityRepository = "torranor/PCL-Max";
    private const string ReleasePage = "https://github.com/torranor/PCL-Max/releases/latest";
    /// <summary>
    /// Both CNB manifests are read with ReadJson as a single release object shaped like a GitHub
    /// release, with tag_name, draft, prerelease and assets. The preview manifest is only consulted
    /// when the channel admits prereleases.
    /// </summary>
    internal const string CnbManifestUrl = "https://cnb.cool/torranor/PCL-Max/-/git/raw/updates/latest.json";
    internal const string CnbPreviewManifestUrl = "https://cnb.cool/torranor/PCL-Max/-/git/raw/updates/latest-preview.json";
    internal const string GitHubLatestUrl = "https://api.github.com/repos/torranor/PCL-Max/releases/latest";
    /// <summary>
    /// FindLatestReleaseForChannel looks at no more than the first 30 entries of this list, the
    /// same number as per_page.
    /// </summary>
    internal const string GitHubReleaseListUrl =
        "https://api.github.com/repos/torranor/PCL-Max/releases?per_page=30";
    /// <summary>
    /// The page size of 100 is also the cutoff in GetPageReleases: a page shorter than 100 entries
    /// ends the paging loop.
    /// </summary>
    private const string GitHubReleaseCatalogUrl =
        "https://api.github.com/repos/torranor/PCL-Max/releases?per_page=100";
    private const string CnbReleaseCatalogUrl =
        "https://cnb.cool/torranor/PCL-Max/-/releases?page_size=100";
    /// <summary>
    /// A 0/1 flag changed only through Interlocked. CheckForUpdates and RequestSelectedUpdate set
    /// it to 1 before starting and reset it in their finally blocks, so only one check or selected
    /// update runs at a time.
    /// </summary>
    private static int CheckRunning = 0;
    /// <summary>
    /// Has three states that DeferredUpdateTag treats differently. Null means nothing is known, so
    /// the stored ignored tag is used. A DeferredRelease with a null Release means cleared, so no
    /// tag is reported. A DeferredRelease holding a release means that tag is reported if it is
    /// still newer.
    /// </summary>
    private static DeferredRelease deferredRelease;

    internal static bool AutomaticCheckEnabled =>
        Settings.Get<bool>("ToolLauncherUpdateAutoCheck");

    /// <summary>
    /// Any stored value other than StableAndPrerelease, including an unset or out-of-range one, is
    /// read as Stable.
    /// </summary>
    internal static UpdateChannel PreferredUpdateChannel() =>
        Settings.Get<int>("ToolLauncherUpdateChannel") == (int)UpdateChannel.StableAndPrerelease
            ? UpdateChannel.StableAndPrerelease
            : UpdateChannel.Stable;

    /// <summary>
    /// Returns false for values outside the two channels and true at once, without saving, if the
    /// value is already the current channel. Moving to StableAndPrerelease needs Confirm to return
    /// true; a null Confirm refuses. Moving back to Stable needs no confirmation. After a real
    /// change the deferred state is reset to null, so a release held for the old channel stops
    /// showing.
    /// </summary>
    internal static bool ChangeUpdateChannel(int Value, Func<bool> Confirm)
    {
        if (Value != (int)UpdateChannel.Stable && Value != (int)UpdateChannel.StableAndPrerelease)
            return false;
        if (Value == (int)PreferredUpdateChannel())
            return true;
        if (Value == (int)UpdateChannel.StableAndPrerelease && (Confirm is null || !Confirm()))
            return false;
        Settings.Set("ToolLauncherUpdateChannel", Value);
        ResetDeferredUpdateIndicator();
        return true;
    }

    /// <summary>
    /// Any stored value other than GitHub, including an unset one, selects CNB.
    /// </summary>
    internal static UpdateSource PreferredUpdateSource() =>
        Settings.Get<int>("ToolLauncherUpdateSource") == (int)UpdateSource.GitHub ? UpdateSource.GitHub : UpdateSource.Cnb;

    private static string UpdateSourceName(UpdateSource Source) =>
        Source == UpdateSource.GitHub ? "GitHub" : "CNB";

    /// <summary>
    /// Always uses the Stable channel, so a tag with a prerelease suffix is never reported as newer
    /// here.
    /// </summary>
    internal static bool NewerRelease(string Tag, string Current) =>
        NewerReleaseForChannel(Tag, Current, UpdateChannel.Stable);

    private static bool ParseReleaseVersion(string Value, ref Version Core, ref string Preview)
    {
        var match = System.Text.RegularExpressions.Regex.Match(Value ?? "",
            @"\A[vV]?(\d+\.\d+\.\d+(?:\.\d+)?)(?:-([0-9A-Za-z]+(?:[.-][0-9A-Za-z]+)*))?\z");
        if (!match.Success || !Version.TryParse(match.Groups[1].Value, out Core))
            return false;
        Core = new Version(Core.Major, Core.Minor, Math.Max(0, Core.Build), Math.Max(0, Core.Revision));
        Preview = match.Groups[2].Value;
        return true;
    }

    /// <summary>
    /// Returns a CompareTo-style sign and throws ArgumentException if either string cannot be
    /// parsed. "dev_edition" is first compared as if it were "0.3.2". If that comparison is not
    /// equal, its result stands. If it is equal, dev_edition ranks above the other string. So
    /// dev_edition against "0.3.2" gives 1, and against "0.3.3" gives -1.
    /// </summary>
    internal static int CompareReleaseVersions(string First, string Second)
    {
        bool FirstIsDev = First == "dev_edition", SecondIsDev = Second == "dev_edition";
        // The recursive call parses the non-dev argument too, so an unparsable partner throws from
        // here.
        if ((FirstIsDev || SecondIsDev) &&
            CompareReleaseVersions(FirstIsDev ? "0.3.2" : First, SecondIsDev ? "0.3.2" : Second) is int ComparedDevRelease &&
            ComparedDevRelease != 0)
        {
            return ComparedDevRelease;
        }
        if (FirstIsDev != SecondIsDev)
            return FirstIsDev ? 1 : -1;
        if (FirstIsDev && SecondIsDev)
            return 0;
        Version? FirstCore = null, SecondCore = null;
        string? FirstPreview = null, SecondPreview = null;
        if (!ParseReleaseVersion(First, ref FirstCore, ref FirstPreview) ||
            !ParseReleaseVersion(Second, ref SecondCore, ref SecondPreview))
        {
            throw new ArgumentException("发布版本号无效。");
        }
        int Comparison = FirstCore!.CompareTo(SecondCore);
        if (Comparison != 0)
            return Comparison;
        // A build without a suffix ranks above the same core with any suffix, so "1.0.0" is
        // greater than "1.0.0-rc.1". Two empty suffixes are equal.
        if (FirstPreview == "" || SecondPreview == "")
            return FirstPreview == SecondPreview ? 0 : FirstPreview == "" ? 1 : -1;
        // The suffix is lowercased and split into runs of digits or letters, and separators are
        // dropped. "rc.10", "RC10" and "rc-10" all become ["rc","10"] and compare equal.
        var FirstParts = System.Text.RegularExpressions.Regex.Matches(FirstPreview.ToLowerInvariant(), @"[0-9]+|[a-z]+")
            .Cast<System.Text.RegularExpressions.Match>().Select(Item => Item.Value).ToArray();
        var SecondParts = System.Text.RegularExpressions.Regex.Matches(SecondPreview.ToLowerInvariant(), @"[0-9]+|[a-z]+")
            .Cast<System.Text.RegularExpressions.Match>().Select(Item => Item.Value).ToArray();
        for (int Index = 0; Index < Math.Min(FirstParts.Length, SecondParts.Length); Index++)
        {
            bool FirstNumber = char.IsDigit(FirstParts[Index][0]);
            bool SecondNumber = char.IsDigit(SecondParts[Index][0]);
            if (FirstNumber && SecondNumber)
            {
                // Numeric runs are compared as text so that any length works without overflow.
                // Leading zeros are stripped, a longer run is larger, and runs of equal length are
                // compared ordinally. So "10" beats "9", and "007" equals "7".
                string FirstValue = FirstParts[Index].TrimStart('0');
                string SecondValue = SecondParts[Index].TrimStart('0');
                Comparison = FirstValue.Length.CompareTo(SecondValue.Length);
                if (Comparison == 0)
                    Comparison = string.CompareOrdinal(FirstValue, SecondValue);
            }
            else if (FirstNumber != SecondNumber)
            {
                // At the same position, a numeric run ranks below a letter run.
                Comparison = FirstNumber ? -1 : 1;
            }
            else
            {
                Comparison = string.CompareOrdinal(FirstParts[Index], SecondParts[Index]);
            }
            if (Comparison != 0)
                return Comparison;
        }
        // If every shared part is equal, the suffix with more parts is larger, so "beta.1" is
        // greater than "beta".
        return FirstParts.Length.CompareTo(SecondParts.Length);
    }

    /// <summary>
    /// Returns false instead of throwing when either string cannot be parsed, and also when the
    /// channel is Stable and the tag has a suffix. A current value of "dev_edition" is replaced by
    /// "0.3.2" first, so in CompareReleaseVersions the dev rule never applies to the current side.
    /// For example, tag "v0.3.2" against dev_edition compares 0.3.2 with 0.3.2 and is not newer.
    /// </summary>
    internal static bool NewerReleaseForChannel(string Tag, string Current, UpdateChannel Channel)
    {
        if (Current == "dev_edition")
            Current = "0.3.2";
        Version? TagCore = null, CurrentCore = null;
        string? TagPreview = null, CurrentPreview = null;
        if (!ParseReleaseVersion(Tag, ref TagCore, ref TagPreview) ||
            (TagPreview != "" && Channel == UpdateChannel.Stable))
        {
            return false;
        }
        if (!ParseReleaseVersion(Current, ref CurrentCore, ref CurrentPreview))
            return false;
        return CompareReleaseVersions(Tag, Current) > 0;
    }

    /// <summary>
    /// Requires an absolute https URL with no user info, the default port and no fragment. Its host
    /// must be github.com or cnb.cool, and its path must start with that host's release-download
    /// prefix for this project. The host and path are compared without regard to case.
    /// </summary>
    internal static bool ValidAssetUrl(string Value)
    {
        if (!Uri.TryCreate(Value, UriKind.Absolute, out var Address) || Address.Scheme != "https" ||
            Address.UserInfo != "" || !Address.IsDefaultPort || Address.Fragment != "")
        {
            return false;
        }
        if (Address.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase))
        {
            return Address.AbsolutePath.StartsWith(
                "/torranor/PCL-Max/releases/download/",
                StringComparison.OrdinalIgnoreCase) ||
                Address.AbsolutePath.StartsWith(
                    "/torranor/PCL-Max/releases/download/",
                    StringComparison.OrdinalIgnoreCase);
        }
        return Address.Host.Equals("cnb.cool", StringComparison.OrdinalIgnoreCase) &&
            Address.AbsolutePath.StartsWith(
                "/torranor/PCL-Max/-/releases/download/",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prompts only when the tag is newer on the preferred channel and differs from the ignored
    /// tag. The tags are compared ordinally and with case.
    /// </summary>
    internal static bool ShouldPromptForUpdate(string Tag, string Current, string IgnoredTag) =>
        NewerReleaseForChannel(Tag, Current, PreferredUpdateChannel()) &&
            !string.Equals(Tag, IgnoredTag, StringComparison.Ordinal);

    /// <summary>
    /// A choice of 2 (postpone) records Tag as ignored. A choice of 1 (update) clears the ignored
    /// tag only when it equals Tag. Anything else keeps it. For example, ignored "v1.1.0", Tag
    /// "v1.1.0" and choice 1 give "". The same inputs with choice 0 keep "v1.1.0".
    /// </summary>
    internal static string IgnoreTagAfterChoice(string IgnoredTag, string Tag, int Choice) =>
        Choice == 2 ? Tag :
            Choice == 1 && string.Equals(IgnoredTag, Tag, StringComparison.Ordinal) ? "" :
            IgnoredTag;

    /// <summary>
    /// Takes only the ".exe" assets and then tries three name prefixes in order, using the first
    /// prefix that matches anything. That prefix must match exactly one asset. Two matches under
    /// the first prefix throw even if a later prefix would match once. The chosen asset's URL must
    /// also pass ValidAssetUrl.
    /// </summary>
    internal static Newtonsoft.Json.Linq.JObject ReleaseExecutable(Newtonsoft.Json.Linq.JObject Info)
    {
        if (Info["assets"] is not Newtonsoft.Json.Linq.JArray Assets)
            throw new Exception("发布中没有下载附件。");
        var executables = Assets.OfType<Newtonsoft.Json.Linq.JObject>()
                .Where(Asset => Asset["name"]?.ToString()?.EndsWith(
                    ".exe", StringComparison.OrdinalIgnoreCase) == true).ToList();
        // Asset["name"] is non-null here because the filter above kept only assets whose name ends
        // in ".exe".
        var candidates = executables
                .Where(Asset => Asset["name"].ToString()
                    .StartsWith("PCL_Max_", StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0)
            candidates = executables.Where(Asset => Asset["name"].ToString()
                .StartsWith("PCL-Living-Fork-", StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0)
            candidates = executables.Where(Asset => Asset["name"].ToString()
                .StartsWith("PCL Living Fork - ", StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count != 1)
            throw new Exception("无法确定本版本的启动器 EXE。");
        if (!ValidAssetUrl(candidates[0]["browser_download_url"]?.ToString()))
            throw new Exception("下载地址不属于本项目。");
        return candidates[0];
    }

    /// <summary>
    /// Reads sha256sum-style lines: 64 hex digits, whitespace, an optional "*" marker, then the
    /// file name. CRLF endings are normalised and trailing whitespace is trimmed. The first line
    /// whose name equals Name exactly wins, and its hash is returned lowercased. If no line
    /// matches, it throws.
    /// </summary>
    internal static string ManifestHash(string Manifest, string Name)
    {
        foreach (string Line in Manifest.Replace("\r", "").Split("\n"))
        {
            var Match = System.Text.RegularExpressions.Regex.Match(
                Line, @"\A([0-9a-fA-F]{64})\s+\*?(.+?)\s*\z");
            if (Match.Success && (Match.Groups[2].Value ?? "") == (Name ?? ""))
                return Match.Groups[1].Value.ToLowerInvariant();
        }
        throw new Exception("发布附件缺少对应的 SHA256 校验值。");
    }

    /// <summary>
    /// Exactly one asset may be named SHA256SUMS.txt; SingleOrDefault throws if there are two. In
    /// ValidateReleaseInfo and DownloadUpdate this runs after ReleaseExecutable, which has already
    /// required "assets" to be an array.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject HashAsset(Newtonsoft.Json.Linq.JObject Info)
    {
        var HashAsset = ((Newtonsoft.Json.Linq.JArray)Info["assets"])
            .OfType<Newtonsoft.Json.Linq.JObject>()
            .SingleOrDefault(Item => Item["name"]?.ToString() == "SHA256SUMS.txt");
        if (HashAsset is null || !ValidAssetUrl(HashAsset["browser_download_url"]?.ToString()))
            throw new Exception("发布中没有可信的校验文件。");
        return HashAsset;
    }

    /// <summary>
    /// Checks the tag and flags without looking at the assets. Both "draft" and "prerelease" must
    /// be real JSON booleans. Drafts are always rejected, and prereleases are rejected on the
    /// Stable channel. The prerelease flag must match whether the tag has a suffix, so tag
    /// "v1.2.0-beta.1" with prerelease false throws.
    /// </summary>
    private static void ValidateReleaseMetadata(Newtonsoft.Json.Linq.JObject Info, UpdateChannel Channel)
    {
        Version? Core = null;
        string? Preview = null;
        if (Info is null ||
            !ParseReleaseVersion(Info["tag_name"]?.ToString(), ref Core, ref Preview))
        {
            throw new Exception("发布标签不是可识别的版本号。");
        }
        foreach (var Name in new[] { "draft", "prerelease" })
        {
            if (Info[Name] is null || Info[Name].Type != Newtonsoft.Json.Linq.JTokenType.Boolean)
                throw new Exception("更新源的发布状态无效。");
        }
        if ((bool)Info["draft"] || Channel == UpdateChannel.Stable && (bool)Info["prerelease"])
            throw new Exception("更新源尚无符合当前通道的发布。");
        if ((bool)Info["prerelease"] != (Preview != ""))
            throw new Exception("发布标记与版本号不一致。");
    }

    /// <summary>
    /// Also requires the executable's "size" to be an integer above 0 and at most 1 GiB. For both
    /// the executable and the hash file, the name must be a bare file name and the URL host must be
    /// the expected host. The path must equal the host's prefix plus the escaped tag, "/", and the
    /// escaped name. For example, tag v1.0.0 and name A.exe on GitHub must end in
    /// "/releases/download/v1.0.0/A.exe".
    /// </summary>
    private static void ValidateReleaseInfo(
        Newtonsoft.Json.Linq.JObject Info, bool Cnb, UpdateChannel Channel)
    {
        ValidateReleaseMetadata(Info, Channel);
        var Executable = ReleaseExecutable(Info);
        var HashAsset = ModLauncherUpdate.HashAsset(Info);
        if (Executable["size"] is not { Type: Newtonsoft.Json.Linq.JTokenType.Integer } ||
            (long)Executable["size"] <= 0 || (long)Executable["size"] > 1024 * 1024 * 1024)
        {
            throw new Exception("更新附件大小无效。");
        }
        foreach (var Asset in new[] { Executable, HashAsset })
        {
            // This cannot fail to parse, because ReleaseExecutable and HashAsset have already
            // accepted both URLs through ValidAssetUrl.
            var Address = new Uri(Asset["browser_download_url"].ToString());
            string AssetName = Asset["name"].ToString();
            if (Path.GetFileName(AssetName) != AssetName ||
                Address.Host != (Cnb ? "cnb.cool" : "github.com"))
            {
                throw new Exception("更新附件与所选更新源不一致。");
            }
            string Prefix = Cnb
                ? "/torranor/PCL-Max/-/releases/download/"
                : "/torranor/PCL-Max/releases/download/";
            // Uri.AbsolutePath is in escaped form, so the comparison uses escaped tag and name
            // strings; a space in a name must therefore appear as %20 in the URL.
            string ExpectedPath =
                Prefix + Uri.EscapeDataString(Info["tag_name"].ToString()) + "/" +
                Uri.EscapeDataString(AssetName);
            if (!string.Equals(Address.AbsolutePath, ExpectedPath, StringComparison.Ordinal))
                throw new Exception("更新附件不属于所选发布版本。");
        }
    }

    /// <summary>
    /// Uses the preferred source and, through FindLatestReleaseForSource, the preferred channel.
    /// </summary>
    internal static Newtonsoft.Json.Linq.JObject FindLatestRelease(
        string Current, UpdateTransport Transport = null) =>
        FindLatestReleaseForSource(Current, PreferredUpdateSource(), Transport);

    /// <summary>
    /// 读取当前更新通道的完整版本列表。列表只用于选择；安装前仍会重新取得并校验发布清单。
    /// </summary>
    internal static List<Newtonsoft.Json.Linq.JObject> GetPageReleases(
        ModLauncherUpdate.UpdateSource source,
        ModLauncherUpdate.UpdateChannel channel,
        ModLauncherUpdate.UpdateTransport transport = null)
    {
        // Tries the chosen source first and then the other one. A source's whole list counts only
        // if every page was read; the last error is kept for the final exception.
        transport ??= new ModLauncherUpdate.UpdateTransport();
        Exception failure = null;
        foreach (UpdateSource Source in new[] { source, source == UpdateSource.GitHub ? UpdateSource.Cnb : UpdateSource.GitHub })
        {
            try
            {
                var Releases = new List<Newtonsoft.Json.Linq.JObject>();
                var PageHashes = new HashSet<string>(StringComparer.Ordinal);
                // Pages are numbered from 1. Paging stops at an empty page or at a page shorter
                // than the 100 entries requested.
                for (int Page = 1; ; Page++)
                {
                    string Address = (Source == UpdateSource.GitHub
                        ? GitHubReleaseCatalogUrl : CnbReleaseCatalogUrl) + "&page=" + Page;
                    var Values = transport.ReadReleaseList(Address);
                    if (Values.Count == 0)
                        break;
                    // Each page is hashed as compact JSON. If a host ignores the page parameter
                    // and sends the same page again, the loop would never end; the duplicate hash
                    // throws instead, and the other source is tried.
                    string PageHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(Values.ToString(Newtonsoft.Json.Formatting.None))));
                    if (!PageHashes.Add(PageHash))
                        throw new Exception("更新源重复返回同一页，未能读取完整版本列表。");
                    foreach (var Item in Values.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        try
                        {
                            // Entries that fail the metadata check, such as drafts or prereleases
                            // on the Stable channel, are skipped silently. Only cancellation
                            // escapes. Accepted entries are deep-cloned.
                            ValidateReleaseMetadata(Item, channel);
                            Releases.Add((Newtonsoft.Json.Linq.JObject)Item.DeepClone());
                        }
                        catch (Exception Ex) { Ex.ThrowIfCanceled(); }
                    }
                    if (Values.Count < 100)
                        break;
                }
                // Duplicate tags are collapsed, ignoring case, and the first entry in the host's
                // order is kept.
                return Releases
                    .GroupBy(value => value["tag_name"].ToString(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First()).ToList();
            }
            catch (Exception Ex)
            {
                Ex.ThrowIfCanceled();
                failure = Ex;
            }
        }
        // Reached only when both sources failed; the last failure becomes the inner exception.
        throw new Exception("未能读取完整版本列表，请稍后重试或切换更新源。", failure);
    }

    /// <summary>
    /// The host of the executable URL decides whether the CNB or GitHub path rules apply.
    /// StableAndPrerelease is used, so this judges only whether the assets are complete, not
    /// whether the entry fits the preferred channel. Any error other than cancellation returns
    /// false.
    /// </summary>
    internal static bool CanInstallPageRelease(Newtonsoft.Json.Linq.JObject release)
    {
        try
        {
            var Executable = ReleaseExecutable(release);
            bool Cnb = new Uri(Executable["browser_download_url"].ToString()).Host == "cnb.cool";
            ValidateReleaseInfo(release, Cnb, UpdateChannel.StableAndPrerelease);
            return true;
        }
        catch (Exception Ex)
        {
            Ex.ThrowIfCanceled();
            return false;
        }
    }

    /// <summary>
    /// Takes the CheckRunning flag or, if a check is already running, shows a hint and returns. The
    /// release is cloned before the background task starts, so later changes by the caller do not
    /// reach it.
    /// </summary>
    internal static void RequestSelectedUpdate(
        Newtonsoft.Json.Linq.JObject release, UpdateSource source)
    {
        if (Interlocked.CompareExchange(ref CheckRunning, 1, 0) != 0)
        {
            ModMain.Hint("正在检查或准备更新，请稍候……", ModMain.HintType.Blue, true);
            return;
        }
        var selected = (Newtonsoft.Json.Linq.JObject)release.DeepClone();
        Task.Run(() =>
        {
            try
            {
                var Executable = ReleaseExecutable(selected);
                bool Cnb = new Uri(Executable["browser_download_url"].ToString()).Host == "cnb.cool";
                // This time the preferred channel is applied, so a prerelease picked while the
                // Stable channel is set throws here and is reported through UpdateFailure.
                ValidateReleaseInfo(selected, Cnb, PreferredUpdateChannel());
                if (!NewerReleaseForChannel(
                    selected["tag_name"].ToString(), "dev_edition", PreferredUpdateChannel()))
                {
                    ModMain.Hint("当前没有更新的版本。", ModMain.HintType.Blue, true);
                    return;
                }
                UpdatePromptView? View = null;
                // The view is built lazily inside the dialog. Only choice 1, download and update,
                // continues; anything else leaves the ignored tag and the deferred state
                // unchanged.
                int Choice = ModMain.MyMsgBoxConfirmContent(
                    "请选择本次更新的下载源。", "更新 PCL_Max",
                    "下载并更新", () => View = new UpdatePromptView(
                        selected["tag_name"].ToString(), source), "取消");
                if (Choice != 1) return;
                UpdateSource downloadSource = source;
                // SelectedSource reads a ComboBox owned by the UI thread, so it is read through
                // RunInUiWait.
                ModBase.RunInUiWait(() => downloadSource = View.SelectedSource);
                // Passes 1 as the choice, which clears the ignored tag only if it was this
                // release's tag.
                Settings.Set("ToolLauncherUpdateIgnoredTag",
                    IgnoreTagAfterChoice(Settings.Get<string>("ToolLauncherUpdateIgnoredTag"),
                        selected["tag_name"].ToString(), 1));
                ClearDeferredUpdate();
                DownloadAndUpdate(selected, downloadSource);
            }
            catch (Exception Ex)
            {
                // Every failure, including validation errors raised above, is shown in the failure
                // dialog; the flag is still released in finally.
                UpdateFailure(PclLogger.ModernizeRuntimeMessage(Ex.GetDisplay()));
            }
            finally
            {
                Interlocked.Exchange(ref CheckRunning, 0);
            }
        });
    }

    internal static Newtonsoft.Json.Linq.JObject FindLatestReleaseForSource(
        string Current, UpdateSource Source, UpdateTransport Transport = null) =>
        FindLatestReleaseForChannel(Current, Source, PreferredUpdateChannel(), Transport);

    /// <summary>
    /// With the Stable channel it asks the preferred host's latest endpoint and then the other
    /// host's. Otherwise it asks both prerelease-capable endpoints, preferred host first, then both
    /// stable endpoints. The highest valid release seen is kept in BestRelease. It is returned if
    /// no source gives a newer one, and it throws only when every source failed.
    /// </summary>
    internal static Newtonsoft.Json.Linq.JObject FindLatestReleaseForChannel(
        string Current, UpdateSource Source, UpdateChannel Channel, UpdateTransport Transport = null)
    {
        Transport ??= new UpdateTransport();
        Newtonsoft.Json.Linq.JObject BestRelease = null;
        Exception LastFailure = null;
        string[] Sources = Channel == UpdateChannel.Stable
            ? Source == UpdateSource.GitHub
                ? new[] { GitHubLatestUrl, CnbManifestUrl }
                : new[] { CnbManifestUrl, GitHubLatestUrl }
            : Source == UpdateSource.GitHub
                ? new[] { GitHubReleaseListUrl, CnbPreviewManifestUrl, GitHubLatestUrl, CnbManifestUrl }
                : new[] { CnbPreviewManifestUrl, GitHubReleaseListUrl, CnbManifestUrl, GitHubLatestUrl };
        foreach (var Url in Sources)
        {
            try
            {
                // Only the two CNB manifests are checked against the CNB host rules; both GitHub
                // endpoints use the github.com rules.
                bool Cnb = Url == CnbManifestUrl || Url == CnbPreviewManifestUrl;
                Newtonsoft.Json.Linq.JObject Info = null;
                if (Url == GitHubReleaseListUrl)
                {
                    // Entries that fail validation are skipped, and the highest remaining tag
                    // wins. If the list has none, the URL counts as failed and the next source is
                    // tried.
                    foreach (var Item in Transport.ReadReleaseList(Url).OfType<Newtonsoft.Json.Linq.JObject>().Take(30))
                    {
                        try
                        {
                            ValidateReleaseInfo(Item, false, Channel);
                            if (Info is null || CompareReleaseVersions(
                                Item["tag_name"].ToString(), Info["tag_name"].ToString()) > 0)
                            {
                                Info = Item;
                            }
                        }
                        catch (Exception Ex)
                        {
                            Ex.ThrowIfCanceled();
                        }
                    }
                    if (Info is null)
                        throw new Exception("GitHub 尚无符合当前通道的完整发布。");
                }
                else
                {
                    Info = Transport.ReadJson(Url);
                    ValidateReleaseInfo(Info, Cnb, Channel);
                }
                if (BestRelease is null ||
                    CompareReleaseVersions(Info["tag_name"].ToString(), BestRelease["tag_name"].ToString()) > 0)
                {
                    BestRelease = Info;
                }
                // With GitHub preferred, the first successful GitHub answer ends the search even
                // if it is not newer. CNB answers are used only when they are newer, or as
                // BestRelease.
                if (Source == UpdateSource.GitHub && !Cnb)
                    return Info;
                // With CNB preferred, a result that is not newer than Current moves on to the next
                // host, so an outdated CNB manifest can still be overtaken by GitHub.
                if (NewerReleaseForChannel(Info["tag_name"].ToString(), Current, Channel))
                    return Info;
            }
            catch (Exception Ex)
            {
                Ex.ThrowIfCanceled();
                LastFailure = Ex;
                // Only the host name is logged; the error is kept for the final exception.
                MeloongCore.Logger.Info("更新源暂不可用：" + (Url == CnbManifestUrl || Url == CnbPreviewManifestUrl ? "CNB" : "GitHub"));
            }
        }
        if (BestRelease is not null)
            return BestRelease;
        throw new Exception("CNB 与 GitHub 更新源均未返回可用发布。", LastFailure);
    }

    /// <summary>
    /// The host of the release's executable URL is tried first: read its hash list, download,
    /// verify. Any failure there, other than cancellation, falls back to the same tag on the other
    /// host. The return value is the hash the staged file was verified against, which
    /// DownloadAndUpdate passes to the updater.
    /// </summary>
    internal static string DownloadUpdate(
        Newtonsoft.Json.Linq.JObject Info, string Staged, UpdateTransport Transport = null)
    {
        Transport ??= new UpdateTransport();
        bool PreferredCnb = new Uri(ReleaseExecutable(Info)["browser_download_url"].ToString()).Host == "cnb.cool";
        ValidateReleaseInfo(Info, PreferredCnb, UpdateChannel.StableAndPrerelease);
        string? PreferredHash = null;
        try
        {
            PreferredHash = ManifestHash(
                Transport.ReadText(HashAsset(Info)["browser_download_url"].ToString()),
                ReleaseExecutable(Info)["name"].ToString());
            DownloadCandidate(Info, Staged, PreferredHash, Transport);
            return PreferredHash;
        }
        catch (Exception Ex)
        {
            Ex.ThrowIfCanceled();
            MeloongCore.Logger.Info((PreferredCnb ? "CNB" : "GitHub") + " 下载未完成，尝试备用源的同版本附件。");
        }
        var FallbackInfo = ReleaseForDownloadSource(
            Info, PreferredCnb ? UpdateSource.GitHub : UpdateSource.Cnb, Transport);
        var FallbackHash = ManifestHash(
            Transport.ReadText(HashAsset(FallbackInfo)["browser_download_url"].ToString()),
            ReleaseExecutable(FallbackInfo)["name"].ToString());
        // If the first host's hash list was read, the other host must publish the same hash,
        // ignoring case. If that read failed, PreferredHash is null and there is nothing to
        // compare.
        if (PreferredHash is not null &&
            !string.Equals(PreferredHash, FallbackHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("CNB 与 GitHub 的更新校验值不一致，已停止更新。");
        }
        DownloadCandidate(FallbackInfo, Staged, FallbackHash, Transport);
        return FallbackHash;
    }

    /// <summary>
    /// Returns a validated copy of the same release with URLs for the requested host. If the
    /// release is already on that host it is returned as a clone. For GitHub, the release is
    /// fetched again by tag. For CNB, the asset URLs are rewritten. The result must pass that
    /// host's rules and keep the exact tag.
    /// </summary>
    internal static Newtonsoft.Json.Linq.JObject ReleaseForDownloadSource(
        Newtonsoft.Json.Linq.JObject Info, UpdateSource Source, UpdateTransport Transport = null)
    {
        Transport ??= new UpdateTransport();
        bool PreferredCnb = new Uri(ReleaseExecutable(Info)["browser_download_url"].ToString()).Host == "cnb.cool";
        ValidateReleaseInfo(Info, PreferredCnb, UpdateChannel.StableAndPrerelease);
        if (PreferredCnb == (Source == UpdateSource.Cnb))
            return (Newtonsoft.Json.Linq.JObject)Info.DeepClone();
        Newtonsoft.Json.Linq.JObject Candidate;
        if (Source == UpdateSource.GitHub)
        {
            Candidate = Transport.ReadJson(
                "https://api.github.com/repos/torranor/PCL-Max/releases/tags/" +
                Uri.EscapeDataString(Info["tag_name"].ToString()));
        }
        else
        {
            // For CNB, names, sizes and flags are carried over from the original object and only
            // the download URLs are replaced. The hash still comes from CNB's own SHA256SUMS.txt
            // when the file is downloaded.
            Candidate = (Newtonsoft.Json.Linq.JObject)Info.DeepClone();
            foreach (var Item in ((Newtonsoft.Json.Linq.JArray)Candidate["assets"])
                .OfType<Newtonsoft.Json.Linq.JObject>())
            {
                string Name = Item["name"]?.ToString();
                if (Name is null || Path.GetFileName(Name) != Name)
                    throw new Exception("备用附件名称无效。");
                Item["browser_download_url"] =
                    "https://cnb.cool/torranor/PCL-Max/-/releases/download/" +
                    Uri.EscapeDataString(Candidate["tag_name"].ToString()) + "/" +
                    Uri.EscapeDataString(Name);
            }
        }
        ValidateReleaseInfo(Candidate, Source == UpdateSource.Cnb, UpdateChannel.StableAndPrerelease);
        if (Candidate["tag_name"].ToString() != Info["tag_name"].ToString())
            throw new Exception("所选源的发布版本与已确认版本不一致。");
        return Candidate;
    }

    /// <summary>
    /// The task title shows the version path segment of the URL, for example "v1.2.3-beta" from
    /// ".../v1.2.3-beta/x.exe", or an empty string if there is none, plus the host label. The
    /// download is a single NetFile checked by Check.
    /// </summary>
    internal static ModLoader.LoaderCombo<int> CreateUpdateDownloadTask(
        string Url, string Target, MeloongCore.FileChecker Check)
    {
        var host = new Uri(Url).Host == "cnb.cool" ? "CNB" : "GitHub";
        var version = System.Text.RegularExpressions.Regex.Match(
            Url, @"/(v[0-9.]+(?:-[0-9A-Za-z.-]+)?)/",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
        var download = new ModNet.LoaderDownload("下载启动器更新", new[] {
            new ModNet.NetFile(new[] { Url }, Target, Check, false) }) { ProgressWeight = 1 };
        var Work = new ModLoader.LoaderCombo<int>(
            $"下载启动器更新：{version}（{host}）", new List<ModLoader.LoaderBase> { download });
        Work.OnStateChanged = ModDownloadLib.LoaderStateChangedHintOnly;
        return Work;
    }

    /// <summary>
    /// Blocks the calling thread until the loader finishes. With no main window the loader runs on
    /// this thread. Otherwise it is started and added to the task list on the UI thread, and this
    /// thread waits.
    /// </summary>
    private static void DownloadWithTask(string Url, string Target, MeloongCore.FileChecker Check)
    {
        var Work = CreateUpdateDownloadTask(Url, Target, Check);
        if (ModMain.FrmMain is null)
        {
            // 可执行命令环境没有操作界面，后台线程直接执行下载逻辑。
            Work.WaitForExit(null, null, false, default, null, true);
            return;
        }
        ModBase.RunInUiWait(() =>
        {
            Work.Start(1, isForceRestart: false);
            ModLoader.LoaderTaskbarAdd(Work);
            ModMain.FrmMain.RefreshTaskButton(true);
        });
        Work.WaitForExit(null, null, false, default, null, false);
    }

    /// <summary>
    /// The FileChecker carries the expected hash and size. ValidateExecutable then checks the
    /// finished file again, by hash and by assembly identity.
    /// </summary>
    private static void DownloadCandidate(
        Newtonsoft.Json.Linq.JObject Info, string Staged, string Hash, UpdateTransport Transport)
    {
        var Executable = ReleaseExecutable(Info);
        Transport.Download(Executable["browser_download_url"].ToString(), Staged, new MeloongCore.FileChecker
        {
            Hash = Hash,
            ActualSize = (long)Executable["size"]
        });
        ValidateExecutable(Staged, Hash);
    }

    /// <param name="Startup">为 true 时在后台静默检查，不发现更新则无任何提示。</param>
    internal static void CheckForUpdates(bool Startup, Task StartupNoticeClosed = null)
    {
        // Startup checks are silent and can be switched off. AutomaticCheckEnabled is read again
        // at several points on the worker thread, because the setting can change while the check
        // is running.
        if (Startup && !AutomaticCheckEnabled)
            return;
        if (Interlocked.CompareExchange(ref CheckRunning, 1, 0) != 0)
        {
            if (!Startup)
                ModMain.Hint("正在检查更新，请稍候……", ModMain.HintType.Blue, true);
            return;
        }
        var Source = PreferredUpdateSource();
        if (!Startup)
            ModMain.Hint($"正在通过 {UpdateSourceName(Source)} 检查 PCL_Max 更新……", ModMain.HintType.Blue, true);
        ModBase.RunInNewThread(() =>
        {
            try
            {
                if (Startup && !AutomaticCheckEnabled)
                    return;
                // At startup, a release already fetched by GlassStartupPreload is used if there is
                // one; otherwise the hosts are queried.
                var Info = Startup ? GlassStartupPreload.TakeRelease(Source) : null;
                Info ??= FindLatestReleaseForSource("dev_edition", Source);
                if (Startup && !AutomaticCheckEnabled)
                    return;
                string Tag = Info["tag_name"]?.ToString();
                // When nothing is newer, the deferred state is cleared. A manual check reports the
                // latest tag on the channel, and a startup check says nothing.
                if (!NewerReleaseForChannel(Tag, "dev_edition", PreferredUpdateChannel()))
                {
                    ClearDeferredUpdate();
                    if (!Startup)
                    {
                        ModMain.MyMsgBox(
                            $"当前版本：PCL_Max 0.3.2Beta2\r\n当前通道最新版本：{Tag}" +
                            "\r\n" + "\r\n" + "当前没有更新的版本。",
                            "PCL_Max 更新", "确定");
                    }
                    return;
                }
                // A startup check with a postponed, ignored tag skips the dialog below; a manual
                // check always prompts.
                string IgnoredTag = Settings.Get<string>("ToolLauncherUpdateIgnoredTag");
                if (Startup && !ShouldPromptForUpdate(Tag, "dev_edition", IgnoredTag))
                {
                    // 已选择稍后更新时，必须避免启动页等待一次从 CNB/GitHub 重新读取同一发布清单的慢请求。
                    RememberDeferredUpdate(Info, Source);
                    return;
                }
                ClearDeferredUpdate();
                if (Startup)
                {
                    // Before showing the dialog, a startup check waits until the interface is
                    // ready and any startup notice has closed.
                    if (!GlassStartupPreload.WaitForInterface() || !AutomaticCheckEnabled) return;
                    StartupNoticeClosed?.GetAwaiter().GetResult();
                    if (!AutomaticCheckEnabled) return;
                }
                // At startup, a view built in advance for this tag and source is reused when
                // available.
                UpdatePromptView? View = Startup ? GlassStartupPreload.TakeUpdateView(Tag, Source) : null;
                UpdateSource DownloadSource = Source;
                int Choice = ModMain.MyMsgBoxConfirmContent(
                    "请选择本次更新的下载源。", "发现 PCL_Max 新版本", "下载并更新",
                    () => View ??= new UpdatePromptView(Tag, Source), "暂不更新");
                if (Choice == 1) // 下载并更新
                {
                    // 在加载线程中无法读取 UI 线程拥有的 ComboBox；必须等该选择真正确认后再取源。
                    ModBase.RunInUiWait(() => DownloadSource = View!.SelectedSource);
                    // With choice 1 the ignored tag is cleared if it named this release, so a
                    // later postponement of it starts fresh.
                    Settings.Set("ToolLauncherUpdateIgnoredTag",
                        IgnoreTagAfterChoice(IgnoredTag, Tag, Choice));
                    ClearDeferredUpdate();
                    DownloadAndUpdate(Info, DownloadSource);
                }
                else if (Choice == 2)
                {
                    // Postponing records the tag as ignored and remembers the release for the
                    // indicator. Closing the dialog any other way changes nothing.
                    Settings.Set("ToolLauncherUpdateIgnoredTag",
                        IgnoreTagAfterChoice(IgnoredTag, Tag, Choice));
                    RememberDeferredUpdate(Info, Source);
                }
            }
            catch (Exception Ex)
            {
                // Startup failures are only logged; manual failures open the failure dialog.
                if (Startup) MeloongCore.Logger.Info("启动更新检查未完成，将在下次启动时重试。"); else UpdateFailure(Ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref CheckRunning, 0);
            }
        }, "PCL_Max 更新检查", ThreadPriority.BelowNormal);
    }

    /// <summary>
    /// Holds the dialog body: a line with the current and latest version, the source picker and a
    /// hint. SelectedSource maps index 1 to GitHub and every other index, including -1, to CNB.
    /// </summary>
    internal sealed class UpdatePromptView : StackPanel, IGlassDialogContent
    {
        internal readonly ComboBox SourcePicker;

        public double PreferredWidth => 570;

        internal UpdateSource SelectedSource =>
            SourcePicker.SelectedIndex == (int)UpdateSource.GitHub ? UpdateSource.GitHub : UpdateSource.Cnb;

        internal UpdatePromptView(string Tag, UpdateSource Source)
        {
            // A hyphen in the tag switches the label to the prerelease wording.
            Children.Add(new System.Windows.Controls.TextBlock
            {
                Style = GlassDialogControls.Style("GlassPresentationTextStyle"),
                Text = $"当前版本：dev_edition{"\r"}{"\n"}{(Tag.Contains("-")?"最新预发布版：":"最新正式版：")}{Tag}",
                Margin = new System.Windows.Thickness(2,0,2,18),
                LineHeight = 24
            });
            SourcePicker = new ComboBox {
                Style = GlassDialogControls.Style("GlassPresentationComboBox"),
                Width = 240, Height = 30, MinHeight = 30,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(18,0,0,0)
            };
            // The item order must match UpdateSource (Cnb = 0, GitHub = 1), because the index is
            // set from and read back as that enum.
            SourcePicker.Items.Add("CNB（国内）"); SourcePicker.Items.Add("GitHub Releases");
            SourcePicker.SelectedIndex = (int)Source;
            System.Windows.Automation.AutomationProperties.SetName(SourcePicker, "本次下载源");
            var SelectorRow = new System.Windows.Controls.DockPanel {
                Margin = new System.Windows.Thickness(2,0,2,16)
            };
            SelectorRow.Children.Add(new System.Windows.Controls.TextBlock {
                Style = GlassDialogControls.Style("GlassPresentationTextStyle"),
                Text = "本次下载源", VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            SelectorRow.Children.Add(SourcePicker);
            Children.Add(SelectorRow);
            var Hint = new System.Windows.Controls.TextBlock {
                Text = "下载源选择仅本次生效。下载并校验完成后，启动器将自动替换并重新启动。",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(2,0,2,0)
            };
            Hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "GlassPresentationSecondary");
            Children.Add(Hint);
        }
    }

    /// <summary>
    /// Each network operation is a delegate field, so a replacement can be assigned; every method
    /// above that takes a transport creates a default one when given null.
    /// </summary>
    internal sealed class UpdateTransport
    {
        internal Func<string, Newtonsoft.Json.Linq.JObject> ReadJson =
            Url => Newtonsoft.Json.Linq.JObject.Parse(ModNet.NetRequestByClient(
                Url, null, null, null, "application/json", 5000, null, true, null, false, true));
        /// <summary>
        /// Release lists from CNB are requested with a CNB-specific media type; all other lists use
        /// "application/json".
        /// </summary>
        internal Func<string, Newtonsoft.Json.Linq.JArray> ReadReleaseList =
            Url => Newtonsoft.Json.Linq.JArray.Parse(ModNet.NetRequestByClient(
                Url, null, null, null, Url.StartsWith(
                    "https://cnb.cool/torranor/PCL-Max/", StringComparison.Ordinal)
                    ? "application/vnd.cnb.api+json" : "application/json", 5000, null, true, null, false, true));
        internal Func<string, string> ReadText =
            Url => ModNet.NetRequestByClient(Url, null, null, null, "*/*", 8000, null, false, null, false, true);
        // 通过通用启动器加载器下载更新附件。
        internal Action<string, string, MeloongCore.FileChecker> Download =
            DownloadWithTask;
    }

    /// <summary>
    /// The numeric values are stored in settings and used as the picker index, so their order
    /// matters.
    /// </summary>
    internal enum UpdateSource { Cnb, GitHub }
    internal enum UpdateChannel { Stable, StableAndPrerelease }

    /// <summary>
    /// FromRelease is set only when the text came from a host's release body; otherwise Markdown
    /// holds the local summary.
    /// </summary>
    internal sealed class CurrentReleaseNotes
    {
        internal bool FromRelease;
        internal string Version = "";
        internal string Markdown = "";
        internal string Url = "";
    }

    /// <summary>
    /// An immutable pair of a release and its source; see deferredRelease for what a null Release
    /// means.
    /// </summary>
    private sealed class DeferredRelease(Newtonsoft.Json.Linq.JObject release, UpdateSource source)
    {
        internal readonly Newtonsoft.Json.Linq.JObject Release = release;
        internal readonly UpdateSource Source = source;
    }

    /// <summary>
    /// True only for a Release build that is not flagged as a prerelease, is not dev_edition, and
    /// parses to a version without a suffix.
    /// </summary>
    internal static bool UsesPublishedReleaseNotes(
        string version, bool prerelease, ModBase.BuildTypes buildType)
    {
        Version core = null;
        string preview = null;
        return buildType == ModBase.BuildTypes.Release && !prerelease &&
            version != "dev_edition" && ParseReleaseVersion(version, ref core, ref preview) &&
            preview == "";
    }

    /// <summary>
    /// Starts with a fallback of the local summary and the releases page. Only a stable version
    /// string goes on: its tag is "v" + version, and the link is narrowed to that tag. CNB's latest
    /// manifest and GitHub's by-tag endpoint are tried in the preferred order. A body is used only
    /// if the tag matches exactly and the body is a non-blank string of at most 1,048,576
    /// characters.
    /// </summary>
    internal static ModLauncherUpdate.CurrentReleaseNotes ReadCurrentReleaseNotes(
        string version, string summary, ModLauncherUpdate.UpdateSource source,
        ModLauncherUpdate.UpdateTransport transport = null)
    {
        var fallback = new ModLauncherUpdate.CurrentReleaseNotes {
            Version = version, Markdown = summary ?? "",
            Url = "https://github.com/" + Repository + "/releases" };
        Version core = null;
        string preview = null;
        if (version == "dev_edition" || !ParseReleaseVersion(version, ref core, ref preview) || preview != "")
            return fallback;
        string tag = "v" + version;
        fallback.Url += "/tag/" + Uri.EscapeDataString(tag);
        transport ??= new ModLauncherUpdate.UpdateTransport();
        // The by-tag URL is made by replacing "/latest" in the latest-release URL with "/tags/"
        // and the escaped tag.
        string githubUrl = GitHubLatestUrl.Replace("/latest", "/tags/" +
            Uri.EscapeDataString(tag));
        string[] sources = source == UpdateSource.Cnb
            ? new[] { CnbManifestUrl, githubUrl }
            : new[] { githubUrl, CnbManifestUrl };
        foreach (string url in sources)
        {
            try
            {
                var release = transport.ReadJson(url);
                ValidateReleaseMetadata(release, UpdateChannel.Stable);
                if (!string.Equals(release["tag_name"]?.ToString(), tag, StringComparison.Ordinal) ||
                    release["body"] is null || release["body"].Type !=
                        Newtonsoft.Json.Linq.JTokenType.String)
                {
                    continue;
                }
                string Markdown = release["body"].ToString();
                if (string.IsNullOrWhiteSpace(Markdown) || Markdown.Length > 1024 * 1024)
                    continue;
                fallback.Markdown = Markdown;
                fallback.FromRelease = true;
                return fallback;
            }
            catch (Exception Ex)
            {
                // 发布页不可用时保留本地简述。
                Ex.ThrowIfCanceled();
            }
        }
        return fallback;
    }

    /// <summary>
    /// Always returns true. Automatic calls return early when the notes are suppressed or the
    /// interface never became ready. A preloaded result is used only if it came from a release; its
    /// prebuilt view goes with it.
    /// </summary>
    internal static bool TryShowCurrentReleaseNotes(
        bool automatic, string summary, ModLauncherUpdate.UpdateTransport transport = null)
    {
        if (automatic && FormMain.IsCurrentUpdateLogSuppressed)
            return true;
        if (automatic && !GlassStartupPreload.WaitForInterface())
            return true;
        var cached = automatic ? GlassStartupPreload.TakeNotes() : null;
        var prebuilt = cached?.FromRelease == true ? GlassStartupPreload.TakeNotesView() : null;
        var notes = cached?.FromRelease == true ? cached : (UsesPublishedReleaseNotes("dev_edition", true, ModBase.BuildTypes.Release)
            ? ReadCurrentReleaseNotes("dev_edition", summary, PreferredUpdateSource(), transport)
            : new ModLauncherUpdate.CurrentReleaseNotes {
                Version = "PCL_Max 0.3.2Beta2", Markdown = summary ?? "",
                Url = "https://github.com/" + Repository + "/releases" });
        string legacyNotice = "基于 PCL 官方开源版的第三方版本。" + "\r\n" +
            (notes.FromRelease ? "以下为当前版本的完整发布说明。" : "以下为当前版本的本地简述。");
        // A version suffix is left out of the title when it is empty or equals the fixed label the
        // title already contains.
        string tag = string.IsNullOrWhiteSpace(notes.Version) ||
            string.Equals(notes.Version, "PCL_Max 0.3.2Beta2", StringComparison.Ordinal)
            ? string.Empty : " " + notes.Version;
        // The second button opens the notes URL: the tag page, or the general releases page.
        if (ModMain.MyMsgBoxConfirmContent(
            legacyNotice,
            "PCL_Max 0.3.2Beta2" + tag + " 更新说明",
            "确定",
            () => prebuilt ?? new ReleaseNotesPromptView(notes.Markdown,
                FormMain.IsCurrentUpdateLogSuppressed, FormMain.PersistUpdateLogSuppression),
            "查看发布页")
            == 2)
        {
            ModBase.OpenWebsite(notes.Url);
        }
        return true;
    }

    /// <summary>
    /// Reports a tag only if it is still newer on the current channel. A cleared marker has no tag,
    /// and NewerReleaseForChannel rejects the null, so "" is returned. A null field falls back to
    /// the ignored-tag setting.
    /// </summary>
    internal static string DeferredUpdateTag()
    {
        var deferred = Volatile.Read(ref deferredRelease);
        string Tag = deferred is null
            ? Settings.Get<string>("ToolLauncherUpdateIgnoredTag")
            : deferred.Release?["tag_name"]?.ToString();
        return NewerReleaseForChannel(Tag, "dev_edition", PreferredUpdateChannel()) ? Tag : "";
    }

    /// <summary>
    /// A remembered release goes straight to RequestSelectedUpdate with its original source;
    /// otherwise a full manual check runs.
    /// </summary>
    internal static void ReopenDeferredUpdate()
    {
        var deferred = Volatile.Read(ref deferredRelease);
        if (deferred?.Release is not null)
            RequestSelectedUpdate(
                (Newtonsoft.Json.Linq.JObject)deferred.Release.DeepClone(), deferred.Source);
        else
            CheckForUpdates(Startup: false);
    }

    internal static void RememberDeferredUpdate(
        Newtonsoft.Json.Linq.JObject release, UpdateSource source)
    {
        // The release is cloned so that later changes to the caller's object do not reach the
        // stored copy. Volatile.Write publishes it to other threads.
        Volatile.Write(ref deferredRelease,
            new DeferredRelease((Newtonsoft.Json.Linq.JObject)release.DeepClone(), source));
        RefreshDeferredUpdateIndicator();
    }

    private static void ClearDeferredUpdate()
    {
        // Stores an empty marker rather than null, so DeferredUpdateTag reports nothing instead of
        // falling back to the ignored-tag setting.
        Volatile.Write(ref deferredRelease, new DeferredRelease(null, UpdateSource.Cnb));
        RefreshDeferredUpdateIndicator();
    }

    // 用户切换更新渠道表示新的选择；旧渠道的“已延迟”状态和设置页提示不能继续保留。
    private static void ResetDeferredUpdateIndicator()
    {
        Volatile.Write(ref deferredRelease, null);
        RefreshDeferredUpdateIndicator();
    }

    /// <summary>
    /// Posts to the UI thread and does nothing when there is no main window.
    /// </summary>
    private static void RefreshDeferredUpdateIndicator() =>
        ModBase.RunInUi(() => ModMain.FrmMain?.RefreshGlassShell());

    /// <summary>
    /// Stages the chosen host's copy in "PCL/Updates", checks that the launcher can be replaced,
    /// then starts the staged file as the updater and ends this process. Cancellation shows a hint;
    /// any other failure opens the failure dialog.
    /// </summary>
    private static void DownloadAndUpdate(Newtonsoft.Json.Linq.JObject Info, UpdateSource Source)
    {
        try
        {
            // Refused while an instance deletion is running. The shutdown reservation further down
            // checks this again just before the updater starts.
            if (PCLCS.InstanceDeletionOperation.HasActiveOperations)
                throw new Exception("版本删除尚未完成，请稍后再更新启动器。");
            string UpdateFolder = Path.Combine(MeloongCore.Paths.Base, "PCL", "Updates");
            Directory.CreateDirectory(UpdateFolder);
            string Staged = Path.Combine(UpdateFolder, "PCL_Max.exe");
            ModMain.Hint("正在下载 PCL_Max 更新……", ModMain.HintType.Blue, true);
            string Expected = DownloadUpdate(
                ReleaseForDownloadSource(Info, Source), Staged);
            // Checked after the download, because the program ends once the updater starts and
            // other running downloads would be cut off.
            if (ModNet.HasDownloadingTask(false))
                throw new Exception("仍有下载任务正在进行。请等待任务结束后重试更新。");
            string CurrentExe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(CurrentExe))
                CurrentExe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(CurrentExe))
                throw new Exception("无法确定当前启动器的位置。");
            string Target = Path.Combine(MeloongCore.Paths.Base, "PCL_Max.exe");
            // The running executable must be in the base folder. A different file name there is
            // allowed; the update then writes to the standard name in the same folder and logs the
            // change.
            if (!string.Equals(Path.GetDirectoryName(Target), Path.GetDirectoryName(CurrentExe),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("启动器不在工作目录中，请把 PCL_Max.exe 放回启动器目录后再更新。");
            }
            if (!string.Equals(Target, CurrentExe, StringComparison.OrdinalIgnoreCase))
            {
                MeloongCore.Logger.Info(
                    $"更新目标将从 {Path.GetFileName(CurrentExe)} 规范化为 {Path.GetFileName(Target)}。");
            }
            // HandleUpdateCommand expects exactly these arguments: the flag, this process id, the
            // quoted target file name, and the verified hash.
            string UpdaterArgument =
                $"--livingpcl-update {Environment.ProcessId} \"{Path.GetFileName(Target)}\" {Expected}";
            // The reservation is disposed when the method exits, whether by success or by
            // exception.
            using var shutdownReservation =
                PCLCS.InstanceDeletionOperation.TryReserveShutdown() ??
                throw new Exception("版本删除尚未完成，请稍后再更新启动器。");
            var Updater = Process.Start(new ProcessStartInfo(Staged, UpdaterArgument)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = UpdateFolder
            }) ?? throw new Exception("无法启动更新替换程序。");
            // The updater is expected to wait for this process, so if it exits within 500 ms it is
            // treated as failed.
            if (Updater.WaitForExit(500))
                throw new Exception("更新替换程序未能正常启动。");
            // Ending the program lets the updater's wait on this process id finish so it can
            // replace the file.
            ModBase.RunInUiWait(() => ModMain.FrmMain.EndProgram(false));
        }
        catch (OperationCanceledException)
        {
            // Both cancellation paths show the same hint and leave the staged file in place.
            ModMain.Hint("已取消启动器更新。", ModMain.HintType.Blue, true);
        }
        catch (ThreadInterruptedException)
        {
            ModMain.Hint("已取消启动器更新。", ModMain.HintType.Blue, true);
        }
        catch (Exception Ex)
        {
            UpdateFailure(Ex.Message);
        }
    }

    /// <summary>
    /// The buttons follow the preferred source: its download page first, the other host second,
    /// then cancel.
    /// </summary>
    private static void UpdateFailure(string Reason)
    {
        bool GitHub = PreferredUpdateSource() == UpdateSource.GitHub;
        int Choice = ModMain.MyMsgBox(
            "更新未完成，现有启动器已保留。\r\n\r\n" + Reason,
            "PCL_Max 更新失败",
            GitHub ? "GitHub 下载页" : "国内下载页",
            GitHub ? "CNB 备用" : "GitHub 备用",
            "取消", true);
        if (Choice == 1) ModBase.OpenWebsite(GitHub ? ReleasePage : "https://cnb.cool/torranor/PCL-Max/-/releases");
        else if (Choice == 2) ModBase.OpenWebsite(GitHub ? "https://cnb.cool/torranor/PCL-Max/-/releases" : ReleasePage);
    }

    /// <summary>
    /// The expected hash must be 64 hex digits before any hashing. The file's SHA-256 is compared
    /// ignoring case, and the file must then pass the assembly identity check.
    /// </summary>
    internal static void ValidateExecutable(string FileName, string ExpectedHash)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(
            ExpectedHash ?? "", @"\A[0-9a-fA-F]{64}\z"))
        {
            throw new Exception("更新校验值无效。");
        }
        using (var Stream = File.OpenRead(FileName))
        using (var SHA256 = System.Security.Cryptography.SHA256.Create())
        {
            string Actual = BitConverter.ToString(SHA256.ComputeHash(Stream)).Replace("-", "");
            if (!Actual.Equals(ExpectedHash, StringComparison.OrdinalIgnoreCase))
                throw new Exception("更新文件 SHA256 校验失败。");
        }
        if (!IsLivingExecutable(FileName))
            throw new Exception("更新文件不是 PCL_Max 启动器。");
    }

    /// <summary>
    /// A managed assembly passes only if both its assembly name and its product name are in the
    /// accepted sets. A file that is not a managed assembly raises BadImageFormatException and is
    /// checked by ModernBundleIdentity instead. Other exceptions propagate.
    /// </summary>
    internal static bool IsLivingExecutable(string FileName)
    {
        try
        {
            string AssemblyName = System.Reflection.AssemblyName.GetAssemblyName(FileName).Name;
            return (AssemblyName == "PCL_Max" || AssemblyName == "LivingPCL" || AssemblyName == "Plain Craft Launcher 2") &&
                FileVersionInfo.GetVersionInfo(FileName).ProductName is "PCL_Max" or "LivingPCL" or
                    "PCL_Max 0.3.2Beta2";
        }
        catch (BadImageFormatException)
        {
            return ModernBundleIdentity.IsLivingExecutable(
                FileName, new[] { "PCL_Max", "PCL_Max 0.3.2Beta2" });
        }
    }

    /// <summary>
    /// Copies the staged file to a temporary name and checks the copy again. If the target existed
    /// it is swapped in with File.Replace, keeping a backup; otherwise the copy is moved into
    /// place. An existing target must itself be a launcher executable. On any later failure the
    /// backup is restored, or a newly created target is deleted, and the error is rethrown. The
    /// temporary file is always removed.
    /// </summary>
    internal static void ReplaceExecutable(
        string Staged, string Target, string ExpectedHash, bool Restart)
    {
        ValidateExecutable(Staged, ExpectedHash);
        string Temporary = Target + ".updating-" + Guid.NewGuid().ToString("N");
        string Backup = Target + ".update-backup-" + Guid.NewGuid().ToString("N");
        bool Replaced = false;
        bool TargetExisted = File.Exists(Target);
        if (TargetExisted && !IsLivingExecutable(Target))
            throw new Exception("更新目标不是 PCL_Max 启动器。");
        try
        {
            // The random GUID suffixes keep the temporary and backup names clear of files left by
            // earlier attempts.
            File.Copy(Staged, Temporary);
            ValidateExecutable(Temporary, ExpectedHash);
            if (TargetExisted)
                File.Replace(Temporary, Target, Backup, true);
            else
                File.Move(Temporary, Target);
            Replaced = true;
            if (Restart)
            {
                var Started = Process.Start(new ProcessStartInfo(Target)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(Target)
                });
                // A new process that exits within 3 seconds counts as a failed start. This
                // triggers the rollback below, which restores the previous executable.
                if (Started is null || Started.WaitForExit(3000))
                    throw new Exception("新版本启动失败。");
            }
            // The backup is deleted only after a successful restart, or when no restart was
            // requested.
            if (File.Exists(Backup))
                File.Delete(Backup);
            // Runs only after the new executable is in place; its own errors are logged and never
            // reach the rollback.
            RetirePreviousExecutables(Target);
        }
        catch
        {
            if (Replaced)
            {
                if (TargetExisted && File.Exists(Backup))
                {
                    File.Copy(Backup, Target, true);
                    File.Delete(Backup);
                }
                else if (!TargetExisted && File.Exists(Target))
                {
                    File.Delete(Target);
                }
            }
            throw;
        }
        finally
        {
            if (File.Exists(Temporary))
                File.Delete(Temporary);
        }
    }

    /// <summary>
    /// Deletes top-level ".exe" files beside the target whose names start with a known launcher
    /// prefix and that pass IsLivingExecutable. The target itself is skipped, even though its name
    /// matches the first prefix. Each failure, and the scan as a whole, is only logged.
    /// </summary>
    private static void RetirePreviousExecutables(string Target)
    {
        string[] Prefixes =
        {
            "PCL_Max", "PCL-Living-Fork-", "PCL Living Fork - ", "LivingPCL2-Re-", "LivingPCL",
            "Plain Craft Launcher Community Edition"
        };
        try
        {
            string Folder = Path.GetDirectoryName(Target);
            if (string.IsNullOrEmpty(Folder))
                return;
            foreach (string Candidate in Directory.GetFiles(Folder, "*.exe", SearchOption.TopDirectoryOnly))
            {
                if (string.Equals(Candidate, Target, StringComparison.OrdinalIgnoreCase))
                    continue;
                string Name = Path.GetFileNameWithoutExtension(Candidate);
                if (!Prefixes.Any(Prefix => Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) ||
                    !IsLivingExecutable(Candidate))
                {
                    continue;
                }
                try
                {
                    File.Delete(Candidate);
                    MeloongCore.Logger.Info("已清理旧版启动器文件：" + Path.GetFileName(Candidate));
                }
                catch (Exception Ex)
                {
                    MeloongCore.Logger.Warn("旧版启动器文件未能删除：" + Path.GetFileName(Candidate) + "（" + Ex.Message + "）");
                }
            }
        }
        catch (Exception Ex)
        {
            MeloongCore.Logger.Warn("旧版启动器清理未完成：" + Ex.Message);
        }
    }

    /// <summary>
    /// Returns false when the first argument is not the update flag. Otherwise it never returns
    /// normally: it validates the arguments, replaces the target and calls Environment.Exit(0). The
    /// updater must be running from a folder named "Updates" inside a folder named "PCL", and the
    /// target must be a bare ".exe" name.
    /// </summary>
    internal static bool HandleUpdateCommand(string[] Arguments)
    {
        if (Arguments.Length == 0 || Arguments[0] != "--livingpcl-update")
            return false;
        try
        {
            if (Arguments.Length != 4)
                throw new Exception("更新参数不完整。");
            if (!int.TryParse(Arguments[1], out int ProcessId) || ProcessId <= 0)
                throw new Exception("更新进程号无效。");
            string Updater = Environment.ProcessPath;
            if (string.IsNullOrEmpty(Updater))
                throw new Exception("无法确定更新程序的位置。");
            string UpdateFolder = Path.GetDirectoryName(Updater);
            string DataFolder = Path.GetDirectoryName(UpdateFolder);
            if (!Path.GetFileName(UpdateFolder).Equals("Updates", StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(DataFolder).Equals("PCL", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("更新程序位置无效。");
            }
            string TargetName = Arguments[2];
            if ((Path.GetFileName(TargetName) ?? "") != (TargetName ?? "") ||
                !TargetName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("更新目标无效。");
            }
            // The target goes in the parent of the "PCL" folder; this matches the base-folder path
            // that DownloadAndUpdate computes.
            string Target = Path.Combine(Path.GetDirectoryName(DataFolder), TargetName);
            // The updater first checks its own file against the hash passed on the command line.
            ValidateExecutable(Updater, Arguments[3]);
            Process Original = null;
            try
            {
                // GetProcessById throws ArgumentException when the process is no longer running;
                // that is taken to mean the original launcher has already exited.
                Original = Process.GetProcessById(ProcessId);
            }
            catch (ArgumentException)
            {
            }
            if (Original is not null)
            {
                string OriginalPath = Original.MainModule?.FileName;
                if (string.IsNullOrEmpty(OriginalPath))
                    throw new Exception("无法确定原启动器的位置。");
                // The original process must be in the target's folder and must be either the
                // target itself or another launcher executable. It then has 20 seconds to exit.
                if (!string.Equals(Path.GetDirectoryName(OriginalPath), Path.GetDirectoryName(Target),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("更新进程与目标不在同一目录。");
                }
                if (!string.Equals(OriginalPath, Target, StringComparison.OrdinalIgnoreCase) &&
                    !IsLivingExecutable(OriginalPath))
                {
                    throw new Exception("更新进程与目标不一致。");
                }
                if (!Original.WaitForExit(20000))
                    throw new Exception("原启动器尚未退出。");
            }
            ReplaceExecutable(Updater, Target, Arguments[3], true);
        }
        catch (Exception Ex)
        {
            // Any failure offers to open the release page; Yes starts it through the shell.
            if (System.Windows.MessageBox.Show(
                "自动更新未完成，请从发布页手动更新。\r\n" + Ex.Message,
                "PCL_Max 更新失败", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(ReleasePage) { UseShellExecute = true });
            }
        }
        // The updater process exits here whether or not the replacement succeeded.
        Environment.Exit(0);
        return true;
    }

}
