/*
 * Follows HTTP redirects itself and checks each target before sending to it. Each hop clones the
 * current request and resolves the Location header against it. The clone has its credentials
 * stripped and its method adjusted. Each redirect response and each intermediate clone is
 * disposed, but the caller's Request is never disposed. The first non-redirect response is
 * returned to the caller, who then owns it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MeloongCore.Extensions;

namespace PCL
{
    internal sealed class SafeRedirectHandler(HttpMessageHandler Transport): DelegatingHandler(Transport)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Cancellation)
        {
            HttpRequestMessage Current = Request;
            try
            {
                // Hop counts the redirects already followed. A redirect seen at Hop 10 throws, so
                // at most 10 redirects are followed.
                int Hop = 0;
                while (Hop <= 10)
                {
                    Cancellation.ThrowIfCancellationRequested();
                    HttpResponseMessage Response = await base.SendAsync(Current, Cancellation).ConfigureAwait(false);
                    int Status = (int)Response.StatusCode;
                    // A non-redirect status, or a redirect with no Location header, ends the loop
                    // with that response as the result.
                    if (Status is not (301 or 302 or 303 or 307 or 308) || Response.Headers.Location is null) return Response;
                    HttpRequestMessage Following = null;
                    try
                    {
                        if (Hop == 10) throw new HttpRequestException("重定向次数过多。");
                        Uri Destination = new(Current.RequestUri, Response.Headers.Location);
                        // Rejects schemes other than http and https, targets with user info, and
                        // any move from https down to http.
                        if (Destination.Scheme != Uri.UriSchemeHttp && Destination.Scheme != Uri.UriSchemeHttps
                            || !String.IsNullOrEmpty(Destination.UserInfo)
                            || (Current.RequestUri.Scheme ?? "") == (Uri.UriSchemeHttps ?? "") && (Destination.Scheme ?? "") != (Uri.UriSchemeHttps ?? ""))
                            throw new HttpRequestException("已拒绝不安全的重定向地址。");
                        Following = await Current.CloneAsync().ConfigureAwait(false);
                        Following.RequestUri = Destination;
                        // Authorization is removed on every hop, even when the host stays the
                        // same.
                        Following.Headers.Authorization = null;
                        if (!BuildCredentials.IsCurseForgeRequest(Destination)) Following.Headers.Remove("x-api-key");
                        // Authority includes the port, so the same host on a different port also
                        // loses its cookies and proxy credentials.
                        if ((Current.RequestUri.Authority ?? "") != (Destination.Authority ?? ""))
                        {
                            Following.Headers.Remove("Cookie");
                            Following.Headers.Remove("Proxy-Authorization");
                        }
                        // A 301 or 302 after POST, or a 303 after any method but HEAD, becomes a
                        // GET without a body. A 307 or 308 keeps the cloned method and content.
                        if (Status is 301 or 302 && Current.Method == HttpMethod.Post || Status == 303 && Current.Method != HttpMethod.Head)
                        {
                            Following.Method = HttpMethod.Get;
                            Following.Content?.Dispose();
                            Following.Content = null;
                        }
                    }
                    catch
                    {
                        Following?.Dispose();
                        throw;
                    }
                    finally
                    {
                        // The redirect response is disposed whether the next request was built or
                        // an exception was thrown.
                        Response.Dispose();
                    }
                    // The previous clone is released only once its successor exists.
                    if (!ReferenceEquals(Current, Request)) Current.Dispose();
                    Current = Following;
                    Following = null;
                    ++Hop;
                }
                throw new HttpRequestException("重定向次数过多。");
            }
            finally
            {
                // Disposes the last clone on return, on exception or on cancellation.
                if (!ReferenceEquals(Current, Request)) Current.Dispose();
            }
        }
    }
}
