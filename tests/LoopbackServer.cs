using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ControlDesk.Client.Tests;

/// <summary>
/// A loopback HttpListener that answers each request with the given handler and records the
/// paths asked for, in order.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();
    public Uri Origin { get; }
    public ConcurrentQueue<string> Paths { get; } = new();

    public LoopbackServer(Action<HttpListenerContext> reply)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Origin = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        listener.Prefixes.Add(Origin.ToString());
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                Paths.Enqueue(context.Request.Url!.AbsolutePath);
                try
                {
                    reply(context);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        });
    }

    /// <summary>
    /// Sends the status and the text as the body, with its length declared unless chunked.
    /// </summary>
    public static void Write(HttpListenerContext context, int status, string text, bool chunked = false)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.SendChunked = chunked;
        if (!chunked) context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }

    public void Dispose() => listener.Close();
}
