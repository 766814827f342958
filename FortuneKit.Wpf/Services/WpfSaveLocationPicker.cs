/*
 * The WPF folder picker for exports: the system folder dialog, opened at initialFolder when that
 * folder exists, over the application's main window (when it is shown). Returns the chosen
 * folder, or null when the user cancelled.
 */
using System.IO;
using FortuneKit.Presentation.Services;
using Microsoft.Win32;

namespace FortuneKit.Wpf.Services;

public sealed class WpfSaveLocationPicker : ISaveLocationPicker
{
    public string? PickFolder(string title, string initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
        {
            dialog.InitialDirectory = initialFolder;
        }

        var owner = System.Windows.Application.Current?.MainWindow;
        var picked = owner is { IsVisible: true } ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        return picked == true ? dialog.FolderName : null;
    }
}
