/*
 * Code-behind for an employee editor window. BindTo makes a view model the DataContext, closes the
 * window on its save and cancel events, calls the host's callbacks, and disposes the view model
 * when the window closes. A right-click on the expense or pay adjustment lists shows an action
 * menu. From it the user either edits the selected line through a dialog or removes it, and the
 * change stays in the list until Save Hours. The button handlers pick PDFs into the W-2 and I-9
 * attachment paths, reset those paths to their stored values, or open a file with the shell. Every
 * handler does nothing unless DataContext is an EmployeeEditorViewModel, so BindTo must run first.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

[ShellScreen("Employee > Employee Data")]
public sealed partial class EmployeeEditorWindow : Window
{
    /// <summary>
    /// Key checked after each successful save; it is empty unless the four-argument BindTo is given
    /// one.
    /// </summary>
    private string _expectedKey = string.Empty;

    public EmployeeEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Overload delegating to the key-aware <see cref="BindTo"/>
    /// using the empty key (new-employee mode).
    /// </summary>
    public void BindTo(EmployeeEditorViewModel viewModel, Action onSaved, Action? onCanceled = null) =>
        BindTo(viewModel, onSaved, string.Empty, onCanceled);

    /// <summary>
    /// Connects a freshly-created editor instance to its host's save/cancel callbacks
    /// and dispose-on-close lifecycle.
    /// </summary>
    public void BindTo(
        EmployeeEditorViewModel viewModel,
        Action onSaved,
        string expectedEmployeeKey,
        Action? onCanceled = null)
    {
        // The DataContext is set here because every handler below returns early unless it holds an
        // EmployeeEditorViewModel.
        DataContext = viewModel;
        _expectedKey = expectedEmployeeKey;

        viewModel.SaveRequested += async (_, _) =>
        {
            try
            {
                // If SaveAsync throws, control jumps to the catch: the window stays open and
                // neither callback runs.
                await viewModel.SaveAsync();

                // With key "E01", an EditModePayRateEmployee of "e01" still counts as a match, so
                // onSaved runs; "E02" closes without onSaved; a blank value always reaches
                // onSaved. With the empty key, any non-blank value skips onSaved.
                if (!string.IsNullOrWhiteSpace(viewModel.EditModePayRateEmployee) &&
                    !string.Equals(viewModel.EditModePayRateEmployee, _expectedKey, StringComparison.OrdinalIgnoreCase))
                {
                    Close();
                    return;
                }

                // The host callback runs before Close.
                onSaved();
                Close();
            }
            catch (Exception ex)
            {
                // Save failures only surface as status text, so the user can retry from the same
                // window.
                viewModel.ShowDocumentActionStatus($"Unable to save employee: {ex.Message}");
            }
        };

        // Cancel always closes the window; the host is told only if it passed onCanceled.
        viewModel.CancelRequested += (_, _) =>
        {
            onCanceled?.Invoke();
            Close();
        };

        // Auto-dispose the VM when the window closes. The shell opens multiple
        // EmployeeEditorWindow instances over its app-lifetime; without this each
        // subsequent Employee Data open leaks a view model's event subscription.
        Closed += (_, _) => viewModel.Dispose();

        // The reminder check is awaited every time this window raises Opened.
        Opened += async (_, _) => await StartupStatus.RaiseReminderAvailabilityIfAnyAsync(this);
    }

    /// <summary>
    /// This handler acts on the list's SelectedItem, not on whichever row sits under the pointer.
    /// It continues only for a right-button press with an expense row selected and a top level
    /// available.
    /// </summary>
    private async void ExpenseActionMenu_Click(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not EmployeeEditorViewModel viewModel)
        {
            return;
        }

        if (sender is not ListBox listBox || listBox.SelectedItem is not EmployeePayExpenseItem item)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        if (!e.GetCurrentPoint(listBox).Properties.IsRightButtonPressed)
        {
            return;
        }

        // A null Label falls back to "expense" for the menu title.
        var title = item.Label ?? "expense";
        var choice = await WorkHistoryActionMenu.ShowAsync(topLevel, title);
        if (choice == WorkHistoryActionChoice.Cancel)
        {
            return;
        }

        // Cancel returns early, Edit opens the dialog, and any other menu choice removes the line.
        if (choice == WorkHistoryActionChoice.Edit)
        {
            var date = ParseHoursDateOrNow(viewModel.HoursDate);
            var dialog = new Views.PayExpenseEditorDialog(item, date);
            // A null result (dialog dismissed) or an amount of 0 or less leaves the item
            // untouched, so an edited amount of 0 is ignored rather than applied.
            var result = await dialog.ShowDialog<(string Label, decimal Amount)?>(topLevel);
            if (result is { } edited && edited.Amount > 0)
            {
                viewModel.ApplyPaymentExpenseEdit(item, edited.Label, edited.Amount);
                HoursInfoText.Text = "Entry updated in the list; click Save Hours to commit.";
            }

            return;
        }

        // This point is reached for every choice other than Cancel and Edit.
        viewModel.RemovePaymentExpenseLine(item);
        HoursInfoText.Text = "Entry removed; click Save Hours to commit.";
    }

    /// <summary>
    /// Follows the same gate and menu as the expense list, but the Edit choice picks its dialog by
    /// ComponentTypeLabel.
    /// </summary>
    private async void EmployeePayActionMenu_Click(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not EmployeeEditorViewModel viewModel)
        {
            return;
        }

        if (sender is not ListBox listBox || listBox.SelectedItem is not EmployeePayAdjustmentRowItem item)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        if (!e.GetCurrentPoint(listBox).Properties.IsRightButtonPressed)
        {
            return;
        }

        var title = item.Code ?? "pay adjustment";
        var choice = await WorkHistoryActionMenu.ShowAsync(topLevel, title);
        if (choice == WorkHistoryActionChoice.Cancel)
        {
            return;
        }

        if (choice == WorkHistoryActionChoice.Edit)
        {
            // A "Reimbursement" label, in any letter case, gets the code-and-amount dialog. Every
            // other label gets the adjustment dialog, which also returns a type.
            if (string.Equals(item.ComponentTypeLabel, "Reimbursement", StringComparison.OrdinalIgnoreCase))
            {
                var date = ParseHoursDateOrNow(viewModel.HoursDate);
                var dialog = new Views.ReimbursementEditorDialog(item, date);
                var result = await dialog.ShowDialog<(string Code, decimal Amount)?>(topLevel);
                if (result is { } edited && edited.Amount > 0)
                {
                    viewModel.ApplyPaymentExpenseEdit(item, edited.Code, edited.Amount);
                    HoursInfoText.Text = "Reimbursement updated in the list; click Save Hours to commit.";
                }

                return;
            }

            var dateAdj = ParseHoursDateOrNow(viewModel.HoursDate);
            var adjDialog = new Views.PayAdjustmentEditorDialog(item, dateAdj);
            var adjResult = await adjDialog.ShowDialog<(string Code, decimal Amount, string? Type)?>(topLevel);
            if (adjResult is { } v && v.Amount > 0)
            {
                // The type from the dialog is passed on with the code and amount; it may be null.
                viewModel.ApplyPaymentExpenseEdit(item, v.Code, v.Amount, v.Type);
                HoursInfoText.Text = "Pay element updated in the list; click Save Hours to commit.";
            }

            return;
        }

        viewModel.RemovePaymentExpenseLine(item);
        HoursInfoText.Text = "Entry removed; click Save Hours to commit.";
    }

    /// <summary>
    /// The date is parsed with the current culture; a null, blank or unparseable string falls back
    /// to today's local date.
    /// </summary>
    private static DateOnly ParseHoursDateOrNow(string? isoDate)
    {
        if (!string.IsNullOrWhiteSpace(isoDate) &&
            DateOnly.TryParse(isoDate, out var d))
        {
            return d;
        }

        return DateOnly.FromDateTime(DateTime.Now.Date);
    }

    /// <summary>
    /// The picker is limited to one file with a *.pdf pattern.
    /// </summary>
    private async void AttachW2PdfButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not EmployeeEditorViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach W-2 PDF",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
        });
        // A cancelled picker returns an empty list, so nothing changes.
        if (files.Count == 0)
        {
            return;
        }

        // A storage item without a local path yields null, and the attachment stays as it was.
        var sourcePath = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        // Only the chosen path is stored on the view model; this handler copies no file.
        viewModel.is_w2_pdf_docx = sourcePath;
        viewModel.ShowDocumentActionStatus($"Attached W-2 PDF: {Path.GetFileName(sourcePath)}");
    }

    private async void AttachI9PdfButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not EmployeeEditorViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach I-9 PDF",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
        });
        if (files.Count == 0)
        {
            return;
        }

        var sourcePath = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        viewModel.is_i9_pdf_docx = sourcePath;
        viewModel.ShowDocumentActionStatus($"Attached I-9 PDF: {Path.GetFileName(sourcePath)}");
    }

    private void ClearW2AttachmentButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not EmployeeEditorViewModel viewModel)
        {
            return;
        }

        // Clearing restores the stored value rather than blanking the field, so a previously saved
        // attachment comes back.
        viewModel.is_w2_pdf_docx = viewModel.is_w2_pdf_docx_stored;
        viewModel.ShowDocumentActionStatus("W-2 attachment cleared.");
    }

    private void ClearI9AttachmentButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not EmployeeEditorViewModel viewModel)
        {
            return;
        }

        viewModel.is_i9_pdf_docx = viewModel.is_i9_pdf_docx_stored;
        viewModel.ShowDocumentActionStatus("I-9 attachment cleared.");
    }

    /// <summary>
    /// The W-2 button opens the attached W-2 path; the other open button opens
    /// LastDocumentFilePath.
    /// </summary>
    private async void OpenW2AttachmentButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await OpenLastDocumentFileAsync(openW2: true);
    }

    private async void OpenLastDocumentFileButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await OpenLastDocumentFileAsync();
    }

    /// <summary>
    /// Shared by both open buttons: the W-2 button opens the attached W-2 PDF, the other
    /// LastDocumentFilePath.
    /// </summary>
    private async Task OpenLastDocumentFileAsync(bool openW2 = false)
    {
        if (DataContext is not EmployeeEditorViewModel viewModel)
        {
            return;
        }

        // Both open buttons share this method, and only this choice of path differs between them.
        var path = openW2 ? viewModel.is_w2_pdf_docx : viewModel.LastDocumentFilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            viewModel.ShowDocumentActionStatus(openW2
                ? "No W-2 PDF attached."
                : "No generated file yet. Use W-4 PDF, W-4 Create View, or Promissory Note first.");
            return;
        }

        // A directory path also passes this check and is handed to the shell.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            viewModel.ShowDocumentActionStatus("Last file is no longer available on disk.");
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the path with its default application
            // instead of running it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });

            viewModel.ShowDocumentActionStatus($"Opened: {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            // Launch failures, such as no application being associated with the file, are reported
            // as status text instead of propagating.
            viewModel.ShowDocumentActionStatus($"Unable to open file: {ex.Message}");
        }
    }
}
