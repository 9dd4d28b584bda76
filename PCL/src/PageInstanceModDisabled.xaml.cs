/*
 * Connects this page's download and version buttons, and its loading, to a shared controller that
 * decides what each one does based on settings and the main window's state.
 */
using System;

namespace PCL
{
    public partial class PageInstanceModDisabled : GlassWorkspacePage
    {
        #region Binding
        
        /// <summary>
        /// The getter builds a new controller on every access, so each click or load works with a
        /// fresh instance; its lambdas read settings and main-window state when called, not when
        /// the page is built.
        /// </summary>
        private PCLCS.InstanceModDisabledController Controller => new() {
            Download = BtnDownload,
            Version = BtnVersion,
            Modpack = () => ModModpackMode.Enabled,
            DownloadHidden = () => Settings.Get<bool>("UiHiddenPageDownload"),
            HiddenForceShow = () => LauncherAppearanceSettings.HiddenForceShow,
            SelectShowHidden = () => ModMain.FrmMain?.ShowHiddenInstances == true,
            DownloadPage = () => ModMain.FrmMain.PageChange(FormMain.PageType.Download, FormMain.PageSubType.Default),
            LaunchPage = () => ModMain.FrmMain.PageChange(FormMain.PageType.Launch, FormMain.PageSubType.Default),
            SelectPage = () => ModMain.FrmMain.PageChange(FormMain.PageType.InstanceSelect, FormMain.PageSubType.Default),
            Resize = PanMain.InvalidateMeasure
        };
        private void BtnDownload_Click(object sender, EventArgs e) => Controller.OpenDownload();
        private void BtnVersion_Click(object sender, EventArgs e) => Controller.OpenVersions();

        #endregion

        public PageInstanceModDisabled()
        {
            // Must run before the handlers below are attached, because it creates BtnDownload and
            // BtnVersion.
            InitializeComponent();
            
            // 绑定事件
            BtnDownload.Click += BtnDownload_Click;
            BtnVersion.Click += BtnVersion_Click;

            // The controller's load logic runs each time this event fires, not just once in the
            // constructor.
            Loaded += (_, _) => BtnDownload_Loaded();
        }

        public void BtnDownload_Loaded() => Controller.Loaded();
    }
}
