// Replacement for the outside library PCLLF.WPF.Core, written from the launcher's calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PCLLF.Wpf.Glass;

/// <summary>How a ScrollViewer answers touch panning.</summary>
public enum TouchScrollMode
{
    None,
    Direct,
    Inertia
}

/// <summary>Attached behaviours for ScrollViewer: eased mouse-wheel scrolling and touch panning.</summary>
public static class ScrollViewerHelper
{
    /// <summary>Typed object, because XAML sets it from Boolean.TrueString (a string) as well as from a bool.</summary>
    public static readonly DependencyProperty EnableSmoothScrollingProperty = DependencyProperty.RegisterAttached(
        "EnableSmoothScrolling", typeof(object), typeof(ScrollViewerHelper), new PropertyMetadata(false, OnSmoothChanged));

    public static readonly DependencyProperty TouchScrollProperty = DependencyProperty.RegisterAttached(
        "TouchScroll", typeof(TouchScrollMode), typeof(ScrollViewerHelper), new PropertyMetadata(TouchScrollMode.None, OnTouchChanged));

    private static readonly DependencyProperty TargetOffsetProperty = DependencyProperty.RegisterAttached(
        "TargetOffset", typeof(double), typeof(ScrollViewerHelper), new PropertyMetadata(double.NaN));

    public static object GetEnableSmoothScrolling(DependencyObject element) => element.GetValue(EnableSmoothScrollingProperty);
    public static void SetEnableSmoothScrolling(DependencyObject element, object value) => element.SetValue(EnableSmoothScrollingProperty, value);
    public static TouchScrollMode GetTouchScroll(DependencyObject element) => (TouchScrollMode)element.GetValue(TouchScrollProperty);
    public static void SetTouchScroll(DependencyObject element, TouchScrollMode value) => element.SetValue(TouchScrollProperty, value);

    private static bool IsOn(object? value) => value switch
    {
        bool b => b,
        string s => bool.TryParse(s, out var b) && b,
        _ => false
    };

    private static void OnSmoothChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not ScrollViewer viewer) return;
        viewer.PreviewMouseWheel -= OnWheel;
        if (IsOn(e.NewValue)) viewer.PreviewMouseWheel += OnWheel;
    }

    private static void OnTouchChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not ScrollViewer viewer) return;
        var mode = (TouchScrollMode)e.NewValue;
        viewer.PanningMode = mode == TouchScrollMode.None ? PanningMode.None : PanningMode.Both;
        // A deceleration near zero lets a flick keep gliding; a large one stops it at once.
        viewer.PanningDeceleration = mode == TouchScrollMode.Inertia ? 0.001 : 1;
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        if (viewer.ScrollableHeight <= 0) return;
        e.Handled = true;
        var current = (double)viewer.GetValue(TargetOffsetProperty);
        var start = double.IsNaN(current) ? viewer.VerticalOffset : current;
        var target = Math.Clamp(start - e.Delta, 0, viewer.ScrollableHeight);
        var idle = double.IsNaN(current);
        viewer.SetValue(TargetOffsetProperty, target);
        if (!idle) return;
        // Each frame covers a quarter of the way left, until the offset is within half a pixel.
        EventHandler? step = null;
        step = (_, _) =>
        {
            var goal = (double)viewer.GetValue(TargetOffsetProperty);
            var next = viewer.VerticalOffset + (goal - viewer.VerticalOffset) / 4;
            if (Math.Abs(goal - next) < 0.5 || !viewer.IsLoaded)
            {
                next = goal;
                CompositionTarget.Rendering -= step;
                viewer.SetValue(TargetOffsetProperty, double.NaN);
            }
            viewer.ScrollToVerticalOffset(next);
        };
        CompositionTarget.Rendering += step;
    }
}
