/*
 * An exception that carries a connector failure already classified by the thrower, so
 * ConnectorDiagnostics.FromException can build a DiagnosticEvent without keyword matching. The
 * summary also serves as the exception Message.
 */
using NeonMultistream.Avalonia.Models;

namespace NeonMultistream.Avalonia.Services;

public sealed class ConnectorFailureException : InvalidOperationException
{
    public ConnectorFailureException(
        string platform,
        string operation,
        string code,
        ChatLinkState state,
        string summary,
        int? httpStatus = null,
        string retryState = "")
        : base(summary)
    {
        Platform = platform;
        Operation = operation;
        Code = code;
        State = state;
        HttpStatus = httpStatus;
        RetryState = retryState;
    }

    public string Platform { get; }
    public string Operation { get; }
    public string Code { get; }
    public ChatLinkState State { get; }
    public int? HttpStatus { get; }
    public string RetryState { get; }

    /// <summary>
    /// The timestamp is taken when ToEvent is called, not when the exception was created, and
    /// Message here is the unsanitized summary.
    /// </summary>
    public DiagnosticEvent ToEvent() => new(
        DateTimeOffset.Now,
        Platform,
        Operation,
        Code,
        HttpStatus,
        RetryState,
        State,
        Message);
}
