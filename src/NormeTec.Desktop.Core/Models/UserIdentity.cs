using System;
using System.Collections.Generic;

namespace NormeTec.Desktop.Core.Models;

/// <summary>
/// Represents the authenticated user identity transported in secure channel envelopes.
/// </summary>
public sealed record UserIdentity
{
    /// <summary>
    /// Creates a <see cref="UserIdentity"/>.
    /// </summary>
    public UserIdentity(Guid userId, Guid tenantId, string displayName, IReadOnlyCollection<string> roles, bool mfaSatisfied, Guid deviceId)
    {
        // The identifier checks run in a fixed order, so with several empty GUIDs the exception
        // names the user identifier first.
        if (userId == Guid.Empty)
        {
            throw new ArgumentException("User identifier cannot be empty.", nameof(userId));
        }

        if (tenantId == Guid.Empty)
        {
            throw new ArgumentException("Tenant identifier cannot be empty.", nameof(tenantId));
        }

        if (deviceId == Guid.Empty)
        {
            throw new ArgumentException("Device identifier cannot be empty.", nameof(deviceId));
        }

        // Whitespace-only names are rejected, but a valid name is stored without trimming.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException("Display name is required.", nameof(displayName));
        }

        UserId = userId;
        TenantId = tenantId;
        DisplayName = displayName;
        // Only a null roles collection is rejected; an empty collection is accepted and the
        // reference is kept as given.
        Roles = roles ?? throw new ArgumentNullException(nameof(roles));
        MfaSatisfied = mfaSatisfied;
        DeviceId = deviceId;
    }

    /// <summary>
    /// Gets the authenticated user identifier.
    /// </summary>
    public Guid UserId { get; }

    /// <summary>
    /// Gets the tenant identifier for authorization scope.
    /// </summary>
    public Guid TenantId { get; }

    /// <summary>
    /// Gets display name shown to authorized participants.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets user roles evaluated for action authorization.
    /// </summary>
    public IReadOnlyCollection<string> Roles { get; }

    /// <summary>
    /// Gets whether MFA requirements were satisfied.
    /// </summary>
    public bool MfaSatisfied { get; }

    /// <summary>
    /// Gets device identifier integrated with secure identity token claims.
    /// </summary>
    public Guid DeviceId { get; }
}
