/*
 * Supplies the real system clock, in UTC, to time-dependent services.
 */
using NormeTec.Desktop.Core.Abstractions;

namespace NormeTec.Desktop.Core.Services;

public sealed class SystemTimeProvider : ITimeProvider
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
