/*
 * Makes a grid's height only ever grow: after each resize, MinHeight is raised to the largest
 * height seen so far.
 */
using System.Windows.Controls;

namespace PCL;

internal static class GlassPageLayout
{
    /// <summary>
    /// 行高只增不减，行内内容重新生成时不会跳动。
    /// </summary>
    internal static void PreserveRowSize(Grid Grid)
    {
        Grid.SizeChanged += (_, e) => Grid.MinHeight = Math.Max(Grid.MinHeight, e.NewSize.Height);
    }
}
