/*
 * Turns Kick's realtime discovery response into a provider, socket address and token, then drives
 * the chat socket for that provider. ParseDescriptor runs first, and its descriptor is handed to
 * KickRealtimeMachine. The caller sends OnOpen's text once the socket opens, feeds each received
 * text frame to OnText, and acts on the returned effects by sending any SendJson, noting
 * subscription, or reconnecting. Centrifugo commands share one increasing id counter across
 * connect, subscribe and refresh. Subscription state lives in the machine and is set to true only
 * by a subscription acknowledgement.
 */
using System.Text.Json;
using System.Linq;
using System.Text.RegularExpressions;
using NeonMultistream.Avalonia.Models;

namespace NeonMultistream.Avalonia.Services;

internal enum KickRealtimeProvider
{
    Centrifugo,
    Pusher,
}

internal sealed record KickRealtimeDescriptor(
    KickRealtimeProvider Provider,
    string Url,
    string Token);

/// <summary>
/// One reaction to one incoming message. SendJson is text to write back, if any, and Code is a
/// short tag such as ping, subscribed or publication. For publications, Summary carries the raw
/// chat payload rather than a status message.
/// </summary>
internal sealed record KickMachineEffect(
    string? SendJson,
    bool Subscribed,
    bool ProtocolError,
    bool Reconnect,
    string Code,
    string Summary);

/// <summary>
/// State machine for Kick's realtime chat socket, over either Centrifugo or Pusher.
/// </summary>
internal sealed class KickRealtimeMachine
{
    /// <summary>
    /// Accepts only a wss address whose host is realtime.&lt;one label&gt;.platform.kick.com and
    /// whose path is /connection/websocket. The label may hold letters, digits and hyphens, matched
    /// case-insensitively.
    /// </summary>
    private static readonly Regex CentrifugoUrl =
        new("^wss://realtime\\.[a-z0-9-]+\\.platform\\.kick\\.com/connection/websocket$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly KickRealtimeDescriptor _descriptor;
    /// <summary>
    /// Last Centrifugo command id issued; NextId pre-increments, so the first command gets id 1.
    /// </summary>
    private int _commandId;
    private bool _subscribed;

    public KickRealtimeMachine(
        int generation,
        string channel,
        string chatroomId,
        KickRealtimeDescriptor descriptor)
    {
        Generation = generation;
        Channel = channel;
        ChatroomId = chatroomId;
        _descriptor = descriptor;
        // Feed is the channel named in both subscribe requests and matched against the Pusher
        // acknowledgement; for example, chatroomId 123 gives chatrooms.123.v2.
        Feed = "chatrooms." + chatroomId + ".v2";
    }

    public int Generation { get; }
    public string Channel { get; }
    public string ChatroomId { get; }
    public string Feed { get; }
    public bool Subscribed => _subscribed;

    /// <summary>
    /// Reads the first object in data.connections and branches on its provider name, compared in
    /// lowercase. The token argument is used only for Centrifugo. Pusher gets an empty token
    /// because its address is built from the app key and cluster instead, and any other provider
    /// throws.
    /// </summary>
    public static KickRealtimeDescriptor ParseDescriptor(string json, string token)
    {
        using var document = JsonDocument.Parse(json);
        var connection = FirstConnection(document.RootElement);
        var provider = ConnectorJson.String(connection, "provider").ToLowerInvariant();
        if (provider == "centrifugo")
        {
            var credentials = ConnectorJson.Object(connection, "credentials");
            var address = ConnectorJson.String(credentials, "url");
            if (!CentrifugoUrl.IsMatch(address))
            {
                throw new ConnectorFailureException(
                    "Kick",
                    "realtime_discover",
                    "unexpected_realtime_address",
                    ChatLinkState.ApiOrProtocolError,
                    "Kick returned an unexpected realtime address.");
            }
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ConnectorFailureException(
                    "Kick",
                    "realtime_discover",
                    "missing_realtime_token",
                    ChatLinkState.ApiOrProtocolError,
                    "Kick did not return a realtime token.");
            }
            return new KickRealtimeDescriptor(
                KickRealtimeProvider.Centrifugo,
                address,
                token);
        }
        if (provider == "pusher")
        {
            var credentials = ConnectorJson.Object(connection, "credentials");
            var key = ConnectorJson.String(credentials, "app_key");
            var cluster = ConnectorJson.String(credentials, "cluster");
            // The key must be 10 to 64 characters and the cluster 2 to 12, all letters or digits,
            // because both are spliced into the URL; cluster us2 passes, us-2 fails.
            if (key.Length is < 10 or > 64 ||
                cluster.Length is < 2 or > 12 ||
                key.Any(static character => !char.IsLetterOrDigit(character)) ||
                cluster.Any(static character => !char.IsLetterOrDigit(character)))
            {
                throw new ConnectorFailureException(
                    "Kick",
                    "realtime_discover",
                    "invalid_pusher_connection",
                    ChatLinkState.ApiOrProtocolError,
                    "Kick returned an invalid Pusher connection.");
            }
            // Targets the cluster's host with the key in the path and fixed client query
            // parameters.
            var address = $"wss://ws-{cluster}.pusher.com/app/{key}" +
                "?protocol=7&client=js&version=8.4.0-rc2&flash=false";
            return new KickRealtimeDescriptor(KickRealtimeProvider.Pusher, address, "");
        }
        throw new ConnectorFailureException(
            "Kick",
            "realtime_discover",
            "unsupported_realtime_provider",
            ChatLinkState.ApiOrProtocolError,
            "Kick did not return a supported realtime connection.");
    }

    /// <summary>
    /// Centrifugo expects a connect command carrying the token first, so one is built here. For
    /// Pusher nothing is sent, and the subscribe waits for connection_established instead.
    /// </summary>
    public string? OnOpen() =>
        _descriptor.Provider == KickRealtimeProvider.Centrifugo
            ? JsonSerializer.Serialize(new { id = NextId(), connect = new { token = _descriptor.Token, name = "js" } })
            : null;

    public IReadOnlyList<KickMachineEffect> OnText(string payload)
    {
        var effects = new List<KickMachineEffect>();
        // A frame may hold several newline-separated JSON messages. Blank or unparsable lines are
        // skipped, and each parsed line yields exactly one effect, possibly an ignored one.
        foreach (var line in payload.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            JsonDocument document;
            try { document = JsonDocument.Parse(trimmed); }
            catch (JsonException) { continue; }
            using (document)
            {
                effects.Add(_descriptor.Provider == KickRealtimeProvider.Centrifugo
                    ? OnCentrifugo(document.RootElement)
                    : OnPusher(document.RootElement));
            }
        }
        return effects;
    }

    /// <summary>
    /// Uses the same id counter as connect and subscribe, so ids keep rising over the connection's
    /// life.
    /// </summary>
    public string RefreshCommand(string token) =>
        JsonSerializer.Serialize(new { id = NextId(), refresh = new { token } });

    private KickMachineEffect OnCentrifugo(JsonElement message)
    {
        // An empty object is a server ping and is answered with an empty object.
        if (message.ValueKind == JsonValueKind.Object && !message.EnumerateObject().Any())
            return new KickMachineEffect("{}", false, false, false, "ping", "");
        // The reply to connect triggers the subscribe to Feed.
        if (message.TryGetProperty("connect", out var connect) && connect.ValueKind == JsonValueKind.Object)
            return new KickMachineEffect(
                JsonSerializer.Serialize(new { id = NextId(), subscribe = new { channel = Feed } }),
                false, false, false, "connected",
                "Kick realtime connected; subscribing to chat.");
        // A subscribe reply counts as success only when no error property comes with it.
        if (message.TryGetProperty("subscribe", out _) && !message.TryGetProperty("error", out _))
        {
            _subscribed = true;
            return new KickMachineEffect(
                null, true, false, false, "subscribed",
                "Kick chat subscribed for #" + Channel + "; waiting for chat.");
        }
        if (message.TryGetProperty("push", out var push) && push.ValueKind == JsonValueKind.Object)
        {
            if (push.TryGetProperty("pub", out var publication) && publication.TryGetProperty("data", out var data))
            {
                // String data is unwrapped; any other JSON kind is passed on as its raw text.
                return new KickMachineEffect(
                    null, _subscribed, false, false, "publication",
                    data.ValueKind == JsonValueKind.String ? data.GetString() ?? "" : data.GetRawText());
            }
            if (push.TryGetProperty("disconnect", out var disconnect))
            {
                var reason = ConnectorJson.String(disconnect, "reason");
                // A server-pushed disconnect is reported as a protocol error and asks for a
                // reconnect, using the server's reason when one is given.
                return new KickMachineEffect(
                    null, false, true, true, "disconnect",
                    string.IsNullOrWhiteSpace(reason)
                        ? "Kick closed the realtime connection." : reason);
            }
        }
        // Any reply with an error property is turned into a protocol error plus reconnect. A code
        // present becomes centrifugo_<code>, and otherwise the code is realtime_error.
        if (message.TryGetProperty("error", out var error))
        {
            var code = ConnectorJson.String(error, "code");
            var summary = ConnectorJson.String(error, "message");
            if (string.IsNullOrWhiteSpace(summary)) summary = "Kick rejected the realtime command.";
            return new KickMachineEffect(
                null, false, true, true,
                string.IsNullOrWhiteSpace(code) ? "realtime_error" : "centrifugo_" + code,
                summary);
        }
        return new KickMachineEffect(null, false, false, false, "ignored", "");
    }

    private KickMachineEffect OnPusher(JsonElement message)
    {
        // Pusher messages are dispatched purely on the event name.
        var eventName = ConnectorJson.String(message, "event");
        if (eventName == "pusher:ping")
            return new KickMachineEffect(
                JsonSerializer.Serialize(new { @event = "pusher:pong", data = new { } }),
                false, false, false, "ping", "");
        if (eventName == "pusher:connection_established")
            return new KickMachineEffect(
                JsonSerializer.Serialize(new
                {
                    @event = "pusher:subscribe",
                    data = new { auth = "", channel = Feed },
                }),
                false, false, false, "connected",
                "Kick realtime connected; subscribing to chat.");
        // Only an acknowledgement for this machine's own Feed marks it subscribed.
        if (eventName == "pusher_internal:subscription_succeeded" &&
            ConnectorJson.String(message, "channel") == Feed)
        {
            _subscribed = true;
            return new KickMachineEffect(
                null, true, false, false, "subscribed",
                "Kick chat subscribed for #" + Channel + "; waiting for chat.");
        }
        if (eventName is "pusher:error" or "pusher_internal:subscription_error")
        {
            // Data may arrive as an object or as a string containing JSON. String data is parsed
            // into its own document, with a blank string treated as an empty object, and that
            // document is disposed when the method returns.
            var data = message.TryGetProperty("data", out var raw) ? raw : default;
            using var nested = data.ValueKind == JsonValueKind.String
                ? JsonDocument.Parse(string.IsNullOrWhiteSpace(data.GetString()) ? "{}" : data.GetString()!)
                : null;
            var payload = nested?.RootElement ?? data;
            var code = ConnectorJson.String(payload, "code");
            var summary = ConnectorJson.String(payload, "message");
            // Transient: reconnect without reporting a protocol error.
            if (code is "4200" or "4201")
                return new KickMachineEffect(
                    null, false, false, true, "pusher_" + code, "");
            if (string.IsNullOrWhiteSpace(summary))
                summary = "Kick rejected the chat subscription.";
            return new KickMachineEffect(
                null, false, true, true,
                string.IsNullOrWhiteSpace(code) ? "pusher_error" : "pusher_" + code,
                summary);
        }
        // Other pusher: protocol events are ignored. Every remaining event, including
        // pusher_internal ones not matched above, is treated as chat and passed on whole.
        if (eventName.StartsWith("pusher:", StringComparison.Ordinal))
            return new KickMachineEffect(null, false, false, false, "ignored", "");
        return new KickMachineEffect(
            null, _subscribed, false, false, "publication", message.GetRawText());
    }

    private int NextId() => ++_commandId;

    /// <summary>
    /// Returns the first object entry in data.connections. When the shape does not match, it
    /// returns default(JsonElement), whose kind is Undefined.
    /// </summary>
    private static JsonElement FirstConnection(JsonElement root)
    {
        if (root.TryGetProperty("data", out var data) &&
            data.ValueKind == JsonValueKind.Object &&
            data.TryGetProperty("connections", out var list) &&
            list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object) return item;
        }
        return default;
    }
}
