// Replacement for the outside library PCLLF.WPF.Core.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCLLF.Wpf.Glass;

/// <summary>A rule is any object with a public string Validate(string) returning the error or "".</summary>
public class GlassValidatedTextBox : TextBox
{
    private readonly Brush NormalBrush;

    public GlassValidatedTextBox()
    {
        NormalBrush = BorderBrush;
        ValidateRules.CollectionChanged += (_, _) => Validate();
        TextChanged += (_, _) => Validate();
    }

    public ObservableCollection<object> ValidateRules { get; } = [];

    public string Validate()
    {
        var error = ValidateRules.Select(rule => rule.GetType().GetMethod("Validate", [typeof(string)])?.Invoke(rule, [Text]) as string)
            .FirstOrDefault(text => !string.IsNullOrEmpty(text)) ?? "";
        BorderBrush = error == "" ? NormalBrush : Brushes.Red;
        ToolTip = error == "" ? null : error;
        return error;
    }
}
