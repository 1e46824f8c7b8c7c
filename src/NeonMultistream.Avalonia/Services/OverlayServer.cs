/*
 * Runs a small hand-written HTTP server on a loopback port. It serves a chat overlay page, the
 * current settings as JSON, and a server-sent event stream. Chat messages passed to Publish become
 * flat records, are kept in a short capped history and are pushed to every connected event stream;
 * Clear and UpdateSettings push their own event types over the same streams. Each accepted
 * connection gets its own task: plain requests receive one response and are closed, while
 * event-stream connections are registered, sent an init event and held open. The _gate lock guards
 * the shared history and client list, and broadcasts go to snapshots taken under it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NeonMultistream.Avalonia.ViewModels;

namespace NeonMultistream.Avalonia.Services;

/// <summary>
/// Provides the local OBS overlay endpoint: an HTML page plus a server-sent event stream.
/// The listener is only reachable on 127.0.0.1.
/// </summary>
public sealed class OverlayServer : IDisposable {
    /// <summary>
    /// Bound to loopback with port 0 so the OS assigns a free port; the real port is read back into
    /// _port after Start.
    /// </summary>
    private readonly TcpListener _listener;
    /// <summary>
    /// Guards _history and _clients, which are used both by callers of Publish, Clear and
    /// UpdateSettings and by each connection's handler task.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Oldest first; trimmed from the front to the clamped MaxMessages, and its last 10 entries are
    /// replayed to each new event-stream client.
    /// </summary>
    private readonly List<OverlayMessage> _history = [];
    /// <summary>
    /// Streams of open /events connections; each is added and removed by its own HandleAsync call
    /// and closed by Dispose.
    /// </summary>
    private readonly List<NetworkStream> _clients = [];
    /// <summary>
    /// Cancelled by Dispose to end the accept loop and the waiting reads of /events connections.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private OverlaySettings _settings = OverlaySettingsStore.Load();
    private int _port;

    public string Url => $"http://127.0.0.1:{_port}/overlay";
    /// <summary>
    /// Hands out a clone so callers can't change the live settings without going through
    /// UpdateSettings.
    /// </summary>
    public OverlaySettings Settings => _settings.Clone();

    /// <summary>
    /// Listening starts here, so Url is usable once construction returns; the accept loop runs on
    /// the thread pool and is not awaited.
    /// </summary>
    public OverlayServer() {
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(ListenAsync);
    }

    public void Publish(ChatMessage message) {
        // Only a platform explicitly set to false is dropped; a platform missing from the map is
        // published.
        if (_settings.Platforms.TryGetValue(message.Platform, out var enabled) && !enabled) return;
        // Each inline part becomes a media, link or text segment, and media matched to no inline
        // part is appended after them, so the page renders the body in one pass over Segments.
        var overlayMessage = new OverlayMessage(message.Platform, message.Author, message.ChannelLabel, message.Text, message.AuthorColor,
            message.InlineParts.Select(part => part.Media is null
                ? new OverlaySegment(part.IsLink ? "link" : "text", part.Text, part.Url, null)
                : new OverlaySegment("media", null, part.Media.Url, part.Media.Alt))
                .Concat(message.UnmatchedMedia.Select(media => new OverlaySegment("media", null, media.Url, media.Alt))).ToArray(),
            message.Badges.Select(badge => new OverlayBadge(badge.Label, badge.ImageUrl)).ToArray(), message.TimeLabel);
        List<NetworkStream> clients;
        // Trimming uses MaxMessages clamped to 1..30: a setting of 50 keeps 30 and a setting of 0
        // keeps 1. The client list is copied so writes happen outside the lock.
        lock (_gate) {
            _history.Add(overlayMessage);
            while (_history.Count > Math.Clamp(_settings.MaxMessages, 1, 30)) _history.RemoveAt(0);
            clients = _clients.ToList();
        }
        // Sent to each snapshot client without waiting; a client that has gone away just fails its
        // write silently.
        Broadcast(clients, new { type = "message", data = overlayMessage });
    }

    public void Clear() {
        // An emptied history means later event-stream clients get no earlier messages in their
        // init event; open pages drop their rows on the "clear" event.
        lock (_gate) _history.Clear();
        List<NetworkStream> clients;
        lock (_gate) clients = _clients.ToList();
        Broadcast(clients, new { type = "clear" });
    }

    public void UpdateSettings(OverlaySettings settings) {
        // The clone keeps later changes to the caller's object from reaching the server's copy; it
        // is saved before anything is broadcast.
        _settings = settings.Clone();
        OverlaySettingsStore.Save(_settings);
        // Lowering MaxMessages drops the oldest stored messages immediately, using the same 1..30
        // clamp as Publish.
        lock (_gate) {
            while (_history.Count > Math.Clamp(_settings.MaxMessages, 1, 30)) _history.RemoveAt(0);
        }
        List<NetworkStream> clients;
        lock (_gate) clients = _clients.ToList();
        // Open pages apply the new settings, which also trims their displayed rows to MaxMessages.
        Broadcast(clients, new { type = "settings", data = _settings });
    }

    private async Task ListenAsync() {
        while (!_lifetime.IsCancellationRequested) {
            TcpClient client;
            try {
                // Cancellation or disposal of the listener ends the loop; any other accept error
                // is skipped and the loop waits for the next connection.
                client = await _listener.AcceptTcpClientAsync(_lifetime.Token);
            } catch (OperationCanceledException) {
                break;
            } catch (ObjectDisposedException) {
                break;
            } catch {
                continue;
            }
            // A separate task per connection keeps a long-lived /events stream from blocking later
            // requests.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client) {
        // These using declarations close the stream and socket when the method returns, which is
        // what ends the response on non-event paths.
        using var owner = client;
        await using var stream = client.GetStream();
        // leaveOpen stops the reader from disposing the stream, which has its own using and may
        // still be registered in _clients.
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        var requestLine = await reader.ReadLineAsync();
        if (string.IsNullOrWhiteSpace(requestLine)) return;
        // Discards header lines until the blank line that ends them or until the stream ends; no
        // request body is read.
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync()) && !reader.EndOfStream) { }
        var parts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        // For "GET /overlay/?x=1 HTTP/1.1" the query is cut and the trailing slash trimmed, giving
        // "/overlay". A request line with a single token yields an empty path and a 404.
        var path = parts.Length > 1 ? parts[1].Split('?')[0].TrimEnd('/') : "";
        try {
            if (path.Equals("/events", StringComparison.OrdinalIgnoreCase)) {
                // No Content-Length and keep-alive, so the response stays open for a stream of
                // events.
                await WriteHeadersAsync(stream, "text/event-stream; charset=utf-8", keepAlive: true);
                // From this point Broadcast can write to this stream.
                lock (_gate) _clients.Add(stream);
                List<OverlayMessage> history;
                // Only the last 10 stored messages are replayed, even though up to 30 can be kept.
                lock (_gate) history = _history.TakeLast(10).ToList();
                await WriteEventAsync(stream, new { type = "init", data = new { history, settings = _settings } });
                try {
                    // Held until the browser source disconnects or the server stops.
                    while (await reader.ReadLineAsync(_lifetime.Token) is not null) { }
                } catch (OperationCanceledException) {
                } finally {
                    // Runs however the wait ends, so broadcasts stop targeting this stream once it
                    // is closed.
                    lock (_gate) _clients.Remove(stream);
                }
            } else if (path.Equals("/overlay", StringComparison.OrdinalIgnoreCase) || path.Equals("/", StringComparison.OrdinalIgnoreCase)) {
                // Replaces the placeholder in the page script with this server's origin so the
                // page's EventSource connects back to the same port.
                var html = OverlayHtml.Replace("__OVERLAY_ORIGIN__", $"http://127.0.0.1:{_port}", StringComparison.Ordinal);
                var bytes = Encoding.UTF8.GetBytes(html);
                await WriteHeadersAsync(stream, "text/html; charset=utf-8", bytes.Length);
                await stream.WriteAsync(bytes);
            } else if (path.Equals("/settings", StringComparison.OrdinalIgnoreCase)) {
                // Serialized on each request from the current settings.
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_settings));
                await WriteHeadersAsync(stream, "application/json; charset=utf-8", bytes.Length);
                await stream.WriteAsync(bytes);
            } else {
                // 9 is the byte length of "Not Found".
                await WriteHeadersAsync(stream, "text/plain; charset=utf-8", 9, "404 Not Found");
                await stream.WriteAsync(Encoding.UTF8.GetBytes("Not Found"));
            }
        } catch {
        }
    }

    /// <summary>
    /// Starts one write per client without awaiting them, so callers don't block on slow browser
    /// sources.
    /// </summary>
    private static void Broadcast(IEnumerable<NetworkStream> clients, object payload) {
        foreach (var client in clients) _ = WriteEventAsync(client, payload);
    }

    /// <summary>
    /// Writes a raw HTTP/1.1 status line and headers. Every response allows any origin and disables
    /// caching. Content-Length is written only when supplied, which the event stream omits, and the
    /// final blank line ends the header block.
    /// </summary>
    private static async Task WriteHeadersAsync(NetworkStream stream, string contentType, int? contentLength = null,
        string status = "200 OK", bool keepAlive = false) {
        var builder = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-cache\r\nConnection: {(keepAlive ? "keep-alive" : "close")}\r\n";
        if (contentLength is not null) builder += $"Content-Length: {contentLength}\r\n";
        builder += "\r\n";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(builder));
    }

    /// <summary>
    /// Frames one server-sent event as "data: " plus JSON and a blank line, e.g. data:
    /// {"type":"clear"} followed by two newlines. Default serialization emits no newlines, so the
    /// JSON stays on one data line. Flushing pushes the event to the browser at once.
    /// </summary>
    private static async Task WriteEventAsync(NetworkStream stream, object payload) {
        try {
            var json = JsonSerializer.Serialize(payload);
            var bytes = Encoding.UTF8.GetBytes($"data: {json}\n\n");
            await stream.WriteAsync(bytes);
            await stream.FlushAsync();
        } catch {
            // A disconnected browser source should not affect active streams.
        }
    }

    public void Dispose() {
        // Cancelling first stops the accept loop and the waiting /events reads; closing each
        // registered stream then lets those handlers exit.
        _lifetime.Cancel();
        try { _listener.Stop(); } catch { }
        lock (_gate) {
            foreach (var client in _clients) try { client.Close(); } catch { }
            _clients.Clear();
        }
        _lifetime.Dispose();
    }

    /// <summary>
    /// Property names are serialized as written, and the page script reads them by those names
    /// (m.Segments, segment.Kind, badge.Url), so renaming one breaks rendering.
    /// </summary>
    private sealed record OverlayMessage(string Platform, string Author, string Channel, string Text, string AuthorColor,
        IReadOnlyList<OverlaySegment> Segments, IReadOnlyList<OverlayBadge> Badges, string Time);
    /// <summary>
    /// Kind is "text", "link" or "media": text segments carry Text, link segments Text and Url, and
    /// media segments Url and Alt.
    /// </summary>
    private sealed record OverlaySegment(string Kind, string? Text, string? Url, string? Alt);
    private sealed record OverlayBadge(string Label, string? Url);

    /// <summary>
    /// The page connects to /events and handles init, message, settings and clear events. It builds
    /// rows through textContent and element properties rather than parsing message text as HTML,
    /// and turns http(s) URLs inside text segments into links. It applies theme, direction, width,
    /// visibility flags and fade from the settings, and trims displayed rows to MaxMessages
    /// (default 8).
    /// </summary>
    private const string OverlayHtml = """
<!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Neon OBS Overlay</title>
<style>
:root{--cyan:#00e5ff;--text:#f3f7ff;--muted:#c7d1e5;--panel:rgba(10,16,28,.72);font-family:Inter,Segoe UI,Arial,sans-serif}*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;background:transparent;color:var(--text);overflow:hidden}main{position:absolute;inset:0;padding:14px;display:flex;flex-direction:column;justify-content:flex-end;gap:8px;overflow:hidden}.row{background:var(--panel);border:1px solid rgba(255,255,255,.12);border-left:3px solid var(--cyan);border-radius:8px;padding:8px 12px;line-height:1.35;word-break:break-word;box-shadow:0 4px 16px rgba(0,0,0,.45)}.meta{display:flex;gap:6px;align-items:center;font-size:.67em;font-weight:700}.platform{font-size:.56em;color:var(--cyan)}.time{font-size:.56em;color:#8f9aaf}.channel{font-size:.56em;color:#8f9aaf;background:#162638;border-radius:5px;padding:2px 5px}.badge{width:16px;height:16px;object-fit:contain;vertical-align:middle}.body{margin-top:4px;color:var(--muted)}.body a{color:#55c7ff}.emote{height:34px;width:auto;max-width:80px;object-fit:contain;vertical-align:middle;margin:0 2px}.main-horizontal{flex-direction:row!important;align-items:flex-end!important;justify-content:flex-end!important;max-width:none!important;width:auto!important;margin:0!important;min-width:0!important;min-height:0!important;flex-wrap:nowrap!important;overflow:hidden!important}.main-horizontal .row{display:flex;align-items:center;gap:8px;flex:0 0 auto;width:max-content;min-width:max-content;max-width:none;height:52px;min-height:52px;max-height:52px;white-space:nowrap;word-break:normal;overflow:hidden}.main-horizontal .meta{flex:0 0 auto;white-space:nowrap}.main-horizontal .body{flex:0 0 auto;width:max-content;max-width:none;margin-top:0;white-space:nowrap;word-break:normal;overflow:visible}.main-horizontal .body a{white-space:nowrap}.main-horizontal .emote,.main-horizontal .badge{flex:0 0 auto}.fade{animation:fade-out linear forwards}@keyframes fade-out{to{opacity:0}}</style></head><body><main id="messages"></main>
<script>
const root=document.getElementById('messages'),origin='__OVERLAY_ORIGIN__';let settings={};
function applySettings(s){settings=s||{};const horizontal=String(settings.Theme||'').startsWith('horizontal');root.classList.toggle('main-horizontal',horizontal);document.documentElement.style.setProperty('--panel',settings.Theme==='clean'?'transparent':settings.Theme==='solid'?'rgba(10,16,28,.96)':'rgba(10,16,28,.72)');root.style.fontSize=(settings.FontSize||18)+'px';root.style.flexDirection=horizontal?(settings.Direction==='top-down'?'row-reverse':'row'):(settings.Direction==='top-down'?'column-reverse':'column');root.style.justifyContent=horizontal?'flex-end':(settings.Direction==='top-down'?'flex-start':'flex-end');root.style.maxWidth=horizontal?'none':(settings.ColumnWidth||380)+'px';root.style.margin=horizontal?'0':(settings.Position==='right'?'0 0 0 auto':settings.Position==='bottom'?'auto 0 0':'0');document.querySelectorAll('.platform').forEach(x=>x.style.display=settings.ShowPlatformIcons===false?'none':'');document.querySelectorAll('.badge').forEach(x=>x.style.display=settings.ShowBadges===false?'none':'');document.querySelectorAll('.time').forEach(x=>x.style.display=settings.ShowTimestamps?'':'none');while(root.children.length>(settings.MaxMessages||8))root.firstChild.remove()}
const esc=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
function appendText(parent,text){const value=String(text||''), pattern=/https?:\/\/[^\s<>]+/gi;let cursor=0;for(const match of value.matchAll(pattern)){const before=value.slice(cursor,match.index);if(before)parent.appendChild(document.createTextNode(before));const link=document.createElement('a');link.href=match[0];link.target='_blank';link.rel='noopener noreferrer';link.textContent=match[0];parent.appendChild(link);cursor=match.index+match[0].length}if(cursor<value.length)parent.appendChild(document.createTextNode(value.slice(cursor)))}
function body(m){const body=document.createElement('div');body.className='body';for(const segment of (m.Segments||[])){if(segment.Kind==='media'&&segment.Url){const image=document.createElement('img');image.className='emote';image.src=segment.Url;image.alt=segment.Alt||'';image.title=segment.Alt||'';body.appendChild(image)}else if(segment.Kind==='link'&&segment.Url){const link=document.createElement('a');link.href=segment.Url;link.target='_blank';link.rel='noopener noreferrer';link.textContent=segment.Text||segment.Url;body.appendChild(link)}else appendText(body,segment.Text)}return body}
function add(m){if(settings.Platforms&&settings.Platforms[m.Platform]===false)return;const row=document.createElement('article');row.className='row';row.style.borderLeftColor=m.AuthorColor||'var(--cyan)';const meta=document.createElement('div');meta.className='meta';const time=document.createElement('span');time.className='time';time.textContent=m.Time||'';meta.appendChild(time);const author=document.createElement('span');author.style.color=m.AuthorColor||'#fff';author.textContent=m.Author||'';meta.appendChild(author);for(const badge of (m.Badges||[])){if(!badge.Url)continue;const image=document.createElement('img');image.className='badge';image.src=badge.Url;image.alt=badge.Label||'';image.title=badge.Label||'';meta.appendChild(image)}const platform=document.createElement('span');platform.className='platform';platform.textContent=m.Platform||'';meta.appendChild(platform);if(m.Channel){const channel=document.createElement('span');channel.className='channel';channel.textContent=m.Channel;meta.appendChild(channel)}row.appendChild(meta);row.appendChild(body(m));root.appendChild(row);applySettings(settings);if(settings.FadeSeconds>0)row.classList.add('fade'),row.style.animationDuration=settings.FadeSeconds+'s';root.scrollTop=root.scrollHeight}
const events=new EventSource(origin+'/events');events.onmessage=e=>{const x=JSON.parse(e.data);if(x.type==='init'){applySettings(x.data.settings);x.data.history.forEach(add)}else if(x.type==='settings')applySettings(x.data);else if(x.type==='message')add(x.data);else if(x.type==='clear')root.replaceChildren()};
</script></body></html>
""";
}
