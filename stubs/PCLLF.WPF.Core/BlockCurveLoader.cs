// Replacement for the outside library PCLLF.WPF.Core, written from the launcher's calls.
using System.Windows;
using System.Windows.Media;

namespace PCLLF.Wpf.Glass;

/// <summary>A busy indicator: a row of blocks rising and falling along a sine curve while IsActive.</summary>
public class BlockCurveLoader : FrameworkElement
{
    private const int BlockCount = 5;
    private const double BlockSize = 8, Gap = 4, Lift = 10;

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(BlockCurveLoader), new PropertyMetadata(false, OnActiveChanged));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(BlockCurveLoader),
        new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    private TimeSpan Start = TimeSpan.Zero;
    private double Phase;

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    private static void OnActiveChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        var loader = (BlockCurveLoader)element;
        CompositionTarget.Rendering -= loader.OnFrame;
        loader.Start = TimeSpan.Zero;
        if ((bool)e.NewValue) CompositionTarget.Rendering += loader.OnFrame;
        loader.InvalidateVisual();
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var time = ((RenderingEventArgs)e).RenderingTime;
        if (Start == TimeSpan.Zero) Start = time;
        // One full wave a second.
        Phase = (time - Start).TotalSeconds * 2 * Math.PI;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(BlockCount * BlockSize + (BlockCount - 1) * Gap, BlockSize + Lift * 2);

    protected override void OnRender(DrawingContext context)
    {
        for (var i = 0; i < BlockCount; i++)
        {
            var offset = IsActive ? Math.Sin(Phase - i * 0.8) * Lift : 0;
            context.DrawRectangle(Foreground, null, new Rect(i * (BlockSize + Gap), Lift - offset, BlockSize, BlockSize));
        }
    }
}
