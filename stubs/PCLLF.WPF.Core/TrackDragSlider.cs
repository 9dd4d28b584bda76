// Replacement for the outside library PCLLF.WPF.Core, written from the launcher's calls.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PCLLF.Wpf.Glass;

/// <summary>An integer slider that follows the mouse from wherever on the track the press begins.</summary>
public class TrackDragSlider : Slider
{
    public TrackDragSlider()
    {
        IsSnapToTickEnabled = true;
        TickFrequency = 1;
        SmallChange = 1;
        LargeChange = 1;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        if (!IsEnabled || GetTemplateChild("PART_Track") is not Track) return;
        Focus();
        CaptureMouse();
        MoveTo(e);
        e.Handled = true;
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) MoveTo(e);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    private void MoveTo(MouseEventArgs e)
    {
        if (GetTemplateChild("PART_Track") is not Track track) return;
        var value = track.ValueFromPoint(e.GetPosition(track));
        if (!double.IsNaN(value)) Value = Math.Round(Math.Clamp(value, Minimum, Maximum));
    }
}
