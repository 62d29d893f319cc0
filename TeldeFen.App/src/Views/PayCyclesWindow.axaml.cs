/*
 * Code-behind for the pay cycles window. The constructor binds a PayCyclesViewModel and disposes
 * it when the window closes. The button handlers read the text boxes, parse the numbers with the
 * invariant culture, and pass the values to the view model's Add, Rename or Delete. Selecting a
 * row copies its values back into the boxes, so Update edits that row.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>
/// Types > Pay Cycles: firms define their own pay cycles here.
/// Small add / update / delete surface.
/// </summary>
[ShellScreen("Company setup > Types > Pay Cycles")]
public sealed partial class PayCyclesWindow : Window
{
    public PayCyclesWindow()
        : this(OpenCurrentCompany())
    {
    }

    public PayCyclesWindow(PayCyclesViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // The view model is disposed once the window closes, so it must not be reused after that.
        Closed += (_, _) => viewModel.Dispose();
    }

    /// <summary>Open the current company file, or an empty in-memory store when none is open.</summary>
    private static PayCyclesViewModel OpenCurrentCompany()
    {
        string? path = ShellSession.CompanyPath;
        // With no company path in the session, an in-memory store is used, so the window still
        // opens when no company file is open.
        return path is null
            ? new PayCyclesViewModel(CompanyStore.OpenInMemory())
            : PayCyclesViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PayCyclesViewModel vm)
        {
            return;
        }

        // A blank or non-numeric entry sends null for cycle days and week start, while periods per
        // annum falls back to 0.
        vm.Add(SelectedTypeOrEmpty(vm), DescriptionBox.Text ?? string.Empty, ParseInt(CycleDaysBox.Text), ParseInt(PeriodsBox.Text) ?? 0, ParseInt(WeekStartBox.Text));
    }

    private void Update_Click(object? sender, RoutedEventArgs e)
    {
        // Update and Delete do nothing unless a row is selected.
        if (DataContext is not PayCyclesViewModel vm || vm.SelectedCycle is not { } row)
        {
            return;
        }

        vm.Rename(row, SelectedTypeOrEmpty(vm), DescriptionBox.Text ?? string.Empty, ParseInt(CycleDaysBox.Text), ParseInt(PeriodsBox.Text) ?? 0, ParseInt(WeekStartBox.Text));
    }

    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PayCyclesViewModel vm || vm.SelectedCycle is not { } row)
        {
            return;
        }

        vm.Delete(row);
    }

    private void Cycle_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not PayCyclesViewModel vm || vm.SelectedCycle is not { } row)
        {
            return;
        }

        // The type is matched ignoring case. With no match, SelectedType becomes null, which later
        // saves as an empty string.
        vm.SelectedType = System.Linq.Enumerable.FirstOrDefault(vm.CycleTypes, t => string.Equals(t, row.Type, StringComparison.OrdinalIgnoreCase));
        DescriptionBox.Text = row.Description;
        CycleDaysBox.Text = row.CycleDays?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PeriodsBox.Text = row.PeriodsPerAnnum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        WeekStartBox.Text = row.WeekStart?.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private string SelectedTypeOrEmpty(PayCyclesViewModel vm) => vm.SelectedType ?? string.Empty;

    private static int? ParseInt(string? text)
        => int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : null;
}
