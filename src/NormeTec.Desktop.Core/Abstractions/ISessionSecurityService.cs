/*
 * Judges a user's session security from its token and last activity time.
 */
using NormeTec.Desktop.Core.Models;

namespace NormeTec.Desktop.Core.Abstractions;

public interface ISessionSecurityService
{
    SessionSecurityEvaluation Evaluate(UserIdentity user, AuthToken token, DateTimeOffset lastActivityUtc);
}
