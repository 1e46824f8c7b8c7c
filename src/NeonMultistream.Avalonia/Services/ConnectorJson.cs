/*
 * Reads loosely shaped JSON replies by trying several candidate property names in turn and taking
 * the first one whose value has the wanted kind. String looks inside nested objects through a
 * fixed list of text-like keys. Badges builds on String and BadgeColor to turn plain strings or
 * badge objects into ConnectorBadge values. Missing or mistyped properties give empty results
 * rather than exceptions.
 */
using System.Text.Json;

namespace NeonMultistream.Avalonia.Services;

internal static class ConnectorJson
{
    /// <summary>
    /// Numbers and booleans come back as their raw JSON text, so 12 gives "12" and true gives
    /// "true". An object value is searched recursively, and if that finds nothing the next name is
    /// tried. Arrays and nulls are skipped.
    /// </summary>
    public static string String(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.String)
                    return value.GetString() ?? string.Empty;
                if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    return value.GetRawText();
                if (value.ValueKind == JsonValueKind.Object)
                {
                    var nested = String(
                        value,
                        "text", "content", "message", "username", "slug", "displayName", "name");
                    if (!string.IsNullOrWhiteSpace(nested))
                        return nested;
                }
            }
        }

        return string.Empty;
    }

    /// A service's reply; a failed request's error page that is not JSON (HTML or plain text) reads as an empty object.
    public static JsonDocument Reply(HttpResponseMessage response, string body)
    {
        // A blank body parses as "{}", so callers always get a document to inspect.
        try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { return JsonDocument.Parse("{}"); }
    }

    public static JsonElement Object(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.Object)
            {
                return value;
            }
        }

        // The default JsonElement has ValueKind Undefined, which String, Object and Badges treat
        // as having no properties because they check ValueKind first.
        return default;
    }

    public static List<ConnectorBadge> Badges(JsonElement element, params string[] names)
    {
        var result = new List<ConnectorBadge>();
        // Every listed array is read, not just the first, so two matching arrays are concatenated.
        foreach (var name in names)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(name, out var array) ||
                array.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var badge in array.EnumerateArray())
            {
                // Plain string entries become upper-cased text-only badges, e.g. "vip" becomes
                // "VIP", with no colour lookup.
                if (badge.ValueKind == JsonValueKind.String)
                {
                    var text = badge.GetString();
                    if (!string.IsNullOrWhiteSpace(text))
                        result.Add(new ConnectorBadge(text.ToUpperInvariant()));
                    continue;
                }

                var slug = String(badge, "type", "slug", "role", "name", "title", "label", "badge", "id");
                // Entries with no identifying key are dropped; the slug picks the colour, while
                // the title prefers a label.
                if (string.IsNullOrWhiteSpace(slug))
                    continue;

                var label = String(badge, "label", "name", "title", "type", "slug");
                var title = label.Length > 0 ? label : slug;
                var url = String(
                    badge,
                    "animatedAssetUrl", "staticAssetUrl", "assetUrl", "asset_url",
                    "url", "imageUrl", "image_url", "iconUrl", "icon_url", "src");
                var version = String(badge, "version", "id");
                result.Add(new ConnectorBadge(title, BadgeColor(slug), string.IsNullOrWhiteSpace(url) ? null : url, slug, version));
            }
        }

        return result;
    }

    /// <summary>
    /// Matching ignores case, so "Mod" and "MOD" both map to the moderator colour; unknown labels
    /// get the last, default colour.
    /// </summary>
    public static string BadgeColor(string label) => label.ToLowerInvariant() switch
    {
        "moderator" or "mod" => "#31F58A",
        "vip" => "#E58CFF",
        "sub" or "subscriber" or "founder" => "#9146FF",
        "bits" or "cheer" => "#F5A623",
        "bot" => "#7EA7FF",
        "owner" or "broadcaster" => "#FF4D5A",
        _ => "#283044"
    };
}
