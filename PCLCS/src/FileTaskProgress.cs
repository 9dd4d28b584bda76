/*
 * Builds a progress callback that clamps values to 0..1, maps NaN to 0 and never moves backwards.
 */
namespace PCLCS;

/// <summary>把 0..1 的工作进度写到加载器任务上。</summary>
internal static class FileTaskProgress
{
    /// <summary>进度只增不减，超出 0..1 的值被截断。</summary>
    public static Action<double> ForTask(Func<double> get, Action<double> set) => value =>
    {
        value = Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 1);
        if (value > get()) set(value);
    };
}
