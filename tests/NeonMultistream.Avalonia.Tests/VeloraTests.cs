/*
 * Covers the Velora chat path: connecting at sign-in, received messages with colour and badges, a
 * send and a failed send, the profile card, and the connector's polling loop alone. SignedInAsync
 * waits until the sign-in status lists Velora as connected. ReceivedAsync posts a message through
 * the stubs' control port and returns it once the view model shows it. The polling test wraps the
 * connector's HttpClient in Outage, whose Down flag fails every request until it is cleared.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;
using NeonMultistream.Avalonia.Views;

namespace NeonMultistream.Avalonia.Tests;

public sealed class VeloraTests : IDisposable
{
    // The window tests start signed out; no saved session may outlive a test here.
    public void Dispose() => new NeonLoginSessionService().SignOut();

    private static async Task<MainWindowViewModel> SignedInAsync()
    {
        await Stubs.SetAsync("/account", new { approve_sign_in = true, username = "NeonTester", velora_username = "neontester" });
        new NeonLoginSessionService().SignOut();
        var viewModel = new MainWindowViewModel();
        viewModel.SignInCommand.Execute(null);
        // Skipped platforms are listed after " Skipped", so only the text before it is searched
        // for Velora.
        await Stubs.UntilAsync(() => viewModel.SendStatus.StartsWith("Connected to") && viewModel.SendStatus.Split(" Skipped")[0].Contains("Velora"));
        return viewModel;
    }

    private static async Task<ChatMessage> ReceivedAsync(MainWindowViewModel viewModel, string author, string text, object[] badges)
    {
        await Stubs.PostChatAsync("velora", "neontester", new { author, text, color = "#FF8800", badges });
        await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Author == author && message.Text == text));
        // Single fails if the same author and text arrive twice, so duplicate delivery is caught
        // here.
        return viewModel.Messages.Single(message => message.Author == author && message.Text == text);
    }

    [AvaloniaFact]
    public async Task Velora_chat_connects_shows_new_messages_with_the_badge_slideshow_and_disconnects()
    {
        var viewModel = await SignedInAsync();
        await Stubs.UntilAsync(() => viewModel.VeloraStatus == "Connected, awaiting chat");

        var received = await ReceivedAsync(viewModel, "VeloraViewer", "hello from Velora", [new { slug = "vip", name = "VIP" }, new { slug = "moderator", name = "Moderator" }]);
        // The channel label is the account's Velora username prefixed with @.
        Assert.Equal(("Velora", "@neontester", "#FF8800"), (received.Platform, received.ChannelLabel, received.AuthorColor));
        Assert.Equal(["VIP", "Moderator"], received.Badges.Select(badge => badge.Label));
        // Two badges collapse into one display item that cycles through them.
        var slideshow = Assert.Single(received.BadgeDisplay);
        Assert.True(slideshow.IsSlideshow);
        await Stubs.UntilAsync(() => slideshow.HasImage && received.Badges.All(badge => badge.HasImage));
        Assert.Equal("Connected, receiving", viewModel.VeloraStatus);
        viewModel.ClearChatCommand.Execute(null);
        // Clearing chat stops the slideshow. The tooltip read after clearing must stay the same
        // for three seconds, so the wait is expected to time out.
        var shown = slideshow.Tooltip;
        await Assert.ThrowsAsync<TimeoutException>(() => Stubs.UntilAsync(() => slideshow.Tooltip != shown, 3));

        viewModel.VeloraActionCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.VeloraStatus == "Not connected");

        // A channel the stubs have no chat for, so connecting must end in Channel unavailable.
        viewModel.VeloraChannelInput = "nobody_made_this";
        viewModel.ConnectVeloraCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.VeloraStatus == "Channel unavailable");
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task A_send_to_Velora_comes_back_in_the_chat()
    {
        var viewModel = await SignedInAsync();
        viewModel.SendTarget = "Velora";
        viewModel.MessageInput = "hello Velora";
        viewModel.SendMessageCommand.Execute(null);
        // The echo's author is the account's Velora username, not its NeonLogin username.
        await Stubs.UntilAsync(() => viewModel.SendStatus == "Sent to Velora." && viewModel.Messages.Any(message => message.Platform == "Velora" && message.Text == "hello Velora" && message.Author == "neontester"));

        // A gateway's error page in place of the broker's answer is still the classified send failure.
        await Stubs.SetAsync("/outage", new { path = "/api/multistream-velora.php", status = 502 });
        viewModel.MessageInput = "lost to the outage";
        viewModel.SendMessageCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.SendStatus.StartsWith("Velora: "));
        var failure = viewModel.Diagnostics.First();
        // The failure is read as the first Diagnostics entry, and its code is built from the HTTP
        // status.
        Assert.Equal(("Velora", "chat_send", "http_502", 502), (failure.Platform, failure.Operation, failure.Code, failure.HttpStatus));
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task A_Velora_author_opens_the_profile_card_with_the_profile_and_its_open_button()
    {
        var viewModel = await SignedInAsync();
        await Stubs.SetAsync("/profile/velora/CardViewer", new
        {
            displayName = "Card Viewer", bio = "<p>Speedruns &amp; chill</p>", followerCount = 4321,
            createdAt = "2024-03-05T12:00:00Z", isLive = true, streamInfo = new { categoryName = "Retro" }
        });
        var message = await ReceivedAsync(viewModel, "CardViewer", "look at my card", [new { slug = "founder", name = "Founder" }]);

        var profile = await new UserProfileCardService().LoadAsync(message);
        // The bio loses its HTML tags and decodes &amp;. The follower count uses the current
        // culture's N0 format, so the expectation holds in any culture. LiveStatus joins the live
        // state and category.
        Assert.Equal(("Card Viewer", "neontester", "Live · Retro", 4321.ToString("N0"), "Speedruns & chill"), (profile.UserName, profile.Channel, profile.LiveStatus, profile.FollowerCount, profile.Bio));
        Assert.Equal(["Founder"], profile.Badges);
        // Only the year is checked, leaving the rest of the date format free.
        Assert.Contains("2024", profile.CreatedAt);
        Assert.Equal("https://velora.tv/CardViewer", profile.ProfileUrl);

        var card = new UserProfileCardWindow(profile);
        card.Show();
        var texts = card.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains("Card Viewer", texts);
        Assert.Contains("Velora · @neontester", texts);
        Assert.Contains(card.GetVisualDescendants().OfType<Button>(), button => button.Content as string == "Open profile");
        // The card's only Image gets its source asynchronously, so the test waits for it.
        await Stubs.UntilAsync(() => card.GetVisualDescendants().OfType<Image>().Single().Source is not null);
        card.Close();

        // Closing the main window while a profile still loads ends quietly, with no dialog on the closed window.
        var window = new MainWindow();
        window.Show();
        ((MainWindowViewModel)window.DataContext!).Messages.Add(message);
        Dispatcher.UIThread.RunJobs();
        var author = window.GetVisualDescendants().OfType<TextBlock>().First(text => text.Text == "CardViewer");
        author.RaiseEvent(new PointerPressedEventArgs(author, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        // Closed right after the press, while the profile load may still be running.
        window.Close();
        // Gives the pending load time to finish before checking that no window was opened.
        await Task.Delay(1000);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(window.OwnedWindows);
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Velora_polling_skips_the_backlog_emits_each_id_once_and_recovers_from_a_failed_poll()
    {
        // Posted before the connect, so this backlog must never be emitted.
        await Stubs.PostChatAsync("velora", "velorarules", new { author = "Early", text = "backlog" });
        var network = new Outage { InnerHandler = new HttpClientHandler() };
        // A 100 ms poll interval keeps the polling test fast.
        await using var velora = new VeloraPublicChatConnector(new HttpClient(network), TimeSpan.FromMilliseconds(100));
        var received = new ConcurrentQueue<string>();
        var statuses = new ConcurrentQueue<string>();
        velora.MessageReceived += message => received.Enqueue(message.Text);
        velora.StatusChanged += statuses.Enqueue;
        await velora.ConnectAsync("velorarules");
        // Right after ConnectAsync returns, the last status classifies as awaiting chat.
        Assert.Equal(ChatLinkState.ConnectedAwaiting, ConnectorDiagnostics.Classify(statuses.Last().ToLowerInvariant()));

        await Stubs.PostChatAsync("velora", "velorarules", new { author = "Late", text = "fresh" });
        await Stubs.UntilAsync(() => received.Contains("fresh"));
        // 500 ms allows about five more polls; "fresh" must still appear exactly once.
        await Task.Delay(500);
        Assert.Equal(["fresh"], received.ToArray());

        network.Down = true;
        // While down, each poll throws, and the status must turn to a reconnecting one.
        await Stubs.UntilAsync(() => ConnectorDiagnostics.Classify(statuses.Last().ToLowerInvariant()) == ChatLinkState.Reconnecting);
        network.Down = false;
        await Stubs.PostChatAsync("velora", "velorarules", new { author = "Late", text = "after the outage" });
        await Stubs.UntilAsync(() => received.Contains("after the outage"));
        // After recovery neither "fresh" nor the backlog is emitted again.
        Assert.Equal(["fresh", "after the outage"], received.ToArray());
        Assert.Equal("Receiving Velora @velorarules", statuses.Last());
    }

    private sealed class Outage : DelegatingHandler
    {
        /// <summary>
        /// Set from the test thread and read by poll requests on other threads.
        /// </summary>
        public volatile bool Down;

        /// <summary>
        /// While Down, every request throws HttpRequestException; otherwise it passes to the real
        /// handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Down ? throw new HttpRequestException("Velora is unreachable.") : base.SendAsync(request, cancellationToken);
    }
}
