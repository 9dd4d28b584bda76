/*
 * Checks reading a single-file bundle's identity. A bundle written by BundleFactory must give back
 * its assembly name, entry path and entry assembly bytes, and other files must be refused. A
 * bundle whose entry assembly names another product is accepted only when that name is passed in.
 */
using Xunit;

namespace PCL.Tests;

public class ModernBundleIdentityTests
{
    [Fact]
    public void ReadsTheIdentityOfABundleAndRefusesOtherFiles()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var bundle = Path.Combine(folder, "LivingPCL.exe");
        var assembly = BundleFactory.EntryAssembly("LivingPCL", "LivingPCL");
        BundleFactory.Write(bundle, "LivingPCL.dll", assembly);

        var identity = ModernBundleIdentity.Read(bundle);
        Assert.Equal("LivingPCL", identity.AssemblyName);
        Assert.Equal("LivingPCL.dll", identity.EntryPath);
        Assert.True(ModernBundleIdentity.IsLivingExecutable(bundle));
        Assert.Equal(assembly, ModernBundleIdentity.ReadEntryAssembly(bundle, identity));

        var text = Path.Combine(folder, "notes.exe");
        // A 4096-byte text file holds no bundle, so it is refused and Read throws.
        File.WriteAllText(text, new string('x', 4096));
        Assert.False(ModernBundleIdentity.IsLivingExecutable(text));
        Assert.ThrowsAny<Exception>(() => ModernBundleIdentity.Read(text));
    }

    [Fact]
    public void AcceptsAnotherProductOnlyWhenItIsAllowed()
    {
        var bundle = Path.Combine(Directory.CreateTempSubdirectory().FullName, "PCL_Max.exe");
        BundleFactory.Write(bundle, "PCL_Max.dll", BundleFactory.EntryAssembly("PCL_Max", "Other"));

        Assert.False(ModernBundleIdentity.IsLivingExecutable(bundle));
        Assert.True(ModernBundleIdentity.IsLivingExecutable(bundle, "Other"));
    }
}
