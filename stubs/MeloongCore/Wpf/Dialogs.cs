// Replacement for the outside library MeloongCore, written from the launcher's calls.
using Microsoft.Win32;

namespace MeloongCore.Wpf;

/// <summary>The common file and folder dialogs.</summary>
public static class Dialogs
{
    /// <summary>Picks files. The filter is in the dialog's own "Name|*.ext" form; a bare "a.exe|a.exe" works too.</summary>
    public static IEnumerable<string> SelectFile(string title, bool multiSelect, string? initialDirectory, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Multiselect = multiSelect, Filter = filter };
        if (!string.IsNullOrEmpty(initialDirectory)) dialog.InitialDirectory = initialDirectory;
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    /// <summary>Picks files; each filter is a set of extensions (without the dot) and its name.</summary>
    public static IEnumerable<string> SelectFile(string title, bool multiSelect, string? initialDirectory, IEnumerable<(string[] Extensions, string Name)> filters) =>
        SelectFile(title, multiSelect, initialDirectory, string.Join("|", filters.Select(filter =>
        {
            var patterns = string.Join(";", filter.Extensions.Select(ext => "*." + ext));
            return $"{filter.Name} ({patterns})|{patterns}";
        })));

    /// <summary>Picks folders.</summary>
    public static IEnumerable<string> SelectFolder(string title, bool multiSelect = false, string? initialDirectory = null)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = multiSelect };
        if (!string.IsNullOrEmpty(initialDirectory)) dialog.InitialDirectory = initialDirectory;
        return dialog.ShowDialog() == true ? dialog.FolderNames : [];
    }

    /// <summary>Asks where to save a file; null when the user cancels. Each filter is an extension (without the dot) and its name.</summary>
    public static string? SaveFile(string title, string fileName, string? initialDirectory = null, IEnumerable<(string Extension, string Name)>? filters = null)
    {
        var dialog = new SaveFileDialog { Title = title, FileName = fileName };
        if (!string.IsNullOrEmpty(initialDirectory)) dialog.InitialDirectory = initialDirectory;
        if (filters is not null)
            dialog.Filter = string.Join("|", filters.Select(filter => $"{filter.Name} (*.{filter.Extension})|*.{filter.Extension}"));
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>Shows a message box on the UI thread.</summary>
    internal static void ShowMessage(string text, string caption)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.Invoke(() => System.Windows.MessageBox.Show(text, caption));
    }
}
