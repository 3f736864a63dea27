/*
 * Starts a private redis-server on a free loopback port with persistence turned off, and connects
 * to it once it accepts connections. The collection definition below makes xUnit create one
 * instance for every class marked Collection("Redis") and dispose it after them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using StackExchange.Redis;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

/// <summary>
/// A redis-server of the tests' own on a free loopback port, shared by every test.
/// </summary>
public sealed class RedisServer : IDisposable
{
    private readonly Process _process;

    public RedisServer()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped so redis-server can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("redis-server",
            $"--port {Port} --bind 127.0.0.1 --save \"\" --appendonly no")
        {
            RedirectStandardOutput = true
        })!;

        // Attempts 0 to 49 that fail are caught and followed by a 100 ms pause, about five seconds
        // in all. A failure on attempt 50 escapes the filter and fails the fixture.
        for (var i = 0; ; i++)
        {
            try
            {
                Multiplexer = ConnectionMultiplexer.Connect(Address);
                break;
            }
            catch (RedisConnectionException) when (i < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    public string Address => $"127.0.0.1:{Port}";

    public ConnectionMultiplexer Multiplexer { get; }

    public void Dispose()
    {
        // The client connection is closed before the process is killed.
        Multiplexer.Dispose();
        _process.Kill();
        _process.WaitForExit();
    }
}

[CollectionDefinition("Redis")]
public class RedisCollection : ICollectionFixture<RedisServer>
{
}
