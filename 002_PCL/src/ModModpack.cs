namespace PCL;

internal static class ModModpack
{
    /// <summary>
    /// 安装整合包；File 为空时让用户选择文件。
    /// </summary>
    internal static void ModpackInstall(string? File) => throw new NotImplementedException();
}
