// Stand-in proxy: answers `CONNECT host:443` by handing the connection to the stand-in's own TLS endpoint.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NeonStubs;

public static class ConnectProxy
{
    public static async Task RunAsync(int port, int tlsPort, CancellationToken stopping)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        stopping.Register(listener.Stop);
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stopping); }
            catch (Exception) { break; }
            _ = Task.Run(() => TunnelAsync(client, tlsPort, stopping));
        }
    }

    private static async Task TunnelAsync(TcpClient client, int tlsPort, CancellationToken stopping)
    {
        using var owner = client;
        var stream = client.GetStream();
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one, stopping) == 0 || head.Length > 8192) return;
            head.Append((char)one[0]);
        }
        if (!head.ToString().StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"), stopping);
            return;
        }
        using var upstream = new TcpClient();
        // The target named in the CONNECT line is never read, so any host or port reaches the same
        // local TLS listener, unlike a real proxy.
        await upstream.ConnectAsync(IPAddress.Loopback, tlsPort, stopping);
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"), stopping);
        var remote = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(remote, stopping), remote.CopyToAsync(stream, stopping));
    }
}
