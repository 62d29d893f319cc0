using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TeldeFen.Tests.App.TestAppBuilder))]
// The classes share the App's static state (CrashLog.Folder, ShellSession), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeFen.Tests.App;

/// <summary>The program's own App under the headless platform, drawn by Skia as on a desktop.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TeldeFen.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
