/*
 * Checks the echo suppression in ClipboardSyncCoordinator: text accepted from the peer is not sent
 * back, text sent is not accepted back, and nothing passes while the coordinator is stopped.
 */
using NormeTec.Desktop.Core.RemoteSession;

namespace NormeTec.Desktop.Tests;

public class ClipboardSyncCoordinatorTests
{
    [Fact]
    public void SuppressesEchoesInBothDirections()
    {
        var coordinator = new ClipboardSyncCoordinator();
        coordinator.Start();

        // After "remote" comes in, sending "remote" is refused as an echo, while "local" goes out.
        // An incoming "local" is then refused, but "remote" is accepted again.
        Assert.True(coordinator.TryAcceptRemoteText("remote", out _));
        Assert.False(coordinator.TryPrepareLocalSend("remote", out _));
        Assert.True(coordinator.TryPrepareLocalSend("local", out var toSend));
        Assert.Equal("local", toSend);
        Assert.False(coordinator.TryAcceptRemoteText("local", out _));
        Assert.True(coordinator.TryAcceptRemoteText("remote", out _));
    }

    [Fact]
    public void DoesNothingWhileInactiveAndForgetsTextOnRestart()
    {
        var coordinator = new ClipboardSyncCoordinator();
        // Before Start both directions are refused.
        Assert.False(coordinator.TryAcceptRemoteText("text", out _));
        Assert.False(coordinator.TryPrepareLocalSend("text", out _));

        coordinator.Start();
        Assert.True(coordinator.TryAcceptRemoteText("text", out _));
        coordinator.Stop();
        Assert.False(coordinator.IsActive);
        Assert.False(coordinator.TryPrepareLocalSend("other", out _));

        // After Stop and Start, the earlier "text" is forgotten, so sending it is not treated as
        // an echo.
        coordinator.Start();
        Assert.True(coordinator.TryPrepareLocalSend("text", out _));
    }
}
