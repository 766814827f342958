/*
 * Lets the user choose the folder an export is written to, starting at initialFolder. Returns the
 * chosen folder, or null when the user cancelled.
 */
namespace FortuneKit.Presentation.Services;

public interface ISaveLocationPicker
{
    string? PickFolder(string title, string initialFolder);
}
