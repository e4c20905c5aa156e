/*
 * Serves HTTP on a free loopback port and answers as a proxy too: one background thread handles
 * one connection at a time, records the request target, and sends a tiny HTML page titled "Page "
 * plus the path before closing. Targets is a concurrent queue because the server thread writes it
 * while test threads read it. Dispose stops the listener, which makes the blocked accept throw and
 * ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CydeRo.Tests;

// An HTTP server on 127.0.0.1 that also answers as a proxy: it notes each request's target and
// serves a page titled after its path, or a 404 for paths under /missing.
public sealed class TestServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Url reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly ConcurrentQueue<string> Targets = new();

    public TestServer()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

    private void Serve()
    {
        while (true)
        {
            TcpClient client;
            // Accept throws once Dispose stops the listener, and the serving thread then returns.
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            using (client)
                try { Answer(client.GetStream()); }
                catch (IOException) { }
        }
    }

    private void Answer(NetworkStream stream)
    {
        var reader = new StreamReader(stream, Encoding.ASCII);
        // The target is the second word of the request line, or empty when the client closes
        // before sending one.
        var target = reader.ReadLine()?.Split(' ')[1] ?? "";
        // Headers are read and discarded up to the blank line; a request body is never read.
        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
        Targets.Enqueue(target);
        var path = target.StartsWith("http") ? new Uri(target).AbsolutePath : target;
        var body = Encoding.UTF8.GetBytes("<html><head><title>Page " + path + "</title></head></html>");
        var status = path.StartsWith("/missing") ? "404 Not Found" : "200 OK";
        // Content-Length together with Connection: close tells the client where the body ends.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
    }

    public void Dispose() => _listener.Stop();
}
