namespace PCL;

/// <summary>
/// 设置页面与工具箱页面共用的运行时对象。
/// </summary>
internal static class SetupPageRuntime
{
    internal static readonly object Common = new();
}
