/*
 * Guards the target file of one custom download. It checks URLs and names, and moves an existing
 * target to a numbered .pclbak file before the download starts. On completion it either deletes
 * that backup or moves it back. Commit must run before anything writes to Target. Complete may be
 * called any number of times, because it clears RecoveryPath before acting and so does its work
 * only once.
 */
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

    /// <summary>只接受 http 与 https 的绝对地址，否则返回 null。</summary>
    public static Uri ParseUrl(string value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;

    /// <summary>返回错误说明，文件名可用时返回 null。</summary>
    public static string ValidateName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "文件名不能为空！";
        // Rejects the characters Windows forbids in file names, plus any control character.
        if (value.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0 || value.Any(char.IsControl)) return "文件名不能包含 \\ / : * ? \" < > | 等字符！";
        // Catches names made only of dots and spaces, such as "..", and any name ending in a dot
        // or space, such as "a.".
        if (value.Trim('.', ' ').Length == 0 || value.EndsWith('.') || value.EndsWith(' ')) return "文件名不能以点或空格结尾！";
        return null;
    }

    public static string SuggestName(string url)
    {
        var uri = ParseUrl(url);
        var name = uri is null ? "" : Uri.UnescapeDataString(uri.Segments.Last()).Trim();
        return ValidateName(name) is null ? name : "";
    }

    public static string ResolveTarget(string folder, string name)
    {
        var error = ValidateName(name);
        if (error is not null) throw new ArgumentException(error);
        // An invalid name throws ArgumentException carrying the error text. The folder is turned
        // into a full path.
        return Path.Combine(Path.GetFullPath(folder), name);
    }

    public static T Create<T>(string folder, string name, Func<string, T> factory) where T : LegacyToolboxDownloadSession =>
        factory(ResolveTarget(folder, name));

    /// <summary>开始下载前调用：已有目标文件时，不允许覆盖则报错，否则把它移到暂存位置。</summary>
    public void Commit(bool allowOverwrite, Func<bool> shouldCancel)
    {
        if (!File.Exists(Target)) return;
        if (!allowOverwrite) throw new IOException("目标文件已存在：" + Target);
        // Cancellation is checked only after an existing file is found and overwriting is allowed.
        if (shouldCancel()) throw new OperationCanceledException();
        var recovery = Target + ".pclbak";
        // Picks a free backup name: a.jar.pclbak, then a.jar.1.pclbak, a.jar.2.pclbak and so on.
        for (var i = 1; File.Exists(recovery); i++) recovery = $"{Target}.{i}.pclbak";
        File.Move(Target, recovery);
        RecoveryPath = recovery;
    }

    /// <summary>取消后合并才写完的文件不算数：还原旧文件。</summary>
    public void OnCanceledMergeFinished() => Complete(false);

    /// <summary>成功时删除旧文件；失败时删除未完成的文件并还原旧文件，还原失败时记下旧文件位置。</summary>
    public void Complete(bool success)
    {
        var recovery = RecoveryPath;
        if (recovery is null) return;
        // Clearing first makes every later call return at once, even if the step below fails.
        RecoveryPath = null;
        try
        {
            // A failed delete after success is ignored. Only a failed restore records
            // UnrevertedPath.
            if (success) { File.Delete(recovery); return; }
            // Overwrite is on, so the unfinished download at Target is replaced by the old file.
            File.Move(recovery, Target, true);
        }
        catch (IOException) { if (!success) UnrevertedPath = recovery; }
        catch (UnauthorizedAccessException) { if (!success) UnrevertedPath = recovery; }
    }
}
