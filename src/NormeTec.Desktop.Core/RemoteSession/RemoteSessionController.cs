using System.Text.Json;
using NormeTec.Desktop.Core.Models;
using NormeTec.Desktop.Core.Signaling;
using Microsoft.Extensions.Logging;

namespace NormeTec.Desktop.Core.RemoteSession;

public sealed record RemoteSessionEvent(string Name, string? Detail = null);

public sealed record RemoteSessionOptions(
    string SessionId,
    string TenantId,
    string ActorId,
    RemoteSessionRole Role,
    string AuthToken,
    string SignalingEndpoint,
    bool RequirePrivacy = true);
