using System.Net.Http;

namespace PCL;

internal static class ModSecret
{
    /// <summary>
    /// Adds the headers that the mod platforms' APIs need to the request. The two flags are passed on to the signing scheme.
    /// </summary>
    internal static void SecretHeadersSign(string Url, ref HttpRequestMessage Request, bool Flag1, bool Flag2) => throw new NotImplementedException();

    /// <summary>
    /// The update check started by the user from a button.
    /// </summary>
    internal static void UpdateCheckByButton() => throw new NotImplementedException();
}
