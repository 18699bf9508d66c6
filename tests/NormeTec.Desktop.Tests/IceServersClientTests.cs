/*
 * Tests IceServersClient.FetchAsync: it returns the stub's ICE servers JSON, and returns null both
 * when the server has no servers and when nothing is listening.
 */
using System.Net;
using System.Net.Sockets;
using NormeTec.Desktop.Core.WebRtc;

namespace NormeTec.Desktop.Tests;

[Collection(StubServerCollection.Name)]
public class IceServersClientTests
{
    private readonly StubServer _stub;

    public IceServersClientTests(StubServer stub) => _stub = stub;

    [Fact]
    public async Task FetchAsync_ReturnsTheServersArray()
    {
        Assert.Equal(StubServer.IceServersJson, await IceServersClient.FetchAsync(_stub.Endpoint));
    }

    [Fact]
    public async Task FetchAsync_ReturnsNullForAnEmptyListOrNoServer()
    {
        // A second stub with no ICE servers configured should yield null, not an empty array.
        using (var empty = new StubServer(iceServers: null))
        {
            Assert.Null(await IceServersClient.FetchAsync(empty.Endpoint));
        }

        // Binding to port 0 picks a free port, and stopping the listener leaves it closed, so the
        // fetch fails to connect and should return null without throwing.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.Null(await IceServersClient.FetchAsync($"ws://127.0.0.1:{closedPort}/api/v1/signal"));
    }
}
