/*
 * Asks the signaling host's HTTP API for the tenant's ICE server list and returns it as raw JSON
 * array text, or null. The WebSocket signaling endpoint is resolved and only its scheme and
 * authority are reused. The body may be a bare array or an object with an iceServers array. Every
 * error, including timeouts and malformed JSON, is logged and swallowed.
 */
using System.Net.Http;
using System.Text.Json;
using NormeTec.Desktop.Core.Diagnostics;
using NormeTec.Desktop.Core.Signaling;

namespace NormeTec.Desktop.Core.WebRtc;

/// <summary>Fetches tenant STUN/TURN list from hosting-web for native ICE.</summary>
public static class IceServersClient
{
    /// <summary>
    /// One client serves all calls. A request slower than six seconds is cancelled, and the
    /// resulting exception ends in the null path.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    public static async Task<string?> FetchAsync(string signalingEndpoint, CancellationToken cancellationToken = default)
    {
        try
        {
            var ws = new Uri(SignalingEndpointResolver.Resolve(signalingEndpoint));
            var httpScheme = ws.Scheme == "wss" ? "https" : "http";
            var url = $"{httpScheme}://{ws.Authority}/api/v1/hosts/ice-servers";
            using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                RuntimeDiagnostics.Write("ICE", $"ICE server fetch failed: HTTP {(int)response.StatusCode}");
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("iceServers", out var list))
            {
                root = list;
            }

            // An empty array is treated like no list. WebRtcSession then skips SetIceServers for a
            // null value.
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
            {
                return null;
            }

            RuntimeDiagnostics.Write("ICE", $"Fetched {root.GetArrayLength()} ICE server entries");
            return root.GetRawText();
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.Write("ICE", $"ICE server fetch error: {ex.Message}");
            return null;
        }
    }
}
