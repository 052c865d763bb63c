using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The installer keeps its state in statics (the dispatcher, the analytics switch and service), so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlowchartAddIn.Tests;

/// <summary>An HTTP listener on 127.0.0.1 that records each request's body and answers with a fixed status.</summary>
internal sealed class LocalListener : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly BlockingCollection<string> _bodies = new BlockingCollection<string>();

    public LocalListener(int statusCode = 200)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        new Thread(() =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        _bodies.Add(reader.ReadToEnd());
                    context.Response.StatusCode = statusCode;
                    context.Response.Close();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                }
            }
        }) { IsBackground = true }.Start();
    }

    public string Url { get; }

    public int Count => _bodies.Count;

    /// <summary>The next body received, or null when none comes within five seconds.</summary>
    public string? Next() => _bodies.TryTake(out var body, TimeSpan.FromSeconds(5)) ? body : null;

    public void Dispose()
    {
        _listener.Close();
    }
}

internal static class Wait
{
    public static void Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        Assert.True(condition(), "The condition did not hold in time.");
    }
}
