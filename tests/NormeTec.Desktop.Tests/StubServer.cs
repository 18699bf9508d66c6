/*
 * Starts the node signaling stub as a child process and exposes its WebSocket endpoint. One
 * collection of tests shares it, so the process starts once and is killed on disposal.
 * RegisterHostAsync calls the stub's HTTP registration route beside that endpoint. RecordMessages
 * captures what a client receives, and Eventually polls a condition for tests waiting on
 * asynchronous delivery.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using NormeTec.Desktop.Core.Signaling;

namespace NormeTec.Desktop.Tests;

/// <summary>
/// Runs stubs/signaling-server.js with node on a free loopback port for the tests that need the
/// server; the process ends when the fixture is disposed.
/// </summary>
public sealed class StubServer : IDisposable
{
    /// <summary>
    /// The default ICE server list, handed to the stub through ICE_SERVERS.
    /// </summary>
    public const string IceServersJson = "[{\"urls\":\"stun:127.0.0.1:3478\"}]";

    private readonly Process _process;

    public StubServer() : this(IceServersJson)
    {
    }

    /// <summary>
    /// Lets a caller pass another ICE list, or null, instead of the default.
    /// </summary>
    internal StubServer(string? iceServers)
    {
        var script = FindScript();
        var start = new ProcessStartInfo("node", $"\"{script}\"") { RedirectStandardOutput = true, UseShellExecute = false };
        // Port 0 lets the OS choose a free port; the stub's first output line is read to learn
        // which one.
        start.Environment["PORT"] = "0";
        start.Environment["ICE_SERVERS"] = iceServers;
        _process = Process.Start(start)!;
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The signaling stub did not start.");
        // The text after the last colon is parsed, so a line ending in ":41234" gives port 41234;
        // a line not ending in digits makes int.Parse throw.
        var port = int.Parse(line[(line.LastIndexOf(':') + 1)..]);
        Endpoint = $"ws://127.0.0.1:{port}/api/v1/signal";
    }

    public string Endpoint { get; }

    /// <summary>Registers a new device directly and returns its partner id and password.</summary>
    public async Task<(string PartnerId, string Password)> RegisterHostAsync()
    {
        using var http = new HttpClient();
        // The HTTP route comes from swapping the scheme and the signal path, so it relies on
        // Endpoint keeping the form built in the constructor.
        var url = Endpoint.Replace("ws://", "http://").Replace("/api/v1/signal", "/api/v1/hosts/register");
        // A fresh random device uid per call gives each caller its own registration.
        using var response = await http.PostAsJsonAsync(url, new { deviceUid = "test:" + Guid.NewGuid().ToString("N") });
        var body = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        return (body.GetProperty("partnerId").GetString()!, body.GetProperty("password").GetString()!);
    }

    /// <summary>Collects every message the client receives.</summary>
    public static ConcurrentQueue<SignalingMessage> RecordMessages(ISignalingClient client)
    {
        // A concurrent queue, since the handler may run on another thread while the test reads.
        var received = new ConcurrentQueue<SignalingMessage>();
        client.MessageReceived += message =>
        {
            received.Enqueue(message);
            return Task.CompletedTask;
        };
        return received;
    }

    public void Dispose()
    {
        // Killing the whole tree keeps nothing the node process started alive after the tests.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }

    private static string FindScript()
    {
        // Walks up from the test output folder to the first ancestor holding the script; reaching
        // the root without one throws.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "stubs", "signaling-server.js");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new FileNotFoundException("stubs/signaling-server.js was not found above the test folder.");
    }
}

/// <summary>
/// Every test class carrying this collection name receives the same StubServer instance.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StubServerCollection : ICollectionFixture<StubServer>
{
    public const string Name = "Signaling stub";
}

public static class Eventually
{
    public static async Task TrueAsync(Func<bool> condition, string because)
    {
        // Polls every 20 ms for about 10 seconds, which is 500 checks. The counter adds only the
        // delays, so time spent inside the condition lengthens the real wait.
        for (var waited = 0; waited < 10_000; waited += 20)
        {
            if (condition())
            {
                return;
            }

            await Task.Delay(20);
        }

        Assert.Fail("Timed out waiting until " + because);
    }
}
