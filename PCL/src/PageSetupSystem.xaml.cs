/*
 * Code-behind for the system settings page. Most controls are bound through SettingService, and
 * this class adds slider hint text, a one-time download-thread warning, the modpack-mode switch,
 * backup retention combo boxes and the backup storage display. Reload raises
 * ModAnimation.AniControlEnabled while it refreshes, and handlers check it so loaded values are
 * not mistaken for user input. The _bindingMode and BindingBackupRetention flags do the same for
 * the modpack box and the retention combos.
 */
using System.Windows;
using System.Windows.Controls;
using PCLLF.Wpf.Glass;
using System.Linq;
using System.Linq.Expressions;
using System;
using MeloongCore;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace PCL
{
    public partial class PageSetupSystem : GlassWorkspacePage
    {
        /// <summary>
        /// Set while code changes the modpack checkbox, so ModeChanged ignores that change and does
        /// not re-enter Toggle.
        /// </summary>
        bool _bindingMode;
        /// <summary>
        /// Keeps at most one warning queued on the dispatcher.
        /// </summary>
        bool _threadWarningQueued;
        /// <summary>
        /// Set during RefreshBackupRetention so the selection handlers update visibility without
        /// writing settings back.
        /// </summary>
        bool BindingBackupRetention;
        /// <summary>
        /// Yields the first selected folder or null; the choose handler treats empty input as
        /// cancel.
        /// </summary>
        internal Func<string> SelectBackupFolder = () => MeloongCore.Wpf.Dialogs.SelectFolder("选择备份与还原点存储位置（空文件夹）", false, BackupStorage.Root).FirstOrDefault();
        /// <summary>
        /// Counts as consent only when the dialog returns 2, the second button.
        /// </summary>
        internal Func<string, string, bool> ConfirmBackupMove = (oldRoot, newRoot) => ModMain.MyMsgBox($"将世界备份和环境还原点从：\r\n{oldRoot}\r\n\r\n迁移到：\r\n{newRoot}\r\n\r\n数据复制并校验成功后才切换位置，随后清理旧目录。请选择空文件夹，并等待当前游戏和文件任务结束。", "更改备份存储位置", "取消", "迁移", "", true, false) == 2;
        internal Action<string> ReportBackupStorageError = message => ModMain.MyMsgBox(message, "备份迁移未完成");

        public PageSetupSystem()
        {
            InitializeComponent();
            AttachScroll(PanBack, true);
            AttachPlaceholder(TextSystemCache, "默认");
            SettingService.BindNativeControls(this, null);
            // The slider is zero-based, so 63 shows "64".
            BindHint(SliderDownloadThread, value => (value + 1).ToString());
            BindHint(SliderDownloadSpeed, SpeedLimitText);
            // The value 30 means off; otherwise 9 shows "1x" and 14 shows "1.5x".
            BindHint(SliderDebugAnim, value => value == 30 ? "关闭" : $"{(value + 1) / 10.0:0.#}x");
            SliderDownloadThread.ValueChanged += (_, _) => QueueThreadWarning();
            // The warning is suppressed while dragging, so releasing the mouse queues it again.
            SliderDownloadThread.LostMouseCapture += (_, _) => QueueThreadWarning();
            CheckDebugMode.Checked += DebugModeChanged;
            CheckDebugMode.Unchecked += DebugModeChanged;
            CheckModpackMode.Checked += ModeChanged;
            CheckModpackMode.Unchecked += ModeChanged;
            BtnSystemSettingExp.Click += (_, _) => ModMain.Hint("该功能尚在开发中！", ModMain.HintType.Blue, false);
            BtnSystemSettingImp.Click += (_, _) => ModMain.Hint("该功能尚在开发中！", ModMain.HintType.Blue, false);
            RefreshBackupRetention();
            Loaded += (_, _) => { PanBack.ScrollToTop(); Reload(); RefreshBackupStorage(); };
        }

        public void Reload()
        {
            // The finally block restores the counter even if a refresh throws.
            ModAnimation.AniControlEnabled += 1;
            try { SettingService.RefreshSettings(this); RefreshModpackSwitch(); RefreshBackupRetention(); }
            finally { ModAnimation.AniControlEnabled -= 1; }
        }

        internal void RefreshModpackSwitch()
        {
            _bindingMode = true;
            try
            {
                CheckModpackMode.IsChecked = ModModpackMode.Enabled;
                // The label and checkbox are hidden together when the mode cannot be enabled.
                LabModpackMode.Visibility = CheckModpackMode.Visibility = ModModpackMode.CanEnable ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _bindingMode = false; }
        }
        void ModeChanged(object sender, RoutedEventArgs args) { if (!IsLoaded || _bindingMode) return; _bindingMode = true; try { ModModpackMode.Toggle(CheckModpackMode); } finally { _bindingMode = false; } }

        public void Reset()
        {
            // The two retention keys are reset here by name, and Reload runs even if resetting
            // failed so the page shows what is stored.
            try { Settings.Reset("LaunchWorldBackupKeepAll"); Settings.Reset("LaunchEnvironmentHistoryAutoCleanup"); SettingService.ResetSettings(this); Logger.Info("已初始化启动器页设置"); ModMain.Hint("已初始化启动器页设置！", ModMain.HintType.Green); }
            catch (Exception ex) { Logger.Error(ex, "初始化启动器页设置失败"); }
            Reload();
        }

        /// <summary>
        /// Slider positions map to speeds in three steps. Positions 0–14 step by 0.1 (0→0.1,
        /// 14→1.5), 15–31 step by 0.5 (15→2, 31→10), and 32–41 step by 1 (32→11, 41→20); 42 and
        /// above mean unlimited.
        /// </summary>
        static string SpeedLimitText(int value) => value switch
        {
            <= 14 => $"{(value + 1) * 0.1:0.#} M/s",
            <= 31 => $"{(value - 11) * 0.5:0.#} M/s",
            <= 41 => $"{value - 21} M/s",
            _ => "无限制"
        };

        static void BindHint(Slider slider, Func<int, string> format)
        {
            // The hint shows the current value at once and is refreshed on every change; the cast
            // truncates the value.
            var hint = new GlassPageResources.SliderDragHint(slider);
            hint.SetText(format((int)slider.Value));
            slider.ValueChanged += (_, _) => hint.SetText(format((int)slider.Value));
        }

        void QueueThreadWarning()
        {
            // The warning is queued only for 100 or more threads, with no drag in progress, no
            // reload running, and no earlier warning shown.
            if (_threadWarningQueued || !IsLoaded || ModAnimation.AniControlEnabled != 0 || SliderDownloadThread.IsMouseCaptureWithin || SliderDownloadThread.Value < 100 || Settings.Get<bool>("HintDownloadThread")) return;
            _threadWarningQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                _threadWarningQueued = false;
                // The state is checked again because it can change before the background callback
                // runs; the flag is saved before the dialog so it appears only once.
                if (!IsLoaded || SliderDownloadThread.Value < 100 || Settings.Get<bool>("HintDownloadThread")) return;
                Settings.Set("HintDownloadThread", true);
                ModMain.MyMsgBox("如果设置过多的下载线程，可能会导致下载时出现严重的卡顿。\r\n一般设置 64 线程即可满足大多数下载需求。", "警告", "我知道了");
            }));
        }

        void DebugModeChanged(object sender, RoutedEventArgs args) { if (IsLoaded && ModAnimation.AniControlEnabled == 0) ModMain.Hint("部分调试信息将在刷新或启动器重启后切换显示！", ModMain.HintType.Blue); }

        void RefreshBackupRetention()
        {
            BindingBackupRetention = true;
            try
            {
                // The index meanings differ between the two combos: world index 0 means keep all,
                // while history index 1 means automatic cleanup.
                ComboWorldBackupRetention.SelectedIndex = Settings.Get<bool>("LaunchWorldBackupKeepAll") ? 0 : 1;
                ComboHistoryRetention.SelectedIndex = Settings.Get<bool>("LaunchEnvironmentHistoryAutoCleanup") ? 1 : 0;
                PanWorldBackupRetentionCount.Visibility = ComboWorldBackupRetention.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
                PanHistoryRetentionCount.Visibility = ComboHistoryRetention.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { BindingBackupRetention = false; }
        }

        void WorldBackupRetentionChanged(object sender, SelectionChangedEventArgs args)
        {
            // SelectionChanged can fire during InitializeComponent before the named fields are
            // assigned, so nulls and a missing selection are ignored.
            if (ComboWorldBackupRetention == null || PanWorldBackupRetentionCount == null || ComboWorldBackupRetention.SelectedIndex < 0) return;
            var keepAll = ComboWorldBackupRetention.SelectedIndex == 0;
            PanWorldBackupRetentionCount.Visibility = keepAll ? Visibility.Collapsed : Visibility.Visible;
            if (!BindingBackupRetention) Settings.Set("LaunchWorldBackupKeepAll", keepAll);
        }

        void HistoryRetentionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (ComboHistoryRetention == null || PanHistoryRetentionCount == null || ComboHistoryRetention.SelectedIndex < 0) return;
            var automatic = ComboHistoryRetention.SelectedIndex == 1;
            PanHistoryRetentionCount.Visibility = automatic ? Visibility.Visible : Visibility.Collapsed;
            if (!BindingBackupRetention) Settings.Set("LaunchEnvironmentHistoryAutoCleanup", automatic);
        }

        void RefreshBackupStorage()
        {
            // Reading Root can throw, so its message is shown in place of the path.
            try { TextBackupStoragePath.Text = BackupStorage.Root; }
            catch (Exception ex) { TextBackupStoragePath.Text = "无法读取存储位置：" + ex.Message; }
            var changing = BackupStorage.IsChanging;
            BtnBackupStorageChoose.IsEnabled = !changing;
            LabBackupStorageStatus.Text = changing ? "正在迁移，请在任务列表中查看进度。" : "";
            LabBackupStorageStatus.Visibility = changing ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
