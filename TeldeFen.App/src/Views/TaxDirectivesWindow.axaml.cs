/*
 * Code-behind for the tax directives window. Each constructor puts a TaxDirectivesViewModel in
 * DataContext and disposes it when the window closes. The click handlers parse the input boxes and
 * pass the values to the view model's Reload, Add and End. Every handler does nothing when
 * DataContext is not that view model.
 */
using System;
using Avalonia.Controls;

namespace TeldeFen.App.Views;

[TeldeFen.App.ShellScreen("Employees > Tax directives")]

public sealed partial class TaxDirectivesWindow : Window
{
    /// <summary>Opens the screen on the company file of the current session, if one is open.</summary>
                    public TaxDirectivesWindow() { InitializeComponent(); string? path = TeldeFen.App.ShellSession.CompanyPath;
                        // With no company file open, DataContext stays unset, so Screen() returns
                        // null and each handler does nothing.
                        if (path is not null) {
                            TeldeFen.App.ViewModels.TaxDirectivesViewModel viewModel =
                                TeldeFen.App.ViewModels.TaxDirectivesViewModel.ForCompanyFile(path, TeldeFen.App.ShellSession.Passphrase);
                            DataContext = viewModel;
                            Closed += (_, _) => viewModel.Dispose();
                        } }

    /// <summary>Initializes the instance on a session that is already open.</summary>
    public TaxDirectivesWindow(TeldeFen.App.ViewModels.TaxDirectivesViewModel viewModel)
    {
        // Here DataContext is assigned before InitializeComponent, whereas the parameterless
        // constructor assigns it after.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent(); Closed += (_, _) => viewModel.Dispose();
    }

    private void List_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Screen()?.Reload();

    private void Add_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Screen()?.Add(
            NumberBox.Text ?? string.Empty,
            FormBox.SelectedItem as string ?? FormBox.Text,
            Kind() ?? string.Empty,
            Amount(ValueBox),
            Code(),
            Date(IssuedBox));

    private void End_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        TeldeFen.App.ViewModels.TaxDirectivesViewModel? screen = Screen();
        if (screen is null) { return; }
        TeldeFen.App.ViewModels.TaxDirectiveRow? row = screen.SelectedDirective;
        DateOnly? end = Date(EndDateBox);
        // End runs only when a row is selected and the end date parses; otherwise the click is
        // silently ignored.
        if (row is not null && end.HasValue) { screen.End(row, end.Value); }
    }

    private TeldeFen.App.ViewModels.TaxDirectivesViewModel? Screen()
        => DataContext as TeldeFen.App.ViewModels.TaxDirectivesViewModel;

    /// <summary>The chosen kind.</summary>
    private string? Kind() => KindBox.SelectedItem as string;

    /// <summary>
    /// Empty or unparseable text becomes 0m. Invariant culture means "1,250.50" parses as 1250.50.
    /// </summary>
    private static decimal Amount(Avalonia.Controls.TextBox box)
        => decimal.TryParse(box.Text?.Trim(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal value)
            ? value : 0m;

    /// <summary>
    /// Empty or non-integer text gives null, not 0 as Amount does.
    /// </summary>
    private int? Code()
        => int.TryParse(CodeBox.Text?.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int value)
            ? value : null;

    private static DateOnly? Date(Avalonia.Controls.TextBox box)
        => TeldeFen.App.EmployeeWrites.ParseDate(box.Text);
}
