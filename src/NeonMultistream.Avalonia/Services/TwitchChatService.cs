/*
 * Reads a Twitch channel's chat over the IRC WebSocket without sending a password, and posts
 * outgoing messages through an HTTP broker using the session token. ConnectAsync validates the
 * channel and drops any previous connection. It then asks the broker which Twitch login is linked,
 * starts MaintainAsync on the thread pool, and waits until the first attempt either joins or
 * fails. MaintainAsync calls OpenOnceAsync again and again; OpenOnceAsync parses each IRC line
 * with ParseLine and turns chat lines into messages with ToChatMessage and ParseEmotes. A
 * generation counter, bumped by every connect and disconnect, makes superseded loops stop, while
 * the static parsers keep no state.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NeonMultistream.Avalonia.Models;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Services;

/// <summary>
/// Thrown by SendAsync when the broker reports the error code missing_scope; ReconnectUrl holds the
/// broker's reconnect_url value so the caller can send the user to grant the missing permission.
/// </summary>
public sealed class TwitchMissingScopeException(string reconnectUrl) : InvalidOperationException("Twitch needs additional permission to send chat messages.")
{
    public string ReconnectUrl { get; } = reconnectUrl;
}

public sealed class TwitchPublicChatConnector : IAsyncDisposable
{
    private const string ChatUrl = "wss://irc-ws.chat.twitch.tv:443";
    private const string BrokerUrl = "https://chat-broker.example/api/multistream-twitch.php";
    /// <summary>
    /// One client for both broker calls; the 20-second timeout bounds each send and each status
    /// lookup.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The socket of the attempt in progress, kept so DisconnectAsync can close it; OpenOnceAsync's
    /// using still disposes it when the attempt ends.
    /// </summary>
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Incremented by ConnectAsync and DisconnectAsync; each background loop carries the value it
    /// started with and stops once the two differ.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Failed attempts since the last successful join; drives the backoff and is reset to 0 on a
    /// join and by ConnectAsync.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// Whether a chat message has arrived since the last (re)connect, so the Receiving status is
    /// raised once rather than per message.
    /// </summary>
    private bool _receiving;
    private string _channel = "";
    /// <summary>
    /// Twitch login the broker reports for the session; empty when unknown, which makes CanModerate
    /// false.
    /// </summary>
    private string _linkedLogin = "";

    public event Action<ConnectorChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;
    /// <summary>
    /// True only when a channel is set and it equals the linked login ignoring case, e.g. channel
    /// somename with linked login SomeName.
    /// </summary>
    public bool CanModerate => _channel.Length > 0 && _channel.Equals(_linkedLogin, StringComparison.OrdinalIgnoreCase);

    public async Task ConnectAsync(string channel, NeonLoginSession session)
    {
        // Normalized before disconnecting, so an invalid name throws and leaves the current
        // connection running.
        var normalized = NormalizeChannel(channel);
        await DisconnectAsync();
        // DisconnectAsync has just bumped the generation once, and this second bump claims a fresh
        // value for the new loop, so any older loop is stale.
        var generation = ++_generation;
        _channel = normalized;
        _attempt = 0;
        StatusChanged?.Invoke($"Connecting Twitch #{normalized}…");
        // Never throws: any broker failure yields an empty login.
        _linkedLogin = await ReadLinkedLoginAsync(session, normalized);
        // Another ConnectAsync or DisconnectAsync ran during the broker call; this call then
        // returns quietly without starting a loop.
        if (generation != _generation) return;
        _lifetime = new CancellationTokenSource();
        // Completed by the background loop with null when the first join succeeds or the loop
        // ends, or with the first attempt's exception; RunContinuationsAsynchronously keeps this
        // method's continuation off the receive loop's thread.
        var firstOutcome = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(() => MaintainAsync(generation, _lifetime.Token, firstOutcome), CancellationToken.None);
        // Awaiting rethrows the first attempt's failure if MaintainAsync set one; drops after a
        // successful join are retried by MaintainAsync and never reach the caller.
        var error = await firstOutcome.Task;
        if (error is not null) throw error;
    }

    public async Task SendAsync(string text, NeonLoginSession session)
    {
        // The IRC socket is only used to read chat; messages are posted to the broker with the
        // session's bearer token, and blank text is a no-op.
        var content = text.Trim();
        if (content.Length == 0) return;
        if (string.IsNullOrWhiteSpace(_channel))
            throw new ConnectorFailureException("Twitch", "chat_send", "channel_required", ChatLinkState.ChannelUnavailable, "Select a Twitch channel before sending.");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BrokerUrl}?action=send&channel={Uri.EscapeDataString(_channel)}");
        request.Headers.Authorization = new("Bearer", session.SessionToken);
        request.Headers.Accept.Add(new("application/json"));
        request.Content = new StringContent(JsonSerializer.Serialize(new { content }), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        using var document = ConnectorJson.Reply(response, body);
        var root = document.RootElement;
        var code = ConnectorJson.String(root, "error", "code");
        // Checked before the status code, so a missing permission surfaces as
        // TwitchMissingScopeException even on a 2xx reply.
        if (code == "missing_scope") throw new TwitchMissingScopeException(ConnectorJson.String(root, "reconnect_url"));
        // Success needs a 2xx status and a success field that doesn't read "false".
        if (response.IsSuccessStatusCode && ConnectorJson.String(root, "success") != "false") return;
        var status = (int)response.StatusCode;
        // A state name sent by the broker is used when it parses as ChatLinkState; otherwise
        // ApiOrProtocolError.
        var state = Enum.TryParse<ChatLinkState>(ConnectorJson.String(root, "state"), out var given) ? given : ChatLinkState.ApiOrProtocolError;
        var summary = ConnectorDiagnostics.Sanitize(ConnectorJson.String(root, "message"));
        // Without a broker code or message this falls back to http_{status} and a generic text,
        // e.g. an empty 502 reply gives code http_502.
        throw new ConnectorFailureException("Twitch", "chat_send", code.Length > 0 ? code : $"http_{status}", state, summary.Length > 0 ? summary : $"Twitch send failed ({status}).", status);
    }

    /// The Twitch login linked to the signed-in account, as the broker reports it; empty when it can't be read.
    private async Task<string> ReadLinkedLoginAsync(NeonLoginSession session, string channel)
    {
        // A non-2xx status and any exception, including a timeout or unparsable JSON, all yield an
        // empty login.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BrokerUrl}?action=status&channel={Uri.EscapeDataString(channel)}");
            request.Headers.Authorization = new("Bearer", session.SessionToken);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return "";
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return ConnectorJson.String(document.RootElement, "twitch_login");
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Runs attempts until cancelled or superseded. A failure before the first join is handed to
    /// ConnectAsync through firstOutcome and ends the loop; after a join, each drop is followed by
    /// a growing delay and another attempt.
    /// </summary>
    private async Task MaintainAsync(int generation, CancellationToken cancellationToken, TaskCompletionSource<Exception?> firstOutcome)
    {
        while (!cancellationToken.IsCancellationRequested && generation == _generation)
        {
            try { await OpenOnceAsync(generation, cancellationToken, firstOutcome); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                // The first failure is the caller's to report; only a joined chat that drops is reconnected.
                if (generation != _generation || firstOutcome.TrySetException(exception)) break;
                // Backoff for attempt n is 2^min(n,5) seconds, capped at 30: attempt 0 waits 1s,
                // attempt 3 waits 8s, and attempt 5 or later waits 30s instead of 32.
                var delay = Math.Min(30, 1 << Math.Min(_attempt, 5));
                _attempt++;
                // Cleared so the first message after reconnecting raises Receiving again.
                _receiving = false;
                StatusChanged?.Invoke($"Twitch reconnecting #{_channel}, retry in {delay}s");
                try { await Task.Delay(TimeSpan.FromSeconds(delay), cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        // Releases ConnectAsync if the loop ended before any join or failure was reported, e.g.
        // when cancelled while connecting.
        firstOutcome.TrySetResult(null);
    }

    /// <summary>
    /// One connection attempt: opens the socket, requests capabilities, logs in and joins, then
    /// reads until the socket closes, the generation changes, or a line forces a failure. It ends
    /// without throwing only on a generation change; other endings throw so MaintainAsync can
    /// decide whether to retry.
    /// </summary>
    private async Task OpenOnceAsync(int generation, CancellationToken cancellationToken, TaskCompletionSource<Exception?> firstOutcome)
    {
        // The first attempt's status was already raised by ConnectAsync.
        if (_attempt > 0) StatusChanged?.Invoke($"Connecting Twitch #{_channel}…");
        using var socket = new ClientWebSocket();
        // Published so DisconnectAsync can close it from outside the loop.
        _socket = socket;
        await socket.ConnectAsync(new(ChatUrl), cancellationToken);
        // No PASS line is sent; the nick is the fixed prefix plus a number from 10000 to 99998,
        // and the JOIN echo below is matched against it.
        var nick = "justinfan" + Random.Shared.Next(10000, 99999);
        // The tags capability makes lines carry @tags, which ToChatMessage reads for display
        // names, colours, badges and emotes.
        await SendLineAsync(socket, "CAP REQ :twitch.tv/tags twitch.tv/commands", cancellationToken);
        await SendLineAsync(socket, "NICK " + nick, cancellationToken);
        await SendLineAsync(socket, "JOIN #" + _channel, cancellationToken);
        var joined = false;
        // Frames are collected in pending until EndOfMessage and then decoded together, so a UTF-8
        // character split across frames isn't corrupted.
        var buffer = new byte[16 * 1024];
        using var pending = new MemoryStream();
        while (socket.State == WebSocketState.Open && generation == _generation)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) break;
            pending.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(pending.ToArray());
            pending.SetLength(0);
            // One WebSocket message can hold several CRLF-terminated IRC lines.
            foreach (var raw in text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
            {
                var line = ParseLine(raw);
                switch (line.Command)
                {
                    case "PING":
                        // Echoes the PING's trailing text back as the IRC keep-alive reply.
                        await SendLineAsync(socket, "PONG :" + line.Trailing, cancellationToken);
                        break;
                    // The server echoes this client's own JOIN; only the first echo marks success,
                    // resets the backoff and completes firstOutcome.
                    case "JOIN" when !joined && line.Nick == nick:
                        joined = true;
                        _attempt = 0;
                        StatusChanged?.Invoke($"Connected to Twitch #{_channel}, waiting for chat");
                        firstOutcome.TrySetResult(null);
                        break;
                    // A NOTICE before the join counts as a refused join: msg_channel_suspended
                    // maps to ChannelUnavailable, anything else to ApiOrProtocolError, and the
                    // msg-id (or "notice") becomes the error code.
                    case "NOTICE" when !joined:
                        var state = line.Tag("msg-id") == "msg_channel_suspended" ? ChatLinkState.ChannelUnavailable : ChatLinkState.ApiOrProtocolError;
                        throw new ConnectorFailureException("Twitch", "chat_join", line.Tag("msg-id") is { Length: > 0 } id ? id : "notice", state, $"Twitch #{_channel}: {line.Trailing}");
                    // Thrown so MaintainAsync reconnects; before the first join it fails
                    // ConnectAsync instead.
                    case "RECONNECT":
                        throw new ConnectorFailureException("Twitch", "chat_connect", "server_reconnect", ChatLinkState.Reconnecting, $"Twitch asked to reconnect #{_channel}.");
                    // The when guard applies to both commands; lines with no usable text are
                    // dropped.
                    case "PRIVMSG" or "USERNOTICE" when ToChatMessage(line) is { } message:
                        if (!_receiving)
                        {
                            _receiving = true;
                            StatusChanged?.Invoke($"Receiving Twitch #{_channel}");
                        }
                        MessageReceived?.Invoke(message);
                        break;
                }
            }
        }
        // A close that wasn't requested is reported as a failure so MaintainAsync retries.
        if (generation == _generation && !cancellationToken.IsCancellationRequested)
            throw new ConnectorFailureException("Twitch", "chat_connect", "connection_closed", ChatLinkState.Reconnecting, $"Twitch connection lost for #{_channel}.");
    }

    /// <summary>
    /// Params holds the middle words followed by the trailing part, if any.
    /// </summary>
    internal sealed record IrcLine(IReadOnlyDictionary<string, string> Tags, string Prefix, string Command, IReadOnlyList<string> Params)
    {
        /// <summary>
        /// Prefix up to the first '!', e.g. alice!alice@host gives alice; a prefix with no '!'
        /// comes back whole.
        /// </summary>
        public string Nick => Prefix.Split('!')[0];
        /// <summary>
        /// The last parameter, which is the trailing text when the line had one; empty when there
        /// are no parameters.
        /// </summary>
        public string Trailing => Params.Count > 0 ? Params[^1] : "";
        public string Tag(string name) => Tags.GetValueOrDefault(name) ?? "";
    }

    /// One IRC line: "@tags :prefix COMMAND params :trailing", with the tag values unescaped.
    internal static IrcLine ParseLine(string line)
    {
        var tags = new Dictionary<string, string>(StringComparer.Ordinal);
        var rest = line.TrimEnd('\r', '\n');
        if (rest.StartsWith('@'))
        {
            var end = rest.IndexOf(' ');
            foreach (var tag in rest[1..(end < 0 ? rest.Length : end)].Split(';'))
            {
                var equals = tag.IndexOf('=');
                // A tag without '=' gets an empty value; a repeated key keeps the later value.
                tags[equals < 0 ? tag : tag[..equals]] = equals < 0 ? "" : UnescapeTag(tag[(equals + 1)..]);
            }
            // Tags with no following space leave nothing else to parse.
            rest = end < 0 ? "" : rest[(end + 1)..].TrimStart(' ');
        }
        var prefix = "";
        if (rest.StartsWith(':'))
        {
            var end = rest.IndexOf(' ');
            prefix = rest[1..(end < 0 ? rest.Length : end)];
            rest = end < 0 ? "" : rest[(end + 1)..].TrimStart(' ');
        }
        // Example: "@color=#FF0000 :alice!alice@host PRIVMSG #chan :hi there" yields tags {color:
        // #FF0000}, prefix alice!alice@host, command PRIVMSG and params [#chan, hi there]; the
        // first " :" starts the trailing part, which may itself contain spaces and colons.
        var trailingAt = rest.IndexOf(" :", StringComparison.Ordinal);
        var middle = trailingAt < 0 ? rest : rest[..trailingAt];
        var words = middle.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Upper-casing lets the switch in OpenOnceAsync match any casing; an empty line gives an
        // empty command.
        var command = words.Count > 0 ? words[0].ToUpperInvariant() : "";
        var parameters = words.Skip(1).ToList();
        if (trailingAt >= 0) parameters.Add(rest[(trailingAt + 2)..]);
        return new IrcLine(tags, prefix, command, parameters);
    }

    /// <summary>
    /// Undoes tag escaping: \: becomes ;, \s a space, \r and \n CR and LF, and any other escaped
    /// character, including a backslash, itself; a lone trailing backslash is dropped. E.g. a\sb\:
    /// becomes "a b;".
    /// </summary>
    private static string UnescapeTag(string value)
    {
        var text = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] != '\\') { text.Append(value[i]); continue; }
            if (++i >= value.Length) break;
            text.Append(value[i] switch { ':' => ';', 's' => ' ', 'r' => '\r', 'n' => '\n', var other => other });
        }
        return text.ToString();
    }

    /// A PRIVMSG or USERNOTICE as a chat message: author, colour, badges, subscription months and emotes from its tags.
    internal static ConnectorChatMessage? ToChatMessage(IrcLine line)
    {
        // Needs at least the channel parameter; other commands give null.
        if (line.Command is not ("PRIVMSG" or "USERNOTICE") || line.Params.Count == 0) return null;
        var channel = line.Params[0].TrimStart('#');
        // With a single parameter there is no user text, as in a USERNOTICE without a comment.
        var said = line.Params.Count > 1 ? line.Params[^1] : "";
        string? eventType = null;
        var text = said;
        if (line.Command == "USERNOTICE")
        {
            eventType = line.Tag("msg-id");
            var system = line.Tag("system-msg");
            // For USERNOTICE the system text leads: system "alice subscribed." and said "hi" give
            // "alice subscribed. hi"; if one is empty the other is used alone.
            text = said.Length == 0 ? system : system.Length == 0 ? said : system + " " + said;
        }
        if (text.Length == 0) return null;
        // First non-blank of the display-name tag, the login tag and the prefix nick; otherwise
        // "Twitch User".
        var author = new[] { line.Tag("display-name"), line.Tag("login"), line.Nick }.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "Twitch User";
        var badges = Pairs(line.Tag("badges")).Select(badge => new ConnectorBadge(badge.Set, ConnectorJson.BadgeColor(badge.Set), null, badge.Set, badge.Version)).ToList();
        // Subscription length comes from the first subscriber or founder entry in badge-info with
        // a numeric version, e.g. subscriber/14 gives 14; null when none.
        int? months = Pairs(line.Tag("badge-info")).Where(info => info.Set is "subscriber" or "founder")
            .Select(info => int.TryParse(info.Version, out var count) ? count : (int?)null).FirstOrDefault(count => count is not null);
        var color = line.Tag("color");
        // Emote positions refer to the said text, so they are shifted by the length of the
        // system-text prefix; for a PRIVMSG, text equals said and the offset is 0.
        return new ConnectorChatMessage("Twitch", author, channel, text, ParseEmotes(line.Tag("emotes"), said, text.Length - said.Length),
            color.Length > 0 ? color : null, badges, eventType, months);
    }

    /// <summary>
    /// Splits "subscriber/12,premium/1" into (subscriber, 12) and (premium, 1); only the first
    /// slash separates, and a missing version is empty.
    /// </summary>
    private static IEnumerable<(string Set, string Version)> Pairs(string tag) => tag.Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('/', 2)).Select(pair => (pair[0], pair.Length > 1 ? pair[1] : ""));

    /// Twitch counts emote positions in code points (inclusive); the chat matches string indices, shifted by offset.
    internal static IReadOnlyList<ConnectorMedia> ParseEmotes(string tag, string text, int offset = 0)
    {
        var starts = new List<int>();
        // starts[k] is the UTF-16 index of code point k, followed by a sentinel at text.Length, so
        // a surrogate pair counts as one position.
        for (var i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1) starts.Add(i);
        starts.Add(text.Length);
        var media = new List<ConnectorMedia>();
        foreach (var emote in tag.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = emote.IndexOf(':');
            if (colon < 0) continue;
            foreach (var range in emote[(colon + 1)..].Split(','))
            {
                var ends = range.Split('-');
                // Skips malformed ranges, reversed ones, and any whose end lies past the text.
                if (ends.Length != 2 || !int.TryParse(ends[0], out var first) || !int.TryParse(ends[1], out var last) || first > last || last + 1 >= starts.Count) continue;
                var start = starts[first];
                // Example: a surrogate-pair emoji followed by " hello" gives starts
                // [0,2,3,4,5,6,7,8]; range 2-6 maps to start 3 and end starts[7]-1 = 7, so the
                // slice is "hello".
                var end = starts[last + 1] - 1;
                // The end index stays inclusive, like the Twitch range; the emote ID before the
                // colon is placed in the image address.
                media.Add(new ConnectorMedia($"https://static-cdn.jtvnw.net/emoticons/v2/{emote[..colon]}/default/dark/1.0", text[start..(end + 1)], start + offset, end + offset));
            }
        }
        return media;
    }

    internal static string NormalizeChannel(string channel)
    {
        var normalized = Regex.Replace(channel.Trim().TrimStart('@', '#'), @"^(https?://)?(www\.|m\.)?twitch\.tv/", "", RegexOptions.IgnoreCase).Trim('/').ToLowerInvariant();
        var slash = normalized.IndexOfAny(['/', '?']);
        if (slash >= 0) normalized = normalized[..slash];
        if (!Regex.IsMatch(normalized, "^[a-z0-9][a-z0-9_]{2,24}$"))
            throw new ConnectorFailureException("Twitch", "channel_select", "invalid_channel", ChatLinkState.ChannelUnavailable, "Enter a valid Twitch channel name.");
        return normalized;
    }

    /// <summary>
    /// Each IRC line goes out as one complete text frame ending in CRLF.
    /// </summary>
    private static Task SendLineAsync(ClientWebSocket socket, string line, CancellationToken cancellationToken) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(line + "\r\n"), WebSocketMessageType.Text, true, cancellationToken);

    /// <summary>
    /// Bumps the generation first so loops stop at their next check, and takes the socket and token
    /// source out of the fields before awaiting. It then cancels the loop, closes an open socket
    /// normally and disposes both. It also runs when nothing is connected and raises Not connected
    /// on each call, including the one at the start of every ConnectAsync.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _generation++;
        _receiving = false;
        var socket = _socket;
        var lifetime = _lifetime;
        _socket = null;
        _lifetime = null;
        if (lifetime is not null) await lifetime.CancelAsync();
        if (socket is not null && socket.State == WebSocketState.Open)
        {
            // A failed close on an already broken connection is ignored.
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disconnect", CancellationToken.None); }
            catch (WebSocketException) { }
        }
        socket?.Dispose();
        lifetime?.Dispose();
        StatusChanged?.Invoke("Not connected");
    }

    public async ValueTask DisposeAsync() { await DisconnectAsync(); _http.Dispose(); }
}
