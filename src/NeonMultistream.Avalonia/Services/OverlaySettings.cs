using System.Text.Json;

namespace NeonMultistream.Avalonia.Services;

/// <summary>
/// Serialized by property name both to disk and to the overlay page, so a rename changes both.
/// </summary>
public sealed class OverlaySettings
{
    public string Theme { get; set; } = "glass";
    public int FadeSeconds { get; set; } = 20;
    public int FontSize { get; set; } = 18;
    public int MaxMessages { get; set; } = 8;
    public string Direction { get; set; } = "bottom-up";
    public int ColumnWidth { get; set; } = 380;
    public string Position { get; set; } = "left";
    public bool ShowBadges { get; set; } = true;
    public bool ShowPlatformIcons { get; set; } = true;
    public bool ShowTimestamps { get; set; }
    public bool AlwaysOnTop { get; set; } = true;
    public Dictionary<string, bool> Platforms { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Twitch"] = true,
        ["YouTube Live"] = true,
        ["Kick"] = true,
        ["Velora"] = true
    };

    public OverlaySettings Clone()
    {
        // MemberwiseClone shares reference fields. Strings cannot change, so only Platforms needs
        // its own copy.
        var copy = (OverlaySettings)MemberwiseClone();
        copy.Platforms = new Dictionary<string, bool>(Platforms, StringComparer.OrdinalIgnoreCase);
        return copy;
    }
}

public static class OverlaySettingsStore
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SybeNix",
        "NeonMultistream",
        "overlay-settings.json");

    /// <summary>
    /// A missing, unreadable or invalid file, or JSON "null", gives the defaults.
    /// </summary>
    public static OverlaySettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(SettingsPath)) ?? new OverlaySettings();
        }
        catch (Exception)
        { }
        return new OverlaySettings();
    }

    /// <summary>
    /// Failures are ignored; the settings stay in memory and are simply not persisted.
    /// </summary>
    public static void Save(OverlaySettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch (Exception)
        { }
    }
}
