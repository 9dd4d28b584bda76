/*
 * Tests the keybinding reader and the personal game settings profile, which copies chosen
 * options.txt entries between instances, plus the quick play world history. Every test that
 * touches shared data first calls UseOwnData, which points LocalGameData.TestRoot at a fresh
 * temporary folder and turns on the sync settings. Dispose puts the previous root back. Instance
 * builds each instance on disk: a version json, an options.txt, and the separate-folder setting so
 * that PathIndie holds the options file. Most assertions compare the exact options.txt text or the
 * profile's values after an import, a merge or a game session.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;
using static PCL.Tests.TestFiles;
using static PCL.ModMinecraft;

namespace PCL.Tests;

// For classes that set LocalGameData.TestRoot; it runs alone.
[CollectionDefinition("LocalGameData", DisableParallelization = true)]
public class LocalGameDataCollection;

/// <summary>
/// Joining this collection runs the class one test at a time alongside the other LocalGameData
/// users, because TestRoot and Settings are static.
/// </summary>
[Collection("LocalGameData")]
public class KeybindingsAndOptionsTests : IDisposable
{
    /// <summary>
    /// xunit builds a new instance for each test, so this captures the root in force before that
    /// test, and Dispose restores it.
    /// </summary>
    private readonly string OldRoot = LocalGameData.TestRoot;

    public void Dispose() => LocalGameData.TestRoot = OldRoot;

    /// <summary>
    /// Writes versions/&lt;id&gt;/&lt;id&gt;.json as {"id":...} with extraJson placed before the
    /// closing brace, so extraJson must begin with a comma. The options text is written verbatim,
    /// line endings included.
    /// </summary>
    private static McInstance Instance(string root, string id, string options, string extraJson = "")
    {
        var folder = Path.Combine(root, "versions", id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, id + ".json"), "{\"id\":\"" + id + "\"" + extraJson + "}");
        File.WriteAllText(Path.Combine(folder, "options.txt"), options);
        var instance = new McInstance(folder);
        // Turns on the separate-folder setting, so PathIndie resolves to this version folder,
        // where the options file was just written.
        Settings.Set("VersionArgumentIndieV2", true, instance);
        return instance;
    }

    /// <summary>
    /// The stored profile keeps option entries under "values", keyed by the raw options.txt key
    /// such as key_key.jump.
    /// </summary>
    private static JObject Profile() => (JObject)PersonalGameSettings.Management.Profile()["values"];

    private static void UseOwnData()
    {
        LocalGameData.TestRoot = Temp();
        // Turns on syncing, the keys, mouse, view and audio categories, and the recent-world
        // history that the assertions depend on.
        foreach (var key in new[] { "LaunchPersonalOptionsSync", "LaunchPersonalOptionsKeys", "LaunchPersonalOptionsMouse", "LaunchPersonalOptionsView", "LaunchPersonalOptionsAudio", "LaunchRecentWorlds" })
            Settings.Set(key, true);
        // mouseSensitivity is excluded, so it is never imported or captured even though the mouse
        // category is on.
        PersonalGameSettings.SetExcluded(["mouseSensitivity"]);
    }

    [Fact]
    public void ReadsBindingsWithModTitlesAndSavesARebinding()
    {
        var game = Temp();
        // Mixes a vanilla key, two keys whose titles come from mod jars, and key.odd, which no jar
        // names, so its title falls back to the raw key.
        File.WriteAllText(Path.Combine(game, "options.txt"), "version:3465\nkey_key.jump:key.keyboard.space\nkey_key.jei.show:key.keyboard.r\nkey_key.map.open:key.keyboard.m\nkey_key.odd:key.keyboard.o\n");
        Directory.CreateDirectory(Path.Combine(game, "mods"));
        // jei.jar ships English and Chinese language files, and the assertion expects the zh_cn
        // title, so that file wins when both exist.
        Zip(Path.Combine(game, "mods", "jei.jar"), ("assets/jei/lang/en_us.json", "{\"key.jei.show\":\"Show\"}"), ("assets/jei/lang/zh_cn.json", "{\"key.jei.show\":\"显示配方\"}"));
        // The English title holds an escaped newline, which the reader turns into a space, giving
        // "Open Map".
        Zip(Path.Combine(game, "mods", "map.jar"), ("assets/map/lang/en_us.json", "{\"key.map.open\":\"Open\\nMap\"}"));
        // A .jar that is not a zip must be skipped without failing the whole read.
        File.WriteAllText(Path.Combine(game, "mods", "broken.jar"), "not a zip");

        var bindings = InstanceKeybindings.ReadBindings(game, CancellationToken.None).ToDictionary(item => item.Key);

        // A vanilla key gets a built-in title, a category and a Default value. Here the current
        // value equals the default, space.
        Assert.Equal(("跳跃", "移动", "key.keyboard.space", "key.keyboard.space"), (bindings["key_key.jump"].Title, bindings["key_key.jump"].Category, bindings["key_key.jump"].Value, bindings["key_key.jump"].Default));
        // ModName comes from the assets/<namespace> folder inside the jar, and FileName comes from
        // the jar's file name.
        Assert.Equal(("显示配方", "jei", "jei.jar"), (bindings["key_key.jei.show"].Title, bindings["key_key.jei.show"].ModName, bindings["key_key.jei.show"].FileName));
        Assert.Equal(("Open Map", "key.odd"), (bindings["key_key.map.open"].Title, bindings["key_key.odd"].Title));

        // Save takes the expected current value before the new one. It replaces only that line's
        // value and leaves the other lines and the trailing newline as they were.
        InstanceKeybindings.Save(game, "key_key.jump", "key.keyboard.space", "key.keyboard.g");
        Assert.Equal("version:3465\nkey_key.jump:key.keyboard.g\nkey_key.jei.show:key.keyboard.r\nkey_key.map.open:key.keyboard.m\nkey_key.odd:key.keyboard.o\n", File.ReadAllText(Path.Combine(game, "options.txt")));
        // The file now holds g, not the stated space, so this stale save is refused with
        // IOException instead of overwriting the change.
        Assert.Throws<IOException>(() => InstanceKeybindings.Save(game, "key_key.jump", "key.keyboard.space", "key.keyboard.h"));
    }

    [Fact]
    public void ImportsChosenKeysAndAppliesOnlyThemToAnotherInstance()
    {
        UseOwnData();
        var root = Temp();
        // The source holds a jump key, fov 0.25, the excluded mouseSensitivity, a music volume and
        // renderClouds.
        var source = Instance(root, "1.20.1", "key_key.jump:key.keyboard.g\nfov:0.25\nmouseSensitivity:0.8\nsoundCategory_music:0.3\nrenderClouds:true\n");
        var target = Instance(root, "1.20.4", "key_key.jump:key.keyboard.space\r\nmouseSensitivity:0.5\r\nrenderClouds:false\r\n");

        PersonalGameSettings.ImportFrom(source);
        // Only jump, fov and music are kept. fov is stored in degrees, so the options value 0.25
        // becomes "80". mouseSensitivity is left out as excluded, and renderClouds is not taken.
        Assert.Equal(new JObject { ["key_key.jump"] = "key.keyboard.g", ["fov"] = "80", ["soundCategory_music"] = "0.3" }, Profile(), JToken.EqualityComparer);

        var preview = PersonalGameSettings.Preview(target);
        // Three entries are applied. The jump line is rewritten in place. fov, converted back to
        // 0.25, and music are missing from the target, so they are appended with the target's CRLF
        // endings.
        Assert.Equal(3, PersonalGameSettings.ApplyNow(target, preview));
        Assert.Equal("key_key.jump:key.keyboard.g\r\nmouseSensitivity:0.5\r\nrenderClouds:false\r\nfov:0.25\r\nsoundCategory_music:0.3\r\n", File.ReadAllText(Path.Combine(target.PathIndie, "options.txt")));
        // The preview describes the file as it was before this apply, so reusing it is refused
        // with IOException.
        Assert.Throws<IOException>(() => PersonalGameSettings.ApplyNow(target, preview));
    }

    [Fact]
    public void ALaunchSessionMergesBeforeAndCapturesAfterTheGame()
    {
        UseOwnData();
        var root = Temp();
        // A 1.12.2 instance stores legacy numeric codes. Import turns 57 into key.keyboard.space
        // and -100 into key.mouse.left.
        var legacy = Instance(root, "1.12.2", "key_key.jump:57\nkey_key.attack:-100\n");
        PersonalGameSettings.ImportFrom(legacy);
        Assert.Equal("key.keyboard.space", (string)Profile()["key_key.jump"]);
        var instance = Instance(root, "1.20.1", "key_key.jump:key.keyboard.j\n");
        var options = Path.Combine(instance.PathIndie, "options.txt");

        var session = PersonalGameSettings.Prepare(instance);
        // Prepare replaces the instance's own j with the profile's space and appends the profile's
        // attack key in modern form.
        Assert.Equal("key_key.jump:key.keyboard.space\nkey_key.attack:key.mouse.left\n", File.ReadAllText(options));
        // Plays the game's edits: jump changes to k and mouseSensitivity is added.
        File.WriteAllText(options, "key_key.jump:key.keyboard.k\nkey_key.attack:key.mouse.left\nmouseSensitivity:0.1\n");
        PersonalGameSettings.Finish(session);
        Assert.Equal("key.keyboard.k", (string)Profile()["key_key.jump"]);
        // The jump change is captured, but the excluded mouseSensitivity is not.
        Assert.Null(Profile()["mouseSensitivity"]);

        // A session whose game has exited is finished by the recovery at start.
        session = PersonalGameSettings.Prepare(instance);
        // A real short-lived process stands for the game: two pings on Windows, a short sleep
        // elsewhere. It gives Track a process that exits on its own.
        using (var game = OperatingSystem.IsWindows() ? Process.Start("ping", "-n 2 127.0.0.1") : Process.Start("sleep", "0.3"))
        {
            PersonalGameSettings.Track(session, game);
            game.WaitForExit();
        }
        // The edit lands after the exit and before recovery, and recovery still captures it, so
        // recovery reads options.txt when it runs.
        File.WriteAllText(options, "key_key.jump:key.keyboard.v\n");
        PersonalGameSettings.RecoverExitedSessions();
        Assert.Equal("key.keyboard.v", (string)Profile()["key_key.jump"]);

        // The profile changed elsewhere while the game ran: nothing is overwritten and sync pauses.
        session = PersonalGameSettings.Prepare(instance);
        // The profile is edited directly while the session is open, so at Finish it no longer
        // matches what Prepare wrote.
        PersonalGameSettings.CaptureEditedBinding(instance, "key_key.jump", "key.keyboard.z");
        File.WriteAllText(options, "key_key.jump:key.keyboard.x\n");
        PersonalGameSettings.Finish(session);
        Assert.Equal("key.keyboard.z", (string)Profile()["key_key.jump"]);
        // The instance's sync setting is set to 1, and from then on Prepare returns null for it.
        Assert.Equal(1, Settings.Get<int>("VersionPersonalOptionsSync", instance));
        Assert.Null(PersonalGameSettings.Prepare(instance));
    }

    [Theory]
    [InlineData("key.keyboard.space", "57")]
    [InlineData("key.keyboard.a", "30")]
    [InlineData("key.keyboard.f12", "88")]
    [InlineData("key.keyboard.keypad.7", "71")]
    [InlineData("key.mouse.left", "-100")]
    [InlineData("key.mouse.middle", "-98")]
    [InlineData("key.keyboard.unknown", "0")]
    public void BindingsConvertBetweenNamesAndLegacyCodes(string modern, string legacy)
    {
        // false converts names to legacy codes and true converts them back. An unknown name gives
        // 0, and 0 gives key.keyboard.unknown, so every row round-trips.
        Assert.Equal(legacy, PersonalGameSettings.BindingForVersion(modern, false));
        Assert.Equal(modern, PersonalGameSettings.BindingForVersion(legacy, true));
    }

    [Theory]
    [InlineData(80, true, "fov:0.25\n")]
    [InlineData(30, true, "fov:-1\n")]
    [InlineData(0.5, false, "fov:0.5\n")]
    public void FovIsKeptInDegreesAndWrittenAsTheOptionsValue(double fov, bool degrees, string merged)
    {
        UseOwnData();
        // The last argument says whether the profile's fov is in degrees. With true, 80 is written
        // as 0.25 and 30 as -1. With false, 0.5 is written unchanged. The existing fov line is
        // replaced, not duplicated.
        Assert.Equal(merged, PersonalGameSettings.MergeText("fov:0.0\n", new JObject { ["fov"] = fov }, true, new HashSet<string> { "fov" }, degrees));
    }

    /// <summary>
    /// For releases, support lies between 1.19.4 (refused) and 1.20.1 (accepted). The snapshot rows
    /// also carry a releaseTime, and 23w14a is accepted while 23w13a is not.
    /// </summary>
    [Theory]
    [InlineData("1.20.1", "", true)]
    [InlineData("1.19.4", "", false)]
    [InlineData("23w14a", ",\"releaseTime\":\"2023-04-05T12:00:00+00:00\"", true)]
    [InlineData("23w13a", ",\"releaseTime\":\"2023-03-29T12:00:00+00:00\"", false)]
    public void QuickPlayIsSupportedFromItsFirstVersion(string id, string json, bool supported)
        => Assert.Equal(supported, QuickPlayWorlds.Supported(Instance(Temp(), id, "", json)));

    [Fact]
    public void QuickPlayPreparesArgumentsAndKeepsTheWorldHistory()
    {
        UseOwnData();
        var instance = Instance(Temp(), "1.20.1", "");
        foreach (var world in new[] { "My World", "Old World" })
        {
            // Only folders holding level.dat count as worlds. "not a world" has none and must stay
            // out of the history.
            Directory.CreateDirectory(Path.Combine(instance.PathIndie, "saves", world));
            File.WriteAllText(Path.Combine(instance.PathIndie, "saves", world, "level.dat"), "");
        }
        Directory.CreateDirectory(Path.Combine(instance.PathIndie, "saves", "not a world"));
        // A world name that leads out of the saves folder through .. is rejected.
        Assert.ThrowsAny<Exception>(() => QuickPlayWorlds.WorldPath(instance.PathIndie, Path.Combine("..", "x")));

        List<string> args = ["--username", "Steve", "--server", "mc.example", "--port", "25565"];
        var session = QuickPlayWorlds.Prepare(instance, "My World", args, false);
        // Prepare edits the list in place. --server and --port are dropped with their values, and
        // the quick play pair is appended, with --quickPlayPath pointing at the session's log.
        Assert.Equal(["--username", "Steve", "--quickPlaySingleplayer", "My World", "--quickPlayPath", session.LogPath], args);

        // Recent() needs ModModpackMode.AllowsInstance (issue 12, not written): read the history file.
        string[] History() => ((JArray)LocalGameData.ReadJson("recent-worlds.json")["worlds"]).Select(world => (string)world["Identifier"]).ToArray();
        // Discovery order is not fixed, so the assertion sorts.
        QuickPlayWorlds.DiscoverExistingWorlds(instance);
        Assert.Equal(["My World", "Old World"], History().Order());
        // Worlds named in the game's quick play log go first.
        Directory.CreateDirectory(Path.GetDirectoryName(session.LogPath)!);
        // Writes the log as the game would, naming Logged, which has no folder.
        File.WriteAllText(session.LogPath, "[{\"quickPlayType\":\"singleplayer\",\"id\":\"Logged\"}]");
        QuickPlayWorlds.Finish(session);
        // After Finish, the logged world leads and the discovered ones follow.
        Assert.Equal(["Logged", "My World", "Old World"], History());

        // With history off, Recent returns nothing even though the file has entries. The setting
        // is switched back on afterwards for later tests.
        Settings.Set("LaunchRecentWorlds", false);
        Assert.Empty(QuickPlayWorlds.Recent());
        Settings.Set("LaunchRecentWorlds", true);
    }
}
