/*
 * Side a participant takes in a remote session: host or technician.
 */
namespace NormeTec.Desktop.Core.RemoteSession;

public enum RemoteSessionRole
{
    Host,
    Technician
}
