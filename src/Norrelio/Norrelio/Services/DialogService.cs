/*
 * Shows the GUI's dialogs through WPF-UI ContentDialog. Alerts and confirmations build a dialog
 * from the given texts, and every method ends in the dialog's ShowAsync, whose task completes with
 * the button the user chose.
 */
using Wpf.Ui.Controls;

namespace Norrelio.Services;

/// <summary>The GUI's alerts, confirmations and custom dialogs, shown as WPF-UI content dialogs.</summary>
public static class DialogService
{
    public static Task ShowAlertAsync(string title, string message) =>
        ShowCustomDialogAsync(new ContentDialog { Title = title, Content = message, CloseButtonText = "OK" });

    /// <summary>
    /// The title and message become the dialog's title and content; the two texts label the primary
    /// and close buttons.
    /// </summary>
    public static Task<ContentDialogResult> ShowConfirmationAsync(string title, string message, string primaryText, string closeText) =>
        ShowCustomDialogAsync(new ContentDialog { Title = title, Content = message, PrimaryButtonText = primaryText, CloseButtonText = closeText });

    public static Task<ContentDialogResult> ShowCustomDialogAsync(ContentDialog dialog) => dialog.ShowAsync();
}
