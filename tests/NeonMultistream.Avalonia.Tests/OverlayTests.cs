/*
 * Tests the OBS overlay. OverlayServer serves the page at its Url, and the settings JSON and the
 * event stream at paths made by replacing "/overlay" in that Url. A new client's first event
 * carries data.history. Later events are single messages, settings, or a "clear" type. Server
 * tests publish to an OverlayServer directly. UI tests open MainWindow, raise Click events on
 * buttons found by content, and reach the pop-out window through a private field.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;
using NeonMultistream.Avalonia.Views;

namespace NeonMultistream.Avalonia.Tests;

public sealed class OverlayTests
{
    /// <summary>
    /// One HttpClient is shared by all tests in the class.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static ChatMessage Message(string platform, string text) => new("viewer", platform, "#9146FF", text);

    private static async Task<StreamReader> OpenEventsAsync(string overlayUrl) =>
        new(await Http.GetStreamAsync(overlayUrl.Replace("/overlay", "/events")));

    private static async Task<JsonElement> NextEventAsync(StreamReader events)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Lines without the "data: " prefix, such as blank separators, are skipped. A null line
        // means the stream ended, which is turned into EndOfStreamException. The token ends the
        // wait after 5 seconds.
        while (await events.ReadLineAsync(timeout.Token) is { } line)
            if (line.StartsWith("data: ")) return JsonDocument.Parse(line[6..]).RootElement;
        throw new EndOfStreamException();
    }

    private static async Task<List<string?>> HistoryAsync(OverlayServer server)
    {
        using var events = await OpenEventsAsync(server.Url);
        var init = await NextEventAsync(events);
        // History items use capitalised property names such as "Text", so the lookups must match
        // that casing.
        return init.GetProperty("data").GetProperty("history").EnumerateArray().Select(item => item.GetProperty("Text").GetString()).ToList();
    }

    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static T Find<T>(Control root, string content) where T : ContentControl =>
        root.GetVisualDescendants().OfType<T>().First(control => control.Content as string == content);

    private static void Click(Button button)
    {
        // Raising ClickEvent directly skips pointer input and hit testing, so it works on any
        // found button, even in windows not laid out under the pointer.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static OverlayWindow PopOut(MainWindow window) =>
        (OverlayWindow)typeof(MainWindow).GetField("_overlay", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    [AvaloniaFact]
    public async Task Copy_OBS_link_puts_the_overlay_url_on_the_clipboard_from_the_main_window_and_the_pop_out()
    {
        var window = Open();
        var url = ((MainWindowViewModel)window.DataContext!).OverlayUrl;

        Click(Find<Button>(window, "Copy OBS link"));
        Assert.Equal(url, await window.Clipboard!.GetTextAsync());

        // The clipboard is cleared so the next assertion proves the pop-out's own button copied
        // the URL.
        await window.Clipboard.ClearAsync();
        Click(Find<Button>(window, "Open overlay"));
        Click(Find<Button>(PopOut(window), "Copy OBS link"));
        Assert.Equal(url, await window.Clipboard.GetTextAsync());
        window.Close();
    }

    [Fact]
    public async Task The_overlay_page_gets_the_last_messages_on_opening_then_new_ones_with_their_time_and_a_clear()
    {
        using var server = new OverlayServer();
        // A message published before any client connects must still reach that client in the init
        // history.
        server.Publish(Message("Twitch", "before"));

        var page = await Http.GetStringAsync(server.Url);
        using var events = await OpenEventsAsync(server.Url);
        var init = await NextEventAsync(events);
        var sent = Message("Twitch", "after");
        server.Publish(sent);
        var message = await NextEventAsync(events);
        server.Clear();

        // The page embeds the server origin, which is the overlay URL without "/overlay".
        Assert.Contains($"origin='{server.Url.Replace("/overlay", "")}'", page);
        Assert.Equal("before", init.GetProperty("data").GetProperty("history")[0].GetProperty("Text").GetString());
        // Each message event carries the same time label the ChatMessage shows.
        Assert.Equal(("after", sent.TimeLabel), (message.GetProperty("data").GetProperty("Text").GetString(), message.GetProperty("data").GetProperty("Time").GetString()));
        Assert.Equal("clear", (await NextEventAsync(events)).GetProperty("type").GetString());

        // A browser source that goes away is let go: the server closes its end of the event stream.
        using var gone = new TcpClient();
        await gone.ConnectAsync(IPAddress.Loopback, new Uri(server.Url).Port);
        var stream = gone.GetStream();
        // After the request, the send side is shut down. ReadToEndAsync only returns once the
        // server closes its end, and the 5-second token fails the test otherwise.
        await stream.WriteAsync("GET /events HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8.ToArray());
        gone.Client.Shutdown(SocketShutdown.Send);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Assert.Contains("\"init\"", await new StreamReader(stream).ReadToEndAsync(timeout.Token));
    }

    [AvaloniaFact]
    public async Task Saved_overlay_settings_are_kept_served_and_broadcast_and_cancel_changes_nothing()
    {
        var window = Open();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        using var events = await OpenEventsAsync(viewModel.OverlayUrl);
        await NextEventAsync(events);
        // The wanted value is the opposite of the current one, so the change is detectable
        // whichever default is stored.
        var wanted = !viewModel.OverlaySettings.ShowTimestamps;

        Click(Find<Button>(window, "Overlay settings"));
        var dialog = window.OwnedWindows.OfType<OverlaySettingsWindow>().Single();
        Find<CheckBox>(dialog, "Show timestamps").IsChecked = wanted;
        Click(Find<Button>(dialog, "Save settings"));

        // A new OverlayServer reads the settings at startup, so seeing the wanted value there
        // shows Save wrote them to storage.
        using var nextStart = new OverlayServer();
        var served = JsonDocument.Parse(await Http.GetStringAsync(viewModel.OverlayUrl.Replace("/overlay", "/settings"))).RootElement;
        Assert.Equal(wanted, nextStart.Settings.ShowTimestamps);
        Assert.Equal(wanted, served.GetProperty("ShowTimestamps").GetBoolean());
        // Saving also pushes the new settings to connected event streams.
        Assert.Equal(wanted, (await NextEventAsync(events)).GetProperty("data").GetProperty("ShowTimestamps").GetBoolean());

        Click(Find<Button>(window, "Overlay settings"));
        dialog = window.OwnedWindows.OfType<OverlaySettingsWindow>().Single();
        Find<CheckBox>(dialog, "Show timestamps").IsChecked = !wanted;
        // Cancel must close the dialog and keep the saved value, even though the checkbox was
        // changed.
        Click(Find<Button>(dialog, "Cancel"));
        Assert.Empty(window.OwnedWindows);
        Assert.Equal(wanted, viewModel.OverlaySettings.ShowTimestamps);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_pop_out_opens_on_top_as_set_and_pins_fades_clears_and_closes()
    {
        var window = Open();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        var settings = viewModel.OverlaySettings;
        settings.AlwaysOnTop = false;
        // Always-on-top is saved as off before the pop-out opens, so it must start with Topmost
        // false and the "Float" label.
        viewModel.SaveOverlaySettings(settings);
        using var events = await OpenEventsAsync(viewModel.OverlayUrl);
        await NextEventAsync(events);

        Click(Find<Button>(window, "Open overlay"));
        var overlay = PopOut(window);
        Assert.Contains(overlay.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "NightOwlCrew");
        Assert.Equal((false, "Float"), (overlay.Topmost, overlay.PinButton!.Content));
        // Pinning toggles Topmost and swaps the button label from "Float" to "Pin".
        Click(overlay.PinButton);
        Assert.Equal((true, "Pin"), (overlay.Topmost, overlay.PinButton.Content));
        overlay.OpacitySlider!.Value = 0.5;
        // The opacity slider drives the card's Opacity directly, with no scaling: 0.5 gives 0.5.
        Assert.Equal(0.5, overlay.OverlayCard!.Opacity);

        // Clear in the pop-out empties the main view model's messages and sends a "clear" event to
        // browser sources.
        Click(Find<Button>(overlay, "Clear"));
        Assert.Empty(viewModel.Messages);
        Assert.Equal("clear", (await NextEventAsync(events)).GetProperty("type").GetString());
        Click(Find<Button>(overlay, "×"));
        // The "×" button leaves the pop-out hidden.
        Assert.False(overlay.IsVisible);
        window.Close();
    }

    [Fact]
    public async Task MaxMessages_trims_the_history()
    {
        using var server = new OverlayServer();
        server.UpdateSettings(new OverlaySettings { MaxMessages = 4 });
        // Six messages against a MaxMessages of 4 drop the two oldest, so m3 to m6 remain in
        // order.
        for (var i = 1; i <= 6; i++) server.Publish(Message("Twitch", $"m{i}"));

        Assert.Equal(["m3", "m4", "m5", "m6"], await HistoryAsync(server));
    }

    [Fact]
    public async Task A_platform_switched_off_is_not_published()
    {
        using var server = new OverlayServer();
        var settings = new OverlaySettings();
        // The Platforms map switches a platform off by name, so the Kick message never enters the
        // history.
        settings.Platforms["Kick"] = false;
        server.UpdateSettings(settings);
        server.Publish(Message("Kick", "hidden"));
        server.Publish(Message("Twitch", "shown"));

        Assert.Equal(["shown"], await HistoryAsync(server));
    }
}
