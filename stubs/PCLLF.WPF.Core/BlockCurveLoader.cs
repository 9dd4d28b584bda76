// Replacement for the outside library PCLLF.WPF.Core.
using System.Windows.Controls;

namespace PCLLF.Wpf.Glass;

public class BlockCurveLoader : ProgressBar
{
    public BlockCurveLoader()
    {
        Width = 80;
        Height = 6;
    }

    public bool IsActive
    {
        get => IsIndeterminate;
        set => IsIndeterminate = value;
    }
}
