/*
 * Writes two instance folders into a temporary game folder, one whose JSON does not parse. Startup
 * loading lists both, while the selection, cleared beforehand, lands only on the instance that
 * reads.
 */
using Xunit;

namespace PCL.Tests;

[Collection("Foundation")]
public class StartTests
{
    [Fact]
    public void StartLoadsTheGameFolderInstancesAndSelectsOneThatReads()
    {
        var Folder = TestFiles.Temp();
        foreach (var (Name, Json) in new[] { ("Broken", "{"), ("Good", """{"id":"Good"}""") })
        {
            Directory.CreateDirectory(Path.Combine(Folder, "versions", Name));
            File.WriteAllText(Path.Combine(Folder, "versions", Name, Name + ".json"), Json);
        }
        ModMinecraft.McFolderSelected = Folder;
        ModMinecraft.McInstanceSelected = null;
        LauncherGameFolders.LoadAtStartup();
        Assert.Equal(2, ModMinecraft.McInstanceList.Values.Sum(List => List.Count));
        Assert.Equal("Good", ModMinecraft.McInstanceSelected?.Name);
    }
}
