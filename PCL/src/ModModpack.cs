namespace PCL;

internal static class ModModpack
{
    /// <summary>
    /// 安装整合包；File 为空时让用户选择文件。
    /// </summary>
    internal static void ModpackInstall(string? File)
    {
        File ??= MeloongCore.Wpf.Dialogs.SelectFile("选择整合包文件", false, null, [(["zip", "mrpack"], "整合包文件")]).FirstOrDefault();
        if (File is null) return;
        ModBase.RunInThread(() =>
        {
            try
            {
                // 新实例是一个空的版本文件夹：按没有基线的整合包更新比对、下载并应用，游戏组件的版本 json 随之写入。
                var Stage = ModMain.RequestTaskTempFolder();
                var Package = ModpackUpdate.ReadPackage(File, Path.Combine(Stage, "files"), default);
                var Folder = Path.Combine(ModMinecraft.McFolderSelected, "versions", Package.Name);
                if (Directory.Exists(Folder)) { ModMain.Hint($"已存在名为 {Package.Name} 的实例！", ModMain.HintType.Red); return; }
                var Plan = ModpackUpdate.Plan(Folder, null, Package);
                ModpackUpdate.DownloadChanges(Plan, Package.Stage, default);
                var Build = Path.Combine(Stage, "runtime");
                LoaderFileOperation.CreateWorkload(new ModLoader.LoaderCombo<string>("安装整合包游戏组件", ModDownloadLib.McInstallLoadersGet(new()
                {
                    NewInstanceName = Package.Name, InstanceFolder = Build, Components = new PCLCS.McComponents(Package.Minecraft, Package.Loaders), IsIntermediateOutput = true
                })), Build)();
                ModpackUpdate.Commit(Plan, Folder, default, Directory.GetFiles(Build).ToDictionary(Path.GetFileName, Path => Path)!);
                ModMinecraft.McInstanceListForceRefresh = true;
                ModMain.Hint($"整合包 {Package.Name} 已安装！", ModMain.HintType.Green);
            }
            catch (Exception Ex) { MeloongCore.Logger.Error(Ex, "安装整合包失败"); }
        });
    }
}
