using Avalonia;
using Avalonia.Headless;
using DiskCleaner.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace DiskCleaner.Tests;

/// <summary>The program's own App (App.axaml, its styles and templates) on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
