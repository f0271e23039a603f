using System;
using System.Globalization;
using System.IO;

namespace ParagonPlayer;

/// <summary>
/// Marker files in <c>%LocalAppData%\ParagonPlayer\</c> that the player and the Watchdog (a
/// separate program that relaunches the player) use to tell each other what happened across a
/// restart. A missing or unreadable file reads as absent, and no call here throws: a marker
/// that can't be written is logged and otherwise ignored.
/// </summary>
public static class WatchdogCoordination
{
    private static readonly string MarkerDirectory =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ParagonPlayer");

    private static readonly string ClearCacheFlagPath = Path.Combine(MarkerDirectory, "clear-cache-on-next-start.flag");
    private static readonly string PendingRestartEventPath = Path.Combine(MarkerDirectory, "pending-restart-event.txt");
    private static readonly string HeartbeatFailureStreakPath = Path.Combine(MarkerDirectory, "heartbeat-failure-streak-start.txt");
    private static readonly string HealthSignalPath = Path.Combine(MarkerDirectory, "player-health.txt");
    private static readonly string IntentionalExitPath = Path.Combine(MarkerDirectory, "intentional-exit.flag");
    private static readonly string ScheduledRebootPath = Path.Combine(MarkerDirectory, "scheduled-reboot.flag");

    /// <summary>
    /// True once if a restart asked for a clean cache; the flag is deleted as it is read.
    /// </summary>
    public static bool ConsumeClearCacheOnNextStartFlag()
    {
        if (!File.Exists(ClearCacheFlagPath)) return false;
        DeleteMarker(ClearCacheFlagPath);
        return true;
    }

    public static void MarkClearCacheOnNextStart() => WriteMarker(ClearCacheFlagPath, NowText());

    /// <summary>
    /// The restart event type (e.g. <c>watchdog_restart</c>) the Watchdog wrote when it
    /// relaunched the player, or null. The Watchdog only leaves this marker rather than reporting
    /// the event itself: a restart often follows an outage, and the player's heartbeat, which
    /// retries until one gets through, is the one path sure to deliver it. The player clears the
    /// marker once a heartbeat carrying it succeeds.
    /// </summary>
    public static string? ReadPendingRestartEventMarker() => ReadMarker(PendingRestartEventPath);

    public static void ClearPendingRestartEventMarker() => DeleteMarker(PendingRestartEventPath);

    /// <summary>
    /// When the current heartbeat-failure streak began (UTC), kept on disk so a restart mid-streak
    /// still reports the full outage on recovery; null when there is no streak.
    /// </summary>
    public static DateTime? ReadHeartbeatFailureStreakStart()
    {
        var text = ReadMarker(HeartbeatFailureStreakPath);
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startedAt)
            ? startedAt
            : null;
    }

    public static void MarkHeartbeatFailureStreakStart(DateTime startedAtUtc) =>
        WriteMarker(HeartbeatFailureStreakPath, startedAtUtc.ToString("o", CultureInfo.InvariantCulture));

    public static void ClearHeartbeatFailureStreakStart() => DeleteMarker(HeartbeatFailureStreakPath);

    /// <summary>
    /// Rewritten every minute with the current UTC time; the Watchdog counts a player whose signal
    /// has gone stale as hung.
    /// </summary>
    public static void WriteHealthSignal() => WriteMarker(HealthSignalPath, NowText());

    /// <summary>
    /// Tells the Watchdog the next exit is deliberate (Esc, a relaunch), not a crash to recover.
    /// </summary>
    public static void MarkIntentionalExit() => WriteMarker(IntentionalExitPath, NowText());

    /// <summary>
    /// Tells the Watchdog the coming reboot is planned, so the next start isn't counted as a
    /// recovery.
    /// </summary>
    public static void MarkScheduledReboot() => WriteMarker(ScheduledRebootPath, NowText());

    private static string NowText() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    private static string? ReadMarker(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path).Trim();
            return text.Length == 0 ? null : text;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteMarker(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(MarkerDirectory);
            File.WriteAllText(path, text);
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Watchdog coordination: couldn't write {Path.GetFileName(path)} -- {ex.Message}");
        }
    }

    private static void DeleteMarker(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Watchdog coordination: couldn't delete {Path.GetFileName(path)} -- {ex.Message}");
        }
    }
}
