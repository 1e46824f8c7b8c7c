/*
 * Checks rules that need no live chat. These are status-text classification, secret redaction,
 * placing emotes and links inside a message, window clamping and compact toggling, and a save and
 * load of overlay settings. Each case calls a static helper or a model method directly and
 * compares the result with hand-worked values.
 */
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.Services;
using NeonMultistream.Avalonia.ViewModels;
using NeonMultistream.Avalonia.Views;

namespace NeonMultistream.Avalonia.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// The first argument is already lower-cased text. An HTTP 429 gives RateLimited whatever the
    /// text says. A 500 with empty text still gives ApiOrProtocolError, so the status code alone is
    /// enough.
    /// </summary>
    [Theory]
    [InlineData("anything", 429, ChatLinkState.RateLimited)]
    [InlineData("slow mode is on", null, ChatLinkState.RateLimited)]
    [InlineData("token expired", null, ChatLinkState.AuthenticationExpired)]
    [InlineData("twitch needs chat:write", null, ChatLinkState.MissingPermissions)]
    [InlineData("kick reconnecting #neon", null, ChatLinkState.Reconnecting)]
    [InlineData("connecting kick #neon…", null, ChatLinkState.Connecting)]
    [InlineData("no active youtube live broadcast", null, ChatLinkState.ChannelUnavailable)]
    [InlineData("kick chat subscribed for #neon; waiting for chat.", null, ChatLinkState.ConnectedAwaiting)]
    [InlineData("reading velora @neon", null, ChatLinkState.ConnectedAwaiting)]
    [InlineData("receiving kick #neon", null, ChatLinkState.ConnectedReceiving)]
    [InlineData("not connected", null, ChatLinkState.NotConnected)]
    [InlineData("kick send failed", null, ChatLinkState.ApiOrProtocolError)]
    [InlineData("", 500, ChatLinkState.ApiOrProtocolError)]
    public void Classify_reads_the_state_from_status_text(string lower, int? httpStatus, ChatLinkState expected)
        => Assert.Equal(expected, ConnectorDiagnostics.Classify(lower, httpStatus));

    [Fact]
    public void Sanitize_redacts_secrets_and_bounds_the_length()
    {
        var text = ConnectorDiagnostics.Sanitize("Authorization: Bearer abc123 access_token=xyz oauth:pass eyJhbGciOi.eyJzdWIiOi.c2lnbmF0dXJl");

        // Each secret value must be fully absent from the output. That covers the bearer value,
        // the key=value token, the value after the colon prefix and the dotted three-part token.
        Assert.DoesNotContain("abc123", text);
        Assert.DoesNotContain("xyz", text);
        Assert.DoesNotContain("pass", text);
        Assert.DoesNotContain("eyJ", text);
        // A 400-character input comes back exactly 280 long, and null yields an empty string
        // instead of throwing.
        Assert.Equal(280, ConnectorDiagnostics.Sanitize(new string('a', 400)).Length);
        Assert.Equal("", ConnectorDiagnostics.Sanitize(null));
    }

    /// <summary>
    /// Flattens the parts so one list comparison checks both order and kind. Media shows as its alt
    /// in square brackets, a link as its URL in angle brackets, and text as is.
    /// </summary>
    private static List<string> Parts(ChatMessage message) => message.InlineParts
        .Select(part => part.IsMedia ? "[" + part.Media!.Alt + "]" : part.IsLink ? "<" + part.Url + ">" : part.Text!)
        .ToList();

    [Fact]
    public void Kick_emotes_are_placed_by_their_positions()
    {
        const string text = "hi [emote:1:wave] there [emote:2:x]";
        var message = new ChatMessage("viewer", "Kick", "#53FC18", text);
        foreach (var media in KickPublicChatConnector.ParseEmotes(text))
            message.Media.Add(new ChatMedia(media.Url, media.Alt, media.Start, media.End));
        // This media spans 0 to 40, past the 35-character text. The expected parts leave it out,
        // while the two parsed emotes replace their tokens in place; their alt is the whole token,
        // hence the double brackets.
        message.Media.Add(new ChatMedia("https://files.kick.com/emotes/3/fullsize", "[emote:3:gone]", 0, 40));

        message.BuildInlineParts();

        Assert.Equal(["hi ", "[[emote:1:wave]]", " there ", "[[emote:2:x]]"], Parts(message));
    }

    [Fact]
    public void Other_platforms_match_emotes_by_position_or_code_and_keep_the_rest_aside()
    {
        var message = new ChatMessage("viewer", "Twitch", "#9146FF", "Kappa hello :LUL: (Kappa) bye");
        // Ends are inclusive: 0–4 covers the five letters of the first Kappa, and 19–23 covers the
        // one inside the parentheses.
        message.Media.Add(new ChatMedia("https://cdn/kappa", "Kappa", 0, 4));
        message.Media.Add(new ChatMedia("https://cdn/kappa", "Kappa", 19, 23));
        // With no position, this media can only be placed by its code, and the expected parts show
        // the colons around LUL are consumed with it.
        message.Media.Add(new ChatMedia("https://cdn/lul", "LUL"));
        // Positions 30–34 lie past the 29-character text, so this media must come back in
        // UnmatchedMedia and not be dropped.
        message.Media.Add(new ChatMedia("https://cdn/other", "Other", 30, 34));

        message.BuildInlineParts();

        Assert.Equal(["[Kappa]", " hello ", "[LUL]", " ", "(", "[Kappa]", ")", " bye"], Parts(message));
        Assert.Equal(["Other"], message.UnmatchedMedia.Select(media => media.Alt));
    }

    [Fact]
    public void Links_become_link_parts_without_trailing_punctuation()
    {
        // InlineParts are read without a BuildInlineParts call, so they exist as soon as the
        // message is constructed.
        var message = new ChatMessage("viewer", "Velora", "#E2AF00", "see https://velora.tv/neon. now");

        Assert.Equal(["see ", "<https://velora.tv/neon>", ".", " now"], Parts(message));
        Assert.NotNull(message.InlineParts[1].OpenCommand);
    }

    [Fact]
    public void Clamping_keeps_the_window_on_the_working_area_and_above_the_minimum()
    {
        // The expected values fit a position in area pixels and a size multiplied by the last
        // argument. At factor 2 the 2000×1400 area holds at most 1000×700, so width 2400 drops to
        // 1000. Since 100 + 1000×2 overflows 2000, the window moves to the origin.
        Assert.Equal((0, 0, 1000, 700), WindowPlacement.ClampToScreen(100, 50, 2400, 700, 0, 0, 2000, 1400, 600, 420, 2));
        // At factor 2 a 1000×800 window covers 2000×1600 pixels, so x moves to 3000 − 2000 = 1000
        // and y to 2200 − 1600 = 600.
        Assert.Equal((1000, 600, 1000, 800), WindowPlacement.ClampToScreen(1900, 1300, 1000, 800, 0, 0, 3000, 2200, 600, 420, 2));
        // A 200×100 size is raised to the 600×420 minimum, while the −1 position comes back
        // unchanged.
        Assert.Equal((-1, -1, 600, 420), WindowPlacement.ClampToScreen(-1, -1, 200, 100, 0, 0, 1920, 1080, 600, 420, 1));
    }

    [Fact]
    public void Toggling_compact_returns_to_each_mode_last_size()
    {
        var compact = WindowPlacement.Default.ToggleCompact(10, 20, 1300, 900);
        Assert.True(compact.Compact);
        Assert.Equal((380, 640), (compact.Width, compact.Height));

        var full = compact.ToggleCompact(10, 20, 420, 700);
        Assert.False(full.Compact);
        Assert.Equal((1300, 900), (full.Width, full.Height));
        // The previous toggle stored 420×700 as the compact size, so compact now reopens at that
        // size and not at 380×640.
        Assert.Equal((420, 700), (full.ToggleCompact(10, 20, 1300, 900).Width, full.ToggleCompact(10, 20, 1300, 900).Height));
    }

    [Fact]
    public void Overlay_settings_survive_a_save_and_load()
    {
        var settings = new OverlaySettings { Theme = "solid", MaxMessages = 12, ShowTimestamps = true, AlwaysOnTop = false };
        settings.Platforms["Kick"] = false;

        OverlaySettingsStore.Save(settings);
        var loaded = OverlaySettingsStore.Load();

        Assert.Equal(("solid", 12, true, false), (loaded.Theme, loaded.MaxMessages, loaded.ShowTimestamps, loaded.AlwaysOnTop));
        Assert.False(loaded.Platforms["Kick"]);
        // Twitch was never set, yet it loads as true: a platform not switched off reads as
        // enabled.
        Assert.True(loaded.Platforms["Twitch"]);
    }
}
