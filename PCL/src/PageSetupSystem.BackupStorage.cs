/*
 * Handles the two backup-storage buttons: one moves world backups and environment restore points
 * to a new folder, and the other opens the current folder in Explorer. The move flow runs in a
 * fixed order. It asks for a folder, normalizes it, skips a no-op, validates, and asks for
 * confirmation. Only then does it call BackupStorage.StartMove, whose callback refreshes the page
 * and reports failure, partial cleanup or cancellation. Folder selection, confirmation and error
 * display go through the replaceable delegate fields declared in the other part of this class.
 */
using MeloongCore;
using System;
using System.IO;

namespace PCL
{
    public partial class PageSetupSystem
    {
        private void BtnBackupStorageChoose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // A running move blocks a second one; the button is also disabled then, so this
                // guards a stale click.
                if (BackupStorage.IsChanging) { ModMain.Hint("备份数据正在迁移，请稍候。", ModMain.HintType.Blue); return; }
                var selected = SelectBackupFolder();
                if (string.IsNullOrWhiteSpace(selected)) return;
                var normalized = Path.GetFullPath(selected); var old = BackupStorage.Root;
                // Same-folder choices do nothing, compared case-insensitively and without trailing
                // separators; for example "D:\Backup\" and "d:\backup" match.
                if (string.Equals(normalized.TrimEnd('\\', '/'), old.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
                normalized = BackupStorage.Location.ValidateDestination(normalized);
                if (!ConfirmBackupMove(old, normalized)) return;
                // A false return means no move was started, so the busy hint is shown. The
                // callback refreshes first so the button and status reflect the finished move. It
                // then reports exactly one outcome: failure, a completed or partial cleanup (with
                // the old root to check), or cancellation.
                if (!BackupStorage.StartMove(normalized, (result, failure, canceled) => {
                    RefreshBackupStorage();
                    if (failure != null) { Logger.Warn(failure, "迁移备份存储位置失败"); ReportBackupStorageError(failure.Message); }
                    else if (result != null) ModMain.Hint(result.CleanupComplete ? "备份与还原点已迁移，新位置已生效。" : "新位置已生效，旧目录部分文件未清理，请保留并检查：" + result.PreviousRoot,
                        result.CleanupComplete ? ModMain.HintType.Green : ModMain.HintType.Red);
                    else if (canceled) ModMain.Hint("迁移已取消，原备份位置保持有效。", ModMain.HintType.Blue);
                })) ModMain.Hint("备份数据正在迁移，请稍候。", ModMain.HintType.Blue);
                // Refreshing right after starting disables the choose button and shows the
                // progress status while the move runs.
                RefreshBackupStorage();
            }
            catch (Exception ex)
            {
                // Validation or dialog errors end up here, and the page is refreshed so it shows
                // the root still in effect.
                Logger.Warn(ex, "更改备份存储位置失败");
                ReportBackupStorageError(ex.Message); RefreshBackupStorage();
            }
        }

        private void BtnBackupStorageOpen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var root = BackupStorage.Root;
                // The root may not exist yet, so a hint is shown instead of opening Explorer.
                if (!Directory.Exists(root)) { ModMain.Hint("当前备份目录尚未创建。", ModMain.HintType.Blue); return; }
                ModBase.OpenExplorer(root);
            }
            catch (Exception ex) { ModMain.MyMsgBox(ex.Message, "无法打开备份目录"); }
        }
    }
}
