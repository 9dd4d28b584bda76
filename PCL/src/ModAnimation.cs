namespace PCL;

internal static class ModAnimation
{
    /// <summary>为 0 时动画与提示开启；批量改动控件前加 1，完成后减 1。</summary>
    internal static int AniControlEnabled;
}
