/*
 * Loads project logo thumbnails from web addresses as image sources, keeping one PNG copy per
 * address in the temp folder. Both public entry points screen the address and then go through
 * ReadSharedAsync, which lets concurrent callers for the same address await a single shared task.
 * The private ReadAsync runs at most four loads at once, returns the cached file if it is under
 * seven days old, and otherwise downloads it. If the download fails or yields nothing, it falls
 * back to the older cached image, which may be null.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media;
using MeloongCore;
using MeloongCore.Extensions;
using PCLCS;
using PCL;

namespace PCL;

internal static class ResourceThumbnails
{
    internal static Task<ImageSource?> ReadAsync(ResourceProject project)
    {
        string source = null;
        string fallback = null;
        ResourcePresentation.ApplyLogo(project, value => source = value, value => fallback = value);
        // Non-web logos (no logo, or any scheme other than http/https) resolve to null at once,
        // without touching the cache or network.
        return !IsWebAddress(source) ? Task.FromResult<ImageSource?>(null) : ReadSharedAsync(source, fallback);
    }

    internal static Task<ImageSource?> ReadLocalResourceAsync(string address)
    {
        // Only absolute https addresses without user info pass; the fallback is always null here.
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri source) ||
            source.Scheme != Uri.UriSchemeHttps || source.UserInfo.Length > 0)
            return Task.FromResult<ImageSource?>(null);
        return ReadSharedAsync(source.AbsoluteUri, null);
    }

    private static async Task<ImageSource?> ReadSharedAsync(string address, string fallback)
    {
        // Lazy makes sure only the stored entry's task ever starts, even if GetOrAdd runs the
        // factory more than once in a race. The fallback captured is the first caller's, so later
        // callers for the same address share it.
        var pending = InFlight.GetOrAdd(address,
            key => new Lazy<Task<ImageSource?>>(() => ReadAsync(key, fallback)));
        try { return await pending.Value.ConfigureAwait(false); }
        finally { InFlight.TryRemove(new KeyValuePair<string, Lazy<Task<ImageSource?>>>(address, pending)); }
    }

    private static readonly SemaphoreSlim Downloads = new(4);
    private static readonly ConcurrentDictionary<string, Lazy<Task<ImageSource?>>> InFlight =
        new(StringComparer.Ordinal);

    private static bool IsWebAddress(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var address) &&
        address.Scheme is "https" or "http";

    internal static string CachedPath(ResourceProject project)
    {
        // Only builds the path; it does not check that the file exists.
        return IsWebAddress(project.LogoUrl) ? CachePath(project.LogoUrl) : null;
    }

    private static string CachePath(string address)
    {
        return Path.Combine(ModBase.PathTemp, "MyImage", address.GetStableHashCode() + ".png");
    }

    private static async Task<ImageSource?> ReadAsync(string address, string fallback)
    {
        await Downloads.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                var path = CachePath(address);
                var cached = InstanceResourceStore.LoadImage(path, 64);
                if (cached is not null &&
                    DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(7))
                    return cached;
                try
                {
                    // The fallback is added as a second address only when it is a web address
                    // distinct from the primary.
                    ModNet.NetDownloadByLoader(IsWebAddress(fallback) && fallback != address
                        ? new[] { address, fallback }
                        : new[] { address }, path);
                    // A failed reload after the download returns the stale image, which may be
                    // null.
                    return InstanceResourceStore.LoadImage(path, 64) ?? cached;
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "加载资源图标失败");
                    return cached;
                }
            }).ConfigureAwait(false);
        }
        finally { Downloads.Release(); }
    }
}
