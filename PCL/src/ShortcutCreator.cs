/*
 * Creates a Windows .lnk shortcut to the running launcher executable. Prompt checks that the
 * process path exists, asks the user to pick the desktop or the Start menu, then calls Create and
 * reports the result through coloured hints. Create checks its arguments and makes the folder if
 * it is missing. It then drives the WScript.Shell COM object by late-bound reflection to set the
 * target, working directory, description and icon, and saves the shortcut.
 */
using System.IO;
using MeloongCore;
using PCLCS;
using PCL;

namespace PCL;

/// <summary>
/// 创建指向本启动器自身的中文 .lnk 快捷方式。
/// </summary>
internal static class ShortcutCreator
{
    /// <summary>
    /// 选择并创建快捷方式，返回创建后的 .lnk 路径；取消或失败返回 null。
    /// </summary>
    internal static string? Prompt()
    {
        // ModBase.PathExe is the launcher's folder; the shortcut points at the running exe itself.
        var target = Environment.ProcessPath;
        // ProcessPath can be null, and the file must still exist on disk.
        if (string.IsNullOrEmpty(target) || !File.Exists(target))
        {
            PCL.ModMain.Hint("找不到启动器自身的位置，无法创建快捷方式。", PCL.ModMain.HintType.Red, true);
            return null;
        }
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var desktopLnk = Path.Combine(desktop, "PCL_Max.lnk");
        var startMenuLnk = Path.Combine(startMenu, "PCL_Max.lnk");
        var choice = ModMain.MyMsgBox(
            "这个快捷方式不会自动删除，在删除或移动启动器前请手动移除快捷方式。\r\n\r\n" +
            $"桌面位置：{desktopLnk}\r\n" +
            $"开始菜单位置：{startMenuLnk}",
            "选择快捷方式位置", "取消", "桌面", "开始菜单");
        // Buttons count from 1, so 1 is cancel, 2 is the desktop and 3 is the Start menu. Any
        // other result, including closing the box, returns null.
        if (choice is not (2 or 3)) return null;
        var shortcut = choice == 2 ? desktopLnk : startMenuLnk;
        try
        {
            Create(shortcut, target);
            PCL.ModMain.Hint(
                $"已在{(choice == 2 ? "桌面" : "开始菜单")}创建快捷方式。",
                PCL.ModMain.HintType.Green, true);
            return shortcut;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "创建快捷方式失败");
            PCL.ModMain.Hint($"创建快捷方式失败：{ex.Message}", PCL.ModMain.HintType.Red, true);
            return null;
        }
    }

    /// <summary>
    /// 用 WScript.Shell 把 shortcut 指向 target，必要时先创建快捷方式所在的目录。
    /// </summary>
    internal static void Create(string shortcut, string target)
    {
        if (string.IsNullOrWhiteSpace(shortcut))
            throw new ArgumentException("快捷方式路径不能为空。", nameof(shortcut));
        if (string.IsNullOrWhiteSpace(target))
            throw new ArgumentException("目标路径不能为空。", nameof(target));
        var directory = Path.GetDirectoryName(shortcut);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);
        // Passing true makes a missing ProgID throw instead of returning a null type.
        var type = Type.GetTypeFromProgID("WScript.Shell", true);
        var shell = Activator.CreateInstance(type);
        // The COM object is reached only through InvokeMember, with no interop types, so member
        // names must match the COM interface exactly.
        var lnk = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
            null, shell, new object[] { shortcut });
        lnk!.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { target });
        // GetDirectoryName gives null for a root path, so the path root is used instead.
        lnk.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lnk,
            new object[] { Path.GetDirectoryName(target) ?? Path.GetPathRoot(target)! });
        lnk.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { "PCL_Max 启动器" });
        // Index 0 selects the first icon embedded in the executable.
        lnk.GetType().InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { $"{target},0" });
        // Nothing is written to disk until Save runs.
        lnk.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
    }
}
