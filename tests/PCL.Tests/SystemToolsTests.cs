/*
 * Tests the system toolbox: the junk cleaner on a temporary game folder, memory optimisation
 * arithmetic and native command order through injected delegates, daily luck, a custom download
 * from a loopback server, and system-page settings. Tools builds the toolbox runtime with
 * callbacks that record hints and messages and that run "threads" inline. Results can therefore be
 * asserted right after each call, except for the download's own loaders.
 */
using MeloongCore;
using PCLCS;
using Xunit;
using static PCL.ModLoader;
using static PCL.ModNet;

namespace PCL.Tests;

/// <summary>In the Java collection: the Java tests swap ModNet's transport, which the custom download uses.</summary>
[Collection("Java")]
public class SystemToolsTests
{
    /// <summary>
    /// Writes a zero-filled file of Size bytes, creating parent folders, and returns its full path.
    /// Junk is written at 10 bytes and kept files at 3, so freed bytes count only junk.
    /// </summary>
    static string Make(string Root, string Relative, int Size)
    {
        var Path = System.IO.Path.Combine(Root, Relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllBytes(Path, new byte[Size]);
        return Path;
    }

    [Fact]
    public void CleanerRemovesJunkOfGameAndVersionFoldersAndStopsWhenAsked()
    {
        var Root = Directory.CreateTempSubdirectory().FullName;
        string[] Junk = ["logs/latest.log", "logs/2026-01-01-1.log.gz", "crash-reports/crash.txt", "hs_err_pid42.log",
            "versions/1.20/logs/latest.log", "versions/1.20/1.20-natives/lwjgl.dll"];
        string[] Kept = ["options.txt", "saves/w/level.dat", "versions/1.20/1.20.jar", "versions/1.20/1.20.json"];
        foreach (var File in Junk) Make(Root, File, 10);
        foreach (var File in Kept) Make(Root, File, 3);
        int Asked = 0;
        // The stop callback answers false twice and true on its third call, so the cleaner reports
        // that it stopped after two deletions.
        var Stopped = GameGarbageCleaner.Clean([Root], () => ++Asked > 2);
        Assert.True(Stopped.Stopped);
        Assert.Equal(2, Stopped.DeletedFiles);
        // A folder that does not exist adds no failure. The four remaining junk files go, freeing
        // 4 × 10 = 40 bytes.
        var Result = GameGarbageCleaner.Clean([Root, Path.Combine(Root, "missing")]);
        Assert.False(Result.Stopped);
        Assert.Equal((Junk.Length - 2, (Junk.Length - 2) * 10L, 0), (Result.DeletedFiles, Result.FreedBytes, Result.FailedFiles));
        Assert.All(Junk, File => Assert.False(System.IO.File.Exists(Path.Combine(Root, File))));
        Assert.All(Kept, File => Assert.True(System.IO.File.Exists(Path.Combine(Root, File))));
    }

    [Theory]
    [InlineData(true, 0, 512L << 20)]
    [InlineData(false, 300, 300L << 20)]
    [InlineData(false, MemoryOptimizationOperation.FailedExitCode, -1L)]
    public void MemoryOperationMeasuresInProcessOrTakesTheHelpersMegabytes(bool Elevated, int ExitCode, long Freed)
    {
        long Available = 1L << 30;
        // Available starts at 1 GiB and the optimise action adds 512 MiB. Elevated runs measure
        // the difference in process (512 MiB). Otherwise the helper's exit code is taken as
        // megabytes, so 300 gives 300 << 20, and the failure code throws.
        long Run() => MemoryOptimizationOperation.Execute(Elevated, () => Available, () => Available += 512L << 20, () => ExitCode);
        if (Freed < 0) Assert.Throws<InvalidOperationException>(() => Run());
        else Assert.Equal(Freed, Run());
        // Less memory afterwards counts as nothing freed.
        Assert.Equal(0, MemoryOptimizationOperation.Execute(true, () => Available -= 100, () => { }, null));
    }

    [Fact]
    public void MemoryCommandsRunInOneScopeAndAFailedStatusStops()
    {
        int Disposed = 0;
        var Applied = new List<int>();
        Func<IDisposable> Acquire = () => new Scope(() => Disposed++);
        // All commands run in order 2 to 5 inside a single acquired scope.
        NativeMemoryOptimizer.ExecuteCommands(Acquire, Command => { Applied.Add(Command); return 0; });
        Assert.Equal([2, 3, 4, 5], Applied);
        Applied.Clear();
        // A non-zero status on command 3 stops the sequence and throws, so commands 4 and 5 never
        // run.
        Assert.Throws<InvalidOperationException>(() => NativeMemoryOptimizer.ExecuteCommands(Acquire, Command => { Applied.Add(Command); return Command == 3 ? unchecked((int)0xC0000061) : 0; }));
        Assert.Equal([2, 3], Applied);
        // One disposal per run, including the failed one, so the scope is released even when a
        // command fails.
        Assert.Equal(2, Disposed);
    }

    /// <summary>
    /// Runs the given action on Dispose, so the test can count scope releases.
    /// </summary>
    sealed class Scope(Action OnDispose) : IDisposable { public void Dispose() => OnDispose(); }

    [Fact]
    public void ToolboxMemoryOptimizeReportsTheNativeFailureOrTheHelpersResult()
    {
        // Elevated: the real optimiser runs; without its Windows calls (or the privilege) the helper code is the failure code.
        Assert.Equal(MemoryOptimizationOperation.FailedExitCode, MemoryOptimizationOperation.ExecuteHelper(() => 1L << 30, NativeMemoryOptimizer.Run));
        var Hints = new List<(string Text, bool Error)>();
        // Elevated with the real native optimiser: exactly one hint is shown, and it is an error.
        Tools(Hints).MemoryOptimize(true);
        Assert.True(Hints.Single().Error, Hints.Single().Text);
        string? Argument = null;
        // Without admin rights the helper is run through RunElevated with the helper argument. Its
        // 300 is reported as "300 MB" in a hint that is not an error.
        Tools(Hints, Admin: false, Elevated: Arg => { Argument = Arg; return 300; }).MemoryOptimize(true);
        Assert.Equal((LegacyMemoryOptimizationOperation.HelperArgument, false), (Argument, Hints[1].Error));
        Assert.Contains("300 MB", Hints[1].Text);
    }

    [Fact]
    public void DailyLuckIsStableForOneIdentityAndRefusedAfterAClockChange()
    {
        var Messages = new List<string>();
        var Hints = new List<(string, bool)>();
        // The same identity gives the same message twice; RandomOne always picks the first
        // candidate, so the wording does not vary.
        Tools(Hints, Messages, Identity: "machine-a").Jrrp();
        Tools(Hints, Messages, Identity: "machine-a").Jrrp();
        Assert.Equal(Messages[0], Messages[1]);
        Assert.Matches(@"人品值是：\d+！", Messages[0]);
        // After a clock change no message is added, and a single error hint is shown instead.
        Tools(Hints, Messages, TimeChanged: true).Jrrp();
        Assert.Equal(2, Messages.Count);
        Assert.True(Hints.Single().Item2);
    }

    [Theory]
    [InlineData(200, "new file")]
    [InlineData(404, "old file")]
    public void CustomDownloadReplacesTheTargetOrKeepsTheOldFile(int Status, string Expected)
    {
        var Folder = Directory.CreateTempSubdirectory().FullName;
        var Target = Path.Combine(Folder, "pack.zip");
        File.WriteAllText(Target, "old file");
        // Every request gets the theory's status code with the body "new file".
        using var Server = new Loopback(Context =>
        {
            Context.Response.StatusCode = Status;
            Context.Response.OutputStream.Write("new file"u8);
        });
        var Hints = new List<(string Text, bool Error)>();
        // The save dialog returns Target. Work runs inline, but the download may still finish
        // later, so the test polls for up to 500 × 20 ms = 10 s for a hint.
        Tools(Hints, SaveTo: Target).StartCustomDownload(Server.Root + "files/pack.zip", "");
        for (int I = 0; I < 500 && Hints.Count == 0; I++) Thread.Sleep(20);
        Assert.Equal(Status != 200, Hints.Single().Error);
        Assert.Equal(Expected, File.ReadAllText(Target));
        // Only pack.zip is left in the folder, with no partial or temporary file beside it.
        Assert.Equal(["pack.zip"], Directory.GetFiles(Folder).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("SliderDownloadThread", 99, "ToolDownloadThread", "99")]
    [InlineData("CheckDebugSkipCopy", true, "SystemDebugSkipCopy", "True")]
    [InlineData("TextSystemCache", "/tmp/cache", "SystemSystemCache", "/tmp/cache")]
    public void SystemPageControlsSaveUnderTheirKeysAndResetToDefaults(string Control, object Value, string Key, string Saved)
    {
        // Writes by control name; the value is read back as a string under the setting key.
        SettingService.Write(Control, Value, null);
        Assert.Equal(Saved, Settings.Get<string>(Key));
        Settings.Reset(Key);
        // Reset restores the default: 63 for the download thread count, empty text for the others.
        Assert.Equal(Key == "ToolDownloadThread" ? "63" : "", Settings.Get<string>(Key));
        // A retention count that is not a number is not saved.
        var Retention = Settings.Get<int>("LaunchWorldBackupRetention");
        // "many" is not an integer, so the stored retention stays unchanged.
        SettingService.Write("TextWorldBackupRetention", "many", null);
        Assert.Equal(Retention, Settings.Get<int>("LaunchWorldBackupRetention"));
    }

    /// <summary>The toolbox runtime with the program's loaders and session; dialogs, threads and the taskbar stand in.</summary>
    static LegacyToolboxPageRuntime<NetFile, LoaderDownload, LoaderTask<int, int>, LoaderCombo<int>> Tools(List<(string, bool)> Hints,
        List<string>? Messages = null, string Identity = "", bool TimeChanged = false, bool Admin = true, Func<string, int>? Elevated = null,
        string? SaveTo = null) => new(new()
    {
        Common = new LegacyPageCommon { Hint = (Text, Error) => { lock (Hints) Hints.Add((Text, Error)); }, Message = (Text, _) => Messages!.Add(Text) },
        LuckIdentify = () => Identity, LuckTimeChanged = () => TimeChanged, RandomOne = Values => Values[0],
        HasAdminRole = () => Admin, AvailableMemory = () => 1L << 30, OptimizeNative = NativeMemoryOptimizer.Run, RunElevated = Elevated!,
        AcquireMemory = () => true, ReleaseMemory = () => { }, NewThread = (Work, _) => Work(),
        SaveFile = (_, _) => SaveTo!, CreateSession = (Folder, Name) => ToolboxDownloadSession.Create(Folder, Name),
        NewFile = (Url, Path, Min, Browser) => new NetFile([Url], Path, new FileChecker { MinSize = Min }, Browser),
        SetCredentialHeaders = (File, Allow) => File.AllowCredentialHeaders = Allow, SetMergeFinished = (File, Done) => File.CanceledMergeFinished = Done,
        NewDownload = (Name, Files) => new LoaderDownload(Name, Files), NewSave = (Name, Work) => new LoaderTask<int, int>(Name, Task => Work(Task)),
        SaveCanceled = Task => Task.IsCanceled, SaveWeight = (Task, Weight) => Task.ProgressWeight = Weight,
        NewCombo = (Name, Download, Save) => new LoaderCombo<int>(Name, [Download, Save]), ComboState = Loader => (int)Loader.State,
        ComboName = Loader => Loader.Name, ComboError = Loader => Loader.Error!,
        SetStateCallback = (Loader, Changed) => Loader.OnStateChanged = Any => Changed((LoaderCombo<int>)Any),
        StartCombo = Loader => Loader.Start(), AddTaskbar = _ => { }
    });
}
