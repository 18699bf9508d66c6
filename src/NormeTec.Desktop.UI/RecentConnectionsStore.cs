using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NormeTec.Desktop.UI;

/// <summary>
/// A partner id we have successfully connected to, kept most-recent-first.
/// </summary>
public sealed record RecentConnection(string PartnerId, DateTimeOffset LastConnectedAt)
{
    /// <summary>
    /// Human-friendly label, e.g. "today, 11:32 AM", "yesterday, 03:04 PM" or "05 Mar 2024".
    /// </summary>
    public string LastConnectedLabel
    {
        // Example: a 09:15 UTC entry shown on the same local day reads "today, 09:15 AM" in a UTC
        // zone; older than yesterday shows only the date.
        get
        {
            var localTime = LastConnectedAt.ToLocalTime();
            var today = DateTimeOffset.Now.Date;
            var time = localTime.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);

            if (localTime.Date == today)
            {
                return $"today, {time}";
            }

            if (localTime.Date == today.AddDays(-1))
            {
                return $"yesterday, {time}";
            }

            return localTime.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>
/// Persists up to ten recently connected partner ids, stored locally per user.
/// </summary>
public static class RecentConnectionsStore
{
    private const int MaxEntries = 10;

    private static string FilePath
    {
        get
        {
            var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(baseDirectory, "NormeTec", "recent-connections.json");
        }
    }

    public static IReadOnlyList<RecentConnection> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return Array.Empty<RecentConnection>();
            }

            var json = File.ReadAllText(FilePath);
            var items = JsonSerializer.Deserialize<List<RecentConnection>>(json);
            // Entries with blank ids are dropped and the rest re-sorted, so a hand-edited file
            // still loads newest-first.
            return items?
                .Where(item => !string.IsNullOrWhiteSpace(item.PartnerId))
                .OrderByDescending(item => item.LastConnectedAt)
                .ToList()
                ?? (IReadOnlyList<RecentConnection>)Array.Empty<RecentConnection>();
        }
        catch
        {
            return Array.Empty<RecentConnection>();
        }
    }

    public static void Record(string partnerId)
    {
        // Digits only, so "123 456 789" and "123-456-789" are the same partner and deduplicate.
        var normalized = NormalizePartnerId(partnerId);
        // Ids with no digits are ignored.
        if (normalized.Length == 0)
        {
            return;
        }

        try
        {
            var current = Load()
                .Where(item => NormalizePartnerId(item.PartnerId) != normalized)
                .ToList();

            // Most recent first: the freshly used id always moves to the top.
            current.Insert(0, new RecentConnection(FormatPartnerId(normalized), DateTimeOffset.UtcNow));

            // Keeps at most MaxEntries; the oldest fall off once the new entry is inserted.
            var trimmed = current.Take(MaxEntries).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(trimmed));
        }
        catch
        {
            // Persisting history is best-effort; never fail a connection over it.
        }
    }

    internal static string NormalizePartnerId(string value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    // Partner ids are 9 digits, shown as "NNN NNN NNN".
    internal static string FormatPartnerId(string digits)
    {
        // Non-9-digit ids are stored unformatted.
        if (digits.Length != 9)
        {
            return digits;
        }

        return $"{digits[..3]} {digits[3..6]} {digits[6..]}";
    }
}
