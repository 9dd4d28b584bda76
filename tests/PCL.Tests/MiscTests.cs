/*
 * Groups separate checks. It covers mapping old built-in logo addresses to the current one and
 * repairing them in per-version Setup.ini files, and the certificate exception for login hosts. It
 * also checks the installed-component rows built from a version and a mod list, reading mod ids
 * and versions from jar metadata, and the license source files shipped as WPF resources. Each test
 * builds its own temporary files and changes no shared state.
 */
using System.Net.Security;
using System.Resources;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;

namespace PCL.Tests;

public class MiscTests
{
    private const string Canonical = MinecraftLogoCompatibility.OfficialImageRoot + "Blocks/Grass.png";

    /// <summary>
    /// The grass image from other assembly names, in any letter case or as a relative pack path,
    /// becomes the canonical address. Another image and a user's file path pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData("pack://application:,,,/LivingPCL;component/images/blocks/grass.png", Canonical)]
    [InlineData("/Plain%20Craft%20Launcher%202;component/Images/Blocks/Grass.png", Canonical)]
    [InlineData("pack://application:,,,/PCL_Max;component/Images/Blocks/Dirt.png", "pack://application:,,,/PCL_Max;component/Images/Blocks/Dirt.png")]
    [InlineData("C:\\Pictures\\grass.png", "C:\\Pictures\\grass.png")]
    public void LogoAddressesMapToTheBuiltInOne(string Value, string Expected) =>
        Assert.Equal(Expected, MinecraftLogoCompatibility.ToStorageUri(Value));

    [Fact]
    public void RepairFoldersRewritesLogosKeepingEncoding()
    {
        var Root = Directory.CreateTempSubdirectory().FullName;
        string Setup(string Version, string Text, Encoding Encoding)
        {
            var Folder = Directory.CreateDirectory(Path.Combine(Root, "versions", Version, "PCL")).FullName;
            File.WriteAllText(Path.Combine(Folder, "Setup.ini"), Text, Encoding);
            return Path.Combine(Folder, "Setup.ini");
        }
        const string Old = "Logo:pack://application:,,,/LivingPCL;component/Images/Blocks/grass.png\r\nLogoCustom:False\r\n";
        // Three files: the old logo as UTF-8 with a BOM, the old logo as UTF-16, and an already
        // canonical file as UTF-8 without a BOM.
        var Utf8 = Setup("a", Old, new UTF8Encoding(true));
        var Utf16 = Setup("b", Old, Encoding.Unicode);
        var Done = Setup("c", "Logo:" + Canonical + "\r\n", new UTF8Encoding(false));
        // Kept to show that an up-to-date file is not rewritten.
        var DoneBytes = File.ReadAllBytes(Done);

        // The same root twice, once with a trailing separator, plus a relative path still repairs
        // only the two old files, so the duplicate root is not counted again.
        Assert.Equal(2, MinecraftLogoCompatibility.RepairFolders([Root, Root + Path.DirectorySeparatorChar, "relative"]));
        var Expected = "Logo:" + Canonical + "\r\nLogoCustom:False\r\n";
        // Only the logo value changes, and each file keeps its encoding and preamble.
        Assert.Equal(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(Expected)), File.ReadAllBytes(Utf8));
        Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(Expected)), File.ReadAllBytes(Utf16));
        Assert.Equal(DoneBytes, File.ReadAllBytes(Done));
        // No backup or temporary file is left beside Setup.ini.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Utf8)!));
        Assert.Equal(Canonical, MinecraftLogoCompatibility.ReadVersionLogo(Utf8));
    }

    /// <summary>
    /// A stored canonical address resolves to this assembly's pack URI, with the image path's
    /// letter case.
    /// </summary>
    [Fact]
    public void StoredLogoLoadsFromThisAssembly() =>
        Assert.Equal("pack://application:,,,/PCL_Max;component/Images/Blocks/Grass.png",
            MyBitmap.NormalizeResourceUri(MinecraftLogoCompatibility.ToStorageUri("/LivingPCL;component/images/blocks/grass.png")));

    /// <summary>
    /// Here errors are forgiven only for xboxlive.com names, a trailing dot included, and only when
    /// the last argument is false. evilxboxlive.com is not a subdomain and fails. With no error,
    /// the result is true.
    /// </summary>
    [Theory]
    [InlineData("user.auth.xboxlive.com.", SslPolicyErrors.RemoteCertificateNameMismatch, false, true)]
    [InlineData("api.minecraftservices.com", SslPolicyErrors.RemoteCertificateChainErrors, true, false)]
    [InlineData("evilxboxlive.com", SslPolicyErrors.RemoteCertificateChainErrors, false, false)]
    [InlineData("login.live.com", SslPolicyErrors.RemoteCertificateChainErrors, false, false)]
    [InlineData("example.org", SslPolicyErrors.None, true, true)]
    public void CertificateErrorsPassOnlyForLoginHosts(string Host, SslPolicyErrors Failure, bool Validate, bool Expected) =>
        Assert.Equal(Expected, LoginCertificatePolicy.Accept(Host, Failure, Validate));

    [Fact]
    public void CertificatePolicyReadsTheHostOfHttpsAddressesOnly()
    {
        Assert.True(LoginCertificatePolicy.Accept(new Uri("https://xboxlive.com/a"), SslPolicyErrors.RemoteCertificateChainErrors, false));
        // The host is checked only for https, so plain http to the same host is refused.
        Assert.False(LoginCertificatePolicy.Accept(new Uri("http://xboxlive.com/a"), SslPolicyErrors.RemoteCertificateChainErrors, false));
    }

    [Fact]
    public void DescribeGivesARowPerComponent()
    {
        var Version = McVersion.FromJson(JObject.Parse("""{"id":"1.20.1-fabric","inheritsFrom":"1.20.1","libraries":[{"name":"net.fabricmc:fabric-loader:0.15.7"}]}"""));
        // With no chosen components, the rows come from the version. fabric-api from the mod list
        // gets a display-name row; sodium gets none.
        var Rows = InstalledComponentSummary.Describe(Version, null, new Dictionary<string, string> { ["fabric-api"] = "0.92.0", ["sodium"] = "0.5" });
        Assert.Equal(["Minecraft 1.20.1", "Fabric 0.15.7", "Fabric API 0.92.0"], Rows.Select(Row => Row.Name + " " + Row.Version));
        Assert.EndsWith("/Fabric.png", Rows[1].Icon);

        // Chosen components override the version json: the rows show Minecraft 1.21 and NeoForge,
        // not Fabric.
        var Chosen = InstalledComponentSummary.Describe(Version, new McComponents("1.21", new() { [ModLoaders.NeoForge] = "21.0.1" }));
        Assert.Equal(["Minecraft 1.21", "NeoForge 21.0.1"], Chosen.Select(Row => Row.Name + " " + Row.Version));
    }

    [Fact]
    public void ReadLocalModsReadsJarMetadata()
    {
        var Folder = TestFiles.Temp();
        TestFiles.Zip(Path.Combine(Folder, "a.jar"), ("fabric.mod.json", """{"id":"sodium","version":"0.5.8"}"""));
        // The toml version is ${file.jarVersion}, so the expected 19.8.2 comes from the manifest's
        // Implementation-Version. The dependency table must not be read as a second mod.
        TestFiles.Zip(Path.Combine(Folder, "b.jar"), ("META-INF/neoforge.mods.toml", "modLoader=\"javafml\"\n[[mods]]\nmodId=\"jei\"\nversion=\"${file.jarVersion}\"\n[[dependencies.jei]]\nmodId=\"neoforge\"\nversionRange=\"[21,)\"\n"),
            ("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\r\nImplementation-Version: 19.8.2\r\n"));
        TestFiles.Zip(Path.Combine(Folder, "c.jar"), ("mcmod.info", """[{"modid":"oldmod","version":"1.0"}]"""));
        TestFiles.Zip(Path.Combine(Folder, "d.jar"), ("quilt.mod.json", """{"quilt_loader":{"id":"qsl","version":"7.0"}}"""));
        // Not a zip, so it is skipped and yields no entry.
        File.WriteAllText(Path.Combine(Folder, "broken.jar"), "not a zip");

        var Mods = InstalledComponentSummary.ReadLocalMods(Folder);
        Assert.Equal(new Dictionary<string, string> { ["sodium"] = "0.5.8", ["jei"] = "19.8.2", ["oldmod"] = "1.0", ["qsl"] = "7.0" }, Mods);
        // A missing folder gives an empty result.
        Assert.Empty(InstalledComponentSummary.ReadLocalMods(Path.Combine(Folder, "missing")));
    }

    /// <summary>AboutLicenses reads WPF pack addresses (not here): the manifest and its files must be shipped.</summary>
    [Fact]
    public void TransformerSourceFilesAreShipped()
    {
        var Assembly = typeof(AboutLicenses).Assembly;
        // Reads the assembly's compiled WPF resources directly.
        using var Reader = new ResourceReader(Assembly.GetManifestResourceStream("PCL_Max.g.resources")!);
        // Keys are lowercase paths, which is why Read lowercases the name.
        var Shipped = Reader.Cast<System.Collections.DictionaryEntry>().ToDictionary(Entry => (string)Entry.Key, Entry => (Stream)Entry.Value!);
        string Read(string Name) => new StreamReader(Shipped["licenses/hmcltransformerdiscoveryservice/" + Name.ToLowerInvariant()]).ReadToEnd();
        // Read throws on a missing key, so every file the manifest lists must be shipped.
        var Files = JObject.Parse(Read("source-manifest.json"))["files"]!.Select(File => (string)File["path"]!).ToList();
        Assert.NotEmpty(Files);
        Assert.Contains("General Public License", string.Concat(Files.Select(Read)));
    }
}
