/*
 * Starts the desktop app: configures Avalonia for App with platform detection and trace logging,
 * then runs it.
 */
using System;

using Avalonia;

namespace DiskCleaner;

internal static class Program
{
    /// <summary>
    /// Runs the main thread as a single-threaded COM apartment, as Windows UI code expects.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
    }
}
