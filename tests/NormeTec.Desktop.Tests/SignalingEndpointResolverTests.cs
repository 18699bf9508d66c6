/*
 * Checks how SignalingEndpointResolver chooses among an explicit endpoint, its environment
 * variable and a configured value, and what Validate rejects. WithVariable sets the variable per
 * row and restores it afterwards.
 */
using NormeTec.Desktop.Core.Signaling;

namespace NormeTec.Desktop.Tests;

public class SignalingEndpointResolverTests
{
    private const string Remote = "wss://signal.example.test/api/v1/signal";
    private const string OtherRemote = "wss://other.example.test/api/v1/signal";
    private const string Loopback = "ws://127.0.0.1:4100/api/v1/signal";

    /// <summary>
    /// Traced from the rows: a non-loopback explicit endpoint wins outright. A loopback one yields
    /// to the environment, then to a non-loopback configured value, and is kept when the configured
    /// value is loopback too. Without an explicit value the environment beats configuration, and
    /// with nothing set the development fallback is returned.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, SignalingEndpointResolver.DevelopmentFallbackEndpoint)]
    [InlineData(Remote, OtherRemote, OtherRemote, Remote)]
    [InlineData(Loopback, Remote, null, Remote)]
    [InlineData(Loopback, null, OtherRemote, OtherRemote)]
    [InlineData(Loopback, null, "ws://localhost:4200/api/v1/signal", Loopback)]
    [InlineData(null, Remote, OtherRemote, Remote)]
    [InlineData(null, null, OtherRemote, OtherRemote)]
    public void Resolve_FollowsTheDocumentedOrder(string? explicitEndpoint, string? environment, string? configured, string expected)
    {
        string? resolved = null;
        TestEnvironment.WithVariable(
            SignalingEndpointResolver.EnvironmentVariableName,
            environment,
            () => resolved = SignalingEndpointResolver.Resolve(explicitEndpoint, configured));

        Assert.Equal(expected, resolved);
    }

    /// <summary>
    /// The https row shows that a well-formed URL still fails without a WebSocket scheme.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("not a url")]
    [InlineData("https://signal.example.test/api/v1/signal")]
    public void Validate_RejectsEmptyMalformedAndNonWebSocketEndpoints(string endpoint)
    {
        Assert.Throws<ArgumentException>(() => SignalingEndpointResolver.Validate(endpoint));
    }
}
