using System;

namespace NormeTec.Desktop.Core.Models;

/// <summary>
/// Represents a signed access token payload.
/// </summary>
public sealed record AuthToken
{
    /// <summary>
    /// Creates an <see cref="AuthToken"/>.
    /// </summary>
    public AuthToken(Guid tokenId, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, Guid boundDeviceId)
    {
        // Both identifiers must be non-empty GUIDs; a default Guid would make the token unbindable
        // to any real device.
        if (tokenId == Guid.Empty)
        {
            throw new ArgumentException("Token identifier cannot be empty.", nameof(tokenId));
        }

        if (boundDeviceId == Guid.Empty)
        {
            throw new ArgumentException("Bound device identifier cannot be empty.", nameof(boundDeviceId));
        }

        // Equal timestamps are rejected too, so every valid token has a lifetime of at least one
        // tick.
        if (expiresAtUtc <= issuedAtUtc)
        {
            throw new ArgumentException("Token expiration must be greater than issuance time.", nameof(expiresAtUtc));
        }

        TokenId = tokenId;
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        BoundDeviceId = boundDeviceId;
    }

    /// <summary>
    /// Gets token identifier.
    /// </summary>
    public Guid TokenId { get; }

    /// <summary>
    /// Gets issuance timestamp in UTC.
    /// </summary>
    public DateTimeOffset IssuedAtUtc { get; }

    /// <summary>
    /// Gets expiration timestamp in UTC.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// Gets device identifier bound to this token.
    /// </summary>
    public Guid BoundDeviceId { get; }
}
