/*
 * Stand-in for the engine's licence/authorisation server, which cannot be had here. It listens on
 * this machine (127.0.0.1, a free port) and refuses every request with 403, as a licence server
 * that grants nothing. Point OPENFM_ENGINE_URL at its Url to use it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OpenFM.Stubs;

public sealed class EngineServer : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public string Url { get; }

    public EngineServer()
    {
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // Reads the request head and its body, then refuses.
                long length = 0;
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = long.Parse(line[15..].Trim());
                var body = new char[length];
                if (length > 0) await reader.ReadBlockAsync(body);
                var reply = "licence refused";
                var bytes = Encoding.ASCII.GetBytes($"HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain\r\nContent-Length: {reply.Length}\r\nConnection: close\r\n\r\n{reply}");
                await stream.WriteAsync(bytes);
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
