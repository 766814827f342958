/*
 * A yes/no question to the user before something that cannot be undone. The WPF implementation
 * shows a message box; true means the user agreed.
 */
namespace FortuneKit.Presentation.Services;

public interface IConfirmationDialog
{
    bool Confirm(string title, string message);
}
