/*
 * Connects a generic dependency auto-fill engine to this program's own resource, download and
 * logging types, and exposes it through a few static wrappers. CreateHost fills a host object with
 * delegates that forward to existing members, and the one shared Service is built from it when the
 * class is first used. BuildPlan, Install and ResetIndexLookups pass their arguments straight
 * through to that Service. When the engine needs files downloaded, its Download delegate calls
 * DownloadFiles. DownloadFiles either waits on a single loader or builds a per-file task through
 * CreateDownloadTask and shows it in the UI.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PCLCS;
namespace PCL
{
    internal sealed class ModDependencyAutoFill
    {
        /// <summary>
        /// Empty subclasses that close the generic item and plan data types, so the long engine
        /// type and the wrappers can refer to them by a short name.
        /// </summary>
        internal class Item : ModDependencyAutoFillItemData<ResourceVersion, Item>
        {
        }

        internal class Plan : ModDependencyAutoFillPlanData<ModDependencyInspector.InspectionReport, Item, ModDependencyActivation.Item>
        {
        }

        /// <summary>
        /// Built once when the type is initialised and shared by every wrapper below, so any state
        /// the engine keeps is shared process-wide until ResetIndexLookups clears it.
        /// </summary>
        internal static readonly ModDependencyAutoFillEngine<ModDependencyInspector.InspectionContext, ModDependencyInspector.ModInfo, ModDependencyInspector.Dependency, ModDependencyInspector.DependencyEdge, ModDependencyInspector.InspectionIssue, ModDependencyInspector.RemovalImpact, ModDependencyInspector.InspectionReport, ModDependencyInspector.OnlineProjectInfo, ModDependencyInspector.OnlineDependency, ModDependencyInspector.OnlineFileInfo, ResourceVersion, ModNet.NetFile, Item, Plan, ModDependencyActivation.Item, ModDependencyOnline.LookupOptions, ModDependencyOnline.LookupCache> Service = new ModDependencyAutoFillEngine<ModDependencyInspector.InspectionContext, ModDependencyInspector.ModInfo, ModDependencyInspector.Dependency, ModDependencyInspector.DependencyEdge, ModDependencyInspector.InspectionIssue, ModDependencyInspector.RemovalImpact, ModDependencyInspector.InspectionReport, ModDependencyInspector.OnlineProjectInfo, ModDependencyInspector.OnlineDependency, ModDependencyInspector.OnlineFileInfo, ResourceVersion, ModNet.NetFile, Item, Plan, ModDependencyActivation.Item, ModDependencyOnline.LookupOptions, ModDependencyOnline.LookupCache>(CreateHost());

        /// <summary>
        /// Each property gives the engine a way to read, write or act on ResourceVersion, NetFile
        /// and report values without knowing those types; ReleaseType is cast to int before it
        /// reaches the engine.
        /// </summary>
        private static ModDependencyAutoFillHost<ModDependencyInspector.InspectionReport, ResourceVersion, ModNet.NetFile, Plan, ModDependencyOnline.LookupOptions> CreateHost()
        {
            return new ModDependencyAutoFillHost<ModDependencyInspector.InspectionReport, ResourceVersion, ModNet.NetFile, Plan, ModDependencyOnline.LookupOptions>()
            {
                ApplyTransaction = (gameRoot, versionFolder, operations, token) => ModpackUpdate.ApplyTransaction(gameRoot, versionFolder, operations, token),
                ParseVersion = raw => ResourceVersion.FromPlatformJson(raw, ResourceTypes.Mod),
                ResourceType = value => value.ResourceType,
                DownloadAvailable = value => value.DownloadAvailable,
                Size = value => value.Size,
                GameVersions = value => value.GameVersions,
                ModLoaders = value => value.ModLoaders,
                SetModLoaders = (value, loaders) => value.ModLoaders = loaders,
                Id = value => value.Id,
                FileName = value => value.FileName,
                Hash = value => value.Hash,
                Display = value => value.Display,
                DownloadUrls = value => value.DownloadUrls,
                SetDownloadUrls = (value, urls) => value.DownloadUrls = urls,
                ReleaseType = value => (int)value.ReleaseType,
                ReleaseDate = value => value.ReleaseDate,
                ToNetFile = (value, fileName, gameVersion, loaders) => value.ToNetFile(fileName, ResourceVersion.DownloadReason.Dependency, gameVersion, loaders),
                Enrich = (report, root, token, options) => ModDependencyOnline.Enrich(report, root, token, options),
                DefaultRequest = (url, method, body, token) => ModDependencyOnline.DefaultRequest(url, method, body, token),
                SafeName = name => InstanceResourceStore.SafeName(name),
                EnsureWithin = (root, name) => InstanceResourceStore.EnsureWithin(root, name),
                DeleteStage = (root, stage) => InstanceResourceStore.DeleteStage(root, stage),
                FileHash = (name, md5) => InstanceResourceUpdates.FileHash(name, md5),
                Download = (plan, files, token) => DownloadFiles(plan, files, token),
                Info = message => MeloongCore.Logger.Info(message),
                Warn = (error, message) => MeloongCore.Logger.Warn(error, message),
                RefreshOptions = () => ModBase.RunInUi(FormMain.RefreshLaunchDependencyOptions),
                CandidateMismatch = (index, message) => new CandidateMismatchException(index, message)
            };
        }

        /// <summary>
        /// Options defaults to null and is forwarded unchanged.
        /// </summary>
        internal static Plan BuildPlan(string Root, ModDependencyInspector.InspectionReport Report, System.Threading.CancellationToken Token, ModDependencyOnline.LookupOptions Options = null)
        {
            return Service.BuildPlan(Root, Report, Token, Options);
        }

        /// <summary>
        /// Built by the host's CandidateMismatch delegate, passing the candidate index and message
        /// on to the base exception.
        /// </summary>
        private class CandidateMismatchException : DependencyCandidateMismatchException
        {
            internal CandidateMismatchException(int Index, string Message) : base(Index, Message)
            {
            }
        }

        /// <summary>
        /// A null Download is forwarded as is; the host's own Download delegate points at
        /// DownloadFiles.
        /// </summary>
        internal static int Install(Plan Plan, System.Threading.CancellationToken Token, Action<List<ModNet.NetFile>, System.Threading.CancellationToken> Download = null)
        {
            return Service.Install(Plan, Token, Download);
        }

        /// <summary>
        /// Turns the engine's batch into one LoaderDownload per step, each holding that step's
        /// single file and its Block and ProgressWeight; a batch with three steps gives a combo of
        /// three loaders under the batch name.
        /// </summary>
        internal static ModLoader.LoaderCombo<int> CreateDownloadTask(Plan Plan, List<ModNet.NetFile> Files)
        {
            var batch = Service.CreateDownloadTask(Plan, Files);
            var entries = new List<ModLoader.LoaderBase>();
            foreach (var step in batch.Steps)
            {
                entries.Add(new ModNet.LoaderDownload(step.Name, new ModNet.NetFile[] { step.File })
                {
                    Block = step.Block,
                    ProgressWeight = step.ProgressWeight
                });
            }
            return new ModLoader.LoaderCombo<int>(batch.Name, entries)
            {
                OnStateChanged = ModDownloadLib.LoaderStateChangedHintOnly
            };
        }

        /// <summary>
        /// Blocks the calling thread until the download finishes or Token cancels it.
        /// </summary>
        private static void DownloadFiles(Plan Plan, List<ModNet.NetFile> Files, System.Threading.CancellationToken Token)
        {
            // With no main form there is nowhere to show a task, so all files go into one loader
            // that is waited on directly, with no taskbar entry.
            if (ModMain.FrmMain == null)
            {
                var download = new ModNet.LoaderDownload("下载必需前置", Files);
                // Links cancellation to the loader; the using block removes the registration once
                // the wait returns, so a later cancel does not reach a finished loader.
                using (Token.Register(download.Cancel))
                {
                    download.WaitForExit(null, null, false, Token, null, true);
                }
                return;
            }
            var Work = CreateDownloadTask(Plan, Files);
            // Starting the task, adding it to the taskbar and refreshing the task button run on
            // the UI thread, and the caller waits for them, so Work is already started before the
            // wait below.
            ModBase.RunInUiWait(() =>
            {
                Work.Start(1);
                ModLoader.LoaderTaskbarAdd(Work);
                ModMain.FrmMain.RefreshTaskButton(true);
            });
            using (Token.Register(Work.Cancel))
            {
                Work.WaitForExit(null, null, false, Token, null, false);
            }
        }

        /// <summary>
        /// Forwards to the shared Service, so the reset affects every later call from any caller.
        /// </summary>
        internal static void ResetIndexLookups()
        {
            Service.ResetIndexLookups();
        }
    }
}
