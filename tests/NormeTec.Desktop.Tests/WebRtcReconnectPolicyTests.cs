/*
 * Checks WebRtcReconnectPolicy's attempt limit and backoff schedule through its static methods
 * alone.
 */
using NormeTec.Desktop.Core.RemoteSession;

namespace NormeTec.Desktop.Tests;

public class WebRtcReconnectPolicyTests
{
    /// <summary>
    /// Attempts 1 to 5 are allowed, while 0 and 6 are refused, and a terminal or disposed session
    /// refuses even attempt 1.
    /// </summary>
    [Theory]
    [InlineData(0, false, false, false)]
    [InlineData(1, false, false, true)]
    [InlineData(5, false, false, true)]
    [InlineData(6, false, false, false)]
    [InlineData(1, true, false, false)]
    [InlineData(1, false, true, false)]
    public void CanAttempt_AllowsOneToFiveOnALiveSession(int attempt, bool terminal, bool disposed, bool expected)
    {
        Assert.Equal(expected, WebRtcReconnectPolicy.CanAttempt(attempt, terminal, disposed));
    }

    [Fact]
    public void GetBackoffDelay_DoublesUpToFourSeconds()
    {
        var delays = Enumerable.Range(1, 6).Select(a => WebRtcReconnectPolicy.GetBackoffDelay(a).TotalMilliseconds);

        // The delay starts at 250 ms and doubles per attempt, 250 × 2^(n−1). It reaches 4000 at
        // attempt 5 and stays capped there at attempt 6.
        Assert.Equal(new double[] { 250, 500, 1000, 2000, 4000, 4000 }, delays);
    }
}
