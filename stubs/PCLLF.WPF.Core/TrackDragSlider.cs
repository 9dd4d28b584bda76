// Replacement for the outside library PCLLF.WPF.Core.
using System.Windows.Controls;

namespace PCLLF.Wpf.Glass;

public class TrackDragSlider : Slider
{
    public TrackDragSlider()
    {
        IsMoveToPointEnabled = true;
        IsSnapToTickEnabled = true;
        TickFrequency = SmallChange = LargeChange = 1;
    }
}
