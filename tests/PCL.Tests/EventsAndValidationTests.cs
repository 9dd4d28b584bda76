/*
 * Tests the input validators, CustomEventController and LegacyCrashAnalyzer. The controllers are
 * built from delegates that append to Log instead of touching the UI, the registry, processes or
 * the clipboard, so each test checks the order of the Log entries. Dir is one temp folder shared
 * by every test in the class. P builds paths under it, and W writes a file after creating its
 * parent folders.
 */
using System.IO.Compression;
using PCLCS;
using Xunit;

namespace PCL.Tests;

// CustomEvent's enums need WPF; events map by name.
internal enum E { 打开文件, 执行命令, 复制文本, 切换页面, 修改变量, 写入变量 }
/// <summary>
/// Page and subpage types given to CustomEventController as type arguments; InstanceSetup is the
/// page the switch event resolves to.
/// </summary>
internal enum Pg { Launch, InstanceSetup }
internal enum Sub { Default }

public class EventsAndValidationTests
{
    /// <summary>
    /// Static, so Rules, which runs for MemberData before any test instance exists, and the tests
    /// use the same folder.
    /// </summary>
    private static readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test starts with an empty Log.
    /// </summary>
    private readonly List<string> Log = [];
    private static string P(params string[] S) => Path.Combine([Dir, .. S]);
    private static void W(string File, string Text) { Directory.CreateDirectory(Path.GetDirectoryName(File)!); System.IO.File.WriteAllText(File, Text); }

    /// <summary>
    /// Each row gives a rule, an input that must pass, an input that must fail, and a piece of the
    /// expected message.
    /// </summary>
    public static TheoryData<Validate, string, string, string> Rules()
    {
        // Creates the Saves folder and old.txt first, so the folder and file name rules find
        // existing entries to clash with.
        W(P("Saves", "x"), ""); W(P("old.txt"), "");
        // Some rows rely on case and on context: "saves" clashes with the existing Saves folder.
        // ValidateFileName accepts its own name old.txt but rejects the folder name Saves.
        // ValidateExceptSame with IgnoreCase rejects "con" as a whole name but allows "CONX".
        // ValidateFolderPath(false) allows '!', while the default form rejects it and accepts a
        // UNC path.
        return new()
        {
        { new ValidateNullable(), "", null!, "不能为空" }, { new ValidateNullOrWhiteSpace(), "a", "  ", "不能为空" },
        { new ValidateHttp(), "https://a.b", "ftp://a.b", "http://" }, { new ValidateFunc(S => S == "x" ? "不能是 x" : null), "y", "x", "不能是 x" },
        { new ValidateRegex(@"^\d+$"), "12", "1a", "正则检查失败" }, { new ValidateInteger(1, 10), "10", "11", "不可高于 10" },
        { new ValidateLength(2, 3), "abc", "a", "至少为 2" }, { new ValidateExcept("\\/"), "ab", "a/b", "不能包含 /" },
        { new ValidateExceptSame(["CON"], IgnoreCase: true), "CONX", "con", "不能为 CON" }, { new ValidateSame("yes"), "yes", "Yes", "有误" },
        { new ValidateFolderName(Dir), "New", "saves", "重名" },
        { new ValidateFileName("old.txt") { ParentFolder = Dir }, "old.txt", "Saves", "重名" },
        { new ValidateFileName(null), "a", "lpt1.a", "不能为" },
        { new ValidateFolderPath(false), @"C:\Games\MC!\", @"Games\MC", "完整" }, { new ValidateFolderPath(), @"\\srv\share\mc", @"D:\a\b!", "不能包含 !" },
        };
    }

    [Theory, MemberData(nameof(Rules))]
    public void RulePassesGoodAndNamesFault(Validate Rule, string Good, string Bad, string Fault)
    {
        // A passing value yields an empty string, not null.
        Assert.Equal("", Rule.Validate(Good));
        Assert.Contains(Fault, Rule.Validate(Bad));
    }

    [Fact]
    public void ModValidateReturnsFirstFault()
    {
        Validate[] List = [new ValidateNullOrEmpty(), new ValidateLength(3), new ValidateExcept("!")];
        // Rules run in list order and the first message is returned: "" fails the emptiness rule
        // before length is checked.
        Assert.Equal("输入内容不能为空！", ModValidate.Validate("", List));
        // "!" passes the emptiness rule and then fails the length rule before the '!' exclusion is
        // reached.
        Assert.Equal("长度至少为 3 个字符！", ModValidate.Validate("!", List));
    }

    /// <summary>
    /// Answer is what every message box returns, and Answer 3 also makes the selected instance the
    /// locked one. Warned is what HintCustomCommand reports.
    /// </summary>
    private CustomEventController<E, Pg, Sub, string, int> Events(int Answer = 1, bool Warned = false) => new(new()
    {
        RunInThread = W => W(), RunInUi = W => W(), Info = _ => { }, Clipboard = T => Log.Add("copy " + T),
        Message = (_, _, _, _, _) => { Log.Add("ask"); return Answer; }, HintCustomCommand = () => Warned,
        RememberCustomCommand = () => Log.Add("ok"), StartProcess = (F, A) => Log.Add($"run {F} {A}"),
        ErrorAlert = (_, T) => Log.Add(T), Hint = (T, _) => Log.Add(T), BaseFolder = () => P("base"), CacheFolder = () => P("cache"),
        FileExists = File.Exists, RegistryFolder = () => "PCLDebug",
        WriteRegistry = (F, K, V) => Log.Add($"reg {F} {K} {V}"), SelectedInstance = () => Answer == 3 ? "locked" : "inst",
        Locked = I => I == "locked", SetEditedInstance = I => Log.Add("edit " + I), InstanceSetup = Pg.InstanceSetup,
        ChangePage = (P, S) => Log.Add($"page {P} {S}"),
    });

    [Fact]
    public void VariableIsSetAndReadBack()
    {
        var C = Events();
        // Setting a variable writes nothing to the log. Writing one also goes to the registry and
        // can still be read back, and an unknown ${none} expands to nothing.
        C.Raise(E.修改变量, "name|Steve"); C.Raise(E.写入变量, "kept|1"); C.Raise(E.复制文本, "Hi ${name} ${kept}${none}");
        // The lowercase page name still matches Pg.InstanceSetup. The selected instance is marked
        // as edited, then the page changes with the Default subpage.
        C.Raise(E.切换页面, "instancesetup");
        // With the selected instance locked, the switch only shows the busy hint.
        Events(3).Raise(E.切换页面, "InstanceSetup");
        Assert.Equal(["reg PCLDebug kept 1", "copy Hi Steve 1", "edit inst", "page InstanceSetup Default",
            "该实例正在被其他操作占用，请稍后再试！"], Log);
    }

    [Fact]
    public void RelativeAddressIsResolved()
    {
        var C = Events();
        // A relative path with a backslash resolves to candidates under the base folder first,
        // then under the cache folder.
        Assert.Equal([P("base", "p", "a.json"), P("cache", "p", "a.json")], C.GetAbsoluteUrls(@"p\a.json", E.打开文件));
        // Only the cache folder holds tool.txt, so that file is started, with the text after '|'
        // as its arguments.
        W(P("cache", "tool.txt"), ""); C.Raise(E.打开文件, "tool.txt|-x");
        Assert.Equal([$"run {P("cache", "tool.txt")} -x"], Log);
    }

    /// <summary>
    /// Answer 2 declines, so only the question is logged. Answer 1 confirms, records it and runs.
    /// Once Warned, the command runs without asking.
    /// </summary>
    [Theory, InlineData(2, false, "ask"), InlineData(1, false, "ask,ok,run cmd /c"), InlineData(2, true, "run cmd /c")]
    public void CommandIsConfirmedFirst(int Answer, bool Warned, string Expected)
    {
        Events(Answer, Warned).Raise(E.执行命令, "cmd|/c");
        Assert.Equal(Expected.Split(','), Log);
    }

    /// <summary>
    /// Button is what the message box returns; with 2 the Export callback runs before returning.
    /// FilterUserName replaces Steve with '*', and HasBaseline always answers true.
    /// </summary>
    private LegacyCrashAnalyzer<string, string> Crash(string? Target, int Button) => new(new()
    {
        RequestTaskTempFolder = () => Directory.CreateTempSubdirectory().FullName, FilterAccessToken = T => T,
        FilterUserName = T => T.Replace("Steve", "*"), RunInUi = W => W(), ShowWindowToTop = () => { }, FeedbackInfo = () => "",
        LauncherIssuesUrl = () => "issues", BuildRecentChanges = I => "report", HasBaseline = R => true,
        AppendRecentAnalysis = (T, R) => T + "+changes", OpenRestorePoint = (I, R) => Log.Add($"restore {I} {R}"),
        StartProcess = Log.Add, SaveReportPath = (_, _) => P("r.zip"), ExportedHint = Log.Add, OpenExplorer = Log.Add,
        MessageBox = (T, _, _, _, B3, Export) => { Log.AddRange([T, B3]); if (Button == 2) Export!(); return Button; },
    }, Target);

    [Fact]
    public void CrashCausesFoundAndExported()
    {
        // The log line names a missing dependency, and the crash report below holds an
        // out-of-memory error and the user name.
        W(P("game", "logs", "latest.log"), "Mod 'Cool' (c) 1 requires any version of fabric-api, which is missing!");
        W(P("game", "crash-reports", "crash-1.txt"), "Steve\njava.lang.OutOfMemoryError");
        // The collection covers the game folder's logs and crash reports, plus the one output line
        // "out".
        W(P("launcher.log"), ""); var C = Crash(null, 2); C.Collect(P("game"), ["out"]);
        Assert.True(C.Prepare()); C.Analyze(); C.Output(false, [P("launcher.log")]);
        // Log[0] is the message text: memory is named first, then the missing dependency of Cool.
        Assert.Matches("内存不足.*\n - Mod Cool 缺少前置 Mod：fabric-api", Log[0]);
        // Button 2 exported the report to the path given by SaveReportPath, and that path is
        // logged last.
        Assert.Equal(P("r.zip"), Log[^1]);
        using var Zip = ZipFile.OpenRead(P("r.zip"));
        // The archive holds the collected files, the launcher log, the analysis, the launcher info
        // and the game output.
        Assert.Equal(["crash-1.txt", "latest.log", "launcher.log", "分析结果.txt", "启动器信息.txt", "游戏输出.log"], Zip.Entries.Select(X => X.Name).Order());
        // The user name in the exported crash report has been filtered to '*'.
        Assert.StartsWith("*\n", new StreamReader(Zip.GetEntry("crash-1.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public void CrashThirdButton()
    {
        // Nothing is found in a missing folder, so Prepare fails until a file is imported.
        var Empty = Crash(null, 3); Empty.Collect(P("missing"), null); Assert.False(Empty.Prepare()); W(P("odd.log"), "odd");
        foreach (var C in new[] { Empty, Crash("inst", 3) })
        {
            C.Import(P("odd.log"));
            Assert.True(C.Prepare()); C.Analyze(); C.Output(true, null);
        }
        // Without a target instance, entries 1 and 2 are the third button's label and the issues
        // address it opened.
        Assert.Equal(["反馈问题", "issues"], Log[1..3]);
        // With a target, the third button opens a restore point, passing the instance and the
        // BuildRecentChanges result.
        Assert.Equal(["打开还原点", "restore inst report"], Log[4..]);
    }
}
