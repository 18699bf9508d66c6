/*
 * Supplies the current time as a UTC DateTimeOffset, so the clock can be swapped.
 */
namespace NormeTec.Desktop.Core.Abstractions;

public interface ITimeProvider
{
    DateTimeOffset UtcNow { get; }
}
