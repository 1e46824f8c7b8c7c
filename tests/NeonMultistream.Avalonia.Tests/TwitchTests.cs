/*
 * Runs Twitch chat end to end through the main view model or window against the stubs' control
 * port, and tests the connector's IRC parsing directly. SignedInAsync configures the stub account,
 * clears any saved session and waits until sign-in reports Twitch connected. SaysAsync and
 * SendAsync post or send a message and wait until it appears in Messages. DoneAsync disposes the
 * view model and signs out, so the next test starts signed out. Tests run one at a time because
 * they share the stub account and the saved session.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;
using NeonMultistream.Avalonia.Views;

namespace NeonMultistream.Avalonia.Tests;

public sealed class TwitchTests
{
    /// <summary>
    /// Signing out before building the view model stops a session left by an earlier test from
    /// being restored. A window test passes in the view model the window already owns.
    /// </summary>
    private static async Task<MainWindowViewModel> SignedInAsync(MainWindowViewModel? viewModel = null)
    {
        await Stubs.SetAsync("/account", new { approve_sign_in = true, twitch_login = "neontester", twitch_can_send = true });
        new NeonLoginSessionService().SignOut();
        viewModel ??= new MainWindowViewModel();
        viewModel.SignInCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.SendStatus.StartsWith("Connected to Twitch"));
        return viewModel;
    }

    private static async Task DoneAsync(MainWindowViewModel viewModel)
    {
        await viewModel.DisposeAsync();
        new NeonLoginSessionService().SignOut();
    }

    private static async Task<ChatMessage> SaysAsync(MainWindowViewModel viewModel, string author, string text, object? post = null, string channel = "neontester")
    {
        // The default post holds only author and text; callers pass a full object to add colour,
        // badges or emotes.
        await Stubs.PostChatAsync("twitch", channel, post ?? new { author, text });
        await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Author == author && message.Text == text));
        // Last returns the newest match if the same author and text were posted more than once.
        return viewModel.Messages.Last(message => message.Author == author && message.Text == text);
    }

    private static async Task SendAsync(MainWindowViewModel viewModel, string target, string text)
    {
        viewModel.SendTarget = target;
        viewModel.MessageInput = text;
        viewModel.SendMessageCommand.Execute(null);
        // Both the cleared input and the echoed message are required, so a send that empties the
        // box but never echoes times out.
        await Stubs.UntilAsync(() => viewModel.MessageInput == "" && viewModel.Messages.Any(message => message.Platform == "Twitch" && message.Text == text));
    }

    [AvaloniaFact]
    public async Task Viewers_show_with_colour_badge_images_and_emotes_until_disconnect()
    {
        var viewModel = await SignedInAsync();
        // From subscriber/6 the number after the slash becomes SubscriptionMonths, so 6.
        var received = await SaysAsync(viewModel, "Fan", "hi Kappa", new { author = "Fan", text = "hi Kappa", color = "#FF4500", badges = new[] { "moderator/1", "subscriber/6" } });

        Assert.Equal(("#FF4500", 6), (received.AuthorColor, received.SubscriptionMonths));
        Assert.Equal(["hi ", "Kappa"], received.InlineParts.Select(part => part.DisplayText));
        // Badge and emote images load asynchronously, so the test waits for them instead of
        // asserting at once.
        await Stubs.UntilAsync(() => received.Badges.Count == 2 && received.Badges.All(badge => badge.HasImage) && received.Media.Single().HasImage);
        Assert.Equal("Connected, receiving", viewModel.ConnectionStatus);

        // A malformed catalog reply is not kept, and a set's version 1 is its own badge in whatever order the versions come.
        await Stubs.SetAsync("/outage", new { path = "/api/multistream-twitch-assets.php", status = 200 });
        ConnectorBadge[] badges = [new("Moderator", Key: "moderator", Version: "1"), new("cheer 1", Key: "bits", Version: "1")];
        var resolved = new List<string>();
        // Both calls use the same channel and badges, so the second call succeeding shows the bad
        // first reply was not cached.
        await BadgeAssetResolver.ResolveAsync("Twitch", "catalogoutage", badges, (_, asset) => resolved.Add(asset.Url));
        Assert.Empty(resolved);
        await BadgeAssetResolver.ResolveAsync("Twitch", "catalogoutage", badges, (_, asset) => resolved.Add(asset.Url));
        // The URLs come back in the order the badges were passed in.
        Assert.Equal(["https://static-cdn.jtvnw.net/badges/v1/moderator-1/3", "https://static-cdn.jtvnw.net/badges/v1/bits-1/3"], resolved);

        // Twitch is connected here, so the action command disconnects it.
        viewModel.TwitchActionCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.ConnectionStatus == "Not connected");
        await DoneAsync(viewModel);
    }

    [AvaloniaFact]
    public async Task A_send_to_Twitch_comes_back_in_the_chat()
    {
        var viewModel = await SignedInAsync();
        await SendAsync(viewModel, "Twitch", "hello Twitch");
        Assert.Equal("Sent to Twitch.", viewModel.SendStatus);
        await DoneAsync(viewModel);
    }

    [AvaloniaFact]
    public async Task Without_permission_Reconnect_Twitch_grants_it()
    {
        var viewModel = await SignedInAsync();
        // Changed after sign-in, so the link stays connected but the stub now refuses the send.
        await Stubs.SetAsync("/account", new { twitch_can_send = false });
        try
        {
            viewModel.SendTarget = "Twitch";
            viewModel.MessageInput = "let me talk";
            viewModel.SendMessageCommand.Execute(null);
            // The reconnect button appears only once the refusal is classified; the status then
            // names the platform and the state.
            await Stubs.UntilAsync(() => viewModel.IsTwitchReconnectVisible);
            Assert.Equal("Twitch: Missing permissions", viewModel.SendStatus);

            viewModel.ReconnectTwitchCommand.Execute(null);
            await Stubs.UntilAsync(() => viewModel.SendStatus == "Twitch authorization refreshed. Try sending again.");
            // The browser log holds the reconnect address that was opened, carrying a token query
            // parameter.
            Assert.Contains("https://jaldelix.tv/NeonLogin/reconnect/twitch?token=", Stubs.BrowserLog);
            await SendAsync(viewModel, "Twitch", "let me talk");
        }
        finally { await Stubs.SetAsync("/account", new { twitch_can_send = true }); }
        await DoneAsync(viewModel);
    }

    [AvaloniaFact]
    public async Task Hide_user_locally_only_on_the_own_channel()
    {
        var viewModel = await SignedInAsync();
        var spam = await SaysAsync(viewModel, "Spammer", "buy followers");
        var regular = await SaysAsync(viewModel, "Regular", "hello");
        // The signed-in account owns this channel, so its messages can be moderated.
        Assert.True(spam.CanModerate);

        spam.HideLocallyCommand!.Execute(null);
        var later = await SaysAsync(viewModel, "Spammer", "buy more");
        // Hiding covers the earlier message and one arriving later from the same author, but not
        // other authors.
        Assert.Equal((false, false, true), (spam.IsVisible, later.IsVisible, regular.IsVisible));

        // Posted before the connect; the check below uses only the later message.
        await Stubs.PostChatAsync("twitch", "otherstreamer", new { author = "Someone", text = "first" });
        viewModel.ChannelInput = "otherstreamer";
        viewModel.ConnectTwitchCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.ConnectionStatus == "Connected, awaiting chat");
        // On a channel the account does not own, CanModerate is false.
        Assert.False((await SaysAsync(viewModel, "Someone", "second", null, "otherstreamer")).CanModerate);
        await DoneAsync(viewModel);
    }

    [AvaloniaFact]
    public async Task Author_opens_the_profile_card_and_a_link_the_browser()
    {
        // The pointer press needs a real window, so the test uses the window's own DataContext
        // instead of a new view model.
        var window = new MainWindow();
        window.Show();
        var viewModel = await SignedInAsync((MainWindowViewModel)window.DataContext!);
        await SaysAsync(viewModel, "LinkFan", "see https://www.twitch.tv/neontester now");
        // Runs queued UI work so the message's visuals exist before they are searched.
        Dispatcher.UIThread.RunJobs();

        // Text can't be hit under headless drawing: the press is raised on the author.
        var author = window.GetVisualDescendants().OfType<TextBlock>().First(text => text.Text == "LinkFan");
        author.RaiseEvent(new PointerPressedEventArgs(author, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        await Stubs.UntilAsync(() => window.OwnedWindows.OfType<UserProfileCardWindow>().Any());
        // Single means one press opens exactly one card, titled with author and platform.
        var card = window.OwnedWindows.OfType<UserProfileCardWindow>().Single();
        Assert.Equal("LinkFan · Twitch", card.Title);
        card.Close();

        // The link button's content is the URL, and running its command writes that URL to the
        // browser log.
        window.GetVisualDescendants().OfType<Button>().First(button => button.Content as string == "https://www.twitch.tv/neontester").Command!.Execute(null);
        await Stubs.UntilAsync(() => Stubs.BrowserLog.Contains("https://www.twitch.tv/neontester"));
        window.Close();
        // The view model belongs to the closed window, so DoneAsync is not used and only the
        // session is cleared.
        new NeonLoginSessionService().SignOut();
    }

    [AvaloniaFact]
    public async Task An_invalid_channel_name_shows_its_error()
    {
        var viewModel = await SignedInAsync();
        // The space and "!" make the name invalid; the connector reports Channel unavailable, and
        // the notice prefixes the platform.
        viewModel.ChannelInput = "not a channel!";
        viewModel.ConnectTwitchCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.ConnectionStatus == "Channel unavailable");
        Assert.Equal("Twitch: Enter a valid Twitch channel name.", viewModel.ConnectorNotice);
        await DoneAsync(viewModel);
    }

    [Fact]
    public void USERNOTICE_reads_escaped_system_message_and_login_without_display_name()
    {
        // Parses one raw IRC line straight into a ChatMessage, with no network.
        var message = TwitchPublicChatConnector.ToChatMessage(TwitchPublicChatConnector.ParseLine(
            @"@badge-info=subscriber/14;badges=subscriber/12;color=;display-name=;emotes=25:4-8;login=resubber;msg-id=resub;" +
            @"system-msg=resubber\ssubscribed\sfor\s14\smonths\:\s\\o/ :tmi.twitch.tv USERNOTICE #neontester :yay Kappa"))!;

        // An empty display-name falls back to login, an empty color gives null, and months come
        // from badge-info (14), not badges (12).
        Assert.Equal(("resubber", "resub", null, 14), (message.Author, message.EventType, message.AuthorColor, message.SubscriptionMonths));
        // IRCv3 tag escapes apply: \s becomes a space, \: a semicolon and \\ a backslash. The
        // system message and the user's text are joined with a space.
        Assert.Equal(@"resubber subscribed for 14 months; \o/ yay Kappa", message.Text);
        var emote = Assert.Single(message.Media!);
        // The emote range 4-8 counts within "yay Kappa". After the system message is prepended it
        // is shifted, so slicing Start to End inclusive still yields Kappa.
        Assert.Equal(("Kappa", "Kappa"), (emote.Alt, message.Text[emote.Start!.Value..(emote.End!.Value + 1)]));
    }

    [Fact]
    public void Emote_positions_count_code_points_past_non_BMP_characters()
    {
        var message = TwitchPublicChatConnector.ToChatMessage(TwitchPublicChatConnector.ParseLine(
            "@emotes=25:3-7/425618:14-16 :quiet!quiet@quiet.tmi.twitch.tv PRIVMSG #neontester :🎉🎉 Kappa hi 👋 LUL"))!;

        // Tag ranges count code points, and each emoji is two UTF-16 chars. Kappa at 3–7 follows
        // two emoji and becomes 5–9; LUL at 14–16 follows three and becomes 17–19.
        Assert.Equal([(5, 9, "Kappa"), (17, 19, "LUL")], message.Media!.Select(media => (media.Start!.Value, media.End!.Value, media.Alt)));
    }

    [Fact]
    public async Task Refuses_a_missing_channel_and_a_refused_send()
    {
        await using var twitch = new TwitchPublicChatConnector();
        var session = new NeonLoginSession("expired", "", "", "");
        // A channel the stub has no chat for fails at connect with ChannelUnavailable.
        var missing = await Assert.ThrowsAsync<ConnectorFailureException>(() => twitch.ConnectAsync("nobody_streams_here", session));
        Assert.Equal(ChatLinkState.ChannelUnavailable, missing.State);

        // Reading works with the same session; only the send is refused, as AuthenticationExpired
        // with HTTP 401.
        await twitch.ConnectAsync("neontester", session);
        var refused = await Assert.ThrowsAsync<ConnectorFailureException>(() => twitch.SendAsync("hi", session));
        Assert.Equal((ChatLinkState.AuthenticationExpired, 401), (refused.State, refused.HttpStatus));
    }
}
