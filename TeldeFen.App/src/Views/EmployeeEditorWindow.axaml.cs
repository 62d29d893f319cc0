/*
 * Code-behind for an Avalonia window that edits employees through an EmployeeEditorViewModel set
 * as its DataContext; most click and key handlers simply forward to that view model. Closing is
 * gated: with unsaved changes, a keep/discard panel appears instead of closing. Escape backs out
 * one layer at a time: first the new-employee bar, then the confirmation panel, then the window.
 * Loans open in a separate window built from the view model's shared store or, failing that, the
 * session's company file.
 */
using System;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>Employee details: new employee, loans, and Save / Cancel.</summary>
[ShellScreen("Employee > Employee Data")]
public sealed partial class EmployeeEditorWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Builds its own view model and chains to the main constructor.
    /// </summary>
    public EmployeeEditorWindow() : this(new EmployeeEditorViewModel())
    {
    }

    public EmployeeEditorWindow(EmployeeEditorViewModel viewModel)
    {
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        // The window owns the view model it receives and disposes it on close, so a caller must
        // not reuse it after the window closes.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Save_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as EmployeeEditorViewModel)?.Save();
    }

    private void Loans_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without a selected employee the click does nothing.
        if (DataContext is not EmployeeEditorViewModel editor || editor.SelectedEmployee is not { } employee)
        {
            return;
        }

        // Prefers the shared store; otherwise it falls back to the company file only when the
        // session path is non-empty. With neither, loans stays null and no window opens.
        var loans = editor.SharedStore is { } store
            ? new EmployeeLoanViewModel(store, employee.Id)
            : ShellSession.CompanyPath is { Length: > 0 } path
                ? EmployeeLoanViewModel.ForCompanyFile(path, ShellSession.Passphrase, employee.Id)
                : null;
        if (loans is not null)
        {
            // Show keeps the loan window modeless, so the editor stays usable.
            new EmployeeLoanWindow(loans).Show();
        }
    }

    private void Cancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        RequestClose();
    }

    /// <summary>Close directly if there are no unsaved changes; otherwise show the keep / discard confirmation.</summary>
    private void RequestClose()
    {
        if (DataContext is EmployeeEditorViewModel editor && editor.IsDirty)
        {
            ConfirmPanel.IsVisible = true;
            ConfirmDiscard.Focus();
        }
        else
        {
            Close();
        }
    }

    private void ConfirmDiscard_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void ConfirmKeep_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ConfirmPanel.IsVisible = false;

    private void Window_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // An Escape press that was already handled is ignored.
        if (e.Key != Avalonia.Input.Key.Escape || e.Handled)
        {
            return;
        }

        e.Handled = true;
        if (DataContext is EmployeeEditorViewModel editor && editor.IsNewEmployeeOpen)
        {
            editor.CloseNewEmployee();
        }
        else if (ConfirmPanel.IsVisible)
        {
            ConfirmPanel.IsVisible = false;
        }
        else
        {
            RequestClose();
        }
    }

    /// <summary>In the New Employee bar, Enter adds the employee (except from a combo box).</summary>
    private void NewEmployee_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Enter from a ComboBox is left to the combo box.
        if (e.Key == Avalonia.Input.Key.Enter && !e.Handled && e.Source is not Avalonia.Controls.ComboBox)
        {
            e.Handled = true;
            AddNewEmployee_Click(sender, e);
        }
    }

    private void NewEmployee_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A non-null result means the bar opened; any pending close confirmation is hidden and the
        // number field is focused with its text selected.
        if ((DataContext as EmployeeEditorViewModel)?.OpenNewEmployee() is not null)
        {
            ConfirmPanel.IsVisible = false;
            NewEmployeeNumber.Focus();
            NewEmployeeNumber.SelectAll();
        }
    }

    private void AddNewEmployee_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as EmployeeEditorViewModel)?.SaveNewEmployee();
    }

    private void CancelNewEmployee_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as EmployeeEditorViewModel)?.CloseNewEmployee();
    }
}
