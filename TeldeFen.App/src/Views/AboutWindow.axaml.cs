/*
 * Builds the About window from its markup, then shows Backup.AppVersion as its version line.
 */
using Avalonia.Controls;
using TeldeFen.Core;

namespace TeldeFen.App.Views;

[ShellScreen("Utilities > Help > About")]
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionLine.Text = $"Version {Backup.AppVersion}";
    }
}
