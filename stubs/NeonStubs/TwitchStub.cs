// Stand-in for Twitch: the chat's IRC WebSocket (irc-ws.chat.twitch.tv) for anonymous readers, the chat broker's
// multistream-twitch.php, which refuses a send with a NeonLogin reconnect link while the account may not send.
// Messages posted into a channel reach the clients joined to it, with Twitch's tags.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace NeonStubs;

public static class TwitchStub
{
    private static readonly Dictionary<string, string> Emotes = new() { ["Kappa"] = "25", ["LUL"] = "425618", ["PogChamp"] = "305954156", ["<3"] = "555555584" };

    public static void Map(WebApplication app, World world)
    {
        app.Map("/", (HttpContext context) => IrcAsync(context, world)).RequireHost("irc-ws.chat.twitch.tv");

        app.MapMethods("/api/multistream-twitch.php", ["GET", "POST"], async (HttpRequest request, string? action, string? channel) =>
        {
            if (world.Bearer(request, "session") is not { } session)
                return Results.Json(new { error = "session_expired", state = "AuthenticationExpired", message = "NeonLogin session expired. Sign in again." }, statusCode: 401);
            channel = (channel ?? "").ToLowerInvariant();
            if (!world.ChannelExists("twitch", channel))
                return Results.Json(new { error = "channel_not_found", state = "ChannelUnavailable", message = $"Twitch channel #{channel} was not found." }, statusCode: 404);
            if (action == "status")
                return Results.Json(new { twitch_login = world.Account.TwitchLogin, can_send = world.Account.TwitchCanSend });
            var content = (await request.ReadFromJsonAsync<JsonObject>())?["content"]?.GetValue<string>()?.Trim() ?? "";
            if (action != "send" || content.Length == 0)
                return Results.Json(new { error = "bad_request", state = "ApiOrProtocolError", message = "Nothing to send." }, statusCode: 400);
            if (!world.Account.TwitchCanSend)
                return Results.Json(new
                {
                    error = "missing_scope", state = "MissingPermissions", message = "Twitch chat:write permission is missing.",
                    reconnect_url = NeonLoginStub.ReconnectUrl(world, session, "twitch")
                }, statusCode: 403);
            var post = world.Post("twitch", channel, world.Account.TwitchLogin, content);
            return Results.Json(new { success = true, message_id = post.Id });
        }).RequireHost("chat-broker.example");
    }

    private static async Task IrcAsync(HttpContext context, World world)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        var link = new SocketLink(await context.WebSockets.AcceptWebSocketAsync());
        var nick = "";
        var tags = false;
        var ponged = true;
        var joined = new ConcurrentDictionary<string, bool>();
        void Deliver(ChatPost post)
        {
            if (post.Platform == "twitch" && joined.ContainsKey(post.Channel)) _ = link.SendAsync(Format(world, post, tags));
        }
        using var stop = new CancellationTokenSource();
        // Twitch pings every client now and then and drops one that does not answer.
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                // Pings go out every 20 seconds and one unanswered ping closes the socket, where
                // Twitch waits about five minutes between pings.
                try { await Task.Delay(TimeSpan.FromSeconds(20), stop.Token); } catch (OperationCanceledException) { return; }
                if (!ponged) { await link.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.PolicyViolation, "no PONG"); return; }
                ponged = false;
                await link.SendAsync("PING :tmi.twitch.tv\r\n");
            }
        });
        world.Posted += Deliver;
        try
        {
            await foreach (var text in link.ReceiveAsync())
                foreach (var line in text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = line.Split(' ', 2);
                    var rest = parts.Length > 1 ? parts[1] : "";
                    // PART and other commands fall through unanswered, so a joined channel stays
                    // joined until the socket closes, where Twitch would part it.
                    switch (parts[0].ToUpperInvariant())
                    {
                        // Every requested capability is acknowledged, even an unknown one, where
                        // Twitch answers capabilities it does not support with NAK.
                        case "CAP":
                            var capabilities = rest[(rest.IndexOf(':') + 1)..];
                            tags = capabilities.Contains("twitch.tv/tags");
                            await link.SendAsync($":tmi.twitch.tv CAP * ACK :{capabilities}\r\n");
                            break;
                        // The welcome holds only the 001 and 376 lines of the longer numeric
                        // sequence Twitch sends.
                        case "NICK":
                            nick = rest.Trim().ToLowerInvariant();
                            await link.SendAsync($":tmi.twitch.tv 001 {nick} :Welcome, GLHF!\r\n:tmi.twitch.tv 376 {nick} :>\r\n");
                            break;
                        case "JOIN":
                            foreach (var name in rest.Split(',').Select(channel => channel.Trim().TrimStart('#').ToLowerInvariant()))
                            {
                                if (!world.ChannelExists("twitch", name))
                                {
                                    await link.SendAsync($"@msg-id=msg_channel_suspended :tmi.twitch.tv NOTICE #{name} :This channel does not exist or has been suspended.\r\n");
                                    continue;
                                }
                                joined[name] = true;
                                await link.SendAsync($":{nick}!{nick}@{nick}.tmi.twitch.tv JOIN #{name}\r\n:{nick}.tmi.twitch.tv 366 {nick} #{name} :End of /NAMES list\r\n");
                            }
                            break;
                        case "PING":
                            await link.SendAsync($":tmi.twitch.tv PONG tmi.twitch.tv {rest}\r\n");
                            break;
                        case "PONG":
                            ponged = true;
                            break;
                    }
                }
        }
        finally
        {
            world.Posted -= Deliver;
            stop.Cancel();
        }
    }

    /// A post as Twitch delivers it: a PRIVMSG, or a USERNOTICE when it is an event (sub, resub, raid, …).
    private static string Format(World world, ChatPost post, bool withTags)
    {
        var login = post.Author.Replace(" ", "").ToLowerInvariant();
        var badges = string.Join(",", post.Badges?.Select(badge => badge?.ToString()) ?? []);
        // These are fewer tags than Twitch sends, and user-id comes from string.GetHashCode, which
        // .NET randomizes per process, so it changes between runs unlike Twitch's fixed ids.
        var fields = new List<(string, string)>
        {
            ("badge-info", string.Join(",", badges.Split(',').Where(badge => badge.StartsWith("subscriber/") || badge.StartsWith("founder/")))),
            ("badges", badges), ("color", post.Color ?? ""), ("display-name", post.Author), ("emotes", EmoteTag(post.Text)), ("id", post.Id),
            ("room-id", world.ChannelId("twitch", post.Channel).ToString()), ("tmi-sent-ts", post.At.ToUnixTimeMilliseconds().ToString()),
            ("user-id", Math.Abs(login.GetHashCode()).ToString())
        };
        string line;
        if (post.Event is { } kind)
        {
            // The system message is fixed text, always Tier 1 for subs, and no msg-param tags are
            // added as Twitch adds them.
            var system = kind is "raid" ? $"Raiders from {post.Author} have joined!" : kind is "sub" or "resub" ? $"{post.Author} subscribed at Tier 1." : $"{post.Author}: {kind}";
            fields.AddRange([("login", login), ("msg-id", kind), ("system-msg", system)]);
            line = $":tmi.twitch.tv USERNOTICE #{post.Channel}" + (post.Text.Length > 0 ? " :" + post.Text : "");
        }
        else line = $":{login}!{login}@{login}.tmi.twitch.tv PRIVMSG #{post.Channel} :{post.Text}";
        return (withTags ? "@" + string.Join(";", fields.Select(field => field.Item1 + "=" + Escape(field.Item2))) + " " : "") + line + "\r\n";
    }

    /// Twitch's emotes tag: "id:first-last,…/id:…" in code points.
    private static string EmoteTag(string text)
    {
        var found = new Dictionary<string, List<string>>();
        var index = 0;
        foreach (var word in text.Split(' '))
        {
            var length = word.EnumerateRunes().Count();
            if (Emotes.TryGetValue(word, out var id)) (found.TryGetValue(id, out var ranges) ? ranges : found[id] = []).Add($"{index}-{index + length - 1}");
            index += length + 1;
        }
        return string.Join("/", found.Select(emote => emote.Key + ":" + string.Join(",", emote.Value)));
    }

    private static string Escape(string value) => new StringBuilder(value).Replace("\\", "\\\\").Replace(";", "\\:").Replace(" ", "\\s").Replace("\r", "\\r").Replace("\n", "\\n").ToString();
}
