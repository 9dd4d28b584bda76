namespace PCLCS;

/// <summary>
/// 工具箱“自定义下载”的一次会话：目标路径校验、覆盖时先移走旧文件，失败时还原，成功时删除旧文件。
/// </summary>
internal abstract class LegacyToolboxDownloadSession
{
    protected LegacyToolboxDownloadSession(string target) => Target = target;

    public string Target { get; }
    /// <summary>下载期间旧文件暂存的位置；没有旧文件时为 null。</summary>
    public string RecoveryPath { get; protected set; }
    /// <summary>旧文件未能还原时其所在位置。</summary>
    public string UnrevertedPath { get; protected set; }

    public static Uri ParseUrl(string value) => throw new NotImplementedException();
    public static string ValidateName(string value) => throw new NotImplementedException();
    public static string SuggestName(string url) => throw new NotImplementedException();
    public static string ResolveTarget(string folder, string name) => throw new NotImplementedException();

    public static T Create<T>(string folder, string name, Func<string, T> factory) where T : LegacyToolboxDownloadSession =>
        factory(ResolveTarget(folder, name));

    public void Commit(bool allowOverwrite, Func<bool> shouldCancel) => throw new NotImplementedException();
    public void OnCanceledMergeFinished() => throw new NotImplementedException();
    public void Complete(bool success) => throw new NotImplementedException();
}
