/*
 * Tests YouTube Live chat through the main view model and through YouTubeLiveChatConnector alone.
 * This covers connect and disconnect, event messages and badges, sends with renewal of an expired
 * access token, the combined connect and send-to-all statuses, and skipping the chat backlog.
 * Tests change the stub account through the control port, and each finally block restores the
 * value for later tests. AccessTokensOf counts issued access tokens in the stubs' state file to
 * prove how many renewals took place.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Tests;

public sealed class YouTubeTests : IDisposable
{
    // No test leaves a saved NeonLogin session behind for the next one to restore.
    public void Dispose() => new NeonLoginSessionService().SignOut();

    private static async Task<MainWindowViewModel> SignedInAsync()
    {
        // No account setup: this relies on the stub account's defaults and on other tests
        // restoring what they change.
        new NeonLoginSessionService().SignOut();
        var viewModel = new MainWindowViewModel();
        viewModel.SignInCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.SendStatus.StartsWith("Connected to"));
        return viewModel;
    }

    /// The access tokens the stand-in issued for a NeonLogin session, as its state file records them.
    private static int AccessTokensOf(string session) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("NEON_STUBS_STATE")!, "world.json")))!["tokens"]!
            .AsObject().Count(token => (string?)token.Value!["kind"] == "access" && (string?)token.Value!["session"] == session);

    [AvaloniaFact]
    public async Task YouTube_connects_shows_viewers_disconnects_and_says_when_nothing_is_live()
    {
        var viewModel = await SignedInAsync();
        await Stubs.UntilAsync(() => viewModel.YouTubeStatus == "Connected, awaiting chat");
        await Stubs.PostChatAsync("youtube", "neontester", new { author = "YtViewer", text = "hello stream", badges = new[] { "moderator", "member" } });
        // @event is needed because event is a C# keyword.
        await Stubs.PostChatAsync("youtube", "neontester", new { author = "Fan", text = "$5.00: keep going", @event = "superChatEvent" });
        await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Author == "Fan"));
        var viewer = viewModel.Messages.Single(message => message.Author == "YtViewer");
        Assert.Equal(("YouTube Live", "hello stream"), (viewer.Platform, viewer.Text));
        // Assert.Same requires the message to share the tab's icon instance.
        Assert.Same(viewModel.PlatformTabs.Single(tab => tab.Name == "YouTube").Icon, viewer.PlatformIcon);
        Assert.Equal(["Moderator", "Member"], viewer.Badges.Select(badge => badge.Label));
        Assert.Equal("superChatEvent", viewModel.Messages.Single(message => message.Author == "Fan").EventType);
        Assert.Equal("Connected, receiving", viewModel.YouTubeStatus);

        viewModel.YouTubeActionCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.YouTubeStatus == "Not connected");
        // The stub now reports no live broadcast, so reconnecting must fail with a notice.
        await Stubs.SetAsync("/account", new { youtube_live = false });
        try
        {
            viewModel.YouTubeActionCommand.Execute(null);
            await Stubs.UntilAsync(() => viewModel.YouTubeStatus == "Channel unavailable");
            // The notice names the NeonLogin username.
            Assert.Equal("YouTube Live: No active YouTube live broadcast for NeonTester.", viewModel.ConnectorNotice);
        }
        finally { await Stubs.SetAsync("/account", new { youtube_live = true }); }
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Sending_to_YouTube_renews_an_expired_access_token_unnoticed()
    {
        await Stubs.SetAsync("/account", new { access_token_lifetime_seconds = 1 });
        try
        {
            var viewModel = await SignedInAsync();
            // Waits past the one-second lifetime, so the send starts with an expired token.
            await Task.Delay(1500);
            viewModel.SendTarget = "YouTube";
            viewModel.MessageInput = "hello YouTube";
            viewModel.SendMessageCommand.Execute(null);
            await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Text == "hello YouTube"));
            Assert.Equal("Sent to YouTube.", viewModel.SendStatus);
            var echo = viewModel.Messages.Single(message => message.Text == "hello YouTube");
            // The echo uses the NeonLogin username and carries a single Owner badge.
            Assert.Equal(("NeonTester", "Owner"), (echo.Author, echo.Badges.Single().Label));
            // Uses the enum's order: no YouTube diagnostic at Reconnecting or past it may appear.
            Assert.DoesNotContain(viewModel.Diagnostics, diagnostic => diagnostic.Platform == "YouTube Live" && diagnostic.State >= ChatLinkState.Reconnecting);
            await viewModel.DisposeAsync();
        }
        finally { await Stubs.SetAsync("/account", new { access_token_lifetime_seconds = 3600 }); }
    }

    [AvaloniaFact]
    public async Task Connect_chats_connects_YouTube_and_names_what_it_skipped_and_why()
    {
        var viewModel = await SignedInAsync();
        // An empty Velora channel makes Connect chats skip Velora and give the reason.
        viewModel.VeloraChannelInput = "";
        viewModel.ConnectChatsCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.SendStatus.Contains("Velora needs a channel"));
        Assert.Equal("Connected to Twitch, Kick, YouTube Live. Skipped: Velora needs a channel.", viewModel.SendStatus);
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Send_to_all_reaches_each_connected_platform_and_names_a_refusal()
    {
        var viewModel = await SignedInAsync();
        viewModel.MessageInput = "hello all";
        viewModel.SendMessageCommand.Execute(null);
        // Messages carry the platform name "YouTube Live", while the send status says "YouTube".
        await Stubs.UntilAsync(() => new[] { "Twitch", "YouTube Live", "Kick", "Velora" }.All(platform => viewModel.Messages.Any(message => message.Text == "hello all" && message.Platform == platform)));
        Assert.Equal("Sent to Twitch, YouTube, Kick, Velora.", viewModel.SendStatus);

        await Stubs.SetAsync("/account", new { youtube_live = false });
        try
        {
            viewModel.MessageInput = "still live?";
            viewModel.SendMessageCommand.Execute(null);
            await Stubs.UntilAsync(() => viewModel.SendStatus.Contains("YouTube: Missing permissions"));
            // With no live broadcast the YouTube send is refused as Missing permissions, while the
            // other three are still sent.
            Assert.StartsWith("Sent to Twitch, Kick, Velora. Not sent: YouTube: Missing permissions", viewModel.SendStatus);
        }
        finally { await Stubs.SetAsync("/account", new { youtube_live = true }); }
        await viewModel.DisposeAsync();
    }

    [Fact]
    public async Task A_refused_access_token_is_renewed_once_and_only_once()
    {
        var login = new NeonLoginSessionService();
        // A lifetime of 0 makes every issued access token already expired.
        await Stubs.SetAsync("/account", new { access_token_lifetime_seconds = 0 });
        try
        {
            await login.LoginAsync();
            await using var youtube = new YouTubeLiveChatConnector(login);
            var expired = await Assert.ThrowsAsync<ConnectorFailureException>(youtube.ConnectAsync);
            Assert.Equal((ChatLinkState.AuthenticationExpired, 401), (expired.State, expired.HttpStatus));
            // Two tokens are the one issued at login plus exactly one renewal; a retry loop would
            // issue more.
            Assert.Equal(2, AccessTokensOf(login.Current!.SessionToken));
        }
        finally { await Stubs.SetAsync("/account", new { access_token_lifetime_seconds = 3600 }); }
    }

    [Fact]
    public async Task YouTube_asks_for_NeonLogin_and_a_connection_before_sending()
    {
        var login = new NeonLoginSessionService();
        // Signs out first so the connector starts without a session.
        login.SignOut();
        await using var youtube = new YouTubeLiveChatConnector(login);
        var signedOut = await Assert.ThrowsAsync<ConnectorFailureException>(youtube.ConnectAsync);
        Assert.Equal(ChatLinkState.AuthRequired, signedOut.State);
        Assert.Contains("Sign in with NeonLogin", signedOut.Message);

        await login.LoginAsync();
        // Signed in but never connected, a send fails with ChannelUnavailable.
        var early = await Assert.ThrowsAsync<ConnectorFailureException>(() => youtube.SendAsync("too soon"));
        Assert.Equal(ChatLinkState.ChannelUnavailable, early.State);
    }

    [AvaloniaFact]
    public async Task Connecting_leaves_the_chat_backlog_unreplayed()
    {
        var login = new NeonLoginSessionService();
        await login.LoginAsync();
        // Posted before the connect, so it must not be replayed.
        await Stubs.PostChatAsync("youtube", "neontester", new { author = "Early", text = "before you came" });
        await using var youtube = new YouTubeLiveChatConnector(login);
        var received = new ConcurrentQueue<ConnectorChatMessage>();
        youtube.MessageReceived += received.Enqueue;
        await youtube.ConnectAsync();
        await Stubs.PostChatAsync("youtube", "neontester", new { author = "Late", text = "now" });
        await Stubs.UntilAsync(() => received.Any(message => message.Author == "Late"));
        // Only the message posted after ConnectAsync is received.
        Assert.Equal(["Late"], received.Select(message => message.Author));
    }
}
