/*
 * Creates, enables and disables privacy for a session; each call takes session, tenant and actor
 * IDs.
 */
namespace NormeTec.Desktop.Core.RemoteSession;

public interface IPrivacyController : IDisposable
{
    Task CreateAsync(string sessionId, string tenantId, string actorId);
    Task EnableAsync(string sessionId, string tenantId, string actorId);
    Task DisableAsync(string sessionId, string tenantId, string actorId);
}
