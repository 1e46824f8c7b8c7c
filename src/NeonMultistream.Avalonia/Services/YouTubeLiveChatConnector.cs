using NeonMultistream.Avalonia.Models;

namespace NeonMultistream.Avalonia.Services;

public sealed class YouTubeLiveChatConnector(NeonLoginSessionService login) : IAsyncDisposable
{
    private readonly NeonLoginSessionService _login = login;

    public event Action<ConnectorChatMessage>? MessageReceived;
    public event Action<string>? StatusChanged;

    public Task ConnectAsync() => throw NotWired("live_chat");
    public Task SendAsync(string text) => throw NotWired("chat_send");

    public Task DisconnectAsync()
    {
        StatusChanged?.Invoke("Not connected");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private ConnectorFailureException NotWired(string operation)
    {
        _ = (MessageReceived, _login);
        return new("YouTube Live", operation, "not_wired", ChatLinkState.ChatSendNotWired, "YouTube Live chat is not wired yet.");
    }
}
