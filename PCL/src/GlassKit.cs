/*
 * Shared building blocks for pages and dialogs built in code: a page base class with layout
 * helpers, theme lookups that bind text colours to named resources, setting rows and switches that
 * write straight to Settings, and a radio-style choice row. Styles and brushes are looked up by
 * resource key at runtime, so a missing key gives no style rather than an error. The helpers keep
 * no state of their own beyond the event handlers they attach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PCLLF.Wpf.Glass;

namespace PCL;

/// <summary>
/// FormMain's refresh helpers reach only pages that implement this.
/// </summary>
public interface IRefreshable
{
    void Refresh();
}

public interface IGlassDialogContent
{
    double PreferredWidth { get; }
}

/// <summary>
/// Base class for code-built pages; the helpers below assemble the page and assign it through
/// Child.
/// </summary>
public class GlassWorkspacePage : UserControl
{
    /// <summary>
    /// Content that is not a UIElement reads back as null.
    /// </summary>
    public UIElement? Child
    {
        get => Content as UIElement;
        set => Content = value;
    }

    public void AttachScroll(ScrollViewer Scroll, bool ResetOnLoad)
    {
        // With ResetOnLoad false nothing is attached; with true, every Loaded event, including one
        // after the page is shown again, scrolls back to the top.
        if (ResetOnLoad) Loaded += (_, _) => Scroll.ScrollToHome();
    }

    public void AttachPlaceholder(TextBox Box, string Text)
    {
        // The hint is gray text drawn unstretched at the left and vertically centred as the box's
        // background brush.
        var Hint = new VisualBrush(new TextBlock { Text = Text, Foreground = Brushes.Gray, Margin = new Thickness(6, 0, 0, 0) })
        { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };
        // The background is captured once here; the hint and this saved brush then replace each
        // other as the text empties and fills.
        var Normal = Box.Background;
        void Update() => Box.Background = string.IsNullOrEmpty(Box.Text) ? Hint : Normal;
        Box.TextChanged += (_, _) => Update();
        // Called once up front so a box that already has text starts without the hint.
        Update();
    }

    /// <summary>The plain list page: a bar of controls above the list.</summary>
    protected void ListLayout(ListBox List, params FrameworkElement[] Controls)
    {
        // Replaces the page's whole content with the bar above and the list below.
        var Top = Bar(Controls);
        var Root = new DockPanel();
        DockPanel.SetDock(Top, Dock.Top);
        Root.Children.Add(Top);
        List.Margin = new Thickness(12);
        // The list is added last, so it fills the space under the bar.
        Root.Children.Add(List);
        Child = Root;
    }

    /// <summary>A row of controls that wraps.</summary>
    protected static WrapPanel Bar(params FrameworkElement[] Controls)
    {
        var Bar = new WrapPanel { Margin = new Thickness(12, 12, 12, 0) };
        foreach (var Control in Controls)
        {
            // Overwrites whatever margin the caller set on each control.
            Control.Margin = new Thickness(0, 0, 8, 6);
            Bar.Children.Add(Control);
        }
        return Bar;
    }

    protected static Button Action(string Text, Action Click)
    {
        var Button = GlassDialogControls.Button(Text);
        Button.Click += (_, _) => Click();
        return Button;
    }

    /// <summary>The tag of the selected list item, or null.</summary>
    protected static T? Selected<T>(ListBox List) where T : class => (List.SelectedItem as ListBoxItem)?.Tag as T;
}

/// <summary>
/// Read by FormMain.RefreshPageNav: headers become notes and other items become buttons that run
/// Invoked.
/// </summary>
internal sealed class GlassSidebarItem
{
    public string Label { get; init; } = "";
    public string? IconData { get; init; }
    public bool IsHeader { get; init; }
    public bool IsSelected { get; init; }
    public Action? Invoked { get; init; }
}

internal static class Theme
{
    /// <summary>
    /// Null when there is no running application, the key is not found, or the resource is not a
    /// Style.
    /// </summary>
    internal static Style? Style(string Key) => Application.Current?.TryFindResource(Key) as Style;

    internal static TextBlock Text(string Content) => Brushed(new TextBlock { Text = Content, TextWrapping = TextWrapping.Wrap }, "GlassPresentationText");

    internal static TextBlock Note(string Content, double FontSize = 13) =>
        Brushed(new TextBlock { Text = Content, FontSize = FontSize, TextWrapping = TextWrapping.Wrap }, "GlassPresentationSecondary");

    /// <summary>
    /// The reference stays bound to the key, so the foreground follows the resource when the theme
    /// replaces it.
    /// </summary>
    private static TextBlock Brushed(TextBlock Block, string Key)
    {
        Block.SetResourceReference(TextBlock.ForegroundProperty, Key);
        return Block;
    }
}

internal static class GlassPageResources
{
    /// <summary>
    /// Shows or hides a separate overlay TextBlock, unlike AttachPlaceholder, which swaps the box's
    /// own background.
    /// </summary>
    internal static void BindTextPlaceholder(TextBox Box, TextBlock Placeholder)
    {
        void Update() => Placeholder.Visibility = string.IsNullOrEmpty(Box.Text) ? Visibility.Visible : Visibility.Collapsed;
        Box.TextChanged += (_, _) => Update();
        Update();
    }

    /// <summary>
    /// Primary picks the accent style; otherwise the normal button style is used.
    /// </summary>
    internal static Button Pill(string Text, bool Primary = false) => new()
    {
        Content = Text,
        Padding = new Thickness(16, 4, 16, 4),
        Style = Theme.Style(Primary ? "GlassPresentationAccentButton" : "GlassPresentationButton")
    };

    internal static GlassSurface Plate(UIElement Child, Thickness Margin) => new() { Content = Child, Margin = Margin, Padding = new Thickness(16) };

    /// <summary>
    /// The tooltip is open only while the slider is pressed; callers set its text through SetText.
    /// </summary>
    internal sealed class SliderDragHint
    {
        private readonly ToolTip Tip = new() { Placement = PlacementMode.Top };

        internal SliderDragHint(Slider Slider)
        {
            Tip.PlacementTarget = Slider;
            Slider.ToolTip = Tip;
            Slider.PreviewMouseDown += (_, _) => Tip.IsOpen = true;
            Slider.PreviewMouseUp += (_, _) => Tip.IsOpen = false;
            // Also closes the tooltip when the mouse is released somewhere that does not raise
            // PreviewMouseUp on the slider.
            Slider.LostMouseCapture += (_, _) => Tip.IsOpen = false;
        }

        internal void SetText(string Text) => Tip.Content = Text;
    }
}

internal static class GlassDialogControls
{
    internal static Style? Style(string Key) => Theme.Style(Key);
    internal static ScrollViewer Scroll() => new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(12) };

    internal static Button Button(string Text) => new() { Content = Text, MinWidth = 96, Padding = new Thickness(12, 4, 12, 4), Style = Style("GlassPresentationButton") };

    internal static FrameworkElement Notice(string Text, DialogTone Tone)
    {
        var Block = new TextBlock { Text = Text, TextWrapping = TextWrapping.Wrap };
        // Warning and Error share the warning brush; the orange border is the same for every tone.
        Block.SetResourceReference(TextBlock.ForegroundProperty, Tone == DialogTone.Info ? "GlassPresentationText" : "GlassPresentationWarnText");
        return new Border { Child = Block, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = Brushes.Orange };
    }
}

internal class GlassSettingGroup : ContentControl
{
    public GlassSettingGroup() => Margin = new Thickness(0, 0, 0, 14);
}

internal class GlassSettingItem : ContentControl
{
    public GlassSettingItem() => Margin = new Thickness(0, 4, 0, 4);
}

internal static class GlassSettingRows
{
    /// <summary>
    /// Adds a bold heading and returns the inner panel that Row should add to.
    /// </summary>
    internal static StackPanel Group(Panel Parent, string Title)
    {
        var Rows = new StackPanel();
        var Heading = Theme.Text(Title);
        Heading.FontWeight = FontWeights.SemiBold;
        Heading.Margin = new Thickness(0, 0, 0, 8);
        Rows.Children.Add(Heading);
        Parent.Children.Add(new GlassSettingGroup { Content = Rows });
        return Rows;
    }

    /// <summary>
    /// Two columns: the label column stretches and the control column takes only the width it
    /// needs; the hint line appears only when it is non-empty, and a separator follows the row
    /// unless ShowDivider is false.
    /// </summary>
    internal static Grid Row(Panel Group, string Title, string Hint, FrameworkElement Control, bool ShowDivider = true)
    {
        var Row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        Row.ColumnDefinitions.Add(new ColumnDefinition());
        Row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var Label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        Label.Children.Add(Theme.Text(Title));
        if (!string.IsNullOrEmpty(Hint)) Label.Children.Add(Theme.Note(Hint, 12));
        Row.Children.Add(Label);
        Grid.SetColumn(Control, 1);
        Row.Children.Add(Control);
        Group.Children.Add(Row);
        if (ShowDivider) Group.Children.Add(new Separator());
        return Row;
    }

    internal static CheckBox Switch(string Key)
    {
        // The stored value is read once when the switch is built; each toggle writes the setting
        // immediately, and later changes made elsewhere are not shown.
        var Box = new CheckBox { Style = Theme.Style("GlassPresentationSwitch"), VerticalAlignment = VerticalAlignment.Center, IsChecked = Settings.Get<bool>(Key) };
        Box.Checked += (_, _) => Settings.Set(Key, true);
        Box.Unchecked += (_, _) => Settings.Set(Key, false);
        return Box;
    }
}

internal sealed class GlassDialogChoiceRow : RadioButton
{
    public event EventHandler? Selected;
    public event EventHandler? SelectionChanged;

    public GlassDialogChoiceRow(string Group)
    {
        GroupName = Group;
        Margin = new Thickness(0, 2, 0, 2);
        // Checking raises Selected and SelectionChanged, while unchecking raises only
        // SelectionChanged. Within a group, selecting one row unchecks the previous one, so
        // SelectionChanged listeners hear from both rows.
        Checked += (_, _) => { Selected?.Invoke(this, EventArgs.Empty); SelectionChanged?.Invoke(this, EventArgs.Empty); };
        Unchecked += (_, _) => SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsSelected => IsChecked == true;

    public void Configure(string Title, string Info, object Value, string ToolTip)
    {
        var Panel = new StackPanel();
        Panel.Children.Add(Theme.Text(Title));
        if (!string.IsNullOrEmpty(Info)) Panel.Children.Add(Theme.Note(Info, 12));
        Content = Panel;
        Tag = Value;
        // An empty tooltip becomes null so that no blank tooltip appears.
        this.ToolTip = string.IsNullOrEmpty(ToolTip) ? null : ToolTip;
    }
}
