using System.Runtime.ExceptionServices;

namespace PCL;

internal static class PclLogger
{
    /// <summary>把异常的展示文本改写成给用户看的提示。</summary>
    internal static string ModernizeRuntimeMessage(string Message) => throw new NotImplementedException();
}

internal static class PclExceptionExtensions
{
    /// <summary>取消（含线程中断）原样抛出，保留堆栈；其他异常不处理。</summary>
    internal static void ThrowIfCanceled(this Exception Ex)
    {
        if (Ex is OperationCanceledException or ThreadInterruptedException)
            ExceptionDispatchInfo.Capture(Ex).Throw();
    }

    /// <summary>异常连同内部异常的展示文本。</summary>
    internal static string GetDisplay(this Exception Ex) => throw new NotImplementedException();
}
