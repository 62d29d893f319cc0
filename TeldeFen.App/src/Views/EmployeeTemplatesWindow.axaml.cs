/*
 * Window for editing employee templates. It either builds a view model for the session's company
 * file or takes one from the caller, and disposes that view model when the window closes. Each
 * button handler acts on the template view model found in the clicked control's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

[ShellScreen("Employee > Earnings")]
public sealed partial class EmployeeTemplatesWindow : Window
{
	public EmployeeTemplatesWindow()
	{
		InitializeComponent();
		var path = ShellSession.CompanyPath;
		// With no company file open, DataContext stays unset and nothing needs disposing.
		if (path != null)
		{
			var viewModel = EmployeeTemplatesViewModel.ForCompanyFile(path, ShellSession.Passphrase);
			DataContext = viewModel;
			Closed += (_, _) => viewModel.Dispose();
		}
	}

	public EmployeeTemplatesWindow(EmployeeTemplatesViewModel viewModel)
	{
		DataContext = viewModel;
		InitializeComponent();
		Closed += (_, _) => viewModel.Dispose();
	}

	private void Add_Click(object? sender, RoutedEventArgs e)
	{
		// Clicks whose control has any other DataContext do nothing.
		if ((sender as Control)?.DataContext is EmployeeTemplateViewModel vm)
			vm.AddFromType();
	}

	private void Remove_Click(object? sender, RoutedEventArgs e)
	{
		if ((sender as Control)?.DataContext is EmployeeTemplateViewModel vm)
			vm.RemoveSelected();
	}

	private void Save_Click(object? sender, RoutedEventArgs e)
	{
		if ((sender as Control)?.DataContext is EmployeeTemplateViewModel vm)
			vm.Save();
	}
}
