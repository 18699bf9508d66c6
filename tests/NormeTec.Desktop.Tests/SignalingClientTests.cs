/*
 * Runs SignalingClient against the node stub shared through StubServerCollection. It covers a host
 * and a technician joining one session and relaying an offer, the refusal of routed sends before a
 * join, and connecting to an endpoint given without a path.
 */
using System.Text.Json;
using NormeTec.Desktop.Core.RemoteSession;
using NormeTec.Desktop.Core.Signaling;

namespace NormeTec.Desktop.Tests;

[Collection(StubServerCollection.Name)]
public class SignalingClientTests
{
    private readonly StubServer _stub;

    public SignalingClientTests(StubServer stub) => _stub = stub;

    [Fact]
    public async Task JoinedClientsExchangeRoutedEvents()
    {
        var (sessionId, password) = await _stub.RegisterHostAsync();
        using var host = new SignalingClient(_stub.Endpoint);
        using var technician = new SignalingClient(_stub.Endpoint);
        // Recording is hooked before ConnectAsync so no message reaching the host is missed.
        var received = StubServer.RecordMessages(host);

        await host.ConnectAsync();
        Assert.Equal(SignalingConnectionState.Connected, host.State);
        await host.JoinSessionAsync(sessionId, RemoteSessionRole.Host, password);
        await technician.ConnectAsync();
        await technician.JoinSessionAsync(sessionId, RemoteSessionRole.Technician, password);
        // Delivery is asynchronous, so the test polls instead of asserting at once.
        await Eventually.TrueAsync(() => received.Any(m => m.Event == "session.peer_joined"), "the host hears the technician join");

        await technician.SendOfferAsync(sessionId, "v=0 offer");
        await Eventually.TrueAsync(() => received.Any(m => m.Event == "session.offer"), "the offer reaches the host");

        var offer = received.Single(m => m.Event == "session.offer");
        Assert.Equal(sessionId, offer.SessionId);
        // The relayed message carries the sender's role in lowercase, and the offer text sits
        // under the payload's data key.
        Assert.Equal("technician", offer.Role);
        Assert.Equal("v=0 offer", ((JsonElement)offer.Payload["data"]).GetString());
    }

    [Fact]
    public async Task RoutedSendBeforeJoinThrows()
    {
        using var client = new SignalingClient(_stub.Endpoint);
        await client.ConnectAsync();

        // Being connected is not enough; a routed send needs a prior JoinSessionAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendOfferAsync("123456789", "v=0"));
    }

    [Fact]
    public async Task ConnectsToTheRootNamespaceOfAnEndpointWithoutPath()
    {
        // GetLeftPart(Authority) drops the path, leaving only scheme, host and port.
        using var client = new SignalingClient(new Uri(_stub.Endpoint).GetLeftPart(UriPartial.Authority));

        await client.ConnectAsync();

        Assert.Equal(SignalingConnectionState.Connected, client.State);
    }
}
