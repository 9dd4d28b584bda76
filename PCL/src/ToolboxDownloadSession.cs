/*
 * Exposes PCLCS.LegacyToolboxDownloadSession under this type. The static helpers parse URLs,
 * validate or suggest file names and resolve the target path. Create passes a factory so the base
 * class builds instances of this sealed class through its private constructor. Commit,
 * OnCanceledMergeFinished and Complete forward to the base, and the two path properties republish
 * base values as internal members.
 */
#pragma warning disable
using System;

namespace PCL
{
    internal sealed class ToolboxDownloadSession : PCLCS.LegacyToolboxDownloadSession
    {
        private ToolboxDownloadSession(string Target) : base(Target)
        {
        }

        internal string RecoveryPath { get { return base.RecoveryPath; } }
        internal string UnrevertedPath { get { return base.UnrevertedPath; } }

        internal static Uri ParseUrl(string Value)
        {
            return PCLCS.LegacyToolboxDownloadSession.ParseUrl(Value);
        }

        internal static string ValidateName(string Value)
        {
            return PCLCS.LegacyToolboxDownloadSession.ValidateName(Value);
        }

        internal static string SuggestName(string Value)
        {
            return PCLCS.LegacyToolboxDownloadSession.SuggestName(Value);
        }

        internal static string ResolveTarget(string Folder, string Name)
        {
            return PCLCS.LegacyToolboxDownloadSession.ResolveTarget(Folder, Name);
        }

        internal static ToolboxDownloadSession Create(string Folder, string Name)
        {
            // The factory lambda is the only way to reach the private constructor, so every
            // session is created through the base class's Create logic.
            return PCLCS.LegacyToolboxDownloadSession.Create(
                Folder, Name, target => new ToolboxDownloadSession(target));
        }

        internal void Commit(bool AllowOverwrite, Func<bool> ShouldCancel)
        {
            base.Commit(AllowOverwrite, ShouldCancel);
        }

        internal void OnCanceledMergeFinished()
        {
            base.OnCanceledMergeFinished();
        }

        internal void Complete(bool Success)
        {
            base.Complete(Success);
        }
    }
}
