/*
 * Decides whether a TLS certificate error may be ignored. Error-free results always pass.
 * Otherwise an error is accepted only when login validation is off and the host is in one of two
 * fixed domains.
 */
namespace PCL;

internal sealed class LoginCertificatePolicy
{
    private LoginCertificatePolicy() { }

    internal static bool Accept(object Sender, System.Net.Security.SslPolicyErrors Failure, bool ValidateLogin)
    {
        if (Failure == System.Net.Security.SslPolicyErrors.None) return true;
        if (ValidateLogin) return false;
        string Host = null;
        if (Sender is System.Net.HttpWebRequest Request) Host = Request.Address.DnsSafeHost;
        else if (Sender is Uri Address && Address.IsAbsoluteUri && Address.Scheme == "https") Host = Address.DnsSafeHost;
        else if (Sender is string Text) Host = Text;
        if (string.IsNullOrWhiteSpace(Host)) return false;
        // A trailing dot is removed so "xboxlive.com." matches. IP literals fail the Dns check
        // below.
        Host = Host.TrimEnd('.');
        if (Uri.CheckHostName(Host) != UriHostNameType.Dns) return false;
        // The suffix test needs the leading dot, so "a.xboxlive.com" passes while
        // "fakexboxlive.com" does not.
        return new[] { "xboxlive.com", "minecraftservices.com" }.Any(Domain =>
            Host.Equals(Domain, StringComparison.OrdinalIgnoreCase) || Host.EndsWith("." + Domain, StringComparison.OrdinalIgnoreCase));
    }
}
