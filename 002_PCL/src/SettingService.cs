using System.Windows;
using static PCL.ModMinecraft;

namespace PCL
{
    /// <summary>
    /// Binds a page's named setting controls to their setting keys, for the launcher or for one
    /// instance.
    /// </summary>
    internal static class SettingService
    {
        /// <summary>Instance null binds the launcher-wide settings.</summary>
        internal static void BindNativeControls(FrameworkElement Page, McInstance Instance) => throw new NotImplementedException();

        internal static void RefreshSettings(FrameworkElement Page) => throw new NotImplementedException();

        internal static void ResetSettings(FrameworkElement Page) => throw new NotImplementedException();
    }
}
