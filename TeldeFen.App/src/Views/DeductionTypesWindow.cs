/*
 * Shows deduction types in the earning types window, retitled, with a view model built from the
 * session's company file, or from an in-memory store when the session has no company path.
 */
using Avalonia.Controls;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Company setup > System > Types > Deductions")]
public sealed class DeductionTypesWindow : EarningTypesWindow
{
    public DeductionTypesWindow()
        : this(OpenCurrentCompany())
    {
    }

    public DeductionTypesWindow(SetupTypesViewModel viewModel)
        : base(viewModel)
    {
        Title = "Types - Deductions";
        Heading.Text = "Deduction types";
    }

    private static SetupTypesViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // With no company path, the window still opens, on an in-memory store given the same four
        // arguments as the file case.
        if (path is null)
        {
            return new SetupTypesViewModel(CompanyStore.OpenInMemory(), "deduction_type", "employee_deduction", "deduction_type", "deduction");
        }

        return SetupTypesViewModel.ForCompanyFile(path, ShellSession.Passphrase, "deduction_type", "employee_deduction", "deduction_type", "deduction");
    }
}
