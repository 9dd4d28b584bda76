/*
 * Searches mods by keyword. The search button starts Loader, whose input factory reads the trimmed
 * keyword anew at every start and asks for 40 results. The state handler then lists the raw names
 * of the projects found, or shows a red hint with the error.
 */
using System.Windows.Controls;
using PCLCS;
using static PCL.ModBase;

namespace PCL;

/// <summary>
/// 下载页面：按关键词搜索社区资源。
/// </summary>
internal sealed class PageDownloadResources : GlassWorkspacePage
{
    private readonly TextBox TextKeyword = new() { MinWidth = 240 };
    private readonly ListBox ListResults = new();
    private readonly ModLoader.LoaderTask<ResourceSearcher.SearchRequest, int> Loader;

    public PageDownloadResources()
    {
        Loader = ResourceSearcher.GetLoader(() => new(ResourceTypes.Mod, new(), 40) { Keyword = TextKeyword.Text.Trim() });
        Loader.OnStateChangedUi += (_, State, _) =>
        {
            // The list is cleared on every state change, so it stays empty while a search is still
            // running.
            ListResults.Items.Clear();
            if (State == LoadState.Finished)
                foreach (var Project in Loader.Input.Storage.Results) ListResults.Items.Add(Project.RawName);
            else if (State == LoadState.Failed) ModMain.Hint("搜索失败：" + Loader.Error?.Message, ModMain.HintType.Red);
        };
        AttachPlaceholder(TextKeyword, "搜索模组");
        ListLayout(ListResults, TextKeyword, Action("搜索", () => Loader.Start()));
    }
}
