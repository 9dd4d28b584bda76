// Replacement for the outside library PCLLF.WPF.Core, written from the launcher's calls.
using System.Windows;
using System.Windows.Controls;

namespace PCLLF.Wpf.Glass;

public enum TouchScrollMode { None, Direct, Inertia }

public static class ScrollViewerHelper
{
    /// <summary>Typed object: XAML sets it from Boolean.TrueString as well as from a bool.</summary>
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
            // A deceleration near zero lets a flick glide on.
            viewer.PanningDeceleration = (TouchScrollMode)e.NewValue == TouchScrollMode.Inertia ? 0.001 : 1;
        }));

    public static object GetEnableSmoothScrolling(DependencyObject element) => element.GetValue(EnableSmoothScrollingProperty);
    public static void SetEnableSmoothScrolling(DependencyObject element, object value) => element.SetValue(EnableSmoothScrollingProperty, value);
    public static TouchScrollMode GetTouchScroll(DependencyObject element) => (TouchScrollMode)element.GetValue(TouchScrollProperty);
    public static void SetTouchScroll(DependencyObject element, TouchScrollMode value) => element.SetValue(TouchScrollProperty, value);
}
