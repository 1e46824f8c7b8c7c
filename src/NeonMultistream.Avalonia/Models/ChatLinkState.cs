namespace NeonMultistream.Avalonia.Models;

public enum ChatLinkState
{
    NotConnected,
    Connecting,
    ConnectedAwaiting,
    ConnectedReceiving,
    Reconnecting,
    ChannelUnavailable,
    // AuthRequired through ChatSendNotWired are the failures a platform remembers as its last error.
    AuthRequired,
    AuthenticationExpired,
    MissingPermissions,
    RateLimited,
    ApiOrProtocolError,
    ChatSendNotWired
}
