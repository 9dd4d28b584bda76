namespace PCL;

/// <summary>
/// 自定义页面与联网页面的操作须先经过这里的安全规则。
/// </summary>
internal static class LauncherContentActions
{
    /// <summary>True when an action of this type with this argument may run.</summary>
    internal static bool Allows(CustomEvent.EventType Type, string Arg)
    {
        // The first part of the argument is the address, file, key or variable the action works on.
        var Target = Arg.Split('|')[0].Trim();
        var IsWeb = Uri.TryCreate(Target, UriKind.Absolute, out var Url) && Url.Scheme is "http" or "https";
        return Type switch
        {
            // Web pages are http(s) or relative to the page; other schemes (file:, javascript:...) are refused.
            CustomEvent.EventType.打开网页 => IsWeb || !Target.Contains(':'),
            CustomEvent.EventType.下载文件 or CustomEvent.EventType.安装整合包 => IsWeb,
            // Programs on network shares are refused.
            CustomEvent.EventType.打开文件 or CustomEvent.EventType.执行命令 => !Target.StartsWith(@"\\") && !Target.StartsWith("//"),
            CustomEvent.EventType.修改设置 or CustomEvent.EventType.写入设置 or
            CustomEvent.EventType.修改变量 or CustomEvent.EventType.写入变量 => Target != "",
            _ => true
        };
    }
}

/// <summary>
/// 帮助库：按编号、路径或网址打开帮助条目。
/// </summary>
internal static class LauncherHelpCatalog
{
    /// <summary>Arg may be null.</summary>
    internal static void Open(string? Arg)
    {
        var Found = string.IsNullOrWhiteSpace(Arg) ? null : CustomEvent.GetAbsoluteUrls(Arg, CustomEvent.EventType.打开帮助)
            .FirstOrDefault(Url => Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || File.Exists(Url));
        if (Found is null) ModMain.Hint($"未找到帮助条目：{Arg}", ModMain.HintType.Red);
        else if (Found.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ModBase.OpenWebsite(Found);
        else ModBase.StartProcess(Found);
    }
}
