// Replacement for the outside library PCLLF.WPF.Core.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCLLF.Wpf.Glass;

public class GlassSurface : ContentControl
{
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(GlassSurface), new FrameworkPropertyMetadata(new CornerRadius(12)));

    private static readonly ControlTemplate SurfaceTemplate = CreateTemplate();

    public GlassSurface()
    {
        Template = SurfaceTemplate;
        Background = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
        BorderThickness = new Thickness(1);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    private static ControlTemplate CreateTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        foreach (var (target, source) in new[] { (Border.BackgroundProperty, BackgroundProperty), (Border.BorderBrushProperty, BorderBrushProperty),
            (Border.BorderThicknessProperty, BorderThicknessProperty), (Border.CornerRadiusProperty, CornerRadiusProperty), (Border.PaddingProperty, PaddingProperty) })
            border.SetValue(target, new TemplateBindingExtension(source));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
        presenter.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
        border.AppendChild(presenter);
        return new ControlTemplate(typeof(GlassSurface)) { VisualTree = border };
    }
}
