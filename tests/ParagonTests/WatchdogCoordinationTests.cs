/*
 * Checks the marker files under LocalApplicationData that WatchdogCoordination reads and writes. A
 * clear-cache flag reads true only once. A heartbeat failure streak start time round-trips, and a
 * pending restart event reads back as text; each reads as absent once cleared.
 */
using ParagonPlayer;
using Xunit;

namespace ParagonTests;

public class WatchdogCoordinationTests
{
    private static readonly string PlayerDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParagonPlayer");

    [Fact]
    public void ClearCacheFlag_IsConsumedOnce()
    {
        WatchdogCoordination.MarkClearCacheOnNextStart();

        Assert.True(WatchdogCoordination.ConsumeClearCacheOnNextStartFlag());
        Assert.False(WatchdogCoordination.ConsumeClearCacheOnNextStartFlag());
    }

    [Fact]
    public void HeartbeatFailureStreakStart_RoundTripsAndReadsAbsentWhenClearedOrUnreadable()
    {
        // Millisecond precision and Utc kind must both survive the round-trip through the file.
        var startedAt = new DateTime(2026, 3, 1, 4, 5, 6, 789, DateTimeKind.Utc);
        WatchdogCoordination.MarkHeartbeatFailureStreakStart(startedAt);

        var read = WatchdogCoordination.ReadHeartbeatFailureStreakStart();
        Assert.Equal(startedAt, read);
        Assert.Equal(DateTimeKind.Utc, read!.Value.Kind);

        WatchdogCoordination.ClearHeartbeatFailureStreakStart();
        Assert.Null(WatchdogCoordination.ReadHeartbeatFailureStreakStart());

        // Unparseable contents read as null rather than throwing; the last Clear leaves no file
        // behind for later runs.
        File.WriteAllText(Path.Combine(PlayerDir, "heartbeat-failure-streak-start.txt"), "not a time");
        Assert.Null(WatchdogCoordination.ReadHeartbeatFailureStreakStart());
        WatchdogCoordination.ClearHeartbeatFailureStreakStart();
    }

    [Fact]
    public void PendingRestartEvent_ReadsWhatTheWatchdogWrote_AndIsAbsentOnceCleared()
    {
        Directory.CreateDirectory(PlayerDir);
        // The trailing newline is dropped on read, and the second Clear below shows clearing
        // tolerates a missing file.
        File.WriteAllText(Path.Combine(PlayerDir, "pending-restart-event.txt"), "watchdog_restart\n");

        Assert.Equal("watchdog_restart", WatchdogCoordination.ReadPendingRestartEventMarker());

        WatchdogCoordination.ClearPendingRestartEventMarker();
        Assert.Null(WatchdogCoordination.ReadPendingRestartEventMarker());
        WatchdogCoordination.ClearPendingRestartEventMarker();
    }
}
