/*
 * Immutable signaling message carrying an event name, session, role and keyed payload.
 */
namespace NormeTec.Desktop.Core.Signaling;

public sealed record SignalingMessage(
    string Event,
    string SessionId,
    string Role,
    IReadOnlyDictionary<string, object> Payload);
