/*
 * Checks that BuildCredentials takes the CurseForge key and the Microsoft client id only from
 * environment variables. It also checks that IsCurseForgeRequest accepts only the CurseForge API
 * host over HTTPS on the default port.
 */
using Xunit;

namespace PCL.Tests;

// In the Java collection: DownloadSettingsSlipTests also sets the CurseForge key's variable.
[Collection("Java")]
public class BuildCredentialsTests
{
    [Fact]
    public void TheEnvironmentSuppliesTheCredentialsAndNothingElseDoes()
    {
        Environment.SetEnvironmentVariable("PCL_CURSEFORGE_API_KEY", "key-from-env");
        // The client id variable is cleared, so the expected empty string shows that no other
        // source fills it in.
        Environment.SetEnvironmentVariable("PCL_MS_CLIENT_ID", null);
        try
        {
            Assert.Equal("key-from-env", BuildCredentials.ReadCurseForgeKey());
            Assert.Equal("", BuildCredentials.ReadMicrosoftClientId());
        }
        finally
        {
            // Removing the key in finally keeps it out of later tests in the collection, even when
            // an assertion fails.
            Environment.SetEnvironmentVariable("PCL_CURSEFORGE_API_KEY", null);
        }
    }

    /// <summary>
    /// The rows expect host matching to ignore case and a trailing dot. They expect false for plain
    /// http, an explicit port, user info, and a host that only begins with the API host name.
    /// </summary>
    [Theory]
    [InlineData("https://api.curseforge.com/v1/mods", true)]
    [InlineData("https://API.CurseForge.com./v1/mods", true)]
    [InlineData("http://api.curseforge.com/v1/mods", false)]
    [InlineData("https://api.curseforge.com:8443/v1/mods", false)]
    [InlineData("https://user@api.curseforge.com/v1/mods", false)]
    [InlineData("https://api.curseforge.com.example.org/v1/mods", false)]
    public void OnlyTheCurseForgeApiCountsAsACurseForgeRequest(string address, bool expected)
    {
        Assert.Equal(expected, BuildCredentials.IsCurseForgeRequest(new Uri(address)));
    }
}
