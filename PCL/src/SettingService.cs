using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static PCL.ModMinecraft;

namespace PCL
{
    /// <summary>
    /// Binds a page's named setting controls to their setting keys, for the launcher or for one
    /// instance. A control whose name is not listed here is left to its page.
    /// </summary>
    internal static class SettingService
    {
        private static readonly string[] Sources = ["镜像源优先", "官方源优先", "仅官方源"];

        /// <summary>Control name → setting key, and the items of a ComboBox (its index is the value).</summary>
        private static readonly Dictionary<string, (string Key, string[] Items)> Controls = new()
        {
            ["ComboDownloadSource"] = ("ToolDownloadSource", Sources),
            ["ComboDownloadVersion"] = ("ToolDownloadVersion", Sources),
            ["SliderDownloadThread"] = ("ToolDownloadThread", null),
            ["SliderDownloadSpeed"] = ("ToolDownloadSpeed", null),
            ["CheckWorldBackupAuto"] = ("LaunchWorldBackupAuto", null),
            ["TextWorldBackupRetention"] = ("LaunchWorldBackupRetention", null),
            ["CheckHistoryAutoCreate"] = ("LaunchEnvironmentHistoryAuto", null),
            ["TextHistoryRetention"] = ("LaunchEnvironmentHistoryRetention", null),
            ["CheckModDownloadDependencies"] = ("ToolModDownloadDependencies", null),
            ["ComboDownloadMod"] = ("ToolDownloadMod", Sources),
            ["ComboDownloadTranslateV2"] = ("ToolDownloadTranslateV2", ["中文译名在前", "英文原名在前", "仅英文原名"]),
            ["ComboModLocalNameStyle"] = ("ToolModLocalNameStyle", ["显示名称", "显示文件名"]),
            ["CheckHelpChinese"] = ("ToolHelpChinese", null),
            ["ComboSystemActivity"] = ("SystemSystemActivity", ["显示全部公告", "仅重要公告", "关闭公告"]),
            ["TextSystemCache"] = ("SystemSystemCache", null),
            ["SliderDebugAnim"] = ("SystemDebugAnim", null),
            ["CheckDebugMode"] = ("SystemDebugMode", null),
            ["CheckDebugSkipCopy"] = ("SystemDebugSkipCopy", null),
            ["CheckDebugDelay"] = ("SystemDebugDelay", null)
        };

        private static readonly ConditionalWeakTable<object, StrongBox<McInstance>> Instances = new();
        private static bool Refreshing;

        /// <summary>Instance null binds the launcher-wide settings.</summary>
        internal static void BindNativeControls(FrameworkElement Page, McInstance Instance)
        {
            Instances.AddOrUpdate(Page, new StrongBox<McInstance>(Instance));
            foreach (var (Name, (_, Items)) in Controls)
            {
                switch (Page.FindName(Name))
                {
                    case ComboBox Combo:
                        Combo.ItemsSource = Items;
                        Combo.SelectionChanged += (_, _) => { if (Combo.SelectedIndex >= 0) Write(Name, Combo.SelectedIndex, Instance); };
                        break;
                    case ToggleButton Check:
                        Check.Checked += (_, _) => Write(Name, true, Instance);
                        Check.Unchecked += (_, _) => Write(Name, false, Instance);
                        break;
                    case Slider Slider: Slider.ValueChanged += (_, _) => Write(Name, (int)Slider.Value, Instance); break;
                    case TextBox Box: Box.TextChanged += (_, _) => Write(Name, Box.Text, Instance); break;
                }
            }
            RefreshSettings(Page);
        }

        /// <summary>Shows the saved values; the controls' change handlers write nothing meanwhile.</summary>
        internal static void RefreshSettings(FrameworkElement Page)
        {
            var Instance = InstanceOf(Page);
            Refreshing = true;
            try
            {
                foreach (var (Name, (Key, _)) in Controls)
                {
                    switch (Page.FindName(Name))
                    {
                        case ComboBox Combo: Combo.SelectedIndex = Settings.Get<int>(Key, Instance); break;
                        case ToggleButton Check: Check.IsChecked = Settings.Get<bool>(Key, Instance); break;
                        case Slider Slider: Slider.Value = Settings.Get<int>(Key, Instance); break;
                        case TextBox Text: Text.Text = Settings.Get<string>(Key, Instance); break;
                    }
                }
            }
            finally { Refreshing = false; }
        }

        /// <summary>Removes the saved values of the page's controls, so their defaults apply again.</summary>
        internal static void ResetSettings(FrameworkElement Page)
        {
            foreach (var (Name, (Key, _)) in Controls)
                if (Page.FindName(Name) != null) Settings.Reset(Key, InstanceOf(Page));
        }

        private static McInstance InstanceOf(FrameworkElement Page) => Instances.TryGetValue(Page, out var Box) ? Box.Value : null;

        /// <summary>Saves a control's value under its key; a text that does not fit the key's type is logged and not saved.</summary>
        internal static void Write(string Name, object Value, McInstance Instance)
        {
            if (!Refreshing) Settings.SetSafe(Controls[Name].Key, Convert.ToString(Value, CultureInfo.InvariantCulture), Instance);
        }
    }
}
