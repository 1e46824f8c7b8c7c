using Avalonia;
using Avalonia.Controls;

namespace NeonMultistream.Avalonia;

internal static class Program
{
    /// <summary>
    /// The process shuts down when the main window closes, even if other windows are still open.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
