// Replacement for the outside library PCLLF.WPF.Core.
using System.Windows;
using System.Windows.Controls;

namespace PCLLF.Wpf.Glass;

public enum TouchScrollMode { None, Direct, Inertia }

public static class ScrollViewerHelper
{
    public static readonly DependencyProperty EnableSmoothScrollingProperty = DependencyProperty.RegisterAttached(
        "EnableSmoothScrolling", typeof(object), typeof(ScrollViewerHelper), new PropertyMetadata(false, (element, e) =>
        {
            if (element is ScrollViewer viewer) viewer.CanContentScroll = !bool.TryParse(e.NewValue?.ToString(), out var on) || !on;
        }));

    public static readonly DependencyProperty TouchScrollProperty = DependencyProperty.RegisterAttached(
        "TouchScroll", typeof(TouchScrollMode), typeof(ScrollViewerHelper), new PropertyMetadata(TouchScrollMode.None, (element, e) =>
        {
            if (element is not ScrollViewer viewer) return;
            viewer.PanningMode = (TouchScrollMode)e.NewValue == TouchScrollMode.None ? PanningMode.None : PanningMode.Both;
            viewer.PanningDeceleration = (TouchScrollMode)e.NewValue == TouchScrollMode.Inertia ? 0.001 : 1;
        }));

    public static void SetEnableSmoothScrolling(DependencyObject element, object value) => element.SetValue(EnableSmoothScrollingProperty, value);
    public static void SetTouchScroll(DependencyObject element, TouchScrollMode value) => element.SetValue(TouchScrollProperty, value);
}
