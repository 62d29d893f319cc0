using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TeldeFen.Tests.App.TestAppBuilder))]

namespace TeldeFen.Tests.App;

/// <summary>The program's own App under the headless platform, drawn by Skia as on a desktop.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TeldeFen.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
