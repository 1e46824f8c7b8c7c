// Stand-in for Velora: the public API on api.velora.tv (user profiles, each channel's chat history, the badge catalog)
// and the chat broker's multistream-velora.php. A user's profile is made when the user is first seen (a channel looked
// up or a chat message posted), carries the badges of the user's latest message, and is edited on the control port.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace NeonStubs;

public static class VeloraStub
{
    private static readonly ConcurrentDictionary<string, JsonObject> Profiles = new(StringComparer.OrdinalIgnoreCase);

    public static void Map(WebApplication app, World world, string control)
    {
        world.Posted += post =>
        {
            if (post.Platform != "velora") return;
            var profile = Profile(world, post.Author);
            if (post.Badges is not null) lock (profile) profile["badges"] = post.Badges.DeepClone();
        };

        app.MapGet("/api/users/{name}", (string name) => world.ChannelExists("velora", name) || Profiles.ContainsKey(name)
            ? Results.Json(Snapshot(Profile(world, name)))
            : Results.Json(new { error = "not_found", message = "User not found" }, statusCode: 404)).RequireHost("api.velora.tv");

        app.MapGet("/api/chat/channels/{id}/history", (string id, int? limit) =>
        {
            var channel = Profiles.Keys.FirstOrDefault(name => world.ChannelId("velora", name).ToString() == id);
            if (channel is null) return Results.Json(new { error = "not_found", message = "Channel not found" }, statusCode: 404);
            var messages = world.History("velora", channel).TakeLast(limit ?? 50).Select(post => new
            {
                id = post.Id,
                text = post.Text,
                color = post.Color,
                badges = post.Badges ?? [],
                createdAt = post.At,
                user = new { username = post.Author, displayName = Snapshot(Profile(world, post.Author))["displayName"]?.GetValue<string>() }
            });
            return Results.Json(new { messages });
        }).RequireHost("api.velora.tv");

        app.MapGet("/api/badges/catalog", () => Results.Json(new
        {
            badges = new[] { ("moderator", "Moderator"), ("subscriber", "Subscriber"), ("founder", "Founder") }
                .Select(badge => new { id = badge.Item1, title = badge.Item2, imageUrl = $"https://velora.tv/velora-badges/{badge.Item2}Badge.png" })
        })).RequireHost("api.velora.tv");

        app.MapPost("/api/multistream-velora.php", async (HttpRequest request, string? action, string? channel) =>
        {
            if (world.Bearer(request, "session") is null)
                return Results.Json(new { error = "session_expired", state = "AuthenticationExpired", message = "NeonLogin session expired. Sign in again." }, statusCode: 401);
            channel = (channel ?? "").ToLowerInvariant();
            if (!world.ChannelExists("velora", channel))
                return Results.Json(new { error = "channel_not_found", message = $"Velora channel @{channel} was not found." }, statusCode: 404);
            var content = (await request.ReadFromJsonAsync<JsonObject>())?["content"]?.GetValue<string>()?.Trim() ?? "";
            if (action != "send" || content.Length == 0)
                return Results.Json(new { error = "bad_request", message = "Nothing to send." }, statusCode: 400);
            var post = world.Post("velora", channel, world.Account.VeloraUsername, content);
            return Results.Json(new { success = true, is_sent = true, message_id = post.Id });
        }).RequireHost("chat-broker.example");

        // The user edits the profile (bio, pronouns, going live…): fields as Velora names them.
        app.MapPost("/profile/velora/{name}", (string name, JsonObject fields) =>
        {
            var profile = Profile(world, name);
            lock (profile) foreach (var (field, value) in fields) profile[field] = value?.DeepClone();
            return Results.Json(Snapshot(profile));
        }).RequireHost(control);
    }

    private static JsonObject Profile(World world, string name) => Profiles.GetOrAdd(name, _ => new JsonObject
    {
        ["id"] = world.ChannelId("velora", name),
        ["username"] = name,
        ["displayName"] = name,
        ["avatarUrl"] = $"https://velora.tv/avatars/{name.ToLowerInvariant()}.png",
        ["followerCount"] = 0,
        ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
        ["isLive"] = false,
        ["badges"] = new JsonArray()
    });

    private static JsonObject Snapshot(JsonObject profile)
    {
        lock (profile) return profile.DeepClone().AsObject();
    }
}
