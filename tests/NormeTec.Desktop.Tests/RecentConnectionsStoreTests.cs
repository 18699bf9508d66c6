/*
 * Tests RecentConnectionsStore: ids are normalized to digits and formatted, duplicates merge
 * newest first, only ten are kept, and the last-connected label reads today, yesterday or a date.
 */
using NormeTec.Desktop.UI;

namespace NormeTec.Desktop.Tests;

public class RecentConnectionsStoreTests
{
    /// <summary>
    /// Each test starts with an empty store in a fresh app data folder.
    /// </summary>
    public RecentConnectionsStoreTests() => TestEnvironment.UseFreshAppDataFolder();

    [Fact]
    public void Record_NormalisesFormatsAndMergesNewestFirst()
    {
        // "123-456-789" and "123456789" normalize to the same id, so the later record moves it to
        // the front. "12 34" becomes "1234", and "no digits" leaves nothing and is not stored.
        // Only nine-digit ids get spaced groups.
        RecentConnectionsStore.Record("123-456-789");
        RecentConnectionsStore.Record("12 34");
        RecentConnectionsStore.Record("no digits");
        RecentConnectionsStore.Record("123456789");

        var ids = RecentConnectionsStore.Load().Select(item => item.PartnerId);

        Assert.Equal(new[] { "123 456 789", "1234" }, ids);
    }

    [Fact]
    public void Record_KeepsTheTenNewest()
    {
        for (var i = 0; i < 12; i++)
        {
            RecentConnectionsStore.Record($"10000000{i:D2}");
            // The pause gives each record a distinct timestamp, so newest-first ordering is
            // certain.
            Thread.Sleep(2);
        }

        var ids = RecentConnectionsStore.Load().Select(item => item.PartnerId).ToList();

        Assert.Equal(10, ids.Count);
        Assert.Equal("1000000011", ids[0]);
        // Twelve ids are recorded and ten kept, so the two oldest, ending 00 and 01, are dropped.
        Assert.Equal("1000000002", ids[^1]);
    }

    [Fact]
    public void LastConnectedLabel_SaysTodayYesterdayOrTheDate()
    {
        var now = DateTimeOffset.Now;
        // The time uses a 12-hour clock with AM/PM in the invariant culture; dates older than
        // yesterday show as day, month and year.
        var time = now.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);

        Assert.Equal($"today, {time}", new RecentConnection("1", now).LastConnectedLabel);
        Assert.Equal($"yesterday, {time}", new RecentConnection("1", now.AddDays(-1)).LastConnectedLabel);
        Assert.Equal("05 Mar 2024", new RecentConnection("1", new DateTimeOffset(2024, 3, 5, 12, 0, 0, TimeSpan.Zero)).LastConnectedLabel);
    }
}
