/*
 * Lets the user maintain earning types: it builds a SetupTypesViewModel over the current company
 * file, or over an in-memory store when no company path is set, and disposes it when the window
 * closes. Button handlers pass the description and code boxes to the view model's Add, Rename and
 * Delete, and selecting a type copies its values back into those boxes.
 */
using System.Globalization;

using Avalonia.Controls;
using Avalonia.Interactivity;

using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Company setup > System > Types > Earnings")]
public partial class EarningTypesWindow : Window
{
    public EarningTypesWindow()
        : this(OpenCurrentCompany())
    {
    }

    public EarningTypesWindow(SetupTypesViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // Ties the view model's lifetime to the window, including one built by the parameterless
        // constructor.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static SetupTypesViewModel OpenCurrentCompany()
    {
        string? companyPath = ShellSession.CompanyPath;
        if (companyPath is null)
        {
            return new SetupTypesViewModel(
                CompanyStore.OpenInMemory(),
                "earning_type",
                "employee_earning",
                "earnings_type",
                "earning");
        }

        return SetupTypesViewModel.ForCompanyFile(
            companyPath,
            ShellSession.Passphrase,
            "earning_type",
            "employee_earning",
            "earnings_type",
            "earning");
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SetupTypesViewModel viewModel)
        {
            // An empty description box becomes an empty string, and an unreadable code becomes
            // null.
            viewModel.Add(DescriptionBox.Text ?? string.Empty, ParseCode(CodeBox.Text));
        }
    }

    private void Rename_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SetupTypesViewModel viewModel && viewModel.SelectedType is { } type)
        {
            viewModel.Rename(type, DescriptionBox.Text ?? string.Empty, ParseCode(CodeBox.Text));
        }
    }

    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SetupTypesViewModel viewModel && viewModel.SelectedType is { } type)
        {
            viewModel.Delete(type);
        }
    }

    private void Type_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is SetupTypesViewModel viewModel && viewModel.SelectedType is { } type)
        {
            DescriptionBox.Text = type.Description;
            // A type without a code clears the code box.
            CodeBox.Text = type.Code?.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Integer style allows a sign and surrounding spaces, so " -7 " gives -7, while "4.2", "" or
    /// null give null.
    /// </summary>
    private static long? ParseCode(string? text) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long code)
            ? code
            : null;
}
