// Replacement for the outside library PCLLF.WPF.Core, written from the launcher's calls.
using System.Windows.Controls;

namespace PCLLF.Wpf.Glass;

/// <summary>An integer slider that jumps to wherever on the track it is pressed.</summary>
public class TrackDragSlider : Slider
{
    public TrackDragSlider()
    {
        IsMoveToPointEnabled = true;
        IsSnapToTickEnabled = true;
        TickFrequency = SmallChange = LargeChange = 1;
    }
}
