using System;
using System.Collections.Generic;

namespace PCLCS
{
    /// <summary>
    /// 已安装组件列表中的一行。
    /// </summary>
    internal class InstalledComponentSummaryItemData
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Icon { get; set; } = "";

        public InstalledComponentSummaryItemData() { }
        public InstalledComponentSummaryItemData(string Name, string Version, string Icon)
        {
            this.Name = Name;
            this.Version = Version;
            this.Icon = Icon;
        }
    }

    /// <summary>
    /// 汇总实例装了哪些组件：Minecraft、Mod 加载器与作为组件的 Mod。CreateItem 取名称、版本与图标。
    /// </summary>
    internal sealed class InstalledComponentSummaryEngine<TItem>(Func<string, string, string, TItem> CreateItem)
        where TItem : InstalledComponentSummaryItemData
    {
        private readonly Func<string, string, string, TItem> CreateItem = CreateItem;

        public List<TItem> Describe(McVersion Version, McComponents? Components, IDictionary<string, string>? LocalMods) =>
            throw new NotImplementedException();

        /// <summary>Mod id to version, read from the jars in ModsFolder.</summary>
        public static Dictionary<string, string> ReadLocalMods(string ModsFolder) => throw new NotImplementedException();
    }
}
