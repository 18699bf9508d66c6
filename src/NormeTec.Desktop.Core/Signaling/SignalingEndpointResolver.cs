/*
 * Chooses the signaling WebSocket URL from an explicit value, the SIGNALING_WEBSOCKET_URL
 * environment variable, a configured value and a localhost fallback, in that order. A loopback
 * explicit value gives way to the environment variable, or failing that to a configured value that
 * is not loopback. Candidates are trimmed and blanks treated as absent, and the winner is checked
 * to be an absolute ws or wss URI with a host. The path is kept, since SignalingClient takes its
 * namespace from it.
 */
using NormeTec.Desktop.Core.Diagnostics;

namespace NormeTec.Desktop.Core.Signaling;

public static class SignalingEndpointResolver
{
    public const string EnvironmentVariableName = "SIGNALING_WEBSOCKET_URL";
    public const string DevelopmentFallbackEndpoint = "ws://localhost:3004/api/v1/signal";

    public static string Resolve(
        string? explicitEndpoint = null,
        string? configuredEndpoint = null)
    {
        var environmentEndpoint = Normalize(
            Environment.GetEnvironmentVariable(EnvironmentVariableName));

        var explicitValue = Normalize(explicitEndpoint);
        if (explicitValue is not null)
        {
            // When the explicit value is loopback and neither override applies, it is still used.
            if (IsLoopback(explicitValue))
            {
                if (environmentEndpoint is not null)
                {
                    RuntimeDiagnostics.Write(
                        "SIGNALING",
                        $"Ignoring loopback endpoint '{explicitValue}' in favour of {EnvironmentVariableName}");
                    return Validate(environmentEndpoint);
                }

                var configuredValue = Normalize(configuredEndpoint);
                if (
                    configuredValue is not null &&
                    !IsLoopback(configuredValue))
                {
                    RuntimeDiagnostics.Write(
                        "SIGNALING",
                        $"Ignoring loopback endpoint '{explicitValue}' in favour of configured endpoint '{configuredValue}'");
                    return Validate(configuredValue);
                }
            }

            return Validate(explicitValue);
        }

        if (environmentEndpoint is not null)
        {
            return Validate(environmentEndpoint);
        }

        var configuredEndpointValue = Normalize(configuredEndpoint);
        if (configuredEndpointValue is not null)
        {
            return Validate(configuredEndpointValue);
        }

        return Validate(DevelopmentFallbackEndpoint);
    }

    public static string Validate(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException(
                "Signaling endpoint cannot be empty.",
                nameof(endpoint));
        }

        if (!Uri.TryCreate(
            endpoint.Trim(),
            UriKind.Absolute,
            out var uri))
        {
            throw new ArgumentException(
                "Invalid signaling endpoint: " + endpoint,
                nameof(endpoint));
        }

        if (
            !string.Equals(
                uri.Scheme,
                "ws",
                StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(
                uri.Scheme,
                "wss",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Signaling endpoint must use ws:// or wss://. Received: "
                + endpoint,
                nameof(endpoint));
        }

        if (string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new ArgumentException(
                "Signaling endpoint does not contain a valid host: "
                + endpoint,
                nameof(endpoint));
        }

        // Do not append or rewrite the Socket.IO path.
        return uri.ToString();
    }

    /// <summary>
    /// True for loopback addresses and the host name localhost; text that does not parse as an
    /// absolute URI gives false.
    /// </summary>
    public static bool IsLoopback(string? endpoint)
    {
        if (!Uri.TryCreate(
            endpoint?.Trim(),
            UriKind.Absolute,
            out var uri))
        {
            return false;
        }

        return uri.IsLoopback || string.Equals(
            uri.Host,
            "localhost",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns null, empty and whitespace into null so each fallback step can test with one null
    /// check.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
}
