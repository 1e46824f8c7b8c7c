// Stand-in for Kick: the chatroom lookup on kick.com, realtime discovery on web.kick.com, the Pusher websocket
// (ws-us2.pusher.com) and the chat broker's multistream-kick.php, which refuses a send with a NeonLogin reconnect link
// while the account may not send (kick_can_send). Messages posted into a channel reach its subscribers.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NeonStubs;

public static class KickStub
{
    private const string PusherKey = "neonstubpusher01";
    private const string Cluster = "us2";

    public static void Map(WebApplication app, World world)
    {
        // The chatroom lookup answers with only id and slow_mode, where Kick's own response
        // carries many more fields.
        app.MapGet("/api/v2/channels/{slug}/chatroom", (string slug) => world.ChannelExists("kick", slug)
            ? Results.Json(new { id = world.ChannelId("kick", slug), slow_mode = false })
            : Results.Json(new { message = "Not Found" }, statusCode: 404)).RequireHost("kick.com");

        app.MapPost("/api/v1/realtime/connection", () => Results.Json(new
        {
            data = new { connections = new[] { new { provider = "pusher", credentials = new { app_key = PusherKey, cluster = Cluster } } } }
        })).RequireHost("web.kick.com");

        app.Map("/app/{key}", (HttpContext context, string key) => PusherAsync(context, world, key)).RequireHost($"ws-{Cluster}.pusher.com");

        app.MapMethods("/api/multistream-kick.php", ["GET", "POST"], async (HttpRequest request, string? action, string? channel) =>
        {
            if (world.Bearer(request, "session") is not { } session)
                return Results.Json(new { error = "session_expired", state = "AuthenticationExpired", message = "NeonLogin session expired. Sign in again." }, statusCode: 401);
            channel = (channel ?? "").ToLowerInvariant();
            if (!world.ChannelExists("kick", channel))
                return Results.Json(new { error = "channel_not_found", message = $"Kick channel #{channel} was not found." }, statusCode: 404);
            if (action == "status")
                return Results.Json(new { can_send = world.Account.KickCanSend, is_live = true, chat_available = true, broadcaster_user_id = world.ChannelId("kick", channel) });
            var content = (await request.ReadFromJsonAsync<JsonObject>())?["content"]?.GetValue<string>()?.Trim() ?? "";
            if (action != "send" || content.Length == 0)
                return Results.Json(new { error = "bad_request", message = "Nothing to send." }, statusCode: 400);
            if (!world.Account.KickCanSend)
                return Results.Json(new
                {
                    error = "missing_scope", state = "MissingPermissions", message = "Kick chat:write permission is missing.",
                    reconnect_url = NeonLoginStub.ReconnectUrl(world, session, "kick")
                }, statusCode: 403);
            var post = world.Post("kick", channel, world.Account.KickUsername, content);
            return Results.Json(new { success = true, is_sent = true, message_id = post.Id });
        }).RequireHost("chat-broker.example");
    }

    private static async Task PusherAsync(HttpContext context, World world, string key)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        var link = new SocketLink(await context.WebSockets.AcceptWebSocketAsync());
        if (key != PusherKey)
        {
            await link.SendJsonAsync(new { @event = "pusher:error", data = new { code = 4001, message = $"App key {key} not in this cluster." } });
            await link.CloseAsync(WebSocketCloseStatus.PolicyViolation, "4001");
            return;
        }
        var feeds = new ConcurrentDictionary<string, bool>();
        void Deliver(ChatPost post)
        {
            if (post.Platform != "kick" || !feeds.ContainsKey($"chatrooms.{world.ChannelId("kick", post.Channel)}.v2")) return;
            var feed = $"chatrooms.{world.ChannelId("kick", post.Channel)}.v2";
            // Sender ids come from string.GetHashCode, which .NET randomizes per process, so one
            // author's id changes between runs, unlike Kick's fixed user ids.
            var sender = new { id = Math.Abs(post.Author.GetHashCode()), username = post.Author, slug = post.Author.ToLowerInvariant(), badges = post.Badges ?? [] };
            var data = new { id = post.Id, chatroom_id = world.ChannelId("kick", post.Channel), content = post.Text, type = "message", created_at = post.At, sender };
            _ = link.SendJsonAsync(new { @event = "App\\Events\\ChatMessageEvent", channel = feed, data = JsonSerializer.Serialize(data) });
        }
        world.Posted += Deliver;
        try
        {
            await link.SendJsonAsync(new { @event = "pusher:connection_established", data = JsonSerializer.Serialize(new { socket_id = Random.Shared.Next() + "." + Random.Shared.Next(), activity_timeout = 120 }) });
            await foreach (var text in link.ReceiveAsync())
            {
                var message = JsonNode.Parse(text);
                // Only ping and subscribe are handled: a pusher:unsubscribe is ignored, so a feed
                // keeps being delivered until the socket closes, where Pusher would stop it.
                switch (message?["event"]?.GetValue<string>())
                {
                    case "pusher:ping":
                        await link.SendJsonAsync(new { @event = "pusher:pong", data = new { } });
                        break;
                    case "pusher:subscribe":
                        var feed = message["data"]?["channel"]?.GetValue<string>() ?? "";
                        feeds[feed] = true;
                        await link.SendJsonAsync(new { @event = "pusher_internal:subscription_succeeded", channel = feed, data = "{}" });
                        break;
                }
            }
        }
        finally { world.Posted -= Deliver; }
    }
}
