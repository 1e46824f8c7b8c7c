using System.Net.Http;
using System.Text.Json;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Services;

public sealed class TwitchMissingScopeException(string reconnectUrl) : InvalidOperationException("Twitch needs additional permission to send chat messages.")
{
    public string ReconnectUrl { get; } = reconnectUrl;
}
