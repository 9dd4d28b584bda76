/*
 * Connects the toolbox page's shared runtime to this launcher's own modules. A scanner class
 * forwards folder queries unchanged to LegacyMinecraftDirectoryScanner. A single static
 * LegacyToolboxPageRuntime is built from a host object whose delegates call into the main window,
 * the download and loader classes, the dialogs and the Minecraft folder list. The runtime goes
 * through these delegates rather than calling the modules directly, and the generic arguments fix
 * which concrete file, download, save-task and combo types it works with.
 */
using System.IO;
using System.Linq;
using System.Windows.Controls;
using MeloongCore;
using MeloongCore.Wpf;
using PCL.My;
using PCLCS;
using PCLLF.Wpf.Glass;

namespace PCL
{
    /// <summary>
    /// Has only static forwarders; the private constructor means no instance can be created.
    /// </summary>
    internal sealed class McInstanceDirectoryScanner
    {
        private McInstanceDirectoryScanner()
        {
        }

        /// <summary>
        /// Returns exactly what LegacyMinecraftDirectoryScanner gives for the path, so empty or
        /// missing folders are handled there.
        /// </summary>
        internal static DirectoryInfo[] GetDirectories(string Folder)
        {
            return LegacyMinecraftDirectoryScanner.GetDirectories(Folder);
        }

        /// <summary>
        /// Passes the DirectoryInfo straight through and returns the legacy scanner's answer
        /// unchanged.
        /// </summary>
        internal static bool HasFiles(DirectoryInfo Folder)
        {
            return LegacyMinecraftDirectoryScanner.HasFiles(Folder);
        }
    }

    /// <summary>
    /// Holds the single toolbox runtime instance, created in its static field initializer.
    /// </summary>
    internal sealed class AuxiliaryPageRuntime
    {
        /// <summary>
        /// Each host member is a lambda or method group that runs only when the runtime calls it.
        /// AvailableMemory converts the unsigned memory count with checked, so a value above
        /// long.MaxValue throws instead of wrapping. SelectFolder yields null when the dialog
        /// returns no folder. NewFile wraps the single url in a one-element array with a
        /// minimum-size checker. NewCombo lists the download and save loaders in that order.
        /// SetStateCallback casts the changed loader back to LoaderCombo&lt;int&gt; before passing
        /// it on.
        /// </summary>
        internal static readonly LegacyToolboxPageRuntime<ModNet.NetFile, ModNet.LoaderDownload,
            ModLoader.LoaderTask<int, int>, ModLoader.LoaderCombo<int>> Tools =
            new LegacyToolboxPageRuntime<ModNet.NetFile, ModNet.LoaderDownload, ModLoader.LoaderTask<int, int>,
                ModLoader.LoaderCombo<int>>(new LegacyToolboxPageHost<ModNet.NetFile, ModNet.LoaderDownload,
                ModLoader.LoaderTask<int, int>, ModLoader.LoaderCombo<int>>
            {
                Common = SetupPageRuntime.Common,
                LuckIdentify = () => ModBase.Identify,
                LuckTimeChanged = () =>
                {
                    // Reads FrmMain once, so the null check and the property read use the same
                    // window; before it exists the answer is false.
                    var frmMain = ModMain.FrmMain;
                    if (frmMain != null) return frmMain.IsSystemTimeChanged;
                    return false;
                },
                CurrentPage = () =>
                {
                    // Yields null while the test page form is absent, rather than throwing.
                    var frmOtherTest = ModMain.FrmOtherTest;
                    return frmOtherTest != null ? frmOtherTest.Controller : null;
                },
                HasMain = () => ModMain.FrmMain != null,
                RefreshTaskButton = pulse => ModMain.FrmMain?.RefreshTaskButton(pulse),
                HasRunningGame = () => ModWatcher.HasRunningMinecraft,
                LaunchLoading = () => ModLaunch.McLaunchLoader.State == ModBase.LoadState.Loading,
                HasDownloadingTask = () => ModNet.HasDownloadingTask(false),
                HasGameFolders = () => ModMinecraft.McFolderList.Any(),
                HasAdminRole = WindowsUtils.HasAdminRole,
                StartFolderLoader = () => ModMinecraft.McFolderListLoader.Start(null, false),
                WaitFolderLoader = () => ModMinecraft.McFolderListLoader.WaitForExit(),
                OptimizeNative = NativeMemoryOptimizer.Run,
                GameFolders = () => ModMinecraft.McFolderList.Select(Item => Item.Location),
                AvailableMemory = () => checked((long)MyWpfExtension.Computer.Info.AvailablePhysicalMemory),
                RunElevated = ModBase.RunAsAdmin,
                AcquireCleanup = PageOtherTest.AcquireCleanup,
                AcquireMemory = PageOtherTest.AcquireMemory,
                ReadCleanup = PageOtherTest.ReadCleanup,
                ReleaseCleanup = PageOtherTest.ReleaseCleanup,
                ReleaseMemory = PageOtherTest.ReleaseMemory,
                NewThread = (work, name) => ModBase.RunInNewThread(work, name, System.Threading.ThreadPriority.Normal),
                RandomOne = values => ModBase.RandomOne(values),
                SaveFile = (title, name) => ModBase.RunInUiWait(() => Dialogs.SaveFile(title, name)),
                SelectFolder = () => Dialogs.SelectFolder("选择目标文件夹").FirstOrDefault(),
                StartProcess = path => ModBase.StartProcess(path, ""),
                ValidateFolder = path => new ValidateFolderPath(false).Validate(path),
                AddValidation = (textBox, rule) => textBox.ValidateRules.Add(new ValidateFunc(rule)),
                AddFolderValidation = textBox => textBox.ValidateRules.Add(new ValidateFolderPath(false)),
                CreateSession = (folder, name) => ToolboxDownloadSession.Create(folder, name),
                NewFile = (url, path, minimum, browser) => new ModNet.NetFile([url], path, new FileChecker()
                {
                    MinSize = minimum
                }, browser),
                SetCredentialHeaders = (file, allow) => file.AllowCredentialHeaders = allow,
                SetMergeFinished = (file, callback) => file.CanceledMergeFinished = callback,
                NewDownload = (name, files) => new ModNet.LoaderDownload(name, files),
                NewSave = (name, work) => new ModLoader.LoaderTask<int, int>(name, task => work(task), null,
                    System.Threading.ThreadPriority.Normal),
                SaveCanceled = task => task.IsCanceled,
                SaveWeight = (task, weight) => task.ProgressWeight = weight,
                NewCombo = (name, download, save) => new ModLoader.LoaderCombo<int>(name, new ModLoader.LoaderBase[] { download, save }),
                ComboState = loader => (int)loader.State,
                ComboName = loader => loader.Name,
                ComboError = loader => loader.Error,
                SetStateCallback = (loader, callback) =>
                    loader.OnStateChanged = changed => callback((ModLoader.LoaderCombo<int>)changed),
                StartCombo = loader => loader.Start(null, false),
                AddTaskbar = loader => ModLoader.LoaderTaskbarAdd(loader),
                NewUuid = ModBase.GetUuid
            });
    }
}
