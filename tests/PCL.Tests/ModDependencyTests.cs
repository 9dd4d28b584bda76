/*
 * Tests the offline dependency inspector on small mods folders built from generated jars. Folder
 * gives a Fabric instance holding one version mismatch, one dependency present only as a disabled
 * file, a satisfied library and a Forge mod in the wrong loader. Inspect produces a report of
 * mods, edges and issues. The other calls read or derive from that report: what a removal breaks,
 * what enabling a file fixes, what a staged update breaks, whether a launch warning was already
 * accepted, and which disabled jars activation would turn on. Version range syntax is checked on
 * its own through MatchVersion.
 */
using Xunit;
using static PCL.ModDependencyInspector;

namespace PCL.Tests;

public class ModDependencyTests
{
    /// <summary>
    /// Fabric 0.15.7 on 1.20.1 satisfies a.jar's minecraft 1.20.x and fabricloader &gt;=0.14
    /// requirements.
    /// </summary>
    private static InspectionContext FabricContext() =>
        new() { VanillaName = "1.20.1", LoaderVersions = { ["Fabric"] = "0.15.7" }, IgnoreJavaRequirements = true };

    // a needs b >=2.0 (b is 1.5), c (only disabled) and lib ^1.0; forge.jar is a Forge mod in a Fabric instance.
    private static string Folder()
    {
        var Mods = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(Mods, "a.jar"), TestFiles.Fabric("a", "1.0",
            """{"b":">=2.0","c":"*","lib":"^1.0","minecraft":"1.20.x","fabricloader":">=0.14"}"""));
        File.WriteAllBytes(Path.Combine(Mods, "b.jar"), TestFiles.Fabric("b", "1.5"));
        File.WriteAllBytes(Path.Combine(Mods, "c.jar.disabled"), TestFiles.Fabric("c", "3.0"));
        File.WriteAllBytes(Path.Combine(Mods, "lib.jar"), TestFiles.Fabric("lib", "1.4.2"));
        // Holds only a mods.toml, so it reads as a Forge mod with id f.
        File.WriteAllBytes(Path.Combine(Mods, "forge.jar"), TestFiles.Zip(("META-INF/mods.toml", "[[mods]]\nmodId=\"f\"\nversion=\"1\"")));
        return Mods;
    }

    [Fact]
    public void InspectReportsMissingMismatchedAndSatisfiedDependencies()
    {
        var Report = Inspect(Folder(), FabricContext());

        Assert.False(Report.Mods.Single(Mod => Mod.Id == "c").Enabled);
        // Issues without a requirement, such as the loader mismatch, are keyed by their owner's
        // id. ToDictionary would throw on a repeated key, so each id carries exactly one issue.
        var Issues = Report.Issues.ToDictionary(Issue => Issue.Requirement?.Id ?? Issue.Owner.Id);
        // b is 1.5 against >=2.0.
        Assert.Equal(IssueKind.VersionMismatch, Issues["b"].Kind);
        // c exists only as c.jar.disabled, which counts as missing.
        Assert.Equal(IssueKind.MissingRequired, Issues["c"].Kind);
        Assert.Equal(IssueKind.LoaderMismatch, Issues["f"].Kind);
        Assert.Equal(3, Issues.Count);
        // The two dependency problems block, while the wrong-loader mod is reported but does not
        // block.
        Assert.True(IsBlocking(Issues["b"]) && IsBlocking(Issues["c"]) && !IsBlocking(Issues["f"]));
        // lib 1.4.2 fits ^1.0, 1.20.1 fits 1.20.x, and 0.15.7 fits >=0.14.
        Assert.All(Report.Edges.Where(Edge => Edge.Requirement!.Id is "lib" or "minecraft" or "fabricloader"),
            Edge => Assert.Equal(MatchState.Satisfied, Edge.State));
    }

    [Fact]
    public void ForgeMetadataNestedJarsAndMavenRangesAreRead()
    {
        var Mods = Directory.CreateTempSubdirectory().FullName;
        // Packed below as a jar-in-jar entry, it must still be found as a mod of its own.
        var Lib = TestFiles.Zip(("META-INF/mods.toml", "[[mods]]\nmodId=\"lib\"\nversion=\"1.2\""));
        // The mods.toml has three traps. A comment follows a table header, a triple-quoted
        // description holds a fake dependency table, and a version placeholder is filled in from
        // the manifest's Implementation-Version as 3.1.
        File.WriteAllBytes(Path.Combine(Mods, "main.jar"), TestFiles.Zip(
            ("META-INF/MANIFEST.MF", "Implementation-Version: 3.1\n"),
            ("META-INF/mods.toml", """
modLoader="javafml"
[[mods]] # the mod
modId="main"
version="${file.jarVersion}"
description='''
[[dependencies.fake]]
'''
[[dependencies.main]]
modId="lib"
mandatory=true
versionRange="[1.0,2.0)"
[[dependencies.main]]
modId="forge"
mandatory=true
versionRange="[47,)"
[[dependencies.main]]
modId="extra"
mandatory=false
"""),
            ("META-INF/jarjar/lib.jar", Lib)));
        // Forge 47.2.0 is the version the [47,) requirement is matched against.
        var Report = Inspect(Mods, new() { VanillaName = "1.20.1", LoaderVersions = { ["Forge"] = "47.2.0" }, IgnoreJavaRequirements = true });

        var Main = Report.Mods.Single(Mod => Mod.Id == "main");
        Assert.Equal("3.1", Main.Version);
        // Dependencies keep their file order, and the fake table inside the description is not
        // among them.
        Assert.Equal(new[] { "lib", "forge", "extra" }, Main.Dependencies.Select(Dependency => Dependency.Id));
        Assert.True(Report.Mods.Single(Mod => Mod.Id == "lib").IsNested);
        // No issues are raised: extra is optional, so its absence leaves the edge Unsatisfied
        // without reporting a problem.
        Assert.Empty(Report.Issues);
        // Edges follow the dependency order. lib 1.2 is inside [1.0,2.0), 47.2.0 is inside [47,),
        // and extra is absent.
        Assert.Equal(new[] { MatchState.Satisfied, MatchState.Satisfied, MatchState.Unsatisfied }, Report.Edges.Select(Edge => Edge.State));
    }

    [Fact]
    public void ContextForInstanceReadsTheVersionsAndIgnoresJava()
    {
        var Version = Path.Combine(Directory.CreateTempSubdirectory().FullName, "versions", "inst");
        Directory.CreateDirectory(Version);
        // The json names no game version of its own. 1.20.1 comes from inheritsFrom, and the
        // Fabric version comes from the fabric-loader library coordinate.
        File.WriteAllText(Path.Combine(Version, "inst.json"),
            """{"id":"inst","inheritsFrom":"1.20.1","libraries":[{"name":"net.fabricmc:fabric-loader:0.15.7"}]}""");

        var Context = ContextForInstance(new ModMinecraft.McInstance(Version), "17");

        Assert.Equal("1.20.1", Context.VanillaName);
        Assert.Equal("0.15.7", Context.LoaderVersions["Fabric"]);
        Assert.True(Context.Reliable && Context.IgnoreJavaRequirements);
    }

    [Fact]
    public void RemovingALibraryNamesTheModsThatNeedItUnlessAnotherFileProvidesIt()
    {
        var Mods = Folder();
        var Removed = new[] { Path.Combine(Mods, "lib.jar") };
        var Report = Inspect(Mods, FabricContext());
        // Only a uses lib, so removing lib.jar names a and nothing else.
        Assert.Equal("a", Assert.Single(GetImpacts(Report, Removed)).Owner.Id);
        Assert.Contains("lib", DescribeImpacts(Report, Removed));

        // lib2.jar has id other but provides lib at 1.9, which still fits ^1.0, so the same
        // removal now breaks nothing.
        File.WriteAllBytes(Path.Combine(Mods, "lib2.jar"), TestFiles.Zip(("fabric.mod.json", """{"id":"other","version":"1.9","provides":["lib"]}""")));
        Assert.Empty(GetImpacts(Inspect(Mods, FabricContext()), Removed));
    }

    [Fact]
    public void EnablingTheDisabledJarClearsItsMissingDependency()
    {
        var Mods = Folder();
        var Report = Inspect(Mods, FabricContext());
        var Disabled = Path.Combine(Mods, "c.jar.disabled");

        // WithEnabledFiles returns a new report as if the listed files were enabled; the next two
        // asserts show the original report is unchanged.
        var Enabled = WithEnabledFiles(Report, new[] { Disabled }, default);

        Assert.DoesNotContain(Enabled.Issues, Issue => Issue.Requirement?.Id == "c");
        Assert.Contains(Report.Issues, Issue => Issue.Requirement?.Id == "c");
        var Edge = Report.Edges.Single(Edge => Edge.Requirement!.Id == "c");
        // The disabled jar is the file that would satisfy the c edge, while b.jar has no relation
        // to it.
        Assert.Equal(FileProviderKind.Required, FileProviderRelation(Report, Edge, Disabled));
        Assert.Equal(FileProviderKind.None, FileProviderRelation(Report, Edge, Path.Combine(Mods, "b.jar")));
    }

    /// <summary>
    /// Each row gives the installed version, the requirement, the syntax and the expected state.
    /// ~1.2.3 takes 1.2.9 but not 1.3.0, and ^1.2 takes 1.9 but not 2.0. 1.10 beats 1.9
    /// numerically, pre-release 1.0.0-beta.1 fails &gt;=1.0.0, and +build.5 is ignored for =1.0.0.
    /// A null version is Unknown, a bare maven 1.0 accepts 0.1, and (,1.0],[2.0] is a union that
    /// includes 2.0.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", ">=1.2", "fabric", nameof(MatchState.Satisfied))]
    [InlineData("1.1", ">=1.2", "fabric", nameof(MatchState.Unsatisfied))]
    [InlineData("1.20.4", "1.20.x", "fabric", nameof(MatchState.Satisfied))]
    [InlineData("1.21", "1.20.x", "fabric", nameof(MatchState.Unsatisfied))]
    [InlineData("1.2.9", "~1.2.3", "fabric", nameof(MatchState.Satisfied))]
    [InlineData("1.3.0", "~1.2.3", "fabric", nameof(MatchState.Unsatisfied))]
    [InlineData("1.9", "^1.2", "fabric", nameof(MatchState.Satisfied))]
    [InlineData("2.0", "^1.2", "fabric", nameof(MatchState.Unsatisfied))]
    [InlineData("1.5", ">=1.0 <2.0", "fabric", nameof(MatchState.Satisfied))]
    [InlineData("3.0", "<2.0 || >=3.0", "fabric", nameof(MatchState.Satisfied))]
    [InlineData("1.0.0-beta.1", ">=1.0.0", "fabric", nameof(MatchState.Unsatisfied))]
    [InlineData("1.0.0+build.5", "=1.0.0", "fabric", nameof(MatchState.Satisfied))]
    [InlineData("1.10", ">1.9", "fabric", nameof(MatchState.Satisfied))]
    [InlineData(null, ">=1", "fabric", nameof(MatchState.Unknown))]
    [InlineData("47.2.0", "[47,)", "maven", nameof(MatchState.Satisfied))]
    [InlineData("2.0", "[1.0,2.0)", "maven", nameof(MatchState.Unsatisfied))]
    [InlineData("2.0", "(,1.0],[2.0]", "maven", nameof(MatchState.Satisfied))]
    [InlineData("0.1", "1.0", "maven", nameof(MatchState.Satisfied))]
    public void VersionPredicates(string? Actual, string Requirement, string Syntax, string Expected) =>
        Assert.Equal(Expected, MatchVersion(Actual, Requirement, Syntax).ToString());

    [Fact]
    public void StagedUpdateThatDropsANeededModIsANewBlockingProblem()
    {
        var Mods = Folder();
        var Stage = Directory.CreateTempSubdirectory().FullName;
        // lib-new.jar keeps id lib at 1.6, which still fits ^1.0. lib-gone.jar carries a different
        // id, so swapping lib.jar for it leaves a without lib.
        File.WriteAllBytes(Path.Combine(Stage, "lib-new.jar"), TestFiles.Fabric("lib", "1.6"));
        File.WriteAllBytes(Path.Combine(Stage, "lib-gone.jar"), TestFiles.Fabric("renamed", "2.0"));
        var Original = Path.Combine(Mods, "lib.jar");

        // Keys are current files and values the staged files replacing them. The folder already
        // has issues for b and c, yet this returns none, so only problems the update brings in are
        // reported.
        Assert.Empty(FindNewUpdateProblems(Mods, FabricContext(),
            new Dictionary<string, string> { [Original] = Path.Combine(Stage, "lib-new.jar") }, default));
        var Finding = Assert.Single(FindNewUpdateProblems(Mods, FabricContext(),
            new Dictionary<string, string> { [Original] = Path.Combine(Stage, "lib-gone.jar") }, default));
        Assert.True(Finding.IsError);
        Assert.Contains("lib", Finding.Message);
    }

    [Fact]
    public void LaunchCheckRemembersAcceptedIssuesAndActivationEnablesTheDisabledJar()
    {
        var Mods = Folder();
        var Report = Inspect(Mods, FabricContext());
        // Two inspections of an unchanged folder give the same issue keys in the same order.
        Assert.Equal(Report.Issues.Select(ModDependencyActivation.IssueKey), Inspect(Mods, FabricContext()).Issues.Select(ModDependencyActivation.IssueKey));

        Assert.False(LaunchDependencyCheck.WasAccepted(Mods, Report));
        // Accept records the report for this mods folder, and a fresh report with the same issues
        // then counts as accepted.
        LaunchDependencyCheck.Accept(Mods, Report);
        Assert.True(LaunchDependencyCheck.WasAccepted(Mods, Inspect(Mods, FabricContext())));
        File.Delete(Path.Combine(Mods, "lib.jar"));
        var Worse = Inspect(Mods, FabricContext());
        // Deleting lib.jar adds a missing lib issue, which changes the fingerprint and voids the
        // acceptance.
        Assert.NotEqual(LaunchDependencyCheck.Fingerprint(Report), LaunchDependencyCheck.Fingerprint(Worse));
        Assert.False(LaunchDependencyCheck.WasAccepted(Mods, Worse));
        // SettingsChanged drops every recorded acceptance, so even the first report is no longer
        // accepted.
        LaunchDependencyCheck.SettingsChanged();
        Assert.False(LaunchDependencyCheck.WasAccepted(Mods, Report));

        // Prepare takes the instance folder, the parent of mods. Only c has a disabled jar to
        // enable. b's version mismatch and the deleted lib cannot be fixed by enabling a file, so
        // they stay unresolved.
        var Plan = ModDependencyActivation.Prepare(Path.GetDirectoryName(Mods)!, Worse, default);
        var Item = Assert.Single(Plan.Activations);
        Assert.True(SameFilePath(Path.Combine(Mods, "c.jar.disabled"), Item.FullPath));
        Assert.Equal(new[] { "c" }, Item.Provides);
        Assert.Equal(new[] { "b", "lib" }, Plan.Unresolved.Order());
    }
}
