// Replacement for the outside library MeloongCore.
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;

namespace MeloongCore.Extensions;

public static class HttpRequestMessageExtensions
{
    public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version, VersionPolicy = request.VersionPolicy };
        foreach (var header in request.Headers) clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        foreach (var option in request.Options) ((IDictionary<string, object?>)clone.Options)[option.Key] = option.Value;
        if (request.Content is not null)
        {
            clone.Content = new ByteArrayContent(await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            foreach (var header in request.Content.Headers) clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        return clone;
    }
}

public static class EnumExtensions
{
    public static IEnumerable<TEnum> Flags<TEnum>(this TEnum value) where TEnum : struct, Enum =>
        Enum.GetValues<TEnum>().Where(flag => Convert.ToUInt64(flag) is var bits && bits != 0 && (bits & (bits - 1)) == 0 && value.HasFlag(flag));
}

public static class ExceptionExtensions
{
    public static bool IsCanceled(this Exception? ex) => ex switch
    {
        null => false,
        OperationCanceledException or ThreadInterruptedException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsCanceled),
        _ => ex.InnerException.IsCanceled()
    };
}

public static class TaskExtensions
{
    public static void Run(this Task task)
    {
        try { task.GetAwaiter().GetResult(); }
        catch (AggregateException ex) when (ex.InnerExceptions.Count == 1) { ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw(); }
    }
}

public static class StringExtensions
{
    // FNV-1a over UTF-8: the same across runs.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(text)) hash = (hash ^ b) * 16777619;
            return hash;
        }
    }

    public static string ReplaceLineEndings(string text, string replacement) => text.ReplaceLineEndings(replacement);
}
