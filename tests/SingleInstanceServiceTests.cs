/*
 * Checks the per-user lock file and activation pipe, with two service objects in one process
 * competing for both.
 */
using Daremote.Client.Services;
using Xunit;

namespace Daremote.Client.Tests;

public class SingleInstanceServiceTests
{
    [Fact]
    public void LockIsHeldUntilReleasedOrDisposed()
    {
        using var first = new SingleInstanceService();
        using var second = new SingleInstanceService();
        Assert.True(first.TryAcquire());
        // The open fails because the first object holds the file with no sharing.
        Assert.False(second.TryAcquire());

        first.ReleaseForRelaunch();
        Assert.False(first.IsAcquired);
        Assert.True(second.TryAcquire());
        second.Dispose();
        // Dispose frees the lock, so the first object can take it back.
        Assert.True(first.TryAcquire());
    }

    [Fact]
    public void EachSignalReachesTheListenerUntilReleased()
    {
        using var running = new SingleInstanceService();
        using var duplicate = new SingleInstanceService();
        using var signals = new SemaphoreSlim(0);
        Assert.True(running.TryAcquire());
        running.StartActivationListener(() => signals.Release());
        for (var i = 0; i < 2; i++)
        {
            Assert.True(duplicate.TrySignalExistingInstance(1500));
            // Two rounds show the listener opens a fresh pipe after each connection.
            Assert.True(signals.Wait(1500));
        }

        running.ReleaseForRelaunch();
        // With no server pipe left, Connect times out and returns false.
        Assert.False(duplicate.TrySignalExistingInstance(100));
    }
}
