// NeonStubs: a stand-in for the online services Neon MultiStream Chat calls, for tries and tests on a machine
// without them. The program reaches it through HTTPS_PROXY (this proxy port answers CONNECT host:443 with the
// stand-in's own TLS endpoint) and trusts its CA through SSL_CERT_FILE; stubs/with-stubs sets both. Each request is
// answered by its Host, as the service of that name would. The control port does what a viewer or the account owner
// would do elsewhere: post chat messages, set the NeonLogin account, set the announced beta version, and stand for a
// service's outage.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using NeonStubs;

var folder = Environment.GetEnvironmentVariable("NEON_STUBS_STATE") ?? Path.Combine(Path.GetTempPath(), "neon-stubs");
Directory.CreateDirectory(folder);
int Port(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var port) ? port : fallback;
var proxyPort = Port("NEON_STUBS_PROXY_PORT", 18480);
var controlPort = Port("NEON_STUBS_CONTROL_PORT", 18481);
var tlsPort = Port("NEON_STUBS_TLS_PORT", 18482);
var certificates = new Certificates(Path.Combine(folder, "ca.pem"));
var world = new World(folder);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, tlsPort, listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, name) => certificates.For(name ?? "localhost")));
    kestrel.Listen(IPAddress.Loopback, controlPort);
});
var app = builder.Build();
app.UseWebSockets();

var control = $"127.0.0.1:{controlPort}";
app.MapGet("/health", () => "ok").RequireHost(control);
app.MapPost("/account", (JsonObject fields) =>
{
    world.SetAccount(fields);
    return Results.Json(world.Account, World.Json);
}).RequireHost(control);
app.MapPost("/update", (JsonObject body) =>
{
    world.Update(state => state.Version = body["version"]?.GetValue<string>() ?? state.Version);
    return Results.Json(new { version = world.State.Version });
}).RequireHost(control);
app.MapPost("/chat/{platform}/{channel}", (string platform, string channel, ViewerPost post) =>
    Results.Json(world.Post(platform.ToLowerInvariant(), channel, post.Author, post.Text, post.Color, post.Badges, post.Event))).RequireHost(control);
// An outage of a service as the program sees it: the next request to the path gets an error page, not the service's answer.
var outages = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
app.MapPost("/outage", (Outage outage) => outages[outage.Path] = outage.Status).RequireHost(control);
app.Use(async (context, next) =>
{
    if (outages.TryRemove(context.Request.Path.Value ?? "", out var status))
        await Results.Content("<html><body><h1>Service unavailable</h1></body></html>", "text/html", statusCode: status).ExecuteAsync(context);
    else await next();
});

NeonLoginStub.Map(app, world);
KickStub.Map(app, world);
VeloraStub.Map(app, world, control);
YouTubeStub.Map(app, world);
TwitchStub.Map(app, world);
ImageStub.Map(app);

_ = ConnectProxy.RunAsync(proxyPort, tlsPort, app.Lifetime.ApplicationStopping);
app.Run();

internal sealed record ViewerPost(string Author, string Text, string? Color, JsonArray? Badges, string? Event);
internal sealed record Outage(string Path, int Status);
