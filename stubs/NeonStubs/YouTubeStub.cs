// Stand-in for the YouTube Data API v3 on www.googleapis.com: the NeonLogin account's active live broadcast, its live
// chat's messages (paged, with a polling interval) and sending into it, each checked against the access tokens NeonLogin
// issued. The account's live chat is the "youtube" chat of its lower-cased username.
using System.Buffers.Text;
using System.Text;
using System.Text.Json.Nodes;

namespace NeonStubs;

public static class YouTubeStub
{
    private const string Host = "www.googleapis.com";

    public static void Map(WebApplication app, World world)
    {
        string Channel() => world.Account.Username.ToLowerInvariant();
        string LiveChatId() => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Channel()));
        IResult? Refusal(HttpRequest request, string? liveChatId) =>
            world.Bearer(request, "access") is null ? Error(401, "authError", "Request had invalid authentication credentials.")
            : liveChatId != LiveChatId() ? Error(404, "liveChatNotFound", "The live chat that you are trying to retrieve cannot be found.")
            : !world.Account.YouTubeLive ? Error(403, "liveChatEnded", "The specified live chat is no longer live.")
            : null;

        // Query parameters such as part and broadcastStatus are ignored here, while the real API
        // requires part and filters by the others.
        app.MapGet("/youtube/v3/liveBroadcasts", (HttpRequest request) => world.Bearer(request, "access") is null
            ? Error(401, "authError", "Request had invalid authentication credentials.")
            : Results.Json(new
            {
                kind = "youtube#liveBroadcastListResponse",
                items = world.Account.YouTubeLive
                    ? new[] { new { id = "live" + world.ChannelId("youtube", Channel()), snippet = new { title = world.Account.Username + " live", liveChatId = LiveChatId() } } }
                    : []
            })).RequireHost(Host);

        app.MapGet("/youtube/v3/liveChat/messages", (HttpRequest request, string? liveChatId, string? pageToken) =>
        {
            if (Refusal(request, liveChatId) is { } refusal) return refusal;
            var history = world.History("youtube", Channel());
            var start = int.TryParse(pageToken, out var position) ? position : 0;
            // The page token is a plain count of messages and the polling interval is fixed at
            // 1000 ms, where the real API returns opaque tokens and varies the interval.
            return Results.Json(new { nextPageToken = history.Count.ToString(), pollingIntervalMillis = 1000, items = history.Skip(start).Select(Message) });
        }).RequireHost(Host);

        app.MapPost("/youtube/v3/liveChat/messages", async (HttpRequest request) =>
        {
            var snippet = (await request.ReadFromJsonAsync<JsonObject>())?["snippet"];
            if (Refusal(request, snippet?["liveChatId"]?.GetValue<string>()) is { } refusal) return refusal;
            var text = snippet?["textMessageDetails"]?["messageText"]?.GetValue<string>() ?? "";
            if (text.Trim().Length == 0) return Error(400, "messageTextRequired", "The message text is required.");
            return Results.Json(Message(world.Post("youtube", Channel(), world.Account.Username, text, badges: new JsonArray("owner"))));
        }).RequireHost(Host);
    }

    /// A liveChatMessage resource; the post's badges ("owner", "moderator", "member", "verified") become the author's flags.
    private static object Message(ChatPost post)
    {
        var flags = post.Badges?.Select(badge => ((badge as JsonObject)?["type"] ?? badge)?.GetValue<string>()).ToHashSet() ?? [];
        // These authorDetails lack channelId, channelUrl and profileImageUrl, which real
        // liveChatMessage resources carry.
        return new
        {
            kind = "youtube#liveChatMessage",
            id = post.Id,
            snippet = new { type = post.Event ?? "textMessageEvent", publishedAt = post.At, hasDisplayContent = true, displayMessage = post.Text, textMessageDetails = new { messageText = post.Text } },
            authorDetails = new
            {
                displayName = post.Author,
                isChatOwner = flags.Contains("owner"),
                isChatModerator = flags.Contains("moderator"),
                isChatSponsor = flags.Contains("member"),
                isVerified = flags.Contains("verified")
            }
        };
    }

    private static IResult Error(int code, string reason, string message) =>
        Results.Json(new { error = new { code, message, errors = new[] { new { message, domain = "youtube.liveChat", reason } } } }, statusCode: code);
}
