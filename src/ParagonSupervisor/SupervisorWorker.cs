using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Hosting;

namespace ParagonSupervisor;

class SupervisorWorker : BackgroundService
{
    readonly string _watchdogExePath;
    readonly string _playerExePath;
    readonly string _watchdogProcessName;
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ParagonPlayer", "supervisor.log");
    static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    // The Watchdog proves it's actually alive by touching a timestamp file on
    // its own watchdog cycle. If the file hasn't been touched in this long,
    // the Watchdog is counted as hung/frozen, even though "is the process
    // there?" alone says everything is fine. The liveness check here runs on
    // its own independent CheckInterval, so keep the threshold comfortably
    // above the Watchdog's own longest single-cycle work.
    static readonly string WatchdogLivenessPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ParagonPlayer", "watchdog-liveness.txt");
    static readonly TimeSpan WatchdogFreezeThreshold = TimeSpan.FromSeconds(90);

    // How long to sit idle before the first check at all.
    static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(60);

    public SupervisorWorker(string watchdogExePath, string playerExePath, string watchdogProcessName)
    {
        _watchdogExePath = watchdogExePath;
        _playerExePath = playerExePath;
        _watchdogProcessName = watchdogProcessName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Log($"ParagonSupervisor started. Watching for \"{_watchdogProcessName}\", " +
            $"relaunching from \"{_watchdogExePath}\" (which will in turn launch \"{_playerExePath}\").");

        // A grace period before the very first check, so a plain boot-time
        // start (when the whole stack is trying to come up together) doesn't
        // race the Watchdog's own initial startup and produce a spurious
        // "not running" log and an immediate (possibly redundant) relaunch.
        try { await Task.Delay(InitialDelay, stoppingToken); } catch (TaskCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                CheckAndRelaunchIfMissing();
            }
            catch (Exception ex)
            {
                // One thrown exception out of this loop would end the checking
                // for good. The whole point of this body is "keep checking
                // forever," so a failure here gets logged and swallowed rather
                // than letting ExecuteAsync exit.
                Log($"Supervisor loop error (ignored, continuing): {ex.Message}");
            }

            try { await Task.Delay(CheckInterval, stoppingToken); }
            catch (TaskCanceledException) { break; }
        }
    }

    void CheckAndRelaunchIfMissing()
    {
        var processes = Process.GetProcessesByName(_watchdogProcessName);
        foreach (var other in processes.Skip(1)) other.Dispose();
        using var existing = processes.FirstOrDefault();
        if (existing != null)
        {
            if (!IsWatchdogFrozen(out var staleness))
                return;  // Running and its liveness signal is fresh: nothing to do.

            // The process is still there, but its liveness file has gone
            // stale. That's a hang, not a crash (the process still *exists*,
            // it just isn't doing its job), so it's not something a plain
            // "is it running?" check alone could ever catch. Kill it and
            // launch a fresh Watchdog exactly as the ordinary "not running"
            // path below does.
            Log($"\"{_watchdogProcessName}\" is running but its liveness signal is " +
                $"{staleness.TotalSeconds:0}s old (threshold " +
                $"{WatchdogFreezeThreshold.TotalSeconds:0}s) -- treating as frozen.");
            try
            {
                existing.Kill();
                // The fresh Watchdog hasn't touched the liveness file yet: drop the stale one,
                // so the next check doesn't judge the new instance frozen before its first cycle.
                File.Delete(WatchdogLivenessPath);
            }
            catch (Exception ex) { Log($"Couldn't kill the frozen \"{_watchdogProcessName}\" process (continuing to relaunch anyway): {ex.Message}"); }
        }
        else
        {
            Log($"\"{_watchdogProcessName}\" isn't running -- attempting to relaunch it into the active desktop session.");
        }

        if (SessionLauncher.TryLaunchInActiveSession(_watchdogExePath, _playerExePath, out var error))
            Log("Relaunch succeeded.");
        else
            Log($"Relaunch did not happen: {error}. Will retry on the next check.");
    }

    static bool IsWatchdogFrozen(out TimeSpan staleness)
    {
        staleness = TimeSpan.Zero;

        // No liveness file at all isn't "frozen" by this definition: it just
        // means the Watchdog hasn't completed its first iteration yet.
        if (!File.Exists(WatchdogLivenessPath))
            return false;

        var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(WatchdogLivenessPath);
        if (age <= WatchdogFreezeThreshold)
            return false;

        staleness = age;
        return true;
    }

    static void Log(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        Console.WriteLine(line);
        try
        {
            var dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch
        {
            // Logging is best-effort; never let it stop the supervisor loop.
        }
    }
}
