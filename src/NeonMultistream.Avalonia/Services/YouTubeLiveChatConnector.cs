using System.Net;
using System.Text;
using System.Text.Json;
using NeonMultistream.Avalonia.Models;

namespace NeonMultistream.Avalonia.Services;

/// YouTube Live chat of the NeonLogin account's active broadcast, read and written through the YouTube Data API v3
/// with the account's access token.
public sealed class YouTubeLiveChatConnector(NeonLoginSessionService login) : IAsyncDisposable
{
    private const string ApiUrl = "https://www.googleapis.com/youtube/v3/";
    private static readonly (string Flag, string Label)[] BadgeFlags =
        [("isChatOwner", "Owner"), ("isChatModerator", "Moderator"), ("isChatSponsor", "Member"), ("isVerified", "Verified")];
    private readonly NeonLoginSessionService _login = login;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Each connect and disconnect raises this. Poll loops and pending connects compare their
    /// captured value and stop once it has moved on.
    /// </summary>
    private int _generation;
    private string _liveChatId = "";
    private bool _receiving;

    public event Action<ConnectorChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;

    public async Task ConnectAsync()
    {
        if (_login.Current is null) throw SignInRequired("live_broadcast");
        // Stops any previous poll loop before a new generation starts.
        await DisconnectAsync();
        var generation = ++_generation;
        StatusChanged?.Invoke("Connecting YouTube Live…");
        var liveChatId = "";
        // The first active broadcast with a non-empty liveChatId is used.
        using (var broadcasts = await RequestAsync(HttpMethod.Get, "liveBroadcasts?part=snippet&broadcastStatus=active", null, "live_broadcast", CancellationToken.None))
            if (broadcasts.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                    if ((liveChatId = ConnectorJson.String(ConnectorJson.Object(item, "snippet"), "liveChatId")).Length > 0) break;
        if (liveChatId.Length == 0)
            throw new ConnectorFailureException("YouTube Live", "live_broadcast", "no_active_broadcast", ChatLinkState.ChannelUnavailable,
                $"No active YouTube live broadcast for {_login.Current?.UserName}.");
        // The first page is the chat's backlog: only where it ends and how long to wait are kept.
        var (_, pageToken, interval) = await PollAsync(liveChatId, "", CancellationToken.None);
        // A disconnect or another connect during the awaits above makes this call stale, so it
        // returns without starting a loop.
        if (generation != _generation) return;
        _liveChatId = liveChatId;
        _receiving = false;
        _lifetime = new CancellationTokenSource();
        StatusChanged?.Invoke("YouTube Live chat open; waiting for chat.");
        var token = _lifetime.Token;
        // The token goes to the loop rather than to Task.Run, so cancelling ends the loop itself.
        _ = Task.Run(() => KeepPollingAsync(generation, liveChatId, pageToken, interval, token), CancellationToken.None);
    }

    public async Task SendAsync(string text)
    {
        // _liveChatId is empty until a connect completes and again after a disconnect.
        if (_liveChatId.Length == 0)
            throw new ConnectorFailureException("YouTube Live", "chat_send", "not_connected", ChatLinkState.ChannelUnavailable, "Connect YouTube Live chat before sending.");
        var body = JsonSerializer.Serialize(new { snippet = new { liveChatId = _liveChatId, type = "textMessageEvent", textMessageDetails = new { messageText = text } } });
        using var _ = await RequestAsync(HttpMethod.Post, "liveChat/messages?part=snippet", body, "chat_send", CancellationToken.None);
    }

    private async Task KeepPollingAsync(int generation, string liveChatId, string pageToken, int interval, CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (generation == _generation && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The wait comes before each poll and uses the interval the previous page
                // returned.
                await Task.Delay(interval, cancellationToken);
                var (messages, nextPageToken, nextInterval) = await PollAsync(liveChatId, pageToken, cancellationToken);
                // Results that arrive after a disconnect or reconnect are dropped without raising
                // messages.
                if (generation != _generation) break;
                (pageToken, interval) = (nextPageToken, nextInterval);
                // After a recovered error, the status goes back to what it was before the error.
                if (attempt > 0) StatusChanged?.Invoke(_receiving ? "Receiving YouTube Live" : "YouTube Live chat open; waiting for chat.");
                attempt = 0;
                foreach (var message in messages)
                {
                    if (!_receiving) { _receiving = true; StatusChanged?.Invoke("Receiving YouTube Live"); }
                    MessageReceived?.Invoke(message);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception exception) when (generation == _generation)
            {
                // Backoff for failed polls: attempt 0 waits 1 s, then 2, 4, 8 and 16 s. From
                // attempt 5 on, 1 << 5 = 32 is capped at 30 s. A successful poll brings back the
                // server's interval.
                interval = Math.Min(30, 1 << Math.Min(attempt++, 5)) * 1000;
                StatusChanged?.Invoke($"YouTube Live reconnecting: {ConnectorDiagnostics.Sanitize(exception.Message)}");
            }
        }
    }

    private async Task<(List<ConnectorChatMessage> Messages, string PageToken, int Interval)> PollAsync(string liveChatId, string pageToken, CancellationToken cancellationToken)
    {
        var path = $"liveChat/messages?liveChatId={Uri.EscapeDataString(liveChatId)}&part=snippet,authorDetails"
            + (pageToken.Length > 0 ? "&pageToken=" + Uri.EscapeDataString(pageToken) : "");
        using var page = await RequestAsync(HttpMethod.Get, path, null, "chat_poll", cancellationToken);
        var root = page.RootElement;
        var messages = new List<ConnectorChatMessage>();
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
            {
                var snippet = ConnectorJson.Object(item, "snippet");
                var author = ConnectorJson.Object(item, "authorDetails");
                var text = ConnectorJson.String(snippet, "displayMessage");
                // Items without display text are skipped.
                if (text.Length == 0) continue;
                var name = ConnectorJson.String(author, "displayName");
                var type = ConnectorJson.String(snippet, "type");
                var badges = BadgeFlags.Where(badge => ConnectorJson.String(author, badge.Flag) == "true")
                    .Select(badge => new ConnectorBadge(badge.Label, ConnectorJson.BadgeColor(badge.Label), Key: badge.Label.ToLowerInvariant())).ToList();
                messages.Add(new ConnectorChatMessage("YouTube Live", name.Length > 0 ? name : "YouTube User", "", text,
                    Badges: badges, EventType: type is "" or "textMessageEvent" ? null : type));
            }
        // Falls back to 5000 ms when the field is missing or not a number.
        var interval = int.TryParse(ConnectorJson.String(root, "pollingIntervalMillis"), out var millis) ? millis : 5000;
        // An empty next token makes the next poll ask without a page token.
        return (messages, ConnectorJson.String(root, "nextPageToken"), interval);
    }

    /// One API call with the account's access token; a 401 renews the token once through NeonLogin and repeats the call.
    private async Task<JsonDocument> RequestAsync(HttpMethod method, string path, string? json, string operation, CancellationToken cancellationToken)
    {
        // The caller owns and disposes the returned document. A second 401 after the refresh ends
        // in Expired.
        var session = _login.Current ?? throw SignInRequired(operation);
        var response = await SendOnceAsync(method, path, json, session.AccessToken, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            // Only a 401 from the refresh becomes Expired; other refresh errors pass through
            // unchanged.
            try { session = await _login.RefreshAsync(cancellationToken); }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized) { throw Expired(operation); }
            response = await SendOnceAsync(method, path, json, session.AccessToken, cancellationToken);
        }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The body is parsed before the status is checked, so error replies can give their
            // message.
            var document = ConnectorJson.Reply(response, body);
            if (response.IsSuccessStatusCode) return document;
            using (document)
            {
                var status = (int)response.StatusCode;
                if (status == 401) throw Expired(operation);
                var summary = ConnectorJson.String(ConnectorJson.Object(document.RootElement, "error"), "message");
                // 403, 404 and 429 map to their own link states; every other status is an API or
                // protocol error.
                var state = status switch { 403 => ChatLinkState.MissingPermissions, 404 => ChatLinkState.ChannelUnavailable, 429 => ChatLinkState.RateLimited, _ => ChatLinkState.ApiOrProtocolError };
                throw new ConnectorFailureException("YouTube Live", operation, $"http_{status}", state,
                    ConnectorDiagnostics.Sanitize(summary.Length > 0 ? summary : $"YouTube Live {operation} failed ({status})."), status);
            }
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, string? json, string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, ApiUrl + path);
        request.Headers.Authorization = new("Bearer", accessToken);
        request.Headers.Accept.Add(new("application/json"));
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _http.SendAsync(request, cancellationToken);
    }

    private static ConnectorFailureException SignInRequired(string operation) => new("YouTube Live", operation, "sign_in_required",
        ChatLinkState.AuthRequired, "Sign in with NeonLogin to use YouTube Live chat.");

    private static ConnectorFailureException Expired(string operation) => new("YouTube Live", operation, "authentication_expired",
        ChatLinkState.AuthenticationExpired, "YouTube Live authentication expired. Sign in with NeonLogin again.", 401);

    public async Task DisconnectAsync()
    {
        // Raised first, so a running loop or an unfinished connect sees itself as stale even
        // before it is cancelled.
        _generation++;
        _liveChatId = "";
        var lifetime = _lifetime;
        _lifetime = null;
        if (lifetime is not null)
        {
            await lifetime.CancelAsync();
            lifetime.Dispose();
        }
        StatusChanged?.Invoke("Not connected");
    }

    /// <summary>
    /// Disconnects first so the poll loop is cancelled before its HttpClient is disposed.
    /// </summary>
    public async ValueTask DisposeAsync() { await DisconnectAsync(); _http.Dispose(); }
}
