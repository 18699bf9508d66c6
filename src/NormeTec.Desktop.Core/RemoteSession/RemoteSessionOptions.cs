/*
 * Immutable records for a named session event and for a session's identifiers, role, token and
 * endpoint; privacy defaults to required.
 */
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
