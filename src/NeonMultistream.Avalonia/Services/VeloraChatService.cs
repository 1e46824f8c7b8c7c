/*
 * Holds two separate pieces. UserProfileCardService builds the data for a user card from a chat
 * message: Velora authors are looked up in Velora's public user API, Twitch authors are described
 * from chat metadata alone, and other platforms get a bare card. VeloraPublicChatConnector
 * resolves a channel name to an ID, then polls the recent chat history at a fixed interval,
 * raising MessageReceived only for message IDs it hasn't seen; sending goes through an HTTP broker
 * with the session token. A generation counter bumped by ConnectAsync and DisconnectAsync stops
 * superseded poll loops.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net;
using System.Threading;
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Services;

/// <summary>
/// Display-ready card fields; the follow and subscription fields may hold an explanatory sentence
/// instead of a value when the platform doesn't supply one.
/// </summary>
public sealed record UserProfileCardData(
    string Platform,
    string UserName,
    string Channel,
    string ProfileUrl,
    string? AvatarUrl,
    string? Pronouns,
    string? Bio,
    string? Role,
    string? LiveStatus,
    string? FollowerCount,
    string? CreatedAt,
    IReadOnlyList<string> Badges,
    string? FollowDate,
    string? SubscriptionDate,
    string? SubscriptionTenure);

public sealed class UserProfileCardService
{
    /// <summary>
    /// Shared by all instances; the 8-second timeout bounds each profile lookup.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Badges start as the message's non-blank badge tooltips and are replaced only by a non-empty
    /// Velora badge list. A failed Velora request throws, e.g. HttpRequestException for a non-2xx
    /// status, so callers must handle errors; the other branches make no network call.
    /// </summary>
    public async Task<UserProfileCardData> LoadAsync(ChatMessage message, CancellationToken cancellationToken = default)
    {
        var platform = message.Platform;
        var userName = message.Author.Trim();
        var channel = message.Channel.Trim().TrimStart('@', '#');
        var badges = message.Badges
            .Select(badge => badge.Tooltip)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();

        if (platform.Equals("Velora", StringComparison.OrdinalIgnoreCase))
        {
            var login = userName.TrimStart('@');
            using var response = await Http.GetAsync($"https://api.velora.tv/api/users/{Uri.EscapeDataString(login)}", cancellationToken);
            response.EnsureSuccessStatusCode();
            // ReadFromJsonAsync uses web defaults, so camelCase JSON names such as displayName
            // match VeloraProfile's properties without regard to case.
            var profile = await response.Content.ReadFromJsonAsync<VeloraProfile>(cancellationToken)
                ?? throw new InvalidOperationException("Velora returned an empty profile.");
            // Name is preferred over slug; badges with neither are dropped.
            var badgeNames = profile.Badges?.Select(badge => badge.Name ?? badge.Slug ?? "").Where(value => value.Length > 0).ToArray() ?? [];
            if (badgeNames.Length > 0)
            {
                badges = badgeNames;
            }

            var stream = profile.StreamInfo;
            // IsLive true with category "Art" gives "Live · Art", true without a category gives
            // "Live", and false or absent gives "Offline".
            var live = profile.IsLive == true
                ? $"Live{(string.IsNullOrEmpty(stream?.CategoryName) ? "" : $" · {stream!.CategoryName}")}"
                : "Offline";

            // Names fall back from display name to username to the chat author, and pronouns
            // prefer the short form. The follower count uses the current culture's grouping, e.g.
            // 12345 as 12,345 in English cultures. The follow and subscription fields get fixed
            // explanatory text.
            return new UserProfileCardData(
                "Velora",
                profile.DisplayName ?? profile.Username ?? userName,
                channel,
                $"https://velora.tv/{Uri.EscapeDataString(profile.Username ?? login)}",
                profile.AvatarUrl,
                profile.PronounsShort ?? profile.Pronouns,
                StripMarkup(profile.Bio),
                profile.Role,
                live,
                profile.FollowerCount?.ToString("N0"),
                FormatDate(profile.CreatedAt),
                badges,
                "Not exposed by Velora profile data",
                "Not exposed by Velora profile data",
                null);
        }

        if (platform.Equals("Twitch", StringComparison.OrdinalIgnoreCase))
        {
            // Subscription tenure comes from the message: 1 gives "1 month shown by Twitch", 14
            // gives "14 months shown by Twitch", and zero or none gives null.
            return new UserProfileCardData(
                "Twitch",
                userName,
                channel,
                $"https://twitch.tv/{Uri.EscapeDataString(userName)}",
                null,
                null,
                null,
                null,
                "Live chat connected",
                null,
                null,
                badges,
                "Unavailable from Twitch chat metadata",
                "Unavailable from Twitch chat metadata",
                message.SubscriptionMonths is > 0 ? $"{message.SubscriptionMonths} month{(message.SubscriptionMonths == 1 ? "" : "s")} shown by Twitch" : null);
        }

        // Any other platform gets a card with an empty profile address and only the message's
        // badges.
        return new UserProfileCardData(platform, userName, channel, string.Empty, null, null, null, null, null, null, null, badges, "Unavailable", "Unavailable", null);
    }

    /// <summary>
    /// Replaces each tag with a space, decodes HTML entities, then collapses whitespace:
    /// "&lt;p&gt;Hi&amp;amp;bye&lt;/p&gt;" becomes "Hi&amp;bye". Null or blank input gives null; a
    /// bio made only of tags gives an empty string.
    /// </summary>
    private static string? StripMarkup(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var stripped = System.Text.RegularExpressions.Regex.Replace(value, "<[^>]+>", " ");
        var decoded = WebUtility.HtmlDecode(stripped);
        return System.Text.RegularExpressions.Regex.Replace(decoded, "\\s+", " ").Trim();
    }

    /// <summary>
    /// Parses any DateTimeOffset text, converts it to local time and formats it as abbreviated
    /// month, day and four-digit year; null or unparsable text gives null.
    /// </summary>
    private static string? FormatDate(string? value) =>
        DateTimeOffset.TryParse(value, out var date) ? date.ToLocalTime().ToString("MMM d, yyyy") : null;

    /// <summary>
    /// The part of the Velora user JSON the card reads; other fields are ignored during
    /// deserialization.
    /// </summary>
    private sealed class VeloraProfile
    {
        public string? Username { get; set; }
        public string? DisplayName { get; set; }
        public string? AvatarUrl { get; set; }
        public string? Bio { get; set; }
        public string? Role { get; set; }
        public int? FollowerCount { get; set; }
        public string? CreatedAt { get; set; }
        public string? Pronouns { get; set; }
        public string? PronounsShort { get; set; }
        public bool? IsLive { get; set; }
        public VeloraStreamInfo? StreamInfo { get; set; }
        public List<VeloraBadge>? Badges { get; set; }
    }

    private sealed class VeloraStreamInfo
    {
        public string? CategoryName { get; set; }
    }

    private sealed class VeloraBadge
    {
        public string? Name { get; set; }
        public string? Slug { get; set; }
    }
}

public sealed class VeloraPublicChatConnector : IAsyncDisposable
{
    private const string ApiUrl = "https://api.velora.tv/api";
    private const string BrokerUrl = "https://chat-broker.example/api/multistream-velora.php";
    private readonly HttpClient _http;
    /// <summary>
    /// Wait before each poll; 3 seconds when built with the public constructor.
    /// </summary>
    private readonly TimeSpan _pollInterval;
    private CancellationTokenSource? _lifetime;
    private int _generation;
    private string _channel = "";
    /// <summary>
    /// Velora's ID for the channel, set by ConnectAsync and used by every history poll.
    /// </summary>
    private string _channelId = "";
    /// <summary>
    /// Set on the first new message so the Receiving status is raised once; reset by ConnectAsync.
    /// </summary>
    private bool _receiving;

    public event Action<ConnectorChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;

    public VeloraPublicChatConnector() : this(CreateClient(), TimeSpan.FromSeconds(3)) { }
    /// <summary>
    /// Lets a caller supply its own client and interval; DisposeAsync disposes a supplied client
    /// too.
    /// </summary>
    internal VeloraPublicChatConnector(HttpClient http, TimeSpan pollInterval) => (_http, _pollInterval) = (http, pollInterval);

    public async Task ConnectAsync(string channel)
    {
        // Only trims and strips a leading @, with no format check beyond non-empty; that check
        // runs after the previous connection has already been dropped.
        var normalized = channel.Trim().TrimStart('@');
        await DisconnectAsync();
        var generation = ++_generation;
        _channel = normalized;
        _receiving = false;
        if (normalized.Length == 0)
            throw new ConnectorFailureException("Velora", "chat_poll", "channel_required", ChatLinkState.ChannelUnavailable, "Enter a Velora channel name.");
        StatusChanged?.Invoke($"Connecting Velora @{normalized}…");
        // Resolution and the first poll below throw ConnectorFailureException to the caller, and
        // in that case no loop is started.
        _channelId = await ResolveChannelAsync(normalized);
        // The backlog present at connect time is only remembered, never replayed.
        var seen = (await PollAsync(CancellationToken.None)).Select(message => message.Id).ToHashSet();
        // A newer connect or a disconnect ran during the awaits; this call then returns without
        // starting a loop.
        if (generation != _generation) return;
        _lifetime = new CancellationTokenSource();
        // Read here rather than inside the loop, since a later DisconnectAsync sets _lifetime to
        // null.
        var token = _lifetime.Token;
        StatusChanged?.Invoke($"Reading Velora @{normalized}… waiting for chat");
        _ = Task.Run(() => PollLoopAsync(generation, seen, token), CancellationToken.None);
    }

    /// <summary>
    /// Posts through the broker rather than the history API. Success needs a 2xx status and neither
    /// success nor is_sent reading "false". Failures carry the broker's error code, message and
    /// state when given, else http_{status}, a generic text and the state from StateForHttp.
    /// </summary>
    public async Task SendAsync(string text, NeonLoginSession session)
    {
        var content = text.Trim();
        if (content.Length == 0) return;
        if (string.IsNullOrWhiteSpace(_channel))
            throw new ConnectorFailureException("Velora", "chat_send", "channel_required", ChatLinkState.ChannelUnavailable, "Select a Velora channel before sending.");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BrokerUrl}?action=send&channel={Uri.EscapeDataString(_channel)}");
        request.Headers.Authorization = new("Bearer", session.SessionToken);
        request.Content = new StringContent(JsonSerializer.Serialize(new { content }), System.Text.Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        using var document = ConnectorJson.Reply(response, body);
        var root = document.RootElement;
        if (response.IsSuccessStatusCode && ConnectorJson.String(root, "success") != "false" && ConnectorJson.String(root, "is_sent") != "false") return;
        var status = (int)response.StatusCode;
        var code = ConnectorJson.String(root, "error", "code") is { Length: > 0 } error ? error : $"http_{status}";
        var summary = ConnectorDiagnostics.Sanitize(ConnectorJson.String(root, "message", "error"));
        var state = Enum.TryParse<ChatLinkState>(ConnectorJson.String(root, "state"), out var explicitState) ? explicitState : StateForHttp(status);
        throw new ConnectorFailureException("Velora", "chat_send", code, state, summary.Length > 0 ? summary : $"Velora send failed ({status}).", status);
    }

    /// <summary>
    /// Looks the user up by name and returns its id field; a non-2xx status maps through
    /// StateForHttp, e.g. 404 gives ChannelUnavailable, and a reply with no id gives
    /// channel_missing.
    /// </summary>
    private async Task<string> ResolveChannelAsync(string channel)
    {
        using var response = await _http.GetAsync($"{ApiUrl}/users/{Uri.EscapeDataString(channel)}");
        var status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
            throw new ConnectorFailureException("Velora", "chat_poll", $"http_{status}", StateForHttp(status), $"Velora channel @{channel} could not be resolved.", status);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var id = ConnectorJson.String(document.RootElement, "id");
        return id.Length > 0 ? id : throw new ConnectorFailureException("Velora", "chat_poll", "channel_missing", ChatLinkState.ChannelUnavailable, $"Velora did not return a channel for @{channel}.");
    }

    /// <summary>
    /// Each poll returns up to 50 recent messages oldest first; seen.Add is true only for IDs never
    /// seen, so a message that appears in several overlapping polls is raised once. A failed poll
    /// only updates the status, and the loop tries again after the next interval with no backoff;
    /// the first good poll afterwards restores the earlier status.
    /// </summary>
    private async Task PollLoopAsync(int generation, HashSet<string> seen, CancellationToken cancellationToken)
    {
        var failing = false;
        while (generation == _generation && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_pollInterval, cancellationToken);
                var messages = await PollAsync(cancellationToken);
                if (generation != _generation) return;
                if (failing) StatusChanged?.Invoke(_receiving ? $"Receiving Velora @{_channel}" : $"Reading Velora @{_channel}… waiting for chat");
                failing = false;
                foreach (var message in messages.Where(message => seen.Add(message.Id)))
                {
                    if (!_receiving) StatusChanged?.Invoke($"Receiving Velora @{_channel}");
                    _receiving = true;
                    MessageReceived?.Invoke(message.Message);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception) when (generation == _generation)
            {
                failing = true;
                StatusChanged?.Invoke($"Velora poll failed, reconnecting @{_channel}…");
            }
        }
    }

    /// <summary>
    /// The body may be a bare array or an object with a messages or data array; anything else
    /// yields no messages. Entries without an id, or with blank text, are skipped.
    /// </summary>
    private async Task<List<(string Id, ConnectorChatMessage Message)>> PollAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync($"{ApiUrl}/chat/channels/{Uri.EscapeDataString(_channelId)}/history?limit=50", cancellationToken);
        var status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
            throw new ConnectorFailureException("Velora", "chat_poll", $"http_{status}", StateForHttp(status), $"Velora chat history for @{_channel} failed.", status);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        var items = root.ValueKind == JsonValueKind.Array ? root
            : root.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array ? messages
            : root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array ? data : default;
        if (items.ValueKind != JsonValueKind.Array) return [];
        var result = new List<(string Id, ConnectorChatMessage Message, DateTimeOffset At)>();
        foreach (var item in items.EnumerateArray())
        {
            var user = ConnectorJson.Object(item, "user");
            var id = ConnectorJson.String(item, "id");
            var text = ConnectorJson.String(item, "text", "content", "message");
            if (id.Length == 0 || string.IsNullOrWhiteSpace(text)) continue;
            // Author and colour come from the entry itself first and from its nested user object
            // otherwise; badges from both are combined.
            var author = ConnectorJson.String(item, "username", "displayName") is { Length: > 0 } direct ? direct : ConnectorJson.String(user, "username", "displayName");
            var color = ConnectorJson.String(item, "color") is { Length: > 0 } itemColor ? itemColor : ConnectorJson.String(user, "color");
            var badges = ConnectorJson.Badges(item, "badges").Concat(ConnectorJson.Badges(user, "badges")).ToList();
            var stamp = ConnectorJson.String(item, "createdAt", "created_at", "timestamp");
            // Timestamps are read as date text or, when the text parses as a whole number, as Unix
            // milliseconds; anything else becomes MinValue and sorts first.
            var at = DateTimeOffset.TryParse(stamp, out var parsed) ? parsed : long.TryParse(stamp, out var epoch) ? DateTimeOffset.FromUnixTimeMilliseconds(epoch) : DateTimeOffset.MinValue;
            result.Add((id, new ConnectorChatMessage("Velora", author.Length > 0 ? author : "Velora User", _channel, text, AuthorColor: color.Length > 0 ? color : null, Badges: badges), at));
        }
        // Sorted oldest first so messages are raised in order; OrderBy is stable, so equal or
        // missing timestamps keep the reply's order.
        return result.OrderBy(entry => entry.At).Select(entry => (entry.Id, entry.Message)).ToList();
    }

    /// <summary>
    /// Used by resolution, polling and sending when no explicit state is given; e.g. 500 or 502
    /// give ApiOrProtocolError.
    /// </summary>
    private static ChatLinkState StateForHttp(int status) => status switch { 401 => ChatLinkState.AuthenticationExpired, 403 => ChatLinkState.MissingPermissions, 404 => ChatLinkState.ChannelUnavailable, 429 => ChatLinkState.RateLimited, _ => ChatLinkState.ApiOrProtocolError };

    /// <summary>
    /// Bumps the generation so the poll loop stops at its next check, then cancels any pending
    /// delay or request. It raises Not connected on each call, including the one at the start of
    /// every ConnectAsync.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _generation++;
        var lifetime = _lifetime;
        _lifetime = null;
        if (lifetime is not null) await lifetime.CancelAsync();
        lifetime?.Dispose();
        StatusChanged?.Invoke("Not connected");
    }

    private static HttpClient CreateClient()
    {
        // Default client: a 20-second timeout, a JSON Accept header and a generic browser
        // User-Agent on every request.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20), DefaultRequestHeaders = { Accept = { new("application/json") } } };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        return client;
    }

    public async ValueTask DisposeAsync() { await DisconnectAsync(); _http.Dispose(); }
}
