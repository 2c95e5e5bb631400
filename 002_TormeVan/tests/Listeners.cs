/*
 * Provides loopback test doubles that tests point the app at. HttpCapture listens on a port chosen
 * by FreePort and hands back one request per Next call. SmtpCapture runs a background accept loop
 * on a port the system assigns, and queues each finished SMTP message in a channel that Next reads
 * in arrival order. Both Next methods wait ten seconds by default; when nothing arrives, WaitAsync
 * throws TimeoutException. FreePort binds port 0, reads the number the system picked and releases
 * it so another listener can take it.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace TormeVan.Tests;

/// <summary>Records the requests posted to a free port on 127.0.0.1 (webhook targets and the like).</summary>
public sealed class HttpCapture : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// The port is fixed when the field is initialised, before the constructor runs. The trailing
    /// slash is required because HttpListener prefixes must end with one.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{Listeners.FreePort()}/";

    public HttpCapture()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
    }

    /// <summary>
    /// Waits for one request and reads its whole body as text. It then closes the response, so the
    /// sender gets an empty default 200 reply instead of waiting. A longer wait than the given
    /// seconds throws TimeoutException, which tests use to show that a call never came.
    /// </summary>
    public async Task<(NameValueCollection Headers, string Body)> Next(int seconds = 10)
    {
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(seconds));
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.Close();
        return (context.Request.Headers, body);
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// A tiny SMTP server on a free port of 127.0.0.1 that accepts every message and keeps it (envelope and
/// DATA, with quoted-printable soft line breaks and =3D undone).
/// </summary>
public sealed class SmtpCapture : IDisposable
{
    public record Message(string From, List<string> To, string Data);

    /// <summary>
    /// Port 0 lets the system assign a free port, and Port reads it back from LocalEndpoint once
    /// Start has run.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Channel<Message> _messages = Channel.CreateUnbounded<Message>();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpCapture()
    {
        _listener.Start();
        // Each accepted client is served without being awaited, so several connections can be open
        // at once. After Dispose stops the listener, the pending accept throws and the loop
        // returns.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try { _ = Serve(await _listener.AcceptTcpClientAsync()); }
                catch (Exception) { return; }
            }
        });
    }

    public async Task<Message> Next(int seconds = 10) =>
        await _messages.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(seconds));

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream);
        var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost");
        string from = null;
        var to = new List<string>();
        for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
        {
            // Splitting on both space and colon isolates the verb, so "MAIL FROM:<x>" gives MAIL.
            var command = line.Split(' ', ':')[0].ToUpperInvariant();
            if (command == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
            if (command == "MAIL") from = Regex.Match(line, "<(.*)>").Groups[1].Value;
            if (command == "RCPT") to.Add(Regex.Match(line, "<(.*)>").Groups[1].Value);
            if (command != "DATA") { await writer.WriteLineAsync("250 OK"); continue; }

            await writer.WriteLineAsync("354 go ahead");
            var data = new List<string>();
            // Lines are collected until the lone "." that ends DATA. A line starting with two dots
            // loses one, which undoes SMTP dot-stuffing.
            for (line = await reader.ReadLineAsync(); line != null && line != "."; line = await reader.ReadLineAsync())
                data.Add(line.StartsWith("..") ? line[1..] : line);
            // Joining with CRLF and then removing "=" plus CRLF rejoins quoted-printable soft line
            // breaks, and =3D becomes "=". Tests can then match URLs in the body as plain text.
            var text = string.Join("\r\n", data).Replace("=\r\n", "").Replace("=3D", "=");
            await _messages.Writer.WriteAsync(new Message(from, to, text));
            // Starts a fresh recipient list for the next message on the same connection; the
            // message already queued keeps its own list.
            to = new List<string>();
            await writer.WriteLineAsync("250 OK");
        }
    }

    public void Dispose() => _listener.Stop();
}

public static class Listeners
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
