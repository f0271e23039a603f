using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ParagonPlayer;

public partial class App : Application
{
    private readonly List<MonitorWindow> _monitorWindows = new();
    private List<System.Windows.Forms.Screen> _screens = new();
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(120);

    private bool _isOfflineHold;
    private DateTime? _reconnectFirstSeenAt;
    /// <summary>
    /// Equal to the poll interval, so a reconnect needs at least two successful polls. The first
    /// success only records _reconnectFirstSeenAt, and a later poll at least 60 s after it clears
    /// the hold. For example, successes at t=0 s and t=60 s resume at t=60 s, while a tick landing
    /// at 59.9 s waits for the next one.
    /// </summary>
    private static readonly TimeSpan ReconnectStabilityWindow = PollInterval;
    private DispatcherTimer? _pollTimer;
    private DispatcherTimer? _heartbeatTimer;
    private DispatcherTimer? _maintenanceTimer;
    private static readonly TimeSpan MaintenanceCheckInterval = TimeSpan.FromSeconds(60);

    // Prevents two ParagonPlayer instances (e.g. the auto-start launch plus a
    // manual double-click, or a Watchdog relaunch racing an operator-started
    // copy) from both running and opening windows on the same monitors. The
    // named mutex is created Global\ so it is shared across all sessions/users
    // on the machine, not just the current login -- a second instance in a
    // different session also sees it. Released automatically if the owning
    // process dies, so a crashed player never permanently blocks a restart.
    private static readonly string SingleInstanceMutexName = @"Global\ParagonPlayer_SingleInstance";
    private Mutex? _singleInstanceMutex;
    private DeviceCredentials? _credentials;
    private const int MaintenanceWindowHour = 2; // 2:00 local time
    private string? _timeZoneId;
    private string? _lastMidnightReloadLocalDate;
    private DateTime? _lastMidnightReloadAtUtc;

    // Authoritative Windows boot time, from the OS's own tick counter
    // (Environment.TickCount64 = ms since boot) rather than any clock we can
    // drift. Used for the 6-day reboot calculation rather than trusting a
    // System.Diagnostics.Stopwatch, which counts from when our own process
    // started, not actual machine uptime -- a player relaunched by the
    // Watchdog or a Re-pair would otherwise falsely look "newly started."
    private static DateTime WindowsBootTimeUtc =>
        DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    private DispatcherTimer? _watchdogSignalTimer;
    private DispatcherTimer? _displayChangeDebounceTimer;
    private static readonly TimeSpan SixDayRebootThreshold = TimeSpan.FromDays(6);
    private static readonly TimeSpan WatchdogSignalInterval = TimeSpan.FromSeconds(60);
    private string? _lastSixDayRebootLocalDate;
    private string? _pendingRestartEventType;

    // Set while an administrator has stopped this Device from the Admin
    // Console (DeviceConfig.PlaybackEnabled = false). The Player stays
    // running so it keeps polling to learn when it's started again --
    // windows are simply Hide()'d, which surfaces the Windows desktop
    // underneath. Distinct from an offline hold: this is a deliberate admin
    // action, not a network failure, so once playback is re-enabled the
    // Player resumes immediately rather than waiting for a new stable
    // reconnect.
    private bool _playbackStopped;

    // Purely local pause from the tray (TrayIcon's "Pause"/"Resume"). Unlike
    // `_playbackStopped` (an admin's remote decision), this is this PC's own
    // operator blanking the screen until they resume it in person. Polling,
    // heartbeats and the watchdog signal keep running unaffected, so this
    // state is never mistaken for an outage; the monitor windows are simply
    // hidden while paused.
    private bool _locallyPaused;
    private TrayIcon? _trayIcon;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

        // Must run before anything else (WebView2 install, opening windows,
        // etc.) -- if another instance already owns this mutex, do the
        // minimum needed to exit cleanly and say so in the log, rather than
        // proceeding to open a second set of windows on top of the
        // already-running instance's monitors.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out bool createdNew);
        // With initiallyOwned true but the name already existing, this instance does not own the
        // mutex. It is disposed without release, and OnExit then finds it null.
        if (!createdNew)
        {
            PlayerLog.Write("Startup: another ParagonPlayer instance is already running (single-instance lock already held) -- exiting immediately without opening any windows. This is the fix for the 'two players running' bug: a duplicate launch now refuses to start a second copy instead of both instances opening windows on the same monitors.");
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        // Runs before WebView2 setup and before any window opens, so nothing holds the cache
        // folder or reads the old config.
        if (WatchdogCoordination.ConsumeClearCacheOnNextStartFlag())
        {
            PlayerLog.Write("Startup: a restart requested a clean cache -- clearing WebView2 cache and cached config before doing anything else.");
            ClearWebViewCache();
            ConfigCache.Clear();
        }

        _pendingRestartEventType = WatchdogCoordination.ReadPendingRestartEventMarker();
        if (_pendingRestartEventType != null)
        {
            PlayerLog.Write($"Startup: Watchdog left a \"{_pendingRestartEventType}\" restart-event marker -- will report it on the next heartbeat.");
        }

        // Resume a heartbeat-failure streak carried across a process restart
        // (e.g. the Watchdog killing us mid-streak) -- only meaningful if we
        // actually went offline in the first place.
        _heartbeatFailureStreakStartedAtUtc = WatchdogCoordination.ReadHeartbeatFailureStreakStart();
        if (_heartbeatFailureStreakStartedAtUtc.HasValue)
        {
            PlayerLog.Write($"Startup: resuming a heartbeat-failure streak that began at {_heartbeatFailureStreakStartedAtUtc:o} (persisted from before this restart) -- an eventual recovery will report the full duration.");
        }
        await WebView2Installer.EnsureInstalledAsync();

        // This is a headless display device: its only UI is the windows opened
        // below (plus the pairing window if there's no saved pairing yet).
        // Leaving WPF's default OnLastWindowClose shutdown mode in place meant
        // that if the startup flow exited without ever opening a window --
        // e.g. MonitorWindow construction throwing mid-startup -- WPF could
        // quit the whole process before the configuration-error MessageBox
        // (or anything else) could show. OnExplicitShutdown opts this out
        // entirely; the process only exits where Shutdown() is called
        // deliberately.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var credentials = DeviceCredentialStore.Load();
        // Affects only the wording of the configuration-error message below.
        var pairedThisSession = credentials == null;

        if (credentials == null)
        {
            var pairingWindow = new PairingWindow();
            var paired = pairingWindow.ShowDialog();
            // Cancelling pairing, or closing the window without a result, ends the process,
            // because there is nothing to show without credentials.
            if (paired != true || pairingWindow.Result == null)
            {
                Shutdown();
                return;
            }

            credentials = pairingWindow.Result;
        }

        _credentials = credentials;
        // Monitors are numbered left to right by their X origin. OpenOrUpdateMonitorWindows pairs
        // them by index with Displays sorted by MonitorOrder.
        _screens = System.Windows.Forms.Screen.AllScreens.OrderBy(s => s.Bounds.X).ToList();
        PlayerLog.Write(
            $"Startup: Windows reports {_screens.Count} monitor(s) attached to this PC " +
            $"({string.Join(", ", _screens.Select((s, idx) => $"#{idx + 1} {s.DeviceName} at x={s.Bounds.X}"))}). " +
            "Each one gets matched to a Display by monitor_order, left-to-right -- a Display with no corresponding monitor here (e.g. TV2's config exists but only one monitor is plugged into this PC) will never show anything, no matter what the resolved schedule says.");

        // Re-sync on any display-configuration change (resolution change,
        // monitor plugged/unplugged). Without this, a monitor that fails to
        // acquire its content once -- e.g. its only monitor momentarily absent
        // during Windows logon -- would wait forever for a config change that
        // may never happen.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        var cachedConfig = ConfigCache.Load();
        if (cachedConfig != null)
        {
            // No windows open while stopped. They are created later, when a fetch reports playback
            // enabled.
            if (!cachedConfig.PlaybackEnabled)
            {
                _playbackStopped = true;
                PlayerLog.Write("Startup: cached config shows the service was stopped by an admin. Not showing content until it's started again from the Admin Console.");
            }
            else
            {
                PlayerLog.Write($"Startup: showing cached config (revision {cachedConfig.ConfigRevision}, {cachedConfig.Displays.Count} displays) while fetching fresh config.");
                OpenOrUpdateMonitorWindows(cachedConfig);
            }
        }
        else
        {
            PlayerLog.Write("Startup: no cached config found. Waiting on live fetch.");
        }

        var fetchedConfig = await TryRefreshConfigAsync();
        if (_timeZoneId != null)
        {
            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById(_timeZoneId);
                // Seeding today's date here means the first maintenance tick after launch does not
                // rebuild every WebView2. The midnight reload first fires when the local date next
                // changes.
                _lastMidnightReloadLocalDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).ToString("yyyy-MM-dd");
            }
            catch (Exception scheduleEx)
            {
                PlayerLog.Write($"Startup: couldn't resolve time zone \"{_timeZoneId}\" for maintenance scheduling — {scheduleEx.Message}");
            }
        }
        // The process exits only when there is neither live nor cached config. With a cache, it
        // keeps running and playing offline.
        if (!fetchedConfig && cachedConfig == null)
        {
            System.Windows.MessageBox.Show(
                $"{(pairedThisSession ? "Paired successfully, but couldn't fetch configuration from the server" : "Couldn't fetch configuration using the previously saved pairing")}.\n\n" +
                $"Check player.log in %LocalAppData%\\ParagonPlayer for details.\n\n" +
                $"Checklist:\n" +
                $"  1. Is the Firebase emulator running (npm run emulators, in paragon-backend)?\n" +
                $"  2. If \"Unknown device\": delete %LocalAppData%\\ParagonPlayer\\device.dat, run npm run seed:test-device for a fresh code, and pair again.",
                "Paragon Player — Configuration error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown();
            return;
        }

        _pollTimer = new DispatcherTimer { Interval = PollInterval };
        // Each tick fetches independently. A slow fetch can overlap the next tick, because
        // DispatcherTimer does not wait for the async handler.
        _pollTimer.Tick += async (_, _) => await TryRefreshConfigAsync();
        _pollTimer.Start();

        _heartbeatTimer = new DispatcherTimer { Interval = HeartbeatInterval };
        _heartbeatTimer.Tick += async (_, _) => await SendHeartbeatAsync();
        _heartbeatTimer.Start();
        // Sends one heartbeat now instead of waiting the full 120 s for the first tick.
        _ = SendHeartbeatAsync();

        _maintenanceTimer = new DispatcherTimer { Interval = MaintenanceCheckInterval };
        // Also fires every 60 s, which is how the midnight date change and the 2:00 reboot hour
        // are detected to within about a minute.
        _maintenanceTimer.Tick += async (_, _) => await CheckMaintenanceActionsAsync();
        _maintenanceTimer.Start();

        // Separate, faster cadence than the admin-facing heartbeat above: the
        // Watchdog can't see the cloud heartbeat, so this local signal is how
        // it learns the player is alive without waiting out the full 2-minute
        // heartbeat interval.
        _watchdogSignalTimer = new DispatcherTimer { Interval = WatchdogSignalInterval };
        _watchdogSignalTimer.Tick += (_, _) => WatchdogCoordination.WriteHealthSignal();
        _watchdogSignalTimer.Start();
        // Writes the first signal now, so the Watchdog sees the player as alive from startup.
        WatchdogCoordination.WriteHealthSignal();

        _trayIcon = new TrayIcon();
        _trayIcon.RefreshRequested += OnTrayRefreshRequested;
        _trayIcon.PauseResumeToggled += OnTrayPauseResumeToggled;
        _trayIcon.RestartRequested += () => RelaunchPlayer("Restart Player (tray)");
        _trayIcon.RepairRequested += OnTrayRepairRequested;
    }

    private async void OnTrayRefreshRequested()
    {
        // Same scope as the reload_content command: fetch fresh config and
        // reload every open window's content, never clearing the WebView2
        // cache or relaunching. No command result is reported for a local
        // refresh.
        try
        {
            PlayerLog.Write("Tray: Refresh requested.");
            await ExecuteReloadContentAsync(targetDisplayId: null);
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Tray Refresh: FAILED — {ex.Message}");
        }
    }

    private void OnTrayPauseResumeToggled()
    {
        // The tray label is kept in step with the flag on every toggle.
        _locallyPaused = !_locallyPaused;
        _trayIcon?.SetPaused(_locallyPaused);

        if (_locallyPaused)
        {
            PlayerLog.Write("Tray: Pause requested. Hiding content windows until Resume.");
            foreach (var window in _monitorWindows) window.Hide();
            return;
        }

        if (_playbackStopped)
        {
            // Resuming here while the service is still stopped from the Admin
            // Console would show content the admin deliberately turned off --
            // the admin's stop is still in effect, and its own start is what
            // brings this back, not this tray toggle.
            PlayerLog.Write("Tray: Resume requested, but an admin has separately stopped this Device from the Admin Console -- staying hidden until that's started again too.");
            return;
        }

        PlayerLog.Write("Tray: Resume requested. Restoring content.");
        foreach (var window in _monitorWindows) window.Show();
    }

    private void OnTrayRepairRequested()
    {
        PlayerLog.Write("Tray: Re-pair requested.");
        ClearPairingAndRelaunch("Re-pair (tray)");
    }

    /// <summary>
    /// Safe-window maintenance, checked in player-local time:
    /// - Once per local day (on the first check after midnight), rebuild every
    ///   WebView2 and clean up orphaned cached content -- skipped while in an
    ///   offline hold.
    /// - Once per local day, if Windows has been up for 6+ days and it's
    ///   2 AM, reboot (uses a Windows clock source for the uptime
    ///   calculation, never this process's own process-start stopwatch).
    /// </summary>
    private async Task CheckMaintenanceActionsAsync()
    {
        // There is no maintenance until a fetch has supplied a time zone. A player that has only
        // cached config and has never fetched successfully skips both actions.
        if (_timeZoneId == null) return;

        DateTime localNow;
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(_timeZoneId);
            localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Maintenance check: couldn't resolve time zone \"{_timeZoneId}\" — {ex.Message}");
            return;
        }

        await CheckMidnightReloadAsync(localNow);
        CheckSixDayReboot(localNow);
    }

    private async Task CheckMidnightReloadAsync(DateTime localNow)
    {
        var localDate = localNow.ToString("yyyy-MM-dd");
        // The date is recorded only after the hold check passes. A day that began in an offline
        // hold therefore gets its reload on the first tick after the hold ends.
        if (_lastMidnightReloadLocalDate == localDate) return;
        if (_isOfflineHold) return;

        _lastMidnightReloadLocalDate = localDate;
        _lastMidnightReloadAtUtc = DateTime.UtcNow;
        PlayerLog.Write($"Midnight maintenance: rebuilding WebView2 for all displays for local date {localDate}.");

        // Safe because RebuildWebViewAsync reloads the currently applied local
        // content rather than advancing a schedule or pulling in new cloud
        // config. The remaining tradeoff is a brief visual reset if a
        // video/page happens to be on screen at that exact minute.
        // Iterates a copy, since a poll or display resync can open a window while a rebuild awaits.
        foreach (var window in _monitorWindows.ToList())
        {
            await window.RebuildWebViewAsync();
        }

        // Uses the last saved config, not a live one, to decide which cached content is still
        // referenced.
        ContentCache.RunOrphanGc(ConfigCache.Load());
    }

    private void CheckSixDayReboot(DateTime localNow)
    {
        // This reduces to Environment.TickCount64, so it is machine uptime, not process uptime.
        // For example, 6 days is 518,400,000 ms.
        var uptime = DateTime.UtcNow - WindowsBootTimeUtc;
        if (uptime < SixDayRebootThreshold) return;
        // Allows the reboot only during 2:00–2:59 local time. The 60 s ticks hit this hour
        // repeatedly, so the date guard below limits it to one attempt per local day.
        if (localNow.Hour != MaintenanceWindowHour) return;

        var localDate = localNow.ToString("yyyy-MM-dd");
        if (_lastSixDayRebootLocalDate == localDate) return;

        _lastSixDayRebootLocalDate = localDate;
        PlayerLog.Write($"Six-day reboot: Windows uptime is {uptime.TotalDays:0.0} days (past the " +
                        $"6-day threshold) and it's {MaintenanceWindowHour}:00 local time — rebooting now.");
        ExecuteRebootDevice();
    }


    private void ProcessDeliveredCommands(List<CommandDto> commands)
    {
        // Fire-and-forget per command, in the order the server returned them
        // (oldest first) -- matches the server's own contract that a command
        // here is already marked delivered and must not be dropped silently.
        try
        {
            foreach (var command in commands)
            {
                // Not awaited, so the commands run concurrently. Only their start order follows
                // the server's order, not their completion order.
                _ = ExecuteCommandAsync(command);
            }
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Command processing: FAILED — {ex.Message}");
        }
    }

    private async Task ExecuteCommandAsync(CommandDto command)
    {
        var http = new PairingClient();
        PlayerLog.Write($"Command received: {command.CommandType} (id={command.Id}, " +
                        $"target_display={command.TargetDisplayId ?? "all"})");

        try
        {
            // Report "running" before acting, so a command is never lost
            // silently.
            await http.ReportCommandResultAsync(_credentials!.DeviceToken, command.Id, "running");

            switch (command.CommandType)
            {
                case "reload_content":
                    await ExecuteReloadContentAsync(command.TargetDisplayId);
                    break;
                case "restart_player":
                    // The relaunch ends this process, so success is reported before it.
                    await http.ReportCommandResultAsync(_credentials!.DeviceToken, command.Id, "succeeded");
                    PlayerLog.Write($"Command {command.Id} succeeded.");
                    ExecuteRestartPlayer();
                    return;
                case "reboot_device":
                    ExecuteRebootDevice();
                    break;
                default:
                    throw new InvalidOperationException($"Unknown command_type: {command.CommandType}");
            }

            await http.ReportCommandResultAsync(_credentials!.DeviceToken, command.Id, "succeeded");
            PlayerLog.Write($"Command {command.Id} succeeded.");
        }
        catch (DeviceDeletedException)
        {
            HandleDeviceDeleted($"command {command.Id} result report");
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Command {command.Id} FAILED — {ex.Message}");
            try
            {
                await http.ReportCommandResultAsync(_credentials!.DeviceToken, command.Id, "failed", ex.Message);
            }
            catch (Exception reportEx)
            {
                PlayerLog.Write($"Also failed to report failure for command {command.Id} — {reportEx.Message}");
            }
        }
    }

    /// <summary>
    /// Fetch fresh config, apply it to the monitor window(s), and reload in
    /// place any targeted window whose content the fetch didn't change --
    /// never clears the WebView2 cache, never relaunches the process. The
    /// command only reports <c>failed</c> if a targeted Display has no open
    /// window.
    /// </summary>
    private async Task ExecuteReloadContentAsync(string? targetDisplayId)
    {
        var targets = targetDisplayId == null
            ? _monitorWindows.ToList()
            : _monitorWindows.Where(w => w.CurrentDisplayId == targetDisplayId).ToList();

        // A targeted Display with no open window throws, which ExecuteCommandAsync reports as
        // "failed". A null target means every window open now; one the fetch below opens has
        // just loaded its content.
        if (targetDisplayId != null && targets.Count == 0)
        {
            throw new InvalidOperationException($"No open window is currently showing Display {targetDisplayId}.");
        }

        // Snapshot each window's displayed URL before the fetch, so the
        // reload below can tell whether the fetch actually swapped content or
        // left the resolved selection unchanged.
        var previousUrls = targets.ToDictionary(w => w, w => w.CurrentContentUrl);

        if (!await TryRefreshConfigAsync())
        {
            // The fresh fetch failed (offline hold already noted by
            // TryRefreshConfigAsync itself); the windows still get a plain
            // reload below.
            PlayerLog.Write("Reload Content: couldn't fetch fresh config -- falling back to a plain reload of whatever's already showing.");
        }

        // Reload each window whose displayed content URL didn't change as part
        // of applying the fresh selection above -- a window whose URL moved
        // has already loaded its new content.
        foreach (var window in targets)
        {
            // Only windows whose URL did not change are force-reloaded. A window that received a
            // new URL from the fetch already loaded it.
            if (window.CurrentContentUrl == previousUrls[window])
            {
                await window.ForceReloadAsync();
            }
        }
    }

    private void ExecuteRestartPlayer()
    {
        RelaunchPlayer("Restart Player");
    }

    private void HandleDeviceDeleted(string context)
    {
        PlayerLog.Write($"Device deleted: {context}. Clearing local pairing and relaunching to the pairing screen.");
        ClearPairingAndRelaunch("Device deleted");
    }

    /// <summary>
    /// Wipe the local pairing and cached config, then relaunch (see
    /// <see cref="RelaunchPlayer"/>).
    /// </summary>
    private void ClearPairingAndRelaunch(string logContext)
    {
        DeviceCredentialStore.Clear();
        ConfigCache.Clear();
        RelaunchPlayer(logContext);
    }

    /// <summary>
    /// Close all windows, flag the WebView2 cache to be cleared on the next
    /// start, start a fresh process from this same executable and exit this
    /// one.
    ///
    /// If a new version was already staged onto disk (see PlayerUpdater), this
    /// deliberately does NOT Process.Start a successor itself: it flags the
    /// cache clear, shuts down, and lets the Watchdog relaunch the player so
    /// it can apply the staged update first.
    /// </summary>
    private void RelaunchPlayer(string logContext)
    {
        // On this path the player starts no successor and sets no intentional-exit marker. The
        // relaunch is left to the Watchdog.
        if (PlayerUpdater.HasPendingUpdate())
        {
            PlayerLog.Write($"{logContext}: an update is staged -- shutting down and letting the watchdog relaunch, so it can apply it.");
            WatchdogCoordination.MarkClearCacheOnNextStart();
            Shutdown();
            return;
        }

        PlayerLog.Write($"{logContext}: closing all content windows, clearing local cache, then starting a fresh instance.");

        _pollTimer?.Stop();
        _heartbeatTimer?.Stop();
        _maintenanceTimer?.Stop();
        _watchdogSignalTimer?.Stop();

        // Iterates a copy, so an error closing one window does not stop the rest, and the list can
        // be cleared afterwards.
        foreach (var window in _monitorWindows.ToList())
        {
            try
            {
                window.Close();
            }
            catch (Exception ex)
            {
                PlayerLog.Write($"{logContext}: error closing a window (continuing) -- {ex.Message}");
            }
        }
        _monitorWindows.Clear();

        // Both markers are written before the successor starts, so its startup
        // (ConsumeClearCacheOnNextStartFlag) already finds them.
        WatchdogCoordination.MarkClearCacheOnNextStart();
        WatchdogCoordination.MarkIntentionalExit();

        // The single-instance mutex is let go first, so the successor doesn't find it still held
        // and exit at once.
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;

        var exePath = Environment.ProcessPath;
        if (exePath != null)
        {
            // If the executable path is unknown, no successor is started, but this process still
            // shuts down.
            Process.Start(exePath);
        }

        Shutdown();
    }

    private void ExecuteRebootDevice()
    {
        PlayerLog.Write("Reboot Device: invoking `shutdown /r /t 5`.");
        // A reboot is a controlled shutdown -- note it first so the Watchdog
        // doesn't misattribute the next startup as a recovery.
        WatchdogCoordination.MarkScheduledReboot();
        var shutdown = new ProcessStartInfo
        {
            FileName = "shutdown",
            Arguments = @"/r /t 5 /c ""Paragon CMS: administrator requested reboot""",
            CreateNoWindow = true,
            UseShellExecute = false
        };
        Process.Start(shutdown);
    }

    private int _consecutiveHeartbeatFailures;
    private DateTime? _heartbeatFailureStreakStartedAtUtc;

    private async Task SendHeartbeatAsync()
    {
        if (_credentials == null) return;

        try
        {
            var http = new PairingClient();
            // The pending restart event rides along on every heartbeat until one succeeds. It is
            // cleared only after a successful send.
            await http.SendHeartbeatAsync(_credentials.DeviceToken, Connectivity.IsOnline(), Connectivity.LastSuccessfulContact, _pendingRestartEventType);

            if (_consecutiveHeartbeatFailures > 0)
            {
                PlayerLog.Write($"Heartbeat: recovered after {_consecutiveHeartbeatFailures} consecutive failure(s).");
            }

            if (_pendingRestartEventType != null)
            {
                // Delivered exactly once -- see WatchdogCoordination.ReadPendingRestartEventMarker's
                // doc for why Player (not the Watchdog's own direct one-off call) owns this
                // report; it can't reach the cloud while offline, so piggybacking on the
                // already-flushing heartbeat queue is the reliable path.
                PlayerLog.Write($"Heartbeat: reported pending restart event \"{_pendingRestartEventType}\" to the cloud.");
                WatchdogCoordination.ClearPendingRestartEventMarker();
                _pendingRestartEventType = null;
            }

            var recoveryStartedAt = _heartbeatFailureStreakStartedAtUtc;
            if (recoveryStartedAt.HasValue)
            {
                var recoveryDuration = DateTime.UtcNow - recoveryStartedAt.Value;
                PlayerLog.Write($"Heartbeat: connectivity recovered after {recoveryDuration.TotalMinutes:0.0} min " +
                                $"(started {recoveryStartedAt:o}).");

                try
                {
                    // A second heartbeat carries the recovery duration in whole minutes. For
                    // example, 37.4 min becomes "connectivity_recovered_after_37_min". Math.Round
                    // uses banker's rounding, so 2.5 min gives 2.
                    await http.SendHeartbeatAsync(
                        _credentials!.DeviceToken,
                        true,
                        Connectivity.LastSuccessfulContact,
                        $"connectivity_recovered_after_{(int)Math.Round(recoveryDuration.TotalMinutes)}_min");
                    PlayerLog.Write("Heartbeat: reported connectivity recovery to the cloud.");
                }
                catch (Exception metricEx)
                {
                    PlayerLog.Write($"Heartbeat: recovery metric report failed (continuing) — {metricEx.Message}");
                }

                // The streak is cleared even if the metric send failed, so the recovery is
                // reported at most once.
                WatchdogCoordination.ClearHeartbeatFailureStreakStart();
                _heartbeatFailureStreakStartedAtUtc = null;
            }
            _consecutiveHeartbeatFailures = 0;
        }
        catch (DeviceDeletedException)
        {
            HandleDeviceDeleted("heartbeat");
            return;
        }
        catch (Exception ex)
        {
            RecordHeartbeatFailure($"Heartbeat failed -- {ex.Message}");
        }
    }

    /// <summary>
    /// Logs each failure and, on the first failure of a streak, persists when
    /// the streak started via WatchdogCoordination, so a restart mid-streak
    /// can resume it and an eventual recovery reports the full duration.
    /// </summary>
    private void RecordHeartbeatFailure(string logMessage)
    {
        _consecutiveHeartbeatFailures++;
        // The start time is persisted only on the first failure. Later failures keep the original
        // start, so the duration spans the whole streak, including across restarts.
        if (!_heartbeatFailureStreakStartedAtUtc.HasValue)
        {
            _heartbeatFailureStreakStartedAtUtc = DateTime.UtcNow;
            WatchdogCoordination.MarkHeartbeatFailureStreakStart(_heartbeatFailureStreakStartedAtUtc.Value);
        }
        var streakDuration = DateTime.UtcNow - _heartbeatFailureStreakStartedAtUtc.Value;
        PlayerLog.Write($"{logMessage} (consecutive failures: {_consecutiveHeartbeatFailures}, " +
                        $"failing continuously for {streakDuration.TotalMinutes:0.0} min)");
    }

    private async Task<bool> TryRefreshConfigAsync()
    {
        try
        {
            var http = new PairingClient();
            var config = await http.GetConfigAsync(_credentials!.DeviceToken);

            PlayerLog.Write("Config fetch: succeeded. " +
                            string.Join(" | ", config.Displays.Select(d =>
                                $"{d.DisplayName}(order={d.MonitorOrder}) -> {d.ResolvedSourceUrl ?? "(none)"} " +
                                $"[slot={d.MatchedTimeSlotId ?? "none, using default"}]")));

            // Read timezone BEFORE the offline-hold early return -- maintenance
            // scheduling needs it even while the hold is still in effect.
            _timeZoneId = config.TimeZone;

            if (config.PlayerUpdate != null)
            {
                _ = PlayerUpdater.CheckAndStageAsync(config.PlayerUpdate);
            }

            if (config.Commands.Count > 0)
            {
                ProcessDeliveredCommands(config.Commands);
            }

            // While held, commands and update staging above still run on every successful fetch.
            // Only caching and applying the fetched config wait until the reconnect has held for
            // the full window.
            if (_isOfflineHold)
            {
                if (!_reconnectFirstSeenAt.HasValue)
                {
                    _reconnectFirstSeenAt = DateTime.UtcNow;
                    PlayerLog.Write(
                        $"Offline Hold: connectivity restored. Watching for a stable reconnect " +
                        $"({(int)ReconnectStabilityWindow.TotalSeconds}s) before resuming normal updates.");
                    // Returning true keeps current content on screen, because a success during
                    // confirmation must not apply a new schedule yet.
                    return true;
                }

                var elapsed = DateTime.UtcNow - _reconnectFirstSeenAt.Value;
                if (elapsed < ReconnectStabilityWindow)
                {
                    PlayerLog.Write($"Offline Hold: still confirming stable reconnect...");
                    return true;
                }

                PlayerLog.Write("Offline Hold: connectivity stable — resuming normal updates.");
                _isOfflineHold = false;
                _reconnectFirstSeenAt = null;
            }

            // Saved only after any offline hold has cleared, so the cache always holds a config
            // from a stable connection. This is also what ContentCache.RunOrphanGc and the next
            // cold start read.
            ConfigCache.Save(config);

            if (!config.PlaybackEnabled)
            {
                if (!_playbackStopped)
                {
                    PlayerLog.Write("Service stopped: an admin stopped playback from the Admin Console. Hiding content windows (desktop will show) until it's started again.");
                    _playbackStopped = true;
                }
                // Hiding repeats on every poll while stopped, which also covers windows shown by
                // some other path in the meantime.
                foreach (var window in _monitorWindows) window.Hide();
                return true;
            }

            if (_playbackStopped)
            {
                PlayerLog.Write("Service started: an admin started playback again from the Admin Console. Restoring content.");
                _playbackStopped = false;
                // A local tray pause outranks the admin's restart. Windows stay hidden until the
                // operator resumes.
                if (!_locallyPaused)
                {
                    foreach (var window in _monitorWindows) window.Show();
                }
            }

            OpenOrUpdateMonitorWindows(config);

            // OpenOrUpdateMonitorWindows shows any newly created window, so windows are hidden
            // again here to keep the pause in effect.
            if (_locallyPaused)
            {
                // New/updated content applied while the operator has paused
                // this screen from the tray -- keep it blank and let them
                // resume it manually when they're back, rather than
                // re-showing something on its own.
                foreach (var window in _monitorWindows) window.Hide();
            }

            return true;
        }
        catch (DeviceDeletedException)
        {
            HandleDeviceDeleted("config fetch");
            return false;
        }
        catch (DeviceAuthFailedException ex)
        {
            // Server authoritatively rejected this device's stored token.
            return EnterOfflineHoldOnFailure($"server rejected this device's token (401) — {ex.Message}");
        }
        catch (Exception ex)
        {
            return EnterOfflineHoldOnFailure(ex.Message);
        }
    }

    private bool EnterOfflineHoldOnFailure(string reason)
    {
        PlayerLog.Write($"Config fetch: FAILED — {reason}");
        if (!_isOfflineHold)
        {
            _isOfflineHold = true;
            PlayerLog.Write(
                "Offline Hold: entered (lost connectivity). " +
                "Current content stays exactly as-is; schedule changes are paused until reconnect is confirmed stable.");
        }
        // Any failed fetch resets the confirmation clock, including one during the stability
        // window. The next success starts a fresh 60 s window.
        _reconnectFirstSeenAt = null;
        return false;
    }

    private void OpenOrUpdateMonitorWindows(DeviceConfig config)
    {
        // Self-heal: a display configuration change (monitor unplugged/replugged,
        // resolution change, brief boot-time transient) can arrive without
        // a display-change event ever reaching this process. Re-enumerate right
        // here, at the single choke point every poll and display-change event
        // already goes through, instead of trusting _screens to stay accurate
        // on its own.
        var screens = System.Windows.Forms.Screen.AllScreens.OrderBy(s => s.Bounds.X).ToList();
        if (screens.Count != _screens.Count)
        {
            PlayerLog.Write(
                $"Self-heal: Windows now reports {screens.Count} monitor(s) (was {_screens.Count}) " +
                $"without a display-change event ever firing for it -- correcting.");
        }
        else
        {
            for (var i = 0; i < screens.Count; i++)
            {
                if (screens[i].Bounds != _screens[i].Bounds)
                {
                    PlayerLog.Write(
                        $"Self-heal: monitor #{i + 1} ({screens[i].DeviceName}) bounds drifted from " +
                        $"{_screens[i].Bounds} to {screens[i].Bounds} without a display-change event ever firing " +
                        $"for it -- correcting.");
                }
            }
        }
        _screens = screens;

        // Displays are matched to monitors by position in this order, not by the MonitorOrder
        // value itself. For example, orders 1 and 3 fill monitors #1 and #2.
        var displays = config.Displays.OrderBy(d => d.MonitorOrder).ToList();

        if (displays.Count > _screens.Count)
        {
            var unmatched = displays.Skip(_screens.Count).Select(d => d.DisplayName);
            PlayerLog.Write(
                $"WARNING: {displays.Count} Display(s) are configured for this device but " +
                $"only {_screens.Count} monitor(s) are physically attached. Unmatched: {string.Join(", ", unmatched)}. " +
                "These will never show content until either a monitor is connected or their monitor_order is fixed.");
        }

        for (var i = 0; i < _screens.Count; i++)
        {
            // A monitor with no matching Display gets null content and the "(no Display
            // configured)" name. Displays beyond the monitor count are only logged above.
            string? contentUrl = i < displays.Count ? displays[i].ResolvedSourceUrl : null;
            string? contentType = i < displays.Count ? displays[i].ResolvedSourceType : null;
            List<string>? pdfPages = i < displays.Count ? displays[i].ResolvedPdfPages : null;
            int? rotationSeconds = i < displays.Count ? displays[i].RotationSeconds : null;
            var displayId = i < displays.Count ? displays[i].DisplayId : null;
            var displayName = i < displays.Count ? displays[i].DisplayName : "(no Display configured)";
            var alternateSources = i < displays.Count ? displays[i].AlternateSources : null;
            var alternationSeconds = i < displays.Count ? displays[i].AlternationSeconds : null;
            var resolvedSourceId = i < displays.Count ? displays[i].ResolvedSourceId : null;
            var resolvedVersion = i < displays.Count ? displays[i].ResolvedVersion : null;
            var resolvedChecksum = i < displays.Count ? displays[i].ResolvedChecksumSha256 : null;
            var resolvedPdfPageChecksums = i < displays.Count ? displays[i].ResolvedPdfPageChecksumsSha256 : null;

            // Existing windows are reused by index and only repositioned and updated. Windows
            // beyond the current monitor count are not touched here.
            if (i < _monitorWindows.Count)
            {
                var existing = _monitorWindows[i];
                existing.ApplyPhysicalBounds(_screens[i]);
                // UpdateAlternation (called below for every window, every
                // poll) owns the content while a window is flipped to its
                // alternate -- reapplying the primary here would overwrite it.
                if (!existing.IsAlternationShowingAlternate)
                {
                    _ = existing.ApplyContentAsync(contentUrl, displayId, sourceType: contentType, pdfPages: pdfPages, rotationSeconds: rotationSeconds, applyReason: $"monitor #{i + 1} / {displayName}", contentId: resolvedSourceId, version: resolvedVersion, checksumSha256: resolvedChecksum, pdfPageChecksumsSha256: resolvedPdfPageChecksums);
                }
            }
            else
            {
                PlayerLog.Write($"Opening window for monitor #{i + 1} ({_screens[i].DeviceName}) -> {displayName}.");
                var window = new MonitorWindow(_screens[i], i + 1, contentUrl, displayId, contentType, pdfPages, rotationSeconds, resolvedSourceId, resolvedVersion, resolvedChecksum, resolvedPdfPageChecksums);
                _monitorWindows.Add(window);
                window.Show();
            }

            // Runs for new and existing windows alike, so alternation state always follows the
            // latest config.
            _monitorWindows[i].UpdateAlternation(
                contentUrl, contentType, pdfPages, rotationSeconds, alternateSources, alternationSeconds,
                resolvedSourceId, resolvedVersion, resolvedChecksum, resolvedPdfPageChecksums);
        }
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents raises this event off the UI thread, so the timer work is marshalled onto
        // the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            // Windows fires DisplaySettingsChanged several times in rapid
            // succession per hardware event -- re-syncing on every single one
            // means back-to-back window and WebView2 re-syncs. Trailing-edge
            // debounce: restart the timer on every event and only act once it
            // stops firing for 2 seconds -- the final event in the burst
            // carries the display's actual settled state.
            _displayChangeDebounceTimer?.Stop();
            if (_displayChangeDebounceTimer == null)
            {
                // Created once and reused. The timer's Start after Stop restarts the 2 s countdown
                // on each event in a burst.
                _displayChangeDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _displayChangeDebounceTimer.Tick += async (_, _) => await ResyncMonitorWindowsAsync();
            }

            _displayChangeDebounceTimer.Start();
        });
    }

    private async Task ResyncMonitorWindowsAsync()
    {
        // Stopping here makes the timer fire once per burst rather than every 2 s.
        _displayChangeDebounceTimer?.Stop();

        var screens = System.Windows.Forms.Screen.AllScreens.OrderBy(s => s.Bounds.X).ToList();

        // With the monitor count unchanged, windows are only repositioned and their visibility
        // re-asserted. No config fetch happens. The loop is bounded by both lists, so monitors
        // without a window are skipped.
        if (screens.Count == _screens.Count)
        {
            var physicalChanged = false;
            for (var i = 0; i < screens.Count && i < _monitorWindows.Count; i++)
            {
                if (screens[i].Bounds != _screens[i].Bounds)
                {
                    PlayerLog.Write(
                        $"Display configuration changed: monitor #{i + 1} ({screens[i].DeviceName}) " +
                        $"bounds changed from {_screens[i].Bounds} to {screens[i].Bounds} -- re-applying window position.");
                    physicalChanged = true;
                }
                _monitorWindows[i].ApplyPhysicalBounds(screens[i]);
                if (_playbackStopped || _locallyPaused)
                {
                    // Re-syncing the window's position (e.g. due to a monitor
                    // event fired while an admin or the local operator has
                    // playback stopped) must not quietly bring the content
                    // back up over the stopped state.
                    _monitorWindows[i].Hide();
                }
                else
                {
                    _monitorWindows[i].Show();
                }
            }
            if (physicalChanged)
            {
                // _screens is replaced only when bounds actually changed. Otherwise the old list
                // stays and is equivalent.
                _screens = screens;
            }
            return;
        }

        PlayerLog.Write(
            $"Display configuration changed: Windows now reports {screens.Count} monitor(s) " +
            $"(was {_screens.Count}). Re-syncing monitor windows.");
        _screens = screens;

        // There are no credentials before pairing completes, so there is nothing to fetch.
        // _screens is still updated for the later first open.
        if (_credentials == null) return;
        // A changed monitor count goes through a full fetch, which re-enumerates screens and opens
        // or updates windows in OpenOrUpdateMonitorWindows.
        await TryRefreshConfigAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _trayIcon?.Dispose();
        // ReleaseMutex throws if this thread does not own the mutex. That exception is ignored so
        // Dispose and base.OnExit still run.
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Drop WebView2's disk cache before any window exists, so a stale
    /// pre-update asset can never shadow a freshly downloaded one.
    /// Best-effort: a failure here just means this run keeps whatever cache
    /// it already had.
    /// </summary>
    private static void ClearWebViewCache()
    {
        try
        {
            var webRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ParagonPlayer", "WebView2");
            if (Directory.Exists(webRoot))
            {
                // Deletes the whole WebView2 folder, so the next WebView2 created starts with an
                // empty profile.
                Directory.Delete(webRoot, recursive: true);
            }
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Startup: couldn't fully clear the WebView2 cache (continuing anyway) -- {ex.Message}");
        }
    }

    /// <summary>
    /// Logs and suppresses any exception escaping on the UI thread, so a
    /// single failure doesn't tear down a player that runs around the clock.
    /// </summary>
    private void OnDispatcherUnhandledException(
        object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        PlayerLog.Write(
            "UNHANDLED UI-THREAD EXCEPTION (suppressed, Player is continuing to run) — " +
            $"{e.Exception.GetType().FullName}: {e.Exception.Message}\n{e.Exception.StackTrace}");
        // Marking the exception handled keeps the dispatcher and all windows running after
        // logging.
        e.Handled = true;
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Not suppressible: the process is already going down. Logging what
        // is about to be lost is the whole point of this handler.
        if (e.ExceptionObject is Exception ex)
        {
            PlayerLog.Write(
                $"UNHANDLED BACKGROUND-THREAD EXCEPTION (process is terminating, Watchdog will relaunch) — " +
                $"{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}");
        }
        else
        {
            PlayerLog.Write(
                $"UNHANDLED BACKGROUND-THREAD EXCEPTION (non-Exception object, process is terminating): {e.ExceptionObject}");
        }
    }
}
