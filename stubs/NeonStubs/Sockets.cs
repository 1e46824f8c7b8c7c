// A WebSocket of the stand-in: sends from several threads one at a time, and reads whole text messages.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace NeonStubs;

public sealed class SocketLink(WebSocket socket)
{
    private readonly SemaphoreSlim _sending = new(1, 1);

    public async Task SendAsync(string text)
    {
        await _sending.WaitAsync();
        try
        {
            // A send on a socket that is not open, or one that fails, is dropped without error,
            // where WebSocket.SendAsync itself would throw.
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sending.Release(); }
    }

    public Task SendJsonAsync(object payload) => SendAsync(JsonSerializer.Serialize(payload));

    public async IAsyncEnumerable<string> ReceiveAsync()
    {
        var buffer = new byte[16 * 1024];
        using var pending = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(buffer, CancellationToken.None); }
            catch (WebSocketException) { yield break; }
            if (result.MessageType == WebSocketMessageType.Close) yield break;
            pending.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            yield return Encoding.UTF8.GetString(pending.ToArray());
            pending.SetLength(0);
        }
    }

    public async Task CloseAsync(WebSocketCloseStatus status, string reason)
    {
        try { await socket.CloseAsync(status, reason, CancellationToken.None); }
        catch (WebSocketException) { }
    }
}
