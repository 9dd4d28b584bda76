namespace PCLCS;

/// <summary>把 0..1 的工作进度写到加载器任务上。</summary>
internal static class FileTaskProgress
{
    public static Action<double> ForTask(Func<double> get, Action<double> set) => throw new NotImplementedException();
}
