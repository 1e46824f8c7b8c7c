/*
 * Holds one diagnostic record of a platform operation and turns it into display text: a local
 * clock time, an optional HTTP code, a retry text and a readable state name.
 */
namespace NeonMultistream.Avalonia.Models;

public sealed record DiagnosticEvent(
    DateTimeOffset Timestamp,
    string Platform,
    string Operation,
    string Code,
    int? HttpStatus,
    string RetryState,
    ChatLinkState State,
    string Summary)
{
    public string StateLabel => LabelFor(State);
    public string TimeLabel => Timestamp.ToLocalTime().ToString("HH:mm:ss");
    /// <summary>
    /// Empty when HttpStatus is null; a status of 429 gives "HTTP 429".
    /// </summary>
    public string HttpLabel => HttpStatus is { } status ? $"HTTP {status}" : "";
    /// <summary>
    /// A null or empty RetryState falls back to the state's label, which is never empty because
    /// every arm of LabelFor yields text.
    /// </summary>
    public string RetryLabel => string.IsNullOrEmpty(RetryState) ? StateLabel : RetryState;

    /// <summary>
    /// ApiOrProtocolError has no arm of its own and shares the default text with any value outside
    /// the named states.
    /// </summary>
    public static string LabelFor(ChatLinkState state) => state switch
    {
        ChatLinkState.NotConnected => "Not connected",
        ChatLinkState.Connecting => "Connecting",
        ChatLinkState.ConnectedAwaiting => "Connected, awaiting chat",
        ChatLinkState.ConnectedReceiving => "Connected, receiving",
        ChatLinkState.Reconnecting => "Reconnecting",
        ChatLinkState.ChannelUnavailable => "Channel unavailable",
        ChatLinkState.AuthRequired => "Sign-in required",
        ChatLinkState.AuthenticationExpired => "Authentication expired",
        ChatLinkState.MissingPermissions => "Missing permissions",
        ChatLinkState.RateLimited => "Rate limited",
        ChatLinkState.ChatSendNotWired => "Chat send not wired",
        _ => "API or protocol error"
    };
}
