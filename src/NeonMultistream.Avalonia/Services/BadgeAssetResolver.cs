/*
 * Resolves an image URL and a display title for each chat badge and hands each result to a
 * caller-supplied callback. Badges that already carry a URL are passed through as they are. The
 * rest are looked up in a catalog for their platform: Twitch has one per channel and Velora has
 * one shared catalog, both fetched over HTTP and extended with built-in entries. Each load is
 * cached as a task keyed by platform and channel, so concurrent callers await the same load. Keys
 * are normalized through Aliases both when entries are added and when they are looked up.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
namespace NeonMultistream.Avalonia.Services;

public sealed record ResolvedBadgeAsset(string Url, string Title);

public static class BadgeAssetResolver
{
    static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Holds the load task, not the finished dictionary, so a caller that arrives mid-load awaits
    /// the same task. A task is removed only when its loader catches an exception; a non-success
    /// status still caches an empty catalog.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task<IReadOnlyDictionary<string, ResolvedBadgeAsset>>> Catalogs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used for any platform other than Twitch or Velora; every lookup in it misses, so pending
    /// badges never reach apply.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, ResolvedBadgeAsset>> EmptyCatalog = new(() =>
        new Dictionary<string, ResolvedBadgeAsset>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Calls apply at most once per badge: once for each badge that already has a URL, and once for
    /// each pending badge that the catalog lookup finds. Badges with no match are left untouched.
    /// </summary>
    public static async Task ResolveAsync(string platform, string channel, IReadOnlyList<ConnectorBadge> badges, Action<ConnectorBadge, ResolvedBadgeAsset> apply)
    {
        if (badges.Count == 0)
            return;
        foreach (ConnectorBadge badge in badges.Where(badge => !string.IsNullOrWhiteSpace(badge.Url)).ToList())
            apply(badge, new ResolvedBadgeAsset(badge.Url!, badge.Label));

        List<ConnectorBadge> pending = badges.Where(badge => string.IsNullOrWhiteSpace(badge.Url)).ToList();
        if (pending.Count == 0)
            return;

        // Twitch catalogs are keyed per channel in lower case, so "Foo" and "foo" share
        // "twitch:foo"; Velora uses the single key "velora".
        IReadOnlyDictionary<string, ResolvedBadgeAsset> catalog = platform.Equals("Twitch", StringComparison.OrdinalIgnoreCase)
            ? await GetCatalogAsync("twitch:" + channel.ToLowerInvariant(), () => LoadTwitchAsync(channel))
            : platform.Equals("Velora", StringComparison.OrdinalIgnoreCase)
                ? await GetCatalogAsync("velora", LoadVeloraAsync)
                : EmptyCatalog.Value;
        foreach (ConnectorBadge badge in pending)
        {
            // The key falls back to the label. A null version becomes empty, which makes Find skip
            // the versioned lookup.
            string key = badge.Key ?? badge.Label;
            string version = badge.Version ?? "";
            ResolvedBadgeAsset? asset = Find(catalog, key, version);
            if (asset != null)
                apply(badge, asset);
        }
    }

    static async Task<IReadOnlyDictionary<string, ResolvedBadgeAsset>> GetCatalogAsync(
        string cacheKey, Func<Task<IReadOnlyDictionary<string, ResolvedBadgeAsset>>> loader) =>
        await Catalogs.GetOrAdd(cacheKey, _ => loader());

    static async Task<IReadOnlyDictionary<string, ResolvedBadgeAsset>> LoadTwitchAsync(string channel)
    {
        Dictionary<string, ResolvedBadgeAsset> result = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Strips whitespace and leading hashes, so " #Foo" becomes "Foo"; an empty result
            // skips the request and returns an empty catalog.
            string name = channel.Trim().TrimStart('#');
            if (name.Length == 0)
                return result;
            using HttpResponseMessage response = await Http.GetAsync("https://jaldelix.tv/api/multistream-twitch-assets.php?channel=" + Uri.EscapeDataString(name));
            if (!response.IsSuccessStatusCode)
                return result;
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!document.RootElement.TryGetProperty("badges", out JsonElement badges) ||
                badges.ValueKind != JsonValueKind.Array)
                return result;
            // Version 1 first: a set's own version-1 badge comes before another version's stand-in for it.
            foreach (JsonElement element in badges.EnumerateArray().OrderBy(element => ConnectorJson.String(element, "id", "version") != "1"))
            {
                // Each field is read from one of several possible property names.
                string? set = ConnectorJson.String(element, "set_id", "setId", "type");
                string? version = ConnectorJson.String(element, "id", "version");
                string? url = ConnectorJson.String(element, "image_url", "imageUrl", "url");
                if (string.IsNullOrWhiteSpace(set) || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url))
                    continue;
                string? title = ConnectorJson.String(element, "title", "name");
                // Stored as "set/version", for example "subscriber/12". Find asks for exactly this
                // form when a badge has a version.
                Add(result, set + "/" + version, new ResolvedBadgeAsset(url,
                    string.IsNullOrEmpty(title) ? set : title));
                // Every set also gets a "set/1" entry titled with the set id. Because Add never
                // overwrites, a real version-1 entry that is added earlier keeps that key.
                Add(result, set + "/1", new ResolvedBadgeAsset(url, set));
            }
        }
        catch
        {
            // A failed load is not kept: the channel's next badge loads the catalog again.
            Catalogs.TryRemove("twitch:" + channel.ToLowerInvariant(), out _);
        }
        // A partial dictionary, built before any failure, is still returned to everyone awaiting
        // this load.
        return result;
    }

    static async Task<IReadOnlyDictionary<string, ResolvedBadgeAsset>> LoadVeloraAsync()
    {
        Dictionary<string, ResolvedBadgeAsset> result = new(StringComparer.OrdinalIgnoreCase);
        // Built-in entries go in before the remote catalog is read. Since Add never overwrites, a
        // remote badge with the same alias cannot replace them.
        AddVeloraOfficial(result, "broadcaster", VeloraBroadcasterBadgeUrl, "Broadcaster");
        AddVeloraOfficial(result, "streamer", VeloraBroadcasterBadgeUrl, "Broadcaster");
        AddVeloraOfficial(result, "streamerbroadcaster", VeloraBroadcasterBadgeUrl, "Broadcaster");
        AddVeloraOfficial(result, "streamer_broadcaster", VeloraBroadcasterBadgeUrl, "Broadcaster");
        AddVeloraOfficial(result, "vip", VeloraVipBadgeUrl, "VIP");
        AddVeloraOfficial(result, "bot", VeloraBotBadgeUrl, "Bot");
        AddVeloraOfficial(result, "staff", VeloraStaffBadgeUrl, "Staff");
        AddVeloraOfficial(result, "admin", VeloraStaffBadgeUrl, "Admin");
        AddVeloraOfficial(result, "administrator", VeloraStaffBadgeUrl, "Admin");
        AddVeloraOfficial(result, "velorastaff", VeloraStaffBadgeUrl, "Staff");
        AddVeloraOfficial(result, "velora_staff", VeloraStaffBadgeUrl, "Staff");
        AddVeloraOfficial(result, "staff-community", VeloraCommunityManagementUrl, "Community Staff");
        AddVeloraOfficial(result, "staff_community", VeloraCommunityManagementUrl, "Community Staff");
        AddVeloraOfficial(result, "community_staff", VeloraCommunityManagementUrl, "Community Staff");
        AddVeloraOfficial(result, "community-management", VeloraCommunityManagementUrl, "Community Staff");
        try
        {
            using HttpResponseMessage response = await Http.GetAsync("https://api.velora.tv/api/badges/catalog");
            if (!response.IsSuccessStatusCode)
                return result;
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!document.RootElement.TryGetProperty("badges", out JsonElement badges) ||
                badges.ValueKind != JsonValueKind.Array)
                return result;
            foreach (JsonElement element in badges.EnumerateArray())
            {
                // A badge is skipped unless both a type and a URL are found.
                string? type = ConnectorJson.String(element, "id", "slug", "name", "title", "label", "key", "type", "role", "badge");
                string? url = ConnectorJson.String(element, "animatedAssetUrl", "staticAssetUrl", "assetUrl", "asset_url", "imageUrl", "image_url", "iconUrl", "icon_url", "url", "src");
                if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(url))
                    continue;
                ResolvedBadgeAsset asset = new(url,
                    ConnectorJson.String(element, "title", "label", "name") is { Length: > 0 } title ? title : type);
                foreach (string alias in Aliases(type))
                    Add(result, alias, asset);
            }
        }
        catch
        {
            // As with Twitch, dropping the cache entry makes the next Velora lookup fetch the
            // catalog again.
            Catalogs.TryRemove("velora", out _);
        }

        return result;
    }

    /// <summary>
    /// Appended as a query value to every built-in URL below.
    /// </summary>
    const string VeloraAssetVersion = "20260922";
    const string VeloraBroadcasterBadgeUrl = "https://velora.tv/velora-badges/StreamerBroadcasterBadge.png?v=" + VeloraAssetVersion;
    const string VeloraVipBadgeUrl = "https://velora.tv/velora-badges/VIPBadge.png?v=" + VeloraAssetVersion;
    const string VeloraBotBadgeUrl = "https://velora.tv/velora-badges/BotBadge.png?v=" + VeloraAssetVersion;
    const string VeloraStaffBadgeUrl = "https://velora.tv/velora-badges/VeloraStaffBadge.png?v=" + VeloraAssetVersion;
    const string VeloraCommunityManagementUrl = "https://velora.tv/velora-badges/VeloraCommunityManagement.png?v=" + VeloraAssetVersion;

    static void AddVeloraOfficial(IDictionary<string, ResolvedBadgeAsset> catalog, string key, string url, string title) =>
        Add(catalog, key, new ResolvedBadgeAsset(url, title));

    /// <summary>
    /// Tries each alias of the key in turn, first as "alias/version" and then bare, and returns the
    /// first hit. A bare match on an earlier alias therefore wins over a versioned match on a later
    /// one.
    /// </summary>
    static ResolvedBadgeAsset? Find(IReadOnlyDictionary<string, ResolvedBadgeAsset> catalog, string key, string version)
    {
        foreach (string alias in Aliases(key))
        {
            if (!string.IsNullOrWhiteSpace(version) && catalog.TryGetValue(alias + "/" + version, out ResolvedBadgeAsset? exact))
                return exact;
            if (catalog.TryGetValue(alias, out ResolvedBadgeAsset? found))
                return found;
        }
        return null;
    }

    /// <summary>
    /// Yields the trimmed lower-case value plus three single-substitution variants. For example,
    /// "Community Staff" gives "community staff" three times and then "community_staff". Duplicates
    /// are harmless here, and a blank value yields nothing, so Find returns null.
    /// </summary>
    static IEnumerable<string> Aliases(string value)
    {
        string clean = value.Trim().ToLowerInvariant();
        if (clean.Length == 0)
            yield break;
        yield return clean;
        yield return clean.Replace('-', '_');
        yield return clean.Replace('_', '-');
        yield return clean.Replace(' ', '_');
    }

    /// <summary>
    /// Uses TryAdd, so the first asset stored under an alias keeps it.
    /// </summary>
    static void Add(IDictionary<string, ResolvedBadgeAsset> catalog, string key, ResolvedBadgeAsset asset)
    {
        foreach (string alias in Aliases(key))
            catalog.TryAdd(alias, asset);
    }

    static HttpClient CreateClient()
    {
        // A single shared client serves every catalog request, always asking for JSON and sending
        // a fixed user agent.
        HttpClient client = new() { DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } } };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NeonMultistream-Avalonia-Beta/0.1");
        return client;
    }
}
