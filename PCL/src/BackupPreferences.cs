/*
 * Each accessor reads a global Settings key on every call, so a change made on the settings page
 * takes effect at the next read without any caching.
 */
namespace PCL;

/// <summary>
/// 世界备份与环境还原点的用户偏好（启动器设置页中的“备份”一组）。
/// 设置页的 CheckWorldBackupAuto、TextWorldBackupRetention、CheckHistoryAutoCreate、TextHistoryRetention 依次绑定下面读取的四个键。
/// </summary>
internal static class BackupPreferences
{
    internal static bool WorldAutoEnabled(ModMinecraft.McInstance Instance) => Settings.Get<bool>("LaunchWorldBackupAuto");

    /// <summary>保留的世界备份数；选择“全部保留”时不限。</summary>
    internal static int WorldRetention(ModMinecraft.McInstance Instance) =>
        Settings.Get<bool>("LaunchWorldBackupKeepAll") ? int.MaxValue : Settings.Get<int>("LaunchWorldBackupRetention");

    internal static bool HistoryAutoEnabled(ModMinecraft.McInstance Instance) => Settings.Get<bool>("LaunchEnvironmentHistoryAuto");
    internal static bool HistoryAutoCleanup(ModMinecraft.McInstance Instance) => Settings.Get<bool>("LaunchEnvironmentHistoryAutoCleanup");
    /// <summary>
    /// This is a plain count with no keep-all switch, unlike WorldRetention, which returns
    /// int.MaxValue when keep-all is set.
    /// </summary>
    internal static int HistoryRetention(ModMinecraft.McInstance Instance) => Settings.Get<int>("LaunchEnvironmentHistoryRetention");
}
