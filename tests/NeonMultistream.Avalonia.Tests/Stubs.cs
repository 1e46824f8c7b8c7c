using System.Net.Http.Json;
using Avalonia.Threading;

namespace NeonMultistream.Avalonia.Tests;

/// Reaches the stand-in's control port (tests run under stubs/with-stubs) the way a viewer or the account owner would.
internal static class Stubs
{
    /// <summary>
    /// A missing NEON_STUBS_CONTROL makes the first use of Stubs throw, so tests fail at once
    /// instead of hitting the network.
    /// </summary>
    private static readonly HttpClient Control = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("NEON_STUBS_CONTROL")
            ?? throw new InvalidOperationException("Run the tests under stubs/with-stubs."))
    };

    public static async Task SetAsync(string path, object body) =>
        (await Control.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode();

    public static Task PostChatAsync(string platform, string channel, object post) => SetAsync($"/chat/{platform}/{channel}", post);

    /// <summary>
    /// Rereads the whole log on every call, so polling sees entries appended since the last read.
    /// </summary>
    public static string BrowserLog => File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("NEON_STUBS_STATE")!, "browser.log"));

    /// Waits, letting the UI thread run, until the condition holds.
    public static async Task UntilAsync(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            // Tests run on the UI thread, so work posted to the dispatcher would never run without
            // this pump. Polls every 50 ms until the deadline.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }
}
