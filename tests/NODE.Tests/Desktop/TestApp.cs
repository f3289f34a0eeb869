/*
 * Tells the headless xUnit runner to build the program's App on the headless platform, so
 * [AvaloniaFact] tests run the real application without a display.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(NODE.Tests.Desktop.TestApp))]

namespace NODE.Tests.Desktop;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<NODE.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
