/*
 * Drives the main window headlessly. Each test opens a MainWindow, flushes the UI dispatcher, acts
 * through the view model or simulated input, and then reads the visual tree.
 * Dispatcher.UIThread.RunJobs follows every change because bindings, visibility and layout are
 * applied by queued dispatcher jobs. Until those jobs run, the tree still shows the old state.
 * Click sends a real pointer press at a button's center, so it also depends on layout and hit
 * testing. One test serves an animated GIF over a raw loopback socket so that an emote has real
 * frames to play.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NeonMultistream.Avalonia.ViewModels;
using NeonMultistream.Avalonia.Views;

namespace NeonMultistream.Avalonia.Tests;

public sealed class MainWindowTests
{
    /// <summary>
    /// Showing the window and then running the queued jobs completes layout and bindings before any
    /// test reads controls. The cast assumes DataContext is a MainWindowViewModel and throws if it
    /// is anything else.
    /// </summary>
    private static (MainWindow Window, MainWindowViewModel ViewModel) Open()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    /// <summary>
    /// Only effectively visible ChatFlow controls count, so messages hidden by the active view
    /// filter drop out. Each message's text is rebuilt by joining its Run inlines, and any other
    /// inline kind is ignored.
    /// </summary>
    private static List<string> VisibleMessageTexts(Window window) => window.GetVisualDescendants().OfType<ChatFlow>()
        .Where(flow => flow.IsEffectivelyVisible)
        .Select(flow => string.Concat(flow.Inlines!.OfType<Run>().Select(run => run.Text)))
        .ToList();

    private static void Click(Button button)
    {
        var window = (Window)button.GetVisualRoot()!;
        // The center is translated into window coordinates because MouseDown on the window takes
        // window-relative points. The click then goes to whatever control is hit at that point, so
        // a covered or off-screen button would not receive it.
        var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// First throws InvalidOperationException when no visible button has exactly that string as its
    /// Content.
    /// </summary>
    private static Button ButtonWithContent(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible && button.Content as string == content);

    [AvaloniaFact]
    public void Opens_with_the_preview_messages_flowed_in_rows()
    {
        var (window, viewModel) = Open();

        // Comparing sequences also checks order: the visual rows must follow the order of the view
        // model's Messages collection.
        Assert.Equal(viewModel.Messages.Select(message => message.Text), VisibleMessageTexts(window));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "NightOwlCrew");
        // The header platform row is expected to hold exactly four buttons.
        Assert.Equal(4, window.FindControl<ItemsControl>("HeaderPlatformRow")!.GetVisualDescendants().OfType<Button>().Count());
        window.Close();
    }

    [AvaloniaFact]
    public void A_stream_tab_filters_the_chat_and_names_the_view()
    {
        var (window, viewModel) = Open();
        var tabs = window.FindControl<ItemsControl>("HeaderPlatformRow")!.GetVisualDescendants().OfType<Button>().ToList();

        // The second header button (index 1) is expected to be the YouTube tab.
        Click(tabs[1]);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("YouTube", viewModel.ActiveView);
        // Under the YouTube filter, exactly one preview message stays visible.
        Assert.Equal(["The current Electron client remains the stable release."], VisibleMessageTexts(window));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "YouTube chat");

        // Setting ActiveView straight on the view model, without a click, must also restore the
        // unfiltered list of three messages.
        viewModel.ActiveView = "ALL";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(3, VisibleMessageTexts(window).Count);
        window.Close();
    }

    [AvaloniaFact]
    public void Compact_mode_hides_the_sidebar_and_switches_to_the_compact_size_and_back()
    {
        var (window, viewModel) = Open();
        // Column 0 of ShellGrid is the sidebar column. Its pixel Width is what compact mode and
        // sidebar collapse change.
        var sidebar = window.FindControl<Grid>("ShellGrid")!.ColumnDefinitions[0];

        viewModel.ToggleCompactModeCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("compact", window.Classes);
        Assert.Equal(0, sidebar.Width.Value);
        // Compact mode sets a window width of 380, and toggling it back restores 1180 and a
        // 250-pixel sidebar.
        Assert.Equal(380, window.Width);

        viewModel.ToggleCompactModeCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("compact", window.Classes);
        Assert.Equal(250, sidebar.Width.Value);
        Assert.Equal(1180, window.Width);
        window.Close();
    }

    [AvaloniaFact]
    public void Collapsing_the_sidebar_leaves_a_rail_of_view_buttons()
    {
        var (window, viewModel) = Open();

        viewModel.ToggleSidebarCollapseCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        // A collapsed sidebar keeps a 56-pixel column for the rail instead of shrinking to 0 as in
        // compact mode.
        Assert.Equal(56, window.FindControl<Grid>("ShellGrid")!.ColumnDefinitions[0].Width.Value);
        var rail = window.FindControl<ItemsControl>("SidebarRail")!;
        Assert.True(rail.IsEffectivelyVisible);
        var buttons = rail.GetVisualDescendants().OfType<Button>().ToList();
        // The rail holds five buttons, and the last one (index 4) selects the Velora view.
        Assert.Equal(5, buttons.Count);
        Click(buttons[4]);
        Assert.Equal("Velora", viewModel.ActiveView);
        window.Close();
    }

    // Serves one two-frame GIF (1×1, 20 ms a frame) on a loopback port: an animated emote.
    private static string ServeAnimatedEmote()
    {
        var gif = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAACAAAALAAAAAABAAEAAAICRAEAIfkEAAIAAAAsAAAAAAEAAQAAAgJMAQA7");
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // to build the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The fire-and-forget task accepts a single connection only. A second request for the URL
        // would find no listener.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // The request is read once and its content is ignored, so any path on this port gets
            // the same GIF.
            await stream.ReadAsync(new byte[4096]);
            // Content-Length and Connection: close tell the client where the body ends, since the
            // socket closes after this one response.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: image/gif\r\nContent-Length: {gif.Length}\r\nConnection: close\r\n\r\n").Concat(gif).ToArray());
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/wave.gif";
    }

    [AvaloniaFact]
    public async Task Clear_chat_empties_the_message_list_and_stops_its_animated_emotes()
    {
        var (window, viewModel) = Open();
        var emote = new ChatMedia(ServeAnimatedEmote(), "wave", 0, 3);
        var message = new ChatMessage("viewer", "Kick", "#53FC18", "wave");
        message.Media.Add(emote);
        viewModel.Messages.Add(message);
        // The emote loads before the handler is attached. From then on, each Image property change
        // counts as a frame, and two changes show that the animation is running.
        await emote.LoadAsync();
        var frames = 0;
        emote.PropertyChanged += (_, e) => frames += e.PropertyName == nameof(ChatMedia.Image) ? 1 : 0;
        await Stubs.UntilAsync(() => frames >= 2);

        Click(ButtonWithContent(window, "Clear chat"));
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(viewModel.Messages);
        Assert.Empty(VisibleMessageTexts(window));
        // The counter is reset so that only Image changes after the clear are counted.
        frames = 0;
        // The wait is expected to end in TimeoutException: no frame change may arrive after the
        // clear, which shows the cleared message's animation stopped.
        await Assert.ThrowsAsync<TimeoutException>(() => Stubs.UntilAsync(() => frames > 0, 1));
        window.Close();
    }

    [AvaloniaFact]
    public void A_failed_connect_is_listed_in_the_diagnostics()
    {
        var (window, viewModel) = Open();
        // A channel is entered without signing in, so the connect must fail with the NeonLogin
        // notice asserted below.
        viewModel.ChannelInput = "neonchannel";

        Click(ButtonWithContent(window, "Connect"));
        // Diagnostics are shown after the failed click so the list is rendered with the recorded
        // failure.
        viewModel.ToggleDiagnosticsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var list = window.FindControl<ItemsControl>("DiagnosticsList")!;
        Assert.True(list.IsEffectivelyVisible);
        // All TextBlock texts in the list are gathered flat. The checks only need the platform
        // name and the operation name among them.
        var cells = list.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains("Twitch", cells);
        Assert.Contains("chat_connect", cells);
        Assert.Equal("Not connected", viewModel.ConnectionStatus);
        Assert.Equal("Twitch: Sign in with NeonLogin to connect Twitch chat.", viewModel.ConnectorNotice);
        window.Close();
    }
}
