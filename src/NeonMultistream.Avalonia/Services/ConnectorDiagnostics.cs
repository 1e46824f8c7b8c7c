/*
 * Turns connector status text and exceptions into DiagnosticEvent records. Text is first stripped
 * of credential-looking tokens and cut to 280 characters, then lowercased and matched against
 * keyword lists to choose a ChatLinkState, from which a short code is derived. FromStatus runs
 * that chain. FromException either takes the fields carried by a ConnectorFailureException or
 * pulls an HTTP status out of the message and passes it to FromStatus. Classify and CodeFor expect
 * text that is already lowercased.
 */
using System.Text.RegularExpressions;
using NeonMultistream.Avalonia.Models;

namespace NeonMultistream.Avalonia.Services;

public static class ConnectorDiagnostics
{
    /// <summary>
    /// Groups 1 and 2 keep the key name and separator, so only the value is replaced; for example
    /// "cookie: abc" becomes "cookie: [redacted]".
    /// </summary>
    private static readonly Regex SecretAssignment = new(
        @"(?i)\b(authorization|bearer|access_token|refresh_token|id_token|cookie|set-cookie|session_token|oauth)\b(\s*[:=]\s*)(\S+)",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches three dot-separated base64url segments starting with "eyJ", and the whole token is
    /// replaced.
    /// </summary>
    private static readonly Regex Jwt = new(
        @"eyJ[A-Za-z0-9_-]{4,}\.[A-Za-z0-9_-]{4,}\.[A-Za-z0-9_-]{4,}",
        RegexOptions.Compiled);
    private static readonly Regex OauthPassword = new(
        @"oauth:[^\s]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Runs before SecretAssignment, so "Authorization: Bearer abc" first becomes
        // "Authorization: Bearer [redacted]" and then "Authorization: [redacted] [redacted]".
        var sanitized = Regex.Replace(text, @"(?i)\bbearer\s+\S+", "Bearer [redacted]");
        sanitized = SecretAssignment.Replace(sanitized, "$1$2[redacted]");
        sanitized = Jwt.Replace(sanitized, "[redacted]");
        sanitized = OauthPassword.Replace(sanitized, "oauth:[redacted]");
        // Truncation comes after redaction, so the patterns always see the full text.
        return sanitized.Length <= 280 ? sanitized : sanitized[..280];
    }

    public static DiagnosticEvent FromStatus(
        string platform,
        string operation,
        string status,
        int? httpStatus = null,
        string retryState = "")
    {
        var cleanStatus = Sanitize(status);
        var lower = cleanStatus.ToLowerInvariant();
        // The state and code come from the lowercased copy, while the event keeps the
        // original-case sanitized text.
        var state = Classify(lower, httpStatus);
        var code = CodeFor(state, lower, httpStatus);

        return new DiagnosticEvent(
            DateTimeOffset.Now,
            platform,
            operation,
            code,
            httpStatus,
            retryState,
            state,
            cleanStatus);
    }

    public static DiagnosticEvent FromException(
        string platform,
        string operation,
        Exception exception)
    {
        // A typed failure keeps its own code, state and status, and only its summary is sanitized
        // again.
        if (exception is ConnectorFailureException typed)
            return typed.ToEvent() with { Summary = Sanitize(typed.Message) };

        var httpStatus = HttpStatusOf(exception);
        return FromStatus(platform, operation, exception.Message, httpStatus);
    }

    /// <summary>
    /// The checks run in order and the first match wins. Any 429 is RateLimited even if the text
    /// mentions auth, and text with both "reconnect" and "auth" is AuthenticationExpired rather
    /// than Reconnecting.
    /// </summary>
    public static ChatLinkState Classify(string lower, int? httpStatus = null)
    {
        if (httpStatus == 429 ||
            lower.Contains("rate limit") ||
            lower.Contains("too many request") ||
            lower.Contains("slow_mode") ||
            lower.Contains("slow mode"))
        {
            return ChatLinkState.RateLimited;
        }

        if (httpStatus == 401 ||
            lower.Contains("authentication expired") ||
            lower.Contains("token expired") ||
            lower.Contains("invalid_grant") ||
            (lower.Contains("reconnect") && lower.Contains("auth")) ||
            lower.Contains("login authentication failed") ||
            lower.Contains("improperly formatted auth"))
        {
            return ChatLinkState.AuthenticationExpired;
        }

        if (httpStatus == 403 ||
            lower.Contains("missing permission") ||
            lower.Contains("missing_scope") ||
            lower.Contains("chat:write") ||
            lower.Contains("forbidden") ||
            lower.Contains("permission required") ||
            lower.Contains("not enabled"))
        {
            return ChatLinkState.MissingPermissions;
        }

        if (lower.Contains("reconnect") ||
            lower.Contains("connection ended") ||
            lower.Contains("connection lost") ||
            lower.Contains("retry")) return ChatLinkState.Reconnecting;
        if (lower.Contains("connecting") || lower.Contains("resolving ") ||
            lower.Contains("authenticating ")) return ChatLinkState.Connecting;
        if (lower.Contains("no active") || lower.Contains("not found") ||
            lower.Contains("offline") || lower.Contains("chat unavailable") ||
            lower.Contains("could not be resolved")) return ChatLinkState.ChannelUnavailable;
        if (lower.Contains("waiting for chat") || lower.Contains("awaiting"))
            return ChatLinkState.ConnectedAwaiting;
        if (lower.Contains("receiving")) return ChatLinkState.ConnectedReceiving;
        // Uses StartsWith, so "not connected to x" does not match here and falls through to the
        // error checks.
        if (lower.StartsWith("connected to") || lower.StartsWith("reading "))
            return ChatLinkState.ConnectedAwaiting;
        // When httpStatus is null, the >= comparison is false, so only the keywords can select
        // this branch.
        if (lower.Contains("failed") || lower.Contains("error") || lower.Contains("http") ||
            lower.Contains("rejected") || lower.Contains("protocol") || httpStatus >= 400)
        {
            return ChatLinkState.ApiOrProtocolError;
        }

        // Unmatched text ends up as ApiOrProtocolError unless it mentions not being connected or
        // signing in. "sign in failed" has already matched "failed" above.
        return lower.Contains("not connected") || lower.Contains("sign in")
            ? ChatLinkState.NotConnected
            : ChatLinkState.ApiOrProtocolError;
    }

    /// <summary>
    /// Any HTTP status takes precedence over everything else, so 403 gives "http_403" rather than
    /// "missing_permissions". After that come the "4001" substring, then "missing_scope", then the
    /// mapping from state.
    /// </summary>
    public static string CodeFor(ChatLinkState state, string lower, int? httpStatus) =>
        httpStatus is { } status ? $"http_{status}" :
        lower.Contains("4001") ? "pusher_4001" :
        lower.Contains("missing_scope") ? "missing_scope" :
        state switch
        {
            ChatLinkState.ConnectedReceiving => "receiving",
            ChatLinkState.ConnectedAwaiting => "awaiting_chat",
            ChatLinkState.AuthenticationExpired => "authentication_expired",
            ChatLinkState.MissingPermissions => "missing_permissions",
            ChatLinkState.RateLimited => "rate_limited",
            ChatLinkState.Reconnecting => "reconnecting",
            ChatLinkState.Connecting => "connecting",
            ChatLinkState.ChannelUnavailable => "chat_unavailable",
            ChatLinkState.NotConnected => "not_connected",
            _ => "protocol_error"
        };

    private static int? HttpStatusOf(Exception exception)
    {
        // Finds the first case-sensitive "HTTP" followed by whitespace and three digits; for
        // example "HTTP 503 Service Unavailable" gives 503, and a message without that pattern
        // gives null.
        var match = Regex.Match(exception.Message, @"HTTP\s+(\d{3})");
        return match.Success && int.TryParse(match.Groups[1].Value, out var status)
            ? status
            : null;
    }
}
