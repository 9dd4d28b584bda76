// Replacement for the outside library MeloongCore, written from the launcher's calls.
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;

namespace MeloongCore.Extensions;

public static class HttpRequestMessageExtensions
{
    /// <summary>A deep copy: method, address, version, headers, options, and the content bytes with their headers.</summary>
    public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };
        foreach (var header in request.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        foreach (var option in request.Options)
            ((IDictionary<string, object?>)clone.Options)[option.Key] = option.Value;
        if (request.Content is not null)
        {
            var bytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var content = new ByteArrayContent(bytes);
            foreach (var header in request.Content.Headers)
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            clone.Content = content;
        }
        return clone;
    }
}

public static class EnumExtensions
{
    /// <summary>The single-bit flags set in the value.</summary>
    public static IEnumerable<TEnum> Flags<TEnum>(this TEnum value) where TEnum : struct, Enum
    {
        var bits = Convert.ToUInt64(value);
        foreach (TEnum flag in Enum.GetValues<TEnum>())
        {
            var flagBits = Convert.ToUInt64(flag);
            if (flagBits != 0 && (flagBits & (flagBits - 1)) == 0 && (bits & flagBits) == flagBits)
                yield return flag;
        }
    }
}

public static class ExceptionExtensions
{
    /// <summary>Whether the exception is a cancellation (or a thread interrupt), also inside an aggregate or as an inner exception.</summary>
    public static bool IsCanceled(this Exception? ex)
    {
        while (ex is not null)
        {
            if (ex is OperationCanceledException or ThreadInterruptedException) return true;
            if (ex is AggregateException aggregate)
                return aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(inner => inner.IsCanceled());
            ex = ex.InnerException;
        }
        return false;
    }
}

public static class TaskExtensions
{
    /// <summary>Blocks until the task ends and rethrows its first exception as it was.</summary>
    public static void Run(this Task task)
    {
        try
        {
            task.GetAwaiter().GetResult();
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
        {
            ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
        }
    }
}

public static class StringExtensions
{
    /// <summary>A hash of the text that stays the same across runs (FNV-1a over UTF-8).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(text))
                hash = (hash ^ b) * 16777619;
            return hash;
        }
    }

    /// <summary>Replaces every line ending (CRLF, CR, LF and the other Unicode ones) with the given text.</summary>
    public static string ReplaceLineEndings(string text, string replacement) => text.ReplaceLineEndings(replacement);
}
