/*
 * Connects to a Kick channel's public chat. It normalizes the channel name, optionally reads
 * account status from a broker, resolves the chatroom ID over HTTP, then starts a background loop
 * that discovers a realtime endpoint, opens a WebSocket and feeds each frame to a
 * KickRealtimeMachine. ConnectAsync, DisconnectAsync and the loop share a generation counter: each
 * loop captures the value when it starts and stops acting once the counter has moved on.
 * ConnectAsync waits only for the loop's first outcome; later failures retry with capped
 * exponential backoff. Chat publications become MessageReceived events, while sending goes
 * separately through the broker with the caller's session token.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NeonMultistream.Avalonia.Models;

namespace NeonMultistream.Avalonia.Services;

/// <summary>
/// DisposeAsync disposes the HttpClient, including one passed to the internal constructor, so the
/// caller must not reuse that client afterwards.
/// </summary>
public sealed class KickPublicChatConnector : IAsyncDisposable
{
    /// <summary>
    /// Discovery endpoint: it receives a POST listing the supported realtime protocols and the
    /// per-connect client ID.
    /// </summary>
    private const string RealtimeConnectionUrl = "https://web.kick.com/api/v1/realtime/connection";
    /// <summary>
    /// Token endpoint, called only when discovery selects the centrifugo provider.
    /// </summary>
    private const string RealtimeTokenUrl = "https://web.kick.com/api/v1/realtime/auth/connection";
    /// <summary>
    /// Used for both account status and sending; the request builders append the query with '&amp;'
    /// if this URL already has a '?', otherwise with '?'.
    /// </summary>
    private const string BrokerUrl = "https://chat-broker.example/api/multistream-kick.php";
    private readonly HttpClient _http;
    /// <summary>
    /// Points at the socket of the current attempt so DisconnectAsync can close it from outside the
    /// receive loop.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Linked to the caller's token in ConnectAsync, so either the caller cancelling or
    /// DisconnectAsync cancelling stops the background loop.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Supersession counter. Example: a first connect runs DisconnectAsync (0→1) and then ++ (1→2),
    /// so its loop holds 2. A second connect moves the counter to 4, and the old loop sees 2 ≠ 4
    /// and exits.
    /// </summary>
    private int _generation;
    private long _broadcasterUserId;
    /// <summary>
    /// Backoff exponent; reset on each connect and after each successful room subscription.
    /// </summary>
    private int _attempt;

    public event Action<ConnectorChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;
    public event Action<DiagnosticEvent>? Diagnostic;
    /// <summary>
    /// Set true by a subscription effect or by the first chat message; cleared by a failed attempt
    /// or by DisconnectAsync.
    /// </summary>
    public bool ChatSubscribed { get; private set; }
    /// <summary>
    /// Latches on the first chat message so the "receiving" diagnostic and status fire once until a
    /// failure or disconnect clears it.
    /// </summary>
    public bool ReceivingMessages { get; private set; }
    /// <summary>
    /// Set from the broker's "can_send" value and set true after a send the broker accepts.
    /// </summary>
    public bool CanSend { get; private set; }
    public string ReconnectUrl { get; private set; } = "";

    public KickPublicChatConnector() : this(CreateClient()) { }
    /// <summary>
    /// The instance takes ownership of the client passed in here.
    /// </summary>
    internal KickPublicChatConnector(HttpClient http) => _http = http;

    private string _channel = "";
    private string _chatroomId = "";
    /// <summary>
    /// A new GUID per ConnectAsync, reused for every discovery and token request made by the
    /// reconnect loop.
    /// </summary>
    private string _clientId = "";

    /// <summary>
    /// The steps run in order: validate, tear down, claim a generation, reset state, read the
    /// account, resolve the chatroom, then start the loop. It throws on invalid input, a 404 from
    /// the broker or a failed chatroom lookup, and on the loop's first error.
    /// </summary>
    public async Task ConnectAsync(string channel, NeonLoginSession? session = null, CancellationToken cancellationToken = default)
    {
        // Normalizing first means an invalid name throws before the existing connection is torn
        // down.
        var normalized = NormalizeChannel(channel);
        await DisconnectAsync();
        // Taken after DisconnectAsync has already incremented the counter, so this call's
        // generation is newer than any loop still running.
        var generation = ++_generation;
        _channel = normalized;
        _attempt = 0;
        ChatSubscribed = ReceivingMessages = CanSend = false;
        _broadcasterUserId = 0;
        Report("channel_select", "channel_selected", ChatLinkState.NotConnected, $"Selected Kick #{normalized}.");
        StatusChanged?.Invoke($"Resolving Kick #{normalized}…");
        // The signed-in account determines permission data, but never the channel.
        if (session is not null) await ReadAccountAsync(session, normalized, cancellationToken);
        _chatroomId = await ResolveChatroomAsync(normalized, cancellationToken);
        // If another ConnectAsync or DisconnectAsync ran during the awaits above, return quietly
        // and let the newer call own the connector.
        if (generation != _generation) return;
        _clientId = Guid.NewGuid().ToString();
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // RunContinuationsAsynchronously stops ConnectAsync's continuation from running inline on
        // the loop thread when the loop calls TrySet*.
        var firstOutcome = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Started with CancellationToken.None so the loop always runs and handles cancellation
        // itself; the returned task is deliberately not awaited.
        _ = Task.Run(() => MaintainAsync(generation, _lifetime.Token, firstOutcome), CancellationToken.None);
        // Cancelling the caller's token abandons this wait, and the linked _lifetime token stops
        // the loop as well.
        var error = await firstOutcome.Task.WaitAsync(cancellationToken);
        // A failed first attempt is rethrown here, but the loop keeps retrying in the background.
        if (error is not null) throw error;
    }

    /// <summary>
    /// Works independently of the WebSocket: it only needs _channel, which ConnectAsync sets, and a
    /// session token for the broker.
    /// </summary>
    public async Task SendAsync(string message, NeonLoginSession session, CancellationToken cancellationToken = default)
    {
        var content = message.Trim();
        // Messages that are empty or only whitespace are dropped without a request.
        if (content.Length == 0) return;
        if (string.IsNullOrWhiteSpace(_channel))
            throw new ConnectorFailureException("Kick", "chat_send", "channel_required", ChatLinkState.ChannelUnavailable, "Select a Kick channel before sending.");
        // Length is counted in text elements, so a multi-code-point emoji counts once. Example:
        // 501 ASCII letters fail the count, while 400 two-byte characters (800 bytes) pass both
        // limits.
        if (new StringInfo(content).LengthInTextElements > 500 || Encoding.UTF8.GetByteCount(content) > 2048)
            throw new ConnectorFailureException("Kick", "chat_send", "content_too_long", ChatLinkState.ApiOrProtocolError, "Kick messages must be 500 characters or fewer and no more than 2048 UTF-8 bytes.");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BrokerUrl}{(BrokerUrl.Contains('?') ? '&' : '?')}action=send&channel={Uri.EscapeDataString(_channel)}");
        request.Headers.Authorization = new("Bearer", session.SessionToken);
        request.Headers.Accept.Add(new("application/json"));
        // The body is {"content": trimmed text, "type": "user"}.
        request.Content = new StringContent(JsonSerializer.Serialize(new { content, type = "user" }), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = ConnectorJson.Reply(response, body);
        var root = document.RootElement;
        var code = ConnectorJson.String(root, "error", "code");
        // Without a broker error code, a 403 becomes "http_403" and a success becomes "sent".
        if (string.IsNullOrWhiteSpace(code)) code = response.IsSuccessStatusCode ? "sent" : $"http_{(int)response.StatusCode}";
        var summary = ConnectorDiagnostics.Sanitize(ConnectorJson.String(root, "message", "error"));
        // A sanitized broker message wins; otherwise a generic success or failure text with the
        // status code is used.
        summary = string.IsNullOrWhiteSpace(summary) ? response.IsSuccessStatusCode ? $"Sent to Kick #{_channel}." : $"Kick send failed ({(int)response.StatusCode})." : summary;
        ReconnectUrl = ConnectorJson.String(root, "reconnect_url");
        var state = StateFromBroker(root, (int)response.StatusCode, code);
        // The diagnostic is reported before the success check, so failed sends are recorded too.
        Report("chat_send", code, state, summary, (int)response.StatusCode);
        // A send fails on a non-success status or when the broker explicitly reports "false" for
        // success or is_sent, even if the status was 2xx.
        if (!response.IsSuccessStatusCode || ConnectorJson.String(root, "success") == "false" || ConnectorJson.String(root, "is_sent") == "false")
            throw new ConnectorFailureException("Kick", "chat_send", code, state, summary, (int)response.StatusCode);
        CanSend = true;
    }

    /// <summary>
    /// Best-effort account check. Only a 404 aborts the connect; other failures are reported and
    /// the connect continues without account data.
    /// </summary>
    private async Task ReadAccountAsync(NeonLoginSession session, string channel, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BrokerUrl}{(BrokerUrl.Contains('?') ? '&' : '?')}action=status&channel={Uri.EscapeDataString(channel)}");
            request.Headers.Authorization = new("Bearer", session.SessionToken);
            request.Headers.Accept.Add(new("application/json"));
            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // An empty body is parsed as {} so the field lookups below find nothing instead of
            // throwing.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = document.RootElement;
            var code = ConnectorJson.String(root, "error");
            if (string.IsNullOrWhiteSpace(code)) code = response.IsSuccessStatusCode ? "account_status" : $"http_{(int)response.StatusCode}";
            var state = StateFromBroker(root, (int)response.StatusCode, code);
            // Overwrites any previous value, so an unreadable status leaves sending marked
            // unavailable.
            CanSend = ConnectorJson.String(root, "can_send") == "true";
            ReconnectUrl = ConnectorJson.String(root, "reconnect_url");
            // The broadcaster ID is replaced only when it parses; otherwise it keeps the 0 set by
            // ConnectAsync.
            if (long.TryParse(ConnectorJson.String(root, "broadcaster_user_id"), out var accountUserId)) _broadcasterUserId = accountUserId;
            var live = ConnectorJson.String(root, "is_live");
            var summary = ConnectorDiagnostics.Sanitize(ConnectorJson.String(root, "message"));
            // The order is: broker message, then an offline notice when is_live is "false", then
            // text based on whether the account can send.
            summary = string.IsNullOrWhiteSpace(summary) ? live == "false" ? $"Kick #{channel} is offline. Chat is checked separately from the account."
                : CanSend ? $"Kick account can send to #{channel}." : "Kick account is linked. Sending depends on chat:write and the selected channel." : summary;
            // A ConnectedAwaiting state from the broker is reported as NotConnected, because
            // account status alone is not a chat connection.
            Report("account_status", code, state == ChatLinkState.ConnectedAwaiting ? ChatLinkState.NotConnected : state, summary, (int)response.StatusCode);
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new ConnectorFailureException("Kick", "channel_select", "channel_not_found", ChatLinkState.ChannelUnavailable, $"Kick channel #{channel} was not found.", 404);
        }
        catch (ConnectorFailureException) { throw; }
        catch (Exception exception)
        {
            // Network errors, timeouts and malformed JSON land here and are reported as
            // broker_unavailable without stopping the connect.
            Report("account_status", "broker_unavailable", ChatLinkState.ApiOrProtocolError, ConnectorDiagnostics.Sanitize(exception.Message));
        }
    }

    /// <summary>
    /// Runs one attempt at a time until cancelled or superseded. It resolves firstOutcome exactly
    /// once: null for subscription or cancellation, or the first failure's exception.
    /// </summary>
    private async Task MaintainAsync(int generation, CancellationToken cancellationToken, TaskCompletionSource<Exception?> firstOutcome)
    {
        while (!cancellationToken.IsCancellationRequested && generation == _generation)
        {
            try { await OpenOnceAsync(generation, cancellationToken, firstOutcome); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { firstOutcome.TrySetResult(null); break; }
            catch (Exception exception) when (generation == _generation)
            {
                var failure = exception as ConnectorFailureException;
                // Delays by attempt: 0→1s, 1→2s, 2→4s, 3→8s, 4→16s, and 5 or more → 32s, capped to
                // 30s.
                var delay = Math.Min(30, 1 << Math.Min(_attempt, 5));
                _attempt++;
                var summary = ConnectorDiagnostics.Sanitize(failure?.Message ?? exception.Message);
                Report(failure?.Operation ?? "realtime_connect", failure?.Code ?? "connect_failed", failure?.State ?? ChatLinkState.Reconnecting, summary, failure?.HttpStatus, $"retry in {delay}s");
                StatusChanged?.Invoke($"Kick reconnecting #{_channel}");
                ChatSubscribed = false; ReceivingMessages = false;
                // This takes effect only if no outcome has been set yet, so failures after the
                // first subscription do not reach ConnectAsync.
                firstOutcome.TrySetException(exception);
                try { await Task.Delay(TimeSpan.FromSeconds(delay), cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
            catch (Exception) { break; }
        }
        // Unblocks ConnectAsync if the loop ends because its generation was superseded before any
        // outcome.
        firstOutcome.TrySetResult(null);
    }

    /// <summary>
    /// One connection attempt. It returns normally only when superseded or cancelled; any other end
    /// throws, so MaintainAsync schedules a retry.
    /// </summary>
    private async Task OpenOnceAsync(int generation, CancellationToken cancellationToken, TaskCompletionSource<Exception?> firstOutcome)
    {
        StatusChanged?.Invoke($"Connecting Kick #{_channel}…");
        var descriptor = await DiscoverAsync(cancellationToken);
        // Another connect or disconnect happened during discovery, so this attempt gives up before
        // opening a socket.
        if (generation != _generation) return;
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", "https://kick.com");
        socket.Options.SetRequestHeader("User-Agent", "Mozilla/5.0");
        // Published so DisconnectAsync can close it; the using declaration disposes it when this
        // attempt ends.
        _socket = socket;
        await socket.ConnectAsync(new(descriptor.Url), cancellationToken);
        // A fresh machine per socket holds that connection's protocol state, built from the
        // chatroom and the discovered descriptor.
        var machine = new KickRealtimeMachine(generation, _channel, _chatroomId, descriptor);
        // OnOpen may return an initial frame to send, or null.
        var first = machine.OnOpen();
        if (first is not null) await SendRawAsync(socket, first, cancellationToken);
        // Messages larger than 16 KB arrive across several receives and are assembled in pending
        // until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var pending = new MemoryStream();
        while (socket.State == WebSocketState.Open && generation == _generation && !cancellationToken.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) break;
            pending.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            // Decoding only whole messages keeps UTF-8 sequences that are split across receives
            // intact.
            var text = Encoding.UTF8.GetString(pending.ToArray());
            pending.SetLength(0);
            foreach (var effect in machine.OnText(text))
            {
                // Any reply the machine produced is sent before the effect's flags are handled.
                if (effect.SendJson is not null) await SendRawAsync(socket, effect.SendJson, cancellationToken);
                // For publication effects, Summary carries the raw payload JSON instead of display
                // text.
                if (effect.Code == "publication")
                {
                    if (generation == _generation) HandlePublication(effect.Summary);
                    continue;
                }
                if (effect.Subscribed)
                {
                    // Discard ownership for a superseded open before mutating
                    // state or consuming the first-connection outcome.
                    if (generation != _generation) return;
                    // A successful subscription resets the backoff, so the next drop retries after
                    // 1 second.
                    _attempt = 0;
                    ChatSubscribed = true;
                    Report("realtime_subscribe", "subscribed", ChatLinkState.ConnectedAwaiting, effect.Summary);
                    StatusChanged?.Invoke(effect.Summary);
                    firstOutcome.TrySetResult(null);
                }
                else if (effect.ProtocolError || effect.Reconnect)
                {
                    // A summary containing "4001" is classed as MissingPermissions; both kinds of
                    // error end this attempt and go through the retry path.
                    var state = effect.Summary.Contains("4001", StringComparison.Ordinal) ? ChatLinkState.MissingPermissions : ChatLinkState.Reconnecting;
                    throw new ConnectorFailureException("Kick", "realtime_subscribe", effect.Code, state, string.IsNullOrWhiteSpace(effect.Summary) ? "Kick chat connection dropped." : effect.Summary);
                }
            }
        }
        // A server close or a non-open socket while still current counts as a lost connection and
        // triggers a reconnect.
        if (generation == _generation && !cancellationToken.IsCancellationRequested)
            throw new ConnectorFailureException("Kick", "realtime_connect", "connection_closed", ChatLinkState.Reconnecting, $"Kick connection lost for #{_channel}.");
    }

    /// <summary>
    /// Turns a publication payload into a chat message event; events that are not chat messages, or
    /// that have no text, are ignored.
    /// </summary>
    private void HandlePublication(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload);
            var root = document.RootElement;
            var eventName = ConnectorJson.String(root, "event") ?? "";
            if (!eventName.Contains("ChatMessageEvent", StringComparison.OrdinalIgnoreCase)) return;
            // When data is missing, a default JsonElement is used, so the lookups below find
            // nothing.
            var data = root.TryGetProperty("data", out var value) ? value : new JsonElement();
            // The data field may be JSON encoded as a string; it is parsed into a second document
            // that is disposed when this method returns.
            using var nested = data.ValueKind == JsonValueKind.String ? JsonDocument.Parse(data.GetString() ?? "{}") : null;
            var item = nested?.RootElement ?? data;
            var sender = ConnectorJson.Object(item, "sender", "user", "author");
            var author = ConnectorJson.String(sender, "username", "slug", "name");
            // Messages without a readable sender name are still delivered, under a placeholder
            // author.
            if (string.IsNullOrWhiteSpace(author)) author = "Kick User";
            var text = ConnectorJson.String(item, "content", "message", "text");
            if (string.IsNullOrWhiteSpace(text)) return;
            // Badges are gathered from both the message and the sender object.
            var badges = ConnectorJson.Badges(item, "badges").Concat(ConnectorJson.Badges(sender, "badges")).ToList();
            // A delivered message proves the subscription even if no subscribed effect was seen.
            ChatSubscribed = true;
            if (!ReceivingMessages)
            {
                ReceivingMessages = true;
                Report("chat_receive", "message", ChatLinkState.ConnectedReceiving, $"Receiving Kick #{_channel}.");
                StatusChanged?.Invoke($"Receiving Kick #{_channel}");
            }
            MessageReceived?.Invoke(new ConnectorChatMessage("Kick", author, _channel, text, ParseEmotes(text), Badges: badges));
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Two-step discovery: announce the supported protocols, then fetch a token only when the
    /// server picks centrifugo.
    /// </summary>
    private async Task<KickRealtimeDescriptor> DiscoverAsync(CancellationToken cancellationToken)
    {
        // Advertises centrifugo and pusher together with this connect's client ID.
        var supported = JsonSerializer.Serialize(new { metadata = new { client_id = _clientId, client_name = "web" }, protocols = new { supported = new[] { new { name = "centrifugo" }, new { name = "pusher" } } } });
        using var first = await PostJsonAsync(RealtimeConnectionUrl, supported, cancellationToken);
        var firstBody = await first.Content.ReadAsStringAsync(cancellationToken);
        if (!first.IsSuccessStatusCode)
            throw new ConnectorFailureException("Kick", "realtime_discover", $"http_{(int)first.StatusCode}", StateForHttp((int)first.StatusCode), "Kick realtime discovery failed.", (int)first.StatusCode);
        string? token = null;
        using var firstJson = JsonDocument.Parse(firstBody);
        var provider = "";
        // Only the first entry of data.connections is read to choose the provider.
        if (firstJson.RootElement.TryGetProperty("data", out var firstData) && firstData.TryGetProperty("connections", out var connections) && connections.ValueKind == JsonValueKind.Array)
            foreach (var connection in connections.EnumerateArray()) { provider = ConnectorJson.String(connection, "provider") ?? ""; break; }
        if (provider.Equals("centrifugo", StringComparison.OrdinalIgnoreCase))
        {
            using var tokenResponse = await PostJsonAsync(RealtimeTokenUrl, JsonSerializer.Serialize(new { client_id = _clientId }), cancellationToken);
            var tokenBody = await tokenResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!tokenResponse.IsSuccessStatusCode)
                throw new ConnectorFailureException("Kick", "realtime_token", $"http_{(int)tokenResponse.StatusCode}", StateForHttp((int)tokenResponse.StatusCode), "Kick did not issue a realtime token.", (int)tokenResponse.StatusCode);
            using var tokenJson = JsonDocument.Parse(tokenBody);
            // The token is read from the "data" object when present, otherwise from the root.
            token = ConnectorJson.String(tokenJson.RootElement.TryGetProperty("data", out var data) ? data : tokenJson.RootElement, "token");
        }
        // For providers other than centrifugo, the token passed here is null.
        var descriptor = KickRealtimeMachine.ParseDescriptor(firstBody, token);
        Report("realtime_discover", descriptor.Provider.ToString().ToLowerInvariant(), ChatLinkState.NotConnected, $"Kick selected {descriptor.Provider}. Chat is not connected until the room subscription succeeds.");
        return descriptor;
    }

    /// <summary>
    /// Unauthenticated lookup against the public channel API; 404 maps to ChannelUnavailable and
    /// 429 to RateLimited.
    /// </summary>
    private async Task<string> ResolveChatroomAsync(string channel, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"https://kick.com/api/v2/channels/{Uri.EscapeDataString(channel)}/chatroom");
        request.Headers.Accept.Add(new("application/json"));
        request.Headers.Referrer = new($"https://kick.com/{channel}");
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var state = response.StatusCode switch { HttpStatusCode.NotFound => ChatLinkState.ChannelUnavailable, HttpStatusCode.TooManyRequests => ChatLinkState.RateLimited, _ => ChatLinkState.ApiOrProtocolError };
            throw new ConnectorFailureException("Kick", "chatroom_lookup", $"http_{(int)response.StatusCode}", state, $"Kick chatroom lookup for #{channel} failed.", (int)response.StatusCode);
        }
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = document.RootElement;
        var id = ReadChatroomId(root);
        if (string.IsNullOrWhiteSpace(id)) throw new ConnectorFailureException("Kick", "chatroom_lookup", "chatroom_missing", ChatLinkState.ChannelUnavailable, $"Kick did not return a chatroom for #{channel}.");
        // A chatroom ID is prerequisite state only. It must not imply
        // subscription or message reception before the room channel succeeds.
        Report("chatroom_lookup", "chatroom_resolved", ChatLinkState.NotConnected, $"Resolved Kick chatroom for #{channel}. Subscription has not succeeded yet.");
        return id;
    }

    /// <summary>
    /// Accepts either a top-level "id"/"chatroom_id" or a nested chatroom.id, in that order;
    /// returns null when neither is present.
    /// </summary>
    internal static string? ReadChatroomId(JsonElement root)
    {
        var direct = ConnectorJson.String(root, "id", "chatroom_id");
        if (!string.IsNullOrWhiteSpace(direct)) return direct;
        if (root.TryGetProperty("chatroom", out var nested))
        {
            var nestedId = ConnectorJson.String(nested, "id");
            if (!string.IsNullOrWhiteSpace(nestedId)) return nestedId;
        }
        return null;
    }

    /// <summary>
    /// Matches tokens of the form [emote:ID:NAME], and End is inclusive. Example: "hi
    /// [emote:12:wave]" yields Start 3, End 17 and the URL …/emotes/12/fullsize.
    /// </summary>
    internal static IReadOnlyList<ConnectorMedia> ParseEmotes(string text) =>
        Regex.Matches(text, @"\[emote:([0-9]+):([^\]\r\n]+)\]").Select(match => new ConnectorMedia($"https://files.kick.com/emotes/{match.Groups[1].Value}/fullsize", match.Value, match.Index, match.Index + match.Length - 1)).ToList();

    internal static string NormalizeChannel(string channel)
    {
        var normalized = channel.Trim().TrimStart('@').Replace("https://kick.com/", "", StringComparison.OrdinalIgnoreCase).Replace("http://kick.com/", "", StringComparison.OrdinalIgnoreCase).Trim('/').ToLowerInvariant();
        var slash = normalized.IndexOf('/');
        if (slash >= 0) normalized = normalized[..slash];
        // Requires 2 to 25 characters of letters, digits, '-' or '_'; char.IsLetterOrDigit also
        // accepts non-ASCII letters.
        if (normalized.Length < 2 || normalized.Length > 25 || normalized.Any(character => !char.IsLetterOrDigit(character) && character is not '-' and not '_'))
            throw new ConnectorFailureException("Kick", "channel_select", "invalid_channel", ChatLinkState.ChannelUnavailable, "Enter a valid Kick channel name.");
        return normalized;
    }

    private static ChatLinkState StateForHttp(int status) => status switch { 401 => ChatLinkState.AuthenticationExpired, 404 => ChatLinkState.ChannelUnavailable, 429 => ChatLinkState.RateLimited, _ => ChatLinkState.ApiOrProtocolError };

    /// <summary>
    /// An explicit "state" that names a ChatLinkState wins. Otherwise the checks run in order, so a
    /// 403 whose code contains "reconnect" becomes AuthenticationExpired, not MissingPermissions.
    /// </summary>
    private static ChatLinkState StateFromBroker(JsonElement root, int status, string code)
    {
        if (Enum.TryParse<ChatLinkState>(ConnectorJson.String(root, "state"), out var explicitState)) return explicitState;
        var lower = code.ToLowerInvariant();
        if (lower.Contains("not_found") || status == 404) return ChatLinkState.ChannelUnavailable;
        if (lower.Contains("expired") || lower.Contains("reconnect") || status == 401) return ChatLinkState.AuthenticationExpired;
        if (lower.Contains("missing_scope") || lower.Contains("permission") || status == 403) return ChatLinkState.MissingPermissions;
        if (status == 429 || lower.Contains("rate")) return ChatLinkState.RateLimited;
        if (status >= 400) return ChatLinkState.ApiOrProtocolError;
        // Reached only for statuses below 400: the channel counts as unavailable when it is
        // offline and its chat is also unavailable.
        if (ConnectorJson.String(root, "is_live") == "false" && ConnectorJson.String(root, "chat_available") == "false") return ChatLinkState.ChannelUnavailable;
        return ChatLinkState.NotConnected;
    }

    /// <summary>
    /// The caller owns the returned response and disposes it.
    /// </summary>
    private async Task<HttpResponseMessage> PostJsonAsync(string url, string json, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Accept.Add(new("application/json"));
        request.Headers.Referrer = new("https://kick.com/");
        request.Headers.TryAddWithoutValidation("Origin", "https://kick.com");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _http.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Sends the whole string as one final text frame.
    /// </summary>
    private static async Task SendRawAsync(ClientWebSocket socket, string json, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
    }

    private void Report(string operation, string code, ChatLinkState state, string summary, int? httpStatus = null, string retryState = "")
        => Diagnostic?.Invoke(new DiagnosticEvent(DateTimeOffset.Now, "Kick", operation, code, httpStatus, retryState, state, ConnectorDiagnostics.Sanitize(summary)));

    /// <summary>
    /// The generation is bumped before cancelling, so a running loop sees itself as superseded and
    /// exits without reporting a failure.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _generation++;
        ChatSubscribed = ReceivingMessages = false;
        // The fields are captured and cleared before any await, so a following ConnectAsync never
        // sees or disposes these objects.
        var socket = _socket;
        var lifetime = _lifetime;
        _socket = null;
        _lifetime = null;
        if (lifetime is not null) await lifetime.CancelAsync();
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            // Closing is attempted only on an open socket; a WebSocketException from an already
            // broken connection is ignored.
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disconnect", CancellationToken.None); }
            catch (WebSocketException) { }
        }
        socket?.Dispose();
        lifetime?.Dispose();
        StatusChanged?.Invoke("Not connected");
    }

    private static HttpClient CreateClient()
    {
        // 20-second timeout for every HTTP request this connector makes.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20), DefaultRequestHeaders = { Accept = { new("application/json") } } };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        return client;
    }

    /// <summary>
    /// Disconnects first so the loop stops before the HttpClient it uses is disposed.
    /// </summary>
    public async ValueTask DisposeAsync() { await DisconnectAsync(); _http.Dispose(); }
}
