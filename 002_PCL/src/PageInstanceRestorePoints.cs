namespace PCL;

/// <summary>
/// 实例设置中的还原点页面。
/// </summary>
internal sealed class PageInstanceRestorePoints : GlassWorkspacePage
{
    /// <summary>Selects and scrolls to the restore point of this baseline.</summary>
    internal void FocusPoint(string BaselineId) => throw new NotImplementedException();
}
