/*
 * Shows company contribution types in the earning-types window under their own title and heading.
 * The parameterless constructor builds its view model from the session's company path and
 * passphrase, or from an in-memory store when no path is set, and passes it to the base
 * constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Company setup > System > Types > Company contributions")]
public sealed class CompanyContributionTypesWindow : EarningTypesWindow
{
    public CompanyContributionTypesWindow()
        : this(OpenCurrentCompany())
    {
    }

    public CompanyContributionTypesWindow(SetupTypesViewModel viewModel)
        : base(viewModel)
    {
        Title = "Types - Company contributions";
        Heading.Text = "Company contribution types";
    }

    private static SetupTypesViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // Both branches pass the same four strings, so only the store behind the view model
        // differs.
        return path is null
            ? new SetupTypesViewModel(CompanyStore.OpenInMemory(), "company_contribution_type", "employee_earning", "earnings_type", "company contribution")
            : SetupTypesViewModel.ForCompanyFile(path, ShellSession.Passphrase, "company_contribution_type", "employee_earning", "earnings_type", "company contribution");
    }
}
