using System.Net.Http;

namespace PCL;

internal static class ModSecret
{
    /// <summary>
    /// Adds the headers that the mod platforms' APIs need to the request: CurseForge's API key from BuildCredentials, when one
    /// is set; other hosts get none. This plain form reads neither flag.
    /// </summary>
    internal static void SecretHeadersSign(string Url, ref HttpRequestMessage Request, bool Flag1, bool Flag2)
    {
        var Key = BuildCredentials.ReadCurseForgeKey();
        if (Key != "" && BuildCredentials.IsCurseForgeRequest(new Uri(Url))) Request.Headers.TryAddWithoutValidation("x-api-key", Key);
    }

    /// <summary>
    /// The update check started by the user from a button.
    /// </summary>
    internal static void UpdateCheckByButton() => ModLauncherUpdate.CheckForUpdates(false);
}
