/*
 * Stands in for MessageBox.Show using the app's own modal dialog.
 */
using System.Windows;

namespace MusicCleaner;

internal static class AppMessageBox
{
    public static MessageBoxResult Show(
        Window? owner,
        string messageBoxText,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon)
    {
        var dialog = new AppMessageDialog(messageBoxText, caption, button, icon)
        {
            Owner = owner
        };

        dialog.ShowDialog();
        // Read once the dialog has closed, so it reflects the user's choice.
        return dialog.Result;
    }
}
