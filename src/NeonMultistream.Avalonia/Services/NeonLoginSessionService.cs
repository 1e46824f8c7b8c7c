/*
 * Signs a user in through a browser, keeps the resulting session in memory and in a per-user JSON
 * file, and refreshes or re-validates it later. Login opens the sign-in page with a loopback
 * callback address, waits for the callback's one-time token and exchanges it for session tokens.
 * Every server reply, whether from the exchange, a refresh or a validation request, passes through
 * ReadSession, which lays new values over the previous session. Validation then fills in linked
 * account names. Current is loaded at construction and rewritten after login, refresh and reload.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace NeonMultistream.Avalonia.Services;

public sealed class NeonLoginSessionService
{
    /// <summary>
    /// One client is reused for the exchange, refresh and validation requests.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly string _sessionPath;
    /// <summary>
    /// Null means signed out; SignOut clears it and the load, login, refresh, reload and restore
    /// paths set it.
    /// </summary>
    public NeonLoginSession? Current { get; private set; }

    public NeonLoginSessionService()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _sessionPath = Path.Combine(folder, "SybeNix", "NeonMultistream", "neonlogin-session.json");
        // A missing or unreadable file yields null here, so startup never fails on a bad session
        // file.
        Current = LoadSession();
    }

    public async Task<NeonLoginSession?> RestoreAsync(CancellationToken cancellationToken = default)
    {
        if (Current is null)
        {
            return null;
        }

        // A refresh is tried only when a refresh token is stored; any exception from it is
        // swallowed so the stored session is still re-validated below.
        if (!string.IsNullOrWhiteSpace(Current.RefreshToken))
        {
            try
            {
                return await RefreshAsync(cancellationToken);
            }
            catch
            {
                // Fall back to the current server-issued session when the refresh endpoint is unavailable.
            }
        }

        // Validation catches its own failures and returns the input session; unlike the refresh
        // path, this assignment does not write the file.
        return Current = await HydrateLinkedChannelsAsync(Current, cancellationToken);
    }

    public async Task<NeonLoginSession> LoginAsync(CancellationToken cancellationToken = default)
    {
        // A port chosen by the OS is used so the callback listener does not collide with fixed
        // ports.
        var port = GetFreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The callback must echo this random value exactly, or it is rejected below.
        var state = Guid.NewGuid().ToString("N");
        var returnUrl = $"http://127.0.0.1:{port}/neonlogin/callback?state={state}";
        // Escaping keeps the return URL's own query string inside the redirect parameter.
        var authorize = "https://jaldelix.tv/NeonLogin/?redirect=" + Uri.EscapeDataString(returnUrl);
        // Shell execution opens the URL in the default browser.
        Process.Start(new ProcessStartInfo { FileName = authorize, UseShellExecute = true });
        // Cancelling stops the listener, which ends the pending wait; disposing the registration
        // unhooks it when the method returns.
        using var registration = cancellationToken.Register(listener.Stop);
        HttpListenerContext context;
        try
        {
            // The wait is capped at five minutes; a timeout is rethrown with a user-facing
            // message, while cancellation propagates unchanged.
            context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5), cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("NeonLogin was not completed within 5 minutes. Click Sign in to try again.");
        }

        var callback = context.Request.QueryString;
        var token = callback["sso_token"];
        // error wins; error_description is read only when error is absent.
        var failure = callback["error"] ?? callback["error_description"];
        if (!string.IsNullOrWhiteSpace(failure))
        {
            // The browser page gets the encoded text, while the exception keeps the raw text.
            await RespondAsync(context, "NeonLogin sign-in was not completed: " + WebUtility.HtmlEncode(failure), HttpStatusCode.BadRequest);
            throw new InvalidOperationException("NeonLogin sign-in was not completed: " + failure);
        }

        // A missing state reads as null and fails this ordinal comparison just like a mismatched
        // one.
        if (!string.Equals(callback["state"], state, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(token))
        {
            await RespondAsync(context, "NeonLogin sign-in was not completed. You can close this window.", HttpStatusCode.BadRequest);
            throw new InvalidOperationException("NeonLogin returned an invalid callback.");
        }

        NeonLoginSession session;
        try
        {
            session = await ExchangeAsync(token, cancellationToken);
        }
        catch (Exception ex)
        {
            // The browser shows a 502 page with the failure message, then the original exception
            // is rethrown with its stack intact.
            await RespondAsync(context, "NeonLogin connected, but the beta could not finish the session exchange: " + WebUtility.HtmlEncode(ex.Message), HttpStatusCode.BadGateway);
            throw;
        }

        await RespondAsync(context, "NeonLogin is connected to the Avalonia beta. You can close this window.", HttpStatusCode.OK);
        // Memory and disk are updated only after the browser has been sent the success page.
        Current = session;
        SaveSession(session);
        return session;
    }

    public async Task<NeonLoginSession> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (Current is null || string.IsNullOrWhiteSpace(Current.RefreshToken))
        {
            throw new InvalidOperationException("Sign in with NeonLogin first.");
        }

        using var response = await _http.PostAsync(
            "https://jaldelix.tv/NeonLogin/api/refresh.php",
            new StringContent(JsonSerializer.Serialize(new { refresh_token = Current.RefreshToken }), Encoding.UTF8, "application/json"),
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(body);
        // Fields missing from the refresh reply keep their previous values. For example, a reply
        // carrying only a new session_token keeps the old refresh token and user names.
        Current = ReadSession(document.RootElement, Current);
        // Validation runs with the possibly new session token before the result is saved.
        Current = await HydrateLinkedChannelsAsync(Current, cancellationToken);
        SaveSession(Current);
        return Current;
    }

    public async Task<NeonLoginSession> ReloadLinkedAccountStateAsync(CancellationToken cancellationToken = default)
    {
        if (Current is null)
        {
            throw new InvalidOperationException("Sign in with NeonLogin first.");
        }

        Current = await HydrateLinkedChannelsAsync(Current, cancellationToken);
        SaveSession(Current);
        return Current;
    }

    public void SignOut()
    {
        // Memory is cleared first, so sign-out takes effect even if deleting the file fails.
        Current = null;
        try
        {
            if (File.Exists(_sessionPath))
            {
                File.Delete(_sessionPath);
            }
        }
        catch
        {
            // Signing out is local; no account data is sent during this operation.
        }
    }

    private NeonLoginSession? LoadSession()
    {
        try
        {
            if (!File.Exists(_sessionPath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<NeonLoginSession>(File.ReadAllText(_sessionPath));
        }
        catch
        {
            return null;
        }
    }

    private void SaveSession(NeonLoginSession session)
    {
        try
        {
            var directory = Path.GetDirectoryName(_sessionPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_sessionPath, JsonSerializer.Serialize(session));
            // On non-Windows systems the file is limited to owner read and write, since it holds
            // the tokens.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(_sessionPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
            // Keep the beta session in memory if session persistence is unavailable.
        }
    }

    /// <summary>
    /// Sends the one-time token form-encoded. There is no earlier session to merge with, so only
    /// the reply's values are used before validation adds linked names.
    /// </summary>
    private async Task<NeonLoginSession> ExchangeAsync(string token, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsync(
            "https://jaldelix.tv/NeonLogin/api/sso.php",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }),
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(body);
        var session = ReadSession(document.RootElement, null);
        return await HydrateLinkedChannelsAsync(session, cancellationToken);
    }

    private async Task<NeonLoginSession> HydrateLinkedChannelsAsync(NeonLoginSession session, CancellationToken cancellationToken)
    {
        // Without a session token there is no bearer credential to validate with, so the session
        // is returned as is.
        if (string.IsNullOrWhiteSpace(session.SessionToken))
        {
            return session;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://jaldelix.tv/NeonLogin/api/validate.php");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.SessionToken);
            using var response = await _http.SendAsync(request, cancellationToken);
            // A rejected or failed validation leaves the session unchanged rather than signing
            // out.
            if (!response.IsSuccessStatusCode)
            {
                return session;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return ReadSession(document.RootElement, session);
        }
        catch
        {
            return session;
        }
    }

    /// <summary>
    /// Each field takes the reply's value when it is a non-empty string and otherwise falls back to
    /// existing. With existing null, the three tokens become empty strings while the name fields
    /// become null. For example, a reply with session_token "abc" and no kick_slug, over an
    /// existing KickSlug "x", yields "abc" and keeps "x".
    /// </summary>
    private static NeonLoginSession ReadSession(JsonElement root, NeonLoginSession? existing)
    {
        // The user object is optional; when it is absent a default element is passed to the name
        // lookups.
        var user = root.TryGetProperty("user", out var value) ? value : default;
        var userName = ConnectorJson.String(user, "username", "login", "display_name");
        return new NeonLoginSession(
            ConnectorJson.String(root, "session_token") is { Length: > 0 } sessionToken ? sessionToken : existing?.SessionToken ?? string.Empty,
            ConnectorJson.String(root, "access_token") is { Length: > 0 } accessToken ? accessToken : existing?.AccessToken ?? string.Empty,
            ConnectorJson.String(root, "refresh_token") is { Length: > 0 } refreshToken ? refreshToken : existing?.RefreshToken ?? string.Empty,
            userName.Length > 0 ? userName : existing?.UserName,
            ConnectorJson.String(user, "twitch_login", "twitch_username") is { Length: > 0 } twitchLogin ? twitchLogin : existing?.TwitchLogin,
            ConnectorJson.String(user, "kick_slug") is { Length: > 0 } kickSlug ? kickSlug : existing?.KickSlug,
            ConnectorJson.String(user, "kick_username") is { Length: > 0 } kickUsername ? kickUsername : existing?.KickUsername,
            ConnectorJson.String(user, "velora_username") is { Length: > 0 } veloraUsername ? veloraUsername : existing?.VeloraUsername);
    }

    private static async Task RespondAsync(HttpListenerContext context, string message, HttpStatusCode status)
    {
        // The message is inserted without encoding; callers encode any text that comes from the
        // callback or from exceptions.
        var html = "<!doctype html><meta charset='utf-8'><title>NeonLogin</title><style>body{background:#07090e;color:#f3f7ff;font:16px sans-serif;display:grid;place-items:center;height:100vh}main{padding:32px;border:1px solid #283044;border-radius:14px;background:#101521}</style><main>" + message + "</main>";
        var bytes = Encoding.UTF8.GetBytes(html);
        context.Response.StatusCode = (int)status;
        context.Response.ContentType = "text/html; charset=utf-8";
        // The length is set before writing, and Close completes the response so the browser stops
        // waiting.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static int GetFreePort()
    {
        // Binding to port 0 lets the OS pick a free port, and disposal releases it for the HTTP
        // listener to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
