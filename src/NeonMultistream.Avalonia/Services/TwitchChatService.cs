using System.Net.Http;
using System.Text.Json;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Services;

public sealed class TwitchMissingScopeException(string reconnectUrl) : InvalidOperationException("Twitch needs additional permission to send chat messages.")
{
    public string ReconnectUrl { get; } = reconnectUrl;
}

public sealed class TwitchPublicChatConnector : IAsyncDisposable
{
    public event Action<ConnectorChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;
    public bool CanModerate => false;

    public Task ConnectAsync(string channel, NeonLoginSession session) => throw NotWired("chat_connect");
    public Task SendAsync(string text, NeonLoginSession session) => throw NotWired("chat_send");

    public Task DisconnectAsync()
    {
        StatusChanged?.Invoke("Not connected");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private ConnectorFailureException NotWired(string operation)
    {
        _ = MessageReceived;
        return new("Twitch", operation, "not_wired", Models.ChatLinkState.ChatSendNotWired, "Twitch chat is not wired yet.");
    }
}
