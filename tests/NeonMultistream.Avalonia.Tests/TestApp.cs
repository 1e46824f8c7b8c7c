using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using NeonMultistream.Avalonia;

[assembly: AvaloniaTestApplication(typeof(NeonMultistream.Avalonia.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeonMultistream.Avalonia.Tests;

public static class TestApp
{
    // No test touches the user's real files: window placement is not persisted and app data lives in a temporary folder.
    [ModuleInitializer]
    internal static void IsolateUserFiles()
    {
        // The process id keeps concurrent test runs from sharing one data folder.
        var data = Path.Combine(Path.GetTempPath(), "neon-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(data);
        // Set before the app starts, so every path built from XDG_DATA_HOME points into the
        // temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("NEON_SKIP_WINDOW_PERSIST", "1");
    }

    /// <summary>
    /// AvaloniaTestApplication builds the app through this method, using the headless platform with
    /// no real windows.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .WithInterFont();
}
