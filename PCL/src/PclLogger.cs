/*
 * Provides text helpers for exceptions. GetDisplay writes an exception chain one line per level,
 * marking inner ones with an arrow. ModernizeRuntimeMessage turns such text into a user message by
 * dropping type prefixes, stack lines and repeats. ThrowIfCanceled lets cancellations escape a
 * catch block.
 */
using System.Runtime.ExceptionServices;

namespace PCL;

internal static class PclLogger
{
    /// <summary>把异常的展示文本改写成给用户看的提示：去掉异常类型前缀、堆栈行与重复的行。</summary>
    internal static string ModernizeRuntimeMessage(string Message) => string.Join("\r\n",
        (Message ?? "").Replace("\r", "").Split('\n').Select(Line => Line.Trim())
            .Where(Line => Line != "" && !Line.StartsWith("at ") && !Line.StartsWith("---"))
            .Select(Line => System.Text.RegularExpressions.Regex.Replace(Line, @"^(→ )?[\w.`]+(Exception|Error): ", ""))
            .Distinct());
}

internal static class PclExceptionExtensions
{
    /// <summary>取消（含线程中断）原样抛出，保留堆栈；其他异常不处理。</summary>
    internal static void ThrowIfCanceled(this Exception Ex)
    {
        // ExceptionDispatchInfo rethrows with the original stack trace kept, which throw Ex would
        // reset.
        if (Ex is OperationCanceledException or ThreadInterruptedException)
            ExceptionDispatchInfo.Capture(Ex).Throw();
    }

    /// <summary>异常连同内部异常的展示文本。</summary>
    internal static string GetDisplay(this Exception Ex)
    {
        var Lines = new List<string>();
        for (var Current = Ex; Current is not null; Current = Current.InnerException)
            Lines.Add((Lines.Count == 0 ? "" : "→ ") + Current.GetType().FullName + ": " + Current.Message);
        return string.Join("\r\n", Lines);
    }
}
