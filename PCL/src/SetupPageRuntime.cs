namespace PCL;

/// <summary>
/// 设置页面与工具箱页面共用的运行时对象。
/// </summary>
internal static class SetupPageRuntime
{
    internal static readonly PCLCS.LegacyPageCommon Common = new()
    {
        Hint = (Text, IsError) => ModMain.Hint(Text, IsError ? ModMain.HintType.Red : ModMain.HintType.Green),
        Message = (Text, Title) => ModMain.MyMsgBox(Text, Title)
    };
}
