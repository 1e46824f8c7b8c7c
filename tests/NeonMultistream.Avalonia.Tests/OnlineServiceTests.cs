/*
 * Runs the real view model and services against a local NeonLogin and chat service whose state the
 * tests change through Stubs.SetAsync and feed through Stubs.PostChatAsync. SignedInAsync is the
 * shared starting point. It sets the account fields the assertions rely on, removes any saved
 * session, runs sign-in and waits until all four platforms report connected. Tests that switch off
 * sign-in approval, Kick sending or the announced version put the old value back in a finally
 * block, because later tests expect the defaults.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Tests;

public sealed class OnlineServiceTests
{
    /// <summary>
    /// This is the session file the NeonLogin service writes. Tests read it to compare before and
    /// after a restore, and check that sign-out deletes it.
    /// </summary>
    private static readonly string SessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SybeNix", "NeonMultistream", "neonlogin-session.json");

    private static async Task<MainWindowViewModel> SignedInAsync()
    {
        // The account is reset on every call, so a field changed by an earlier test cannot change
        // the names or approval seen here.
        await Stubs.SetAsync("/account", new { approve_sign_in = true, username = "NeonTester", kick_slug = "neontester", kick_username = "NeonTester" });
        // Signing out first deletes any saved session, so the new view model must go through a
        // fresh sign-in rather than a restore.
        new NeonLoginSessionService().SignOut();
        var viewModel = new MainWindowViewModel();
        viewModel.SignInCommand.Execute(null);
        // SignInCommand runs asynchronously, so the test waits on the status prefix that lists all
        // four platforms in this order.
        await Stubs.UntilAsync(() => viewModel.SendStatus.StartsWith("Connected to Twitch, Velora, Kick, YouTube Live."));
        return viewModel;
    }

    [AvaloniaFact]
    public async Task Sign_in_links_the_channels_and_connects_then_restores_and_signs_out()
    {
        var viewModel = await SignedInAsync();
        Assert.Equal("Signed in as NeonTester", viewModel.AccountStatusText);
        // The Twitch, Kick and Velora channel inputs are filled from the account's twitch_login,
        // kick_slug and velora_username, all "neontester" here.
        Assert.Equal(("neontester", "neontester", "neontester"), (viewModel.ChannelInput, viewModel.KickChannelInput, viewModel.VeloraChannelInput));
        // The session file is read before disposal so it can be compared with the file after the
        // restore below.
        var saved = File.ReadAllText(SessionPath);
        await viewModel.DisposeAsync();

        // No sign-in command is run here: this view model must restore the saved session by
        // itself. The file differs afterwards, which shows the restore wrote a new session.
        var restored = new MainWindowViewModel();
        await Stubs.UntilAsync(() => restored.SendStatus.StartsWith("Connected to Twitch, Velora, Kick, YouTube Live."));
        Assert.Equal("Signed in as NeonTester", restored.AccountStatusText);
        Assert.NotEqual(saved, File.ReadAllText(SessionPath));

        restored.SignOutCommand.Execute(null);
        await Stubs.UntilAsync(() => restored.AccountStatusText == "Not signed in");
        // Sign-out must also drop the Kick connection, not only the account text, and must delete
        // the session file.
        Assert.Equal("Not connected", restored.KickStatus);
        Assert.False(File.Exists(SessionPath));
        await restored.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Kick_chat_shows_viewers_with_badges_and_emotes_and_takes_sends()
    {
        var viewModel = await SignedInAsync();
        await Stubs.PostChatAsync("kick", "neontester", new
        {
            author = "KickViewer",
            text = "gg [emote:37226:KEKW]",
            badges = new[] { new { type = "moderator", text = "Moderator", image_url = "https://files.kick.com/badges/moderator.png" } }
        });
        await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Author == "KickViewer"));
        var received = viewModel.Messages.Single(message => message.Author == "KickViewer");
        // The Kick emote marker becomes its own inline part, split from the plain text "gg " that
        // comes before it.
        Assert.Equal(["gg ", "[emote:37226:KEKW]"], received.InlineParts.Select(part => part.DisplayText));
        Assert.Equal("https://files.kick.com/badges/moderator.png", Assert.Single(received.Badges).ImageUrl);
        // Badge and emote images load asynchronously after the message appears, so HasImage is
        // awaited rather than asserted.
        await Stubs.UntilAsync(() => received.BadgeDisplay.Single().HasImage && received.Media.Single().HasImage);

        // A badge image lost to an outage is fetched again for the next message that shows it.
        await Stubs.SetAsync("/outage", new { path = "/badges/vip.png", status = 502 });
        var vip = new[] { new { type = "vip", text = "VIP", image_url = "https://files.kick.com/badges/vip.png" } };
        await Stubs.PostChatAsync("kick", "neontester", new { author = "KickVip", text = "first", badges = vip });
        await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Text == "first"));
        // The second argument shortens the wait. The timeout is the expected result, because the
        // badge of the first vip message never gets an image.
        await Assert.ThrowsAsync<TimeoutException>(() => Stubs.UntilAsync(() => viewModel.Messages.Single(message => message.Text == "first").Badges.Single().HasImage, 2));
        await Stubs.PostChatAsync("kick", "neontester", new { author = "KickVip", text = "second", badges = vip });
        // The same badge URL must load for the next message, so a failed fetch cannot be
        // remembered as final.
        await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Text == "second" && message.Badges.Single().HasImage));

        viewModel.SendTarget = "Kick";
        viewModel.MessageInput = "hello Kick";
        viewModel.SendMessageCommand.Execute(null);
        // A sent message is echoed into the list under the signed-in username, and the status
        // names the target platform.
        await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Text == "hello Kick" && message.Author == "NeonTester"));
        Assert.Equal("Sent to Kick.", viewModel.SendStatus);

        // On a connected Kick link the Kick action disconnects, as the awaited status shows.
        viewModel.KickActionCommand.Execute(null);
        await Stubs.UntilAsync(() => viewModel.KickStatus == "Not connected");
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Without_permission_Reconnect_Kick_grants_it()
    {
        var viewModel = await SignedInAsync();
        // With sending switched off for Kick, the next send is refused and the Reconnect Kick
        // action appears.
        await Stubs.SetAsync("/account", new { kick_can_send = false });
        try
        {
            viewModel.SendTarget = "Kick";
            viewModel.MessageInput = "let me talk";
            viewModel.SendMessageCommand.Execute(null);
            await Stubs.UntilAsync(() => viewModel.IsKickReconnectVisible);
            Assert.Equal("Kick: Missing permissions", viewModel.SendStatus);

            viewModel.ReconnectKickCommand.Execute(null);
            await Stubs.UntilAsync(() => !viewModel.IsKickReconnectVisible);
            // BrowserLog holds the URLs the app opened. Reconnecting must open the NeonLogin Kick
            // reconnect page with a token in its query.
            Assert.Contains("https://jaldelix.tv/NeonLogin/reconnect/kick?token=", Stubs.BrowserLog);
            // The same text is sent again after the reconnect, and it must now arrive as the
            // user's own message.
            viewModel.MessageInput = "let me talk";
            viewModel.SendMessageCommand.Execute(null);
            await Stubs.UntilAsync(() => viewModel.Messages.Any(message => message.Text == "let me talk" && message.Author == "NeonTester"));
        }
        finally { await Stubs.SetAsync("/account", new { kick_can_send = true }); }
        await viewModel.DisposeAsync();
    }

    [Fact]
    public async Task Kick_refuses_a_missing_channel_and_a_send_without_a_valid_session()
    {
        // await using disposes the connector asynchronously when the test ends, including after a
        // failed assertion.
        await using var kick = new KickPublicChatConnector();
        // A channel that is neither in the chat history nor one of the account's channels must
        // fail with ChannelUnavailable.
        var missing = await Assert.ThrowsAsync<ConnectorFailureException>(() => kick.ConnectAsync("nobody_made_this"));
        Assert.Equal(ChatLinkState.ChannelUnavailable, missing.State);

        await kick.ConnectAsync("neontester");
        // The token "expired" was never issued, so it fails the token check. The connector must
        // report this as AuthenticationExpired with HTTP 401.
        var refused = await Assert.ThrowsAsync<ConnectorFailureException>(() => kick.SendAsync("hi", new NeonLoginSession("expired", "", "", "nobody")));
        Assert.Equal((ChatLinkState.AuthenticationExpired, 401), (refused.State, refused.HttpStatus));

        // A disconnect while the connect is still finding the realtime service ends that connect, not leaves it waiting.
        kick.Diagnostic += diagnostic => { if (diagnostic.Operation == "realtime_discover") _ = kick.DisconnectAsync(); };
        // WaitAsync bounds the connect to 10 seconds, so a connect left waiting fails with
        // TimeoutException instead of hanging the run.
        await kick.ConnectAsync("neontester").WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(kick.ChatSubscribed);
    }

    [Fact]
    public async Task NeonLogin_reports_a_refused_sign_in_and_a_refresh_with_no_session()
    {
        var login = new NeonLoginSessionService();
        login.SignOut();
        // Refreshing with no stored session must throw InvalidOperationException rather than
        // return nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => login.RefreshAsync());

        await Stubs.SetAsync("/account", new { approve_sign_in = false });
        try
        {
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => login.LoginAsync());
            // A refused sign-in must surface the access_denied error and leave Current null, with
            // no partial session kept.
            Assert.Contains("access_denied", refused.Message);
            Assert.Null(login.Current);
        }
        finally { await Stubs.SetAsync("/account", new { approve_sign_in = true }); }
    }

    [Fact]
    public async Task Update_check_finds_nothing_new_then_the_announced_version()
    {
        var updates = new BetaUpdateService();
        await Stubs.SetAsync("/update", new { version = "0.1.0" });
        // An announced version of 0.1.0, the same as the default version, yields null: there is
        // nothing newer to offer.
        Assert.Null(await updates.CheckAsync());

        await Stubs.SetAsync("/update", new { version = "0.2.0" });
        try
        {
            var release = await updates.CheckAsync();
            // A newer announced version yields a release carrying the parsed Version and the
            // download URL.
            Assert.Equal(new Version(0, 2, 0), release!.Version);
            Assert.Equal("https://jaldelix.tv/downloads/Neon-Multistream-Avalonia-Beta-Windows-x64.exe", release.DownloadUrl.ToString());
        }
        finally { await Stubs.SetAsync("/update", new { version = "0.1.0" }); }
    }

    /// <summary>
    /// The first manifest names a channel other than avalonia-beta. The second points its download
    /// at another host. Each must be refused with its own message.
    /// </summary>
    [Theory]
    [InlineData("""{"channel":"stable","version":"9.0.0","download_url":"https://jaldelix.tv/downloads/Neon-Multistream-Avalonia-Beta-Windows-x64.exe"}""", "manifest is invalid")]
    [InlineData("""{"channel":"avalonia-beta","version":"9.0.0","download_url":"https://evil.example/downloads/Neon-Multistream-Avalonia-Beta-Windows-x64.exe"}""", "download URL is invalid")]
    public async Task Update_check_refuses_a_manifest_for_another_channel_or_download(string manifest, string error)
    {
        // ManifestHandler stands in for the network, so every request the service makes receives
        // this manifest with status 200, whatever the URL.
        var updates = new BetaUpdateService(new HttpClient(new ManifestHandler(manifest)));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.CheckAsync());
        Assert.Contains(error, refused.Message);
    }

    private sealed class ManifestHandler(string manifest) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest) });
    }
}
