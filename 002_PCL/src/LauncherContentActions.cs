namespace PCL;

/// <summary>
/// 自定义页面与联网页面的操作须先经过这里的安全规则。
/// </summary>
internal static class LauncherContentActions
{
    /// <summary>True when an action of this type with this argument may run.</summary>
    internal static bool Allows(CustomEvent.EventType Type, string Arg) => throw new NotImplementedException();
}

/// <summary>
/// 帮助库：按编号、路径或网址打开帮助条目。
/// </summary>
internal static class LauncherHelpCatalog
{
    /// <summary>Arg may be null.</summary>
    internal static void Open(string? Arg) => throw new NotImplementedException();
}
