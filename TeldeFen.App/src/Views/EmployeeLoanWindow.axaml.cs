/*
 * Edits an employee's loans through an EmployeeLoanViewModel held as DataContext, which either
 * comes from the session's company file or is passed in, and is disposed when the window closes.
 * Button handlers parse the form boxes and call the view model, using the selected row where
 * needed; selecting a row writes its values back into the same boxes.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>
/// Loans and savings of an employee. The screen keeps the loan itself and
/// shows what the pay runs have taken of it so far. The balance column those
/// runs maintain is deliberately not written here.
/// </summary>
[ShellScreen("Employee > Loans")]
public sealed partial class EmployeeLoanWindow : Window
{
    public EmployeeLoanWindow()
    {
        InitializeComponent();

        // Without a company path no DataContext is set, so Screen() returns null and every handler
        // does nothing.
        if (ShellSession.CompanyPath is { } path)
        {
            var viewModel = EmployeeLoanViewModel.ForCompanyFile(path, ShellSession.Passphrase);
            DataContext = viewModel;
            Closed += (_, _) => viewModel.Dispose();
        }
    }

    public EmployeeLoanWindow(EmployeeLoanViewModel viewModel)
    {
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        Screen()?.Add(LoanType(), Amount(CapitalBox), Amount(InstalmentBox), Date(StartBox), Date(EndBox));
    }

    private void Update_Click(object? sender, RoutedEventArgs e)
    {
        if (Screen() is { SelectedLoan: { } row } screen)
        {
            screen.Update(row, LoanType(), Amount(CapitalBox), Amount(InstalmentBox), Date(StartBox), Date(EndBox));
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        if (Screen() is { SelectedLoan: { } row } screen)
        {
            screen.Close(row);
        }
    }

    private void ConfirmClose_Click(object? sender, RoutedEventArgs e) => Screen()?.ConfirmClose();

    private void CancelClose_Click(object? sender, RoutedEventArgs e) => Screen()?.CancelClose();

    private void Loan_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (Screen() is { SelectedLoan: { } row } screen)
        {
            LoanTypeBox.Text = row.LoanType;
            // The invariant "0.00" format matches the invariant parse in Amount, so 1500.5 shows
            // as "1500.50" and reads back as 1500.50.
            CapitalBox.Text = row.CapitalAmount.ToString("0.00", CultureInfo.InvariantCulture);
            InstalmentBox.Text = row.Instalment.ToString("0.00", CultureInfo.InvariantCulture);
            StartBox.Text = Iso(row.StartDate);
            EndBox.Text = Iso(row.EndDate);
        }
    }

    private EmployeeLoanViewModel? Screen() => DataContext as EmployeeLoanViewModel;

    /// <summary>
    /// A selected list entry wins over typed text, and the result is empty when there is neither.
    /// </summary>
    private string LoanType() => (LoanTypeBox.SelectedItem as string) ?? LoanTypeBox.Text ?? string.Empty;

    /// <summary>
    /// Input that does not parse becomes 0 rather than an error; " 1,200.50 " is trimmed and, with
    /// thousands separators allowed, reads as 1200.50.
    /// </summary>
    private static decimal Amount(TextBox box) =>
        decimal.TryParse(box.Text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0m;

    private static DateOnly? Date(TextBox box) => EmployeeWrites.ParseDate(box.Text);

    /// <summary>
    /// A missing date yields null, leaving the box empty.
    /// </summary>
    private static string? Iso(DateOnly? date) =>
        date is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
