using System;

namespace NormeTec.Desktop.Core.RemoteSession;

/// <summary>
/// Defines bounded WebRTC media reconnection rules, including timeout behavior.
/// </summary>
public static class WebRtcReconnectPolicy
{
    /// <summary>
    /// Defines the maximum number of media reconnect attempts in a session.
    /// </summary>
    public const int MaxAttempts = 5;

    /// <summary>
    /// Gets the grace period used before treating WebRTC transport as failed.
    /// </summary>
    public static TimeSpan DisconnectedGracePeriod { get; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Determines whether another reconnect attempt is allowed.
    /// </summary>
    public static bool CanAttempt(int attemptNumber, bool sessionTerminal, bool disposed)
    {
        // A disposed policy owner or a terminal session blocks retries regardless of the attempt
        // count.
        if (disposed || sessionTerminal)
        {
            return false;
        }

        // Attempt numbers are one-based, so zero, negatives and anything above five are refused;
        // with MaxAttempts at 5 the backoff waits total 7.75 seconds.
        return attemptNumber is >= 1 and <= MaxAttempts;
    }

    /// <summary>
    /// Gets deterministic bounded backoff delay for reconnect attempt numbers.
    /// </summary>
    public static TimeSpan GetBackoffDelay(int attemptNumber)
        => attemptNumber switch
        {
            1 => TimeSpan.FromMilliseconds(250),
            2 => TimeSpan.FromMilliseconds(500),
            3 => TimeSpan.FromSeconds(1),
            4 => TimeSpan.FromSeconds(2),
            _ => TimeSpan.FromSeconds(4)
        };
}
