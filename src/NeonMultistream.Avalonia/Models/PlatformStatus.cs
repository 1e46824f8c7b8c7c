/*
 * Keeps one chat platform's connection health for the UI: a fixed name, colours and icon, plus a
 * health state, detail text and last error that change only through Apply and RememberError. Each
 * change raises PropertyChanged for the stored property and for every computed property that reads
 * it, so bindings to the indicator colour, glyph, spin flag and tooltip refresh together. The two
 * setters are independent, so a new health state does not clear an earlier error.
 */
using System.ComponentModel;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace NeonMultistream.Avalonia.Models;

public sealed class PlatformStatus : INotifyPropertyChanged
{
    public PlatformStatus(string name, string glyph, string accent, string badge, string detail, string iconUri)
    {
        Name = name;
        Glyph = glyph;
        Accent = accent;
        Badge = badge;
        Detail = detail;
        using var stream = AssetLoader.Open(new Uri(iconUri));
        Icon = new Bitmap(stream);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }
    public string Glyph { get; }
    public string Accent { get; }
    public string Badge { get; }
    public Bitmap Icon { get; }
    public ChatLinkState Health { get; private set; }
    public string Detail { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Connecting and Reconnecting count as connected, so the flag means a link is up or being
    /// brought up, not that chat is flowing.
    /// </summary>
    public bool IsConnected => Health is ChatLinkState.Connecting or ChatLinkState.ConnectedAwaiting or ChatLinkState.ConnectedReceiving or ChatLinkState.Reconnecting;
    public bool IndicatorSpinning => Health is ChatLinkState.Connecting or ChatLinkState.Reconnecting;

    public string StatusTooltip => string.IsNullOrWhiteSpace(LastError)
        ? $"{Name}: {Detail}"
        : $"{Name}: {Detail}\nLast error: {LastError}";

    /// <summary>
    /// ChannelUnavailable and every failure state fall to the red default colour.
    /// </summary>
    public string IndicatorColor => Health switch
    {
        ChatLinkState.ConnectedReceiving => "#31F58A",
        ChatLinkState.ConnectedAwaiting => "#00F3FF",
        ChatLinkState.Connecting or ChatLinkState.Reconnecting => "#F5C451",
        ChatLinkState.NotConnected => "#656A7A",
        _ => "#FF4D5A"
    };

    public string IndicatorGlyph => Health switch
    {
        ChatLinkState.ConnectedReceiving => "✓",
        ChatLinkState.ConnectedAwaiting => "•",
        ChatLinkState.Connecting or ChatLinkState.Reconnecting => "↻",
        ChatLinkState.NotConnected => "",
        _ => "!"
    };

    public void Apply(ChatLinkState state, string label)
    {
        Health = state;
        Detail = label;
        // LastError is left as it was; clearing it takes RememberError(null), after which the
        // tooltip drops its second line because the text is whitespace-tested.
        Notify(nameof(Health), nameof(Detail), nameof(IsConnected), nameof(IndicatorSpinning), nameof(StatusTooltip), nameof(IndicatorColor), nameof(IndicatorGlyph));
    }

    public void RememberError(string? text)
    {
        LastError = text;
        Notify(nameof(LastError), nameof(StatusTooltip));
    }

    private void Notify(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
