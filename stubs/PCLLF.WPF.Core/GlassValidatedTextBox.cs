// Replacement for the outside library PCLLF.WPF.Core, written from the launcher's calls.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCLLF.Wpf.Glass;

/// <summary>
/// A text box that checks its text against its rules on each change. A rule is any object with a public
/// <c>string Validate(string)</c> that returns "" (or null) when the text passes, else the error.
/// </summary>
public class GlassValidatedTextBox : TextBox
{
    public static readonly DependencyProperty ValidateResultProperty = DependencyProperty.Register(
        nameof(ValidateResult), typeof(string), typeof(GlassValidatedTextBox), new PropertyMetadata(""));

    private static readonly Brush ErrorBrush = Brushes.Red;
    private Brush? NormalBrush;

    public GlassValidatedTextBox()
    {
        ValidateRules.CollectionChanged += (_, _) => Validate();
        TextChanged += (_, _) => Validate();
    }

    public ObservableCollection<object> ValidateRules { get; } = [];

    /// <summary>The first rule's error, or "" when the text passes.</summary>
    public string ValidateResult
    {
        get => (string)GetValue(ValidateResultProperty);
        private set => SetValue(ValidateResultProperty, value);
    }

    public bool IsValidated => string.IsNullOrEmpty(ValidateResult);

    public string Validate()
    {
        var result = "";
        foreach (var rule in ValidateRules)
        {
            var method = rule.GetType().GetMethod("Validate", [typeof(string)]);
            if (method?.Invoke(rule, [Text]) is string error && error.Length > 0)
            {
                result = error;
                break;
            }
        }
        if (result.Length > 0 && IsValidated) NormalBrush = BorderBrush;
        ValidateResult = result;
        BorderBrush = result.Length > 0 ? ErrorBrush : NormalBrush ?? BorderBrush;
        ToolTip = result.Length > 0 ? result : null;
        return result;
    }
}
