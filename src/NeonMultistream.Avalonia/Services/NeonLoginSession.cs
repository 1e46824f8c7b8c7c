/*
 * Holds the session, access and refresh tokens and user name from a sign-in, plus optional
 * per-service account names.
 */
namespace NeonMultistream.Avalonia.Services;

public sealed record NeonLoginSession(
    string SessionToken,
    string AccessToken,
    string RefreshToken,
    string UserName,
    string? TwitchLogin = null,
    string? KickSlug = null,
    string? KickUsername = null,
    string? VeloraUsername = null);
