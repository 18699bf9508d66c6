/*
 * Adapts the privacy interface onto a native bridge. Create, enable and disable each pass the
 * session, tenant and actor identifiers to the bridge synchronously and return an
 * already-completed task. The controller owns the bridge it is given, so disposing the controller
 * disposes that bridge.
 */
using NormeTec.Desktop.Core.Interop;

namespace NormeTec.Desktop.Core.RemoteSession;

public sealed class PrivacyController : IPrivacyController, IDisposable
{
    private readonly PrivacyNativeBridge _bridge;

    public PrivacyController(PrivacyNativeBridge bridge)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
    }

    public Task CreateAsync(string sessionId, string tenantId, string actorId)
    {
        _bridge.CreatePrivacyManager(sessionId, tenantId, actorId);
        return Task.CompletedTask;
    }

    public Task EnableAsync(string sessionId, string tenantId, string actorId)
    {
        _bridge.SetPrivacyMode(sessionId, tenantId, actorId, true);
        return Task.CompletedTask;
    }

    public Task DisableAsync(string sessionId, string tenantId, string actorId)
    {
        _bridge.SetPrivacyMode(sessionId, tenantId, actorId, false);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _bridge.Dispose();
    }
}
