using Avalonia.Controls;

namespace TeldeFen.App.Views;

public sealed partial class MainWindow : Window
{
}
