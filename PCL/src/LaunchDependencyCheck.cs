/*
 * Exposes the mod-dependency auto-fill service through two static facades: one fingerprints a
 * launch-time inspection report and records or checks its acceptance per folder, the other derives
 * issue keys and prepares an auto-fill plan. Every member passes its arguments unchanged to
 * ModDependencyAutoFill.Service and returns that result.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using PCLCS;
using static PCL.ModDependencyInspector;

namespace PCL;

internal sealed class LaunchDependencyCheck
{
    internal static void SettingsChanged() => ModDependencyAutoFill.Service.SettingsChanged();

    internal static string Fingerprint(InspectionReport Report) => ModDependencyAutoFill.Service.Fingerprint(Report);

    internal static bool WasAccepted(string Folder, InspectionReport Report) =>
        ModDependencyAutoFill.Service.WasAccepted(Folder, Report);

    internal static void Accept(string Folder, InspectionReport Report) =>
        ModDependencyAutoFill.Service.Accept(Folder, Report);
}

internal sealed class ModDependencyActivation
{
    /// <summary>
    /// Adds no members of its own; it fixes the generic activation item data to ModInfo.
    /// </summary>
    internal class Item : DependencyActivationItemData<ModInfo>
    {
        public Item() { }
    }

    internal static string IssueKey(InspectionIssue Issue) => ModDependencyAutoFill.Service.IssueKey(Issue);

    internal static ModDependencyAutoFill.Plan Prepare(string Root,
        InspectionReport Report, CancellationToken Token) =>
        ModDependencyAutoFill.Service.Prepare(Root, Report, Token);
}
