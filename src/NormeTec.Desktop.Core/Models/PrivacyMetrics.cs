namespace NormeTec.Desktop.Core.Models;

/// <summary>
/// Represents machine-readable counters for privacy-screen session outcomes.
/// </summary>
public sealed record PrivacyMetrics
{
    /// <summary>
    /// Creates a <see cref="PrivacyMetrics"/> snapshot.
    /// </summary>
    public PrivacyMetrics(
        ulong EnableSuccess,
        ulong EnableFailure,
        ulong DisableSuccess,
        ulong DisableFailure,
        ulong ReconcileSuccess,
        ulong ReconcileFailure,
        ulong RecoveryAttempts,
        ulong RecoverySuccesses,
        ulong RecoveryFailures)
    {
        // Parameter names match the property names, so "this." is required to assign the property
        // rather than the parameter to itself.
        this.EnableSuccess = EnableSuccess;
        this.EnableFailure = EnableFailure;
        this.DisableSuccess = DisableSuccess;
        this.DisableFailure = DisableFailure;
        this.ReconcileSuccess = ReconcileSuccess;
        this.ReconcileFailure = ReconcileFailure;
        // Recovery attempts are stored independently of successes and failures; nothing here
        // enforces that successes plus failures equal attempts.
        this.RecoveryAttempts = RecoveryAttempts;
        this.RecoverySuccesses = RecoverySuccesses;
        this.RecoveryFailures = RecoveryFailures;
    }

    /// <summary>
    /// Gets successful privacy-screen enable outcomes.
    /// </summary>
    public ulong EnableSuccess { get; init; }

    /// <summary>
    /// Gets failed privacy-screen enable outcomes.
    /// </summary>
    public ulong EnableFailure { get; init; }

    /// <summary>
    /// Gets successful privacy-screen disable outcomes.
    /// </summary>
    public ulong DisableSuccess { get; init; }

    /// <summary>
    /// Gets failed privacy-screen disable outcomes.
    /// </summary>
    public ulong DisableFailure { get; init; }

    /// <summary>
    /// Gets successful reconciliations after degraded capability.
    /// </summary>
    public ulong ReconcileSuccess { get; init; }

    /// <summary>
    /// Gets failed reconciliations after degraded capability.
    /// </summary>
    public ulong ReconcileFailure { get; init; }

    /// <summary>
    /// Gets total automatic recovery attempts.
    /// </summary>
    public ulong RecoveryAttempts { get; init; }

    /// <summary>
    /// Gets successful automatic recovery outcomes.
    /// </summary>
    public ulong RecoverySuccesses { get; init; }

    /// <summary>
    /// Gets failed automatic recovery outcomes.
    /// </summary>
    public ulong RecoveryFailures { get; init; }

    /// <summary>
    /// Deconstructs the snapshot into its counters.
    /// </summary>
    public void Deconstruct(
        out ulong EnableSuccess,
        out ulong EnableFailure,
        out ulong DisableSuccess,
        out ulong DisableFailure,
        out ulong ReconcileSuccess,
        out ulong ReconcileFailure,
        out ulong RecoveryAttempts,
        out ulong RecoverySuccesses,
        out ulong RecoveryFailures)
    {
        // The order of out parameters must mirror the constructor so positional deconstruction and
        // construction round-trip the same counters.
        EnableSuccess = this.EnableSuccess;
        EnableFailure = this.EnableFailure;
        DisableSuccess = this.DisableSuccess;
        DisableFailure = this.DisableFailure;
        ReconcileSuccess = this.ReconcileSuccess;
        ReconcileFailure = this.ReconcileFailure;
        RecoveryAttempts = this.RecoveryAttempts;
        RecoverySuccesses = this.RecoverySuccesses;
        RecoveryFailures = this.RecoveryFailures;
    }
}
