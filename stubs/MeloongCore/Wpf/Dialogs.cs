// Replacement for the outside library MeloongCore.
using Microsoft.Win32;

namespace MeloongCore.Wpf;

public static class Dialogs
{
    public static IEnumerable<string> SelectFile(string title, bool multiSelect, string? initialDirectory, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Multiselect = multiSelect, Filter = filter, InitialDirectory = initialDirectory ?? "" };
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public static IEnumerable<string> SelectFile(string title, bool multiSelect, string? initialDirectory, IEnumerable<(string[] Extensions, string Name)> filters) =>
        SelectFile(title, multiSelect, initialDirectory, string.Join("|", filters.Select(filter =>
            $"{filter.Name}|{string.Join(";", filter.Extensions.Select(ext => "*." + ext))}")));

    public static IEnumerable<string> SelectFolder(string title, bool multiSelect = false, string? initialDirectory = null)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = multiSelect, InitialDirectory = initialDirectory ?? "" };
        return dialog.ShowDialog() == true ? dialog.FolderNames : [];
    }

    public static string? SaveFile(string title, string fileName, string? initialDirectory = null, IEnumerable<(string Extension, string Name)>? filters = null)
    {
        var dialog = new SaveFileDialog { Title = title, FileName = fileName, InitialDirectory = initialDirectory ?? "",
            Filter = string.Join("|", (filters ?? []).Select(filter => $"{filter.Name}|*.{filter.Extension}")) };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    internal static void ShowMessage(string text, string caption) =>
        System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(text, caption));
}
