/*
 * Fetches a JSON update manifest and decides whether a newer beta build is available. It returns
 * the version and download URL when the manifest's version is higher than the running assembly's,
 * and returns null otherwise. It throws when the request fails, when the channel or version fields
 * are wrong, or when the download URL fails its checks.
 */
using System.Net.Http.Headers;
using System.Text.Json;
namespace NeonMultistream.Avalonia.Services;
public sealed record BetaUpdateRelease(Version Version, Uri DownloadUrl);
public sealed class BetaUpdateService
{
    public const string ManifestUrl = "https://jaldelix.tv/NeonMulti/beta-version.json";
    readonly HttpClient _http; static readonly HttpClient DefaultClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// An injected client is used as given. Without one, a shared client with a 15-second timeout
    /// is used.
    /// </summary>
    public BetaUpdateService(HttpClient? client = null) => _http = client ?? DefaultClient;
    public static Version CurrentVersion => typeof(BetaUpdateService).Assembly.GetName().Version!;
    public static string CurrentVersionLabel => CurrentVersion.ToString(3);

    public async Task<BetaUpdateRelease?> CheckAsync(CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, $"{ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        JsonElement manifest = document.RootElement;
        if (ConnectorJson.String(manifest, "channel") != "avalonia-beta" ||
            !Version.TryParse(ConnectorJson.String(manifest, "version"), out Version? version))
            throw new InvalidOperationException("The beta update manifest is invalid.");
        // The version is compared before the URL is checked, so an up-to-date build returns null
        // even if the download URL would fail the checks.
        if (version <= CurrentVersion)
            return null;
        // Accepts only an absolute HTTPS URL with the exact expected host and path, no user info
        // and the default port.
        if (!Uri.TryCreate(ConnectorJson.String(manifest, "download_url"), UriKind.Absolute, out Uri? url) ||
            url.Scheme != Uri.UriSchemeHttps || !url.Host.Equals("jaldelix.tv", StringComparison.OrdinalIgnoreCase) ||
            url.AbsolutePath != "/downloads/Neon-Multistream-Avalonia-Beta-Windows-x64.exe" ||
            !string.IsNullOrEmpty(url.UserInfo) || !url.IsDefaultPort)
            throw new InvalidOperationException("The beta update download URL is invalid.");
        return new BetaUpdateRelease(version, url);
    }
}
