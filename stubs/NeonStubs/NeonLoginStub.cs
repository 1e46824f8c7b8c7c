// Stand-in for NeonLogin (jaldelix.tv/NeonLogin, auth.jaldelix.tv, and the reconnect page that grants the chat broker
// the right to send to Twitch or Kick), the beta update manifest and download, and the jaldelix.tv Twitch badge
// catalog. Tokens are issued and checked by World; none is a fixed string.
using System.Text.Json.Nodes;

namespace NeonStubs;

public static class NeonLoginStub
{
    public const string DownloadPath = "/downloads/Neon-Multistream-Avalonia-Beta-Windows-x64.exe";
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);

    public static void Map(WebApplication app, World world)
    {
        app.MapGet("/NeonLogin", (string? redirect) =>
        {
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target) || !target.IsLoopback)
                return Results.BadRequest("NeonLogin only returns to this computer.");
            var answer = world.Account.ApproveSignIn
                ? "sso_token=" + world.Issue("sso", TimeSpan.FromMinutes(5))
                : "error=access_denied";
            return Results.Redirect(redirect + (redirect!.Contains('?') ? "&" : "?") + answer);
        }).RequireHost("jaldelix.tv");

        app.MapPost("/NeonLogin/api/sso.php", async (HttpRequest request) =>
        {
            var token = (await request.ReadFormAsync())["token"].ToString();
            if (world.Check(token, "sso") is null)
                return Results.Json(new { error = "invalid_token", message = "The sign-in token is invalid or used." }, statusCode: 401);
            world.Revoke(token);
            var session = world.Issue("session", SessionLifetime);
            return Results.Json(new
            {
                session_token = session,
                access_token = IssueAccess(world, session),
                refresh_token = world.Issue("refresh", SessionLifetime, session),
                expires_in = world.Account.AccessTokenLifetimeSeconds,
                user = world.Account.User
            });
        }).RequireHost("jaldelix.tv");

        app.MapPost("/NeonLogin/api/refresh.php", async (HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<JsonObject>();
            var refresh = world.Check(body?["refresh_token"]?.GetValue<string>(), "refresh");
            if (refresh is null || world.Check(refresh.Session, "session") is null)
                return Results.Json(new { error = "invalid_grant", message = "The refresh token is not valid." }, statusCode: 401);
            return Results.Json(new { access_token = IssueAccess(world, refresh.Session), expires_in = world.Account.AccessTokenLifetimeSeconds, user = world.Account.User });
        }).RequireHost("jaldelix.tv");

        app.MapGet("/NeonLogin/api/validate.php", (HttpRequest request) => world.Bearer(request, "session") is null
            ? Results.Json(new { error = "invalid_session" }, statusCode: 401)
            : Results.Json(new { valid = true, user = world.Account.User })).RequireHost("jaldelix.tv");

        // The page a broker's reconnect_url opens: it grants the broker the right to send to that platform.
        app.MapGet("/NeonLogin/reconnect/{platform}", (string platform, string? token) =>
        {
            if (platform is not ("twitch" or "kick") || world.Check(token, "reconnect") is null)
                return Results.Content("<!doctype html><title>NeonLogin</title><p>This reconnect link is invalid or used.</p>", "text/html", statusCode: 400);
            world.Revoke(token!);
            world.Update(state => { if (platform == "kick") state.Account.KickCanSend = true; else state.Account.TwitchCanSend = true; });
            return Results.Content($"<!doctype html><title>NeonLogin</title><p>{(platform == "kick" ? "Kick" : "Twitch")} reconnected: chat messages can be sent.</p>", "text/html");
        }).RequireHost("jaldelix.tv");

        app.MapGet("/", () => Results.Content(
            "<!doctype html><title>NeonLogin</title><h1>NeonLogin</h1><p>Signed in as " + world.Account.Username + ".</p>", "text/html"))
            .RequireHost("auth.jaldelix.tv");

        app.MapGet("/NeonMulti/beta-version.json", () => Results.Json(new
        {
            channel = "avalonia-beta",
            version = world.State.Version,
            download_url = "https://jaldelix.tv" + DownloadPath
        })).RequireHost("jaldelix.tv");

        app.MapGet(DownloadPath, () => Results.File(
            System.Text.Encoding.UTF8.GetBytes("Neon MultiStream beta " + world.State.Version), "application/octet-stream"))
            .RequireHost("jaldelix.tv");

        app.MapGet("/api/multistream-twitch-assets.php", (string? channel) => Results.Json(new
        {
            channel,
            badges = new (string Set, string Id, string Title)[]
            {
                ("broadcaster", "1", "Broadcaster"), ("moderator", "1", "Moderator"), ("vip", "1", "VIP"),
                ("subscriber", "0", "Subscriber"), ("subscriber", "3", "3-Month Subscriber"), ("subscriber", "6", "6-Month Subscriber"),
                ("bits", "100", "cheer 100"), ("bits", "1", "cheer 1"), ("premium", "1", "Prime Gaming")
            }.Select(badge => new { set_id = badge.Set, id = badge.Id, title = badge.Title, image_url = $"https://static-cdn.jtvnw.net/badges/v1/{badge.Set}-{badge.Id}/3" })
        })).RequireHost("jaldelix.tv");
    }

    /// A one-time link to the reconnect page for the session's account.
    public static string ReconnectUrl(World world, IssuedToken session, string platform) =>
        $"https://jaldelix.tv/NeonLogin/reconnect/{platform}?token=" + world.Issue("reconnect", TimeSpan.FromMinutes(10), session.Session);

    private static string IssueAccess(World world, string session) =>
        world.Issue("access", TimeSpan.FromSeconds(world.Account.AccessTokenLifetimeSeconds), session);
}
