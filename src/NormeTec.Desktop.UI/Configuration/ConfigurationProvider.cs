using NormeTec.Desktop.Core.Signaling;

namespace NormeTec.Desktop.UI.Configuration;

public sealed record SignalingOptions(string Endpoint);

/// <summary>
/// The app's signaling settings. There is no settings file: SignalingEndpointResolver reads
/// SIGNALING_WEBSOCKET_URL and otherwise falls back to its development endpoint.
/// </summary>
public static class ConfigurationProvider
{
    public static SignalingOptions GetSignalingOptions()
    {
        return new SignalingOptions(SignalingEndpointResolver.Resolve());
    }
}
