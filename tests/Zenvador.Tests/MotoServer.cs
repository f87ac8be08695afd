/*
 * Starts a moto_server S3 emulator as a child process on a free loopback port, and runs it through
 * python3 when that command cannot be started. The constructor blocks until a TCP connection
 * succeeds, and one instance is shared by the "moto" test collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Zenvador.Tests;

/// <summary>An S3 server for the tests: moto_server on a free loopback port, started once for the run.</summary>
public sealed class MotoServer : IDisposable
{
    readonly Process _process;
    static int _buckets;

    public int Port { get; }
    public string Endpoint => $"http://127.0.0.1:{Port}";

    public MotoServer()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped again so that
        // moto can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var start = new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {Port}")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        try { _process = Process.Start(start)!; }
        catch (System.ComponentModel.Win32Exception)
        {
            start.FileName = "python3";
            start.Arguments = $"-m moto.server -H 127.0.0.1 -p {Port}";
            _process = Process.Start(start)!;
        }
        // Reading both redirected streams keeps the child from blocking on a full output pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Retries every 100 ms. The filter swallows connect failures only within 30 seconds and
        // while the process is alive; after that the SocketException escapes the constructor.
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(30) && !_process.HasExited) { }
        }
    }

    /// <summary>A new empty bucket, so tests never see each other's objects.</summary>
    public string NewBucket()
    {
        // A static counter incremented atomically gives parallel tests distinct bucket names.
        var name = $"test-bucket-{Interlocked.Increment(ref _buckets)}";
        using var http = new HttpClient();
        // A PUT on the bucket path creates the bucket. The call blocks until the server answers.
        http.PutAsync($"{Endpoint}/{name}", null).Result.EnsureSuccessStatusCode();
        return name;
    }

    public void Dispose()
    {
        // Kills the whole process tree; InvalidOperationException is ignored when the process is
        // already gone.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>
/// Tests in the "moto" collection share a single MotoServer.
/// </summary>
[CollectionDefinition("moto")]
public sealed class MotoCollection : ICollectionFixture<MotoServer>;
