// Stand-in for the image CDNs (emotes, badges, avatars): every image is the same small blank placeholder PNG.
namespace NeonStubs;

public static class ImageStub
{
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "files.kick.com", "static-cdn.jtvnw.net", "velora.tv"
    };

    private static readonly byte[] Placeholder = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAABwAAAAcCAYAAAByDd+UAAAAK0lEQVR42u3NIQ0AAAgAMPpHQBOCdtACwS6uH1k9l0IoFAqFQqFQKBR+DBfXnQ7YaUdSsQAAAABJRU5ErkJggg==");

    /// <summary>
    /// A HEAD request gets the 404 here, though real image CDNs answer HEAD.
    /// </summary>
    public static void Map(WebApplication app) => app.MapFallback("{*path}", (HttpRequest request) =>
        HttpMethods.IsGet(request.Method) && Hosts.Contains(request.Host.Host)
            ? Results.File(Placeholder, "image/png")
            : Results.Json(new { error = "not_found", message = $"{request.Host.Host}{request.Path} is not played by the stand-in." }, statusCode: 404));
}
