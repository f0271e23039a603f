/*
 * Samples process uptime, system CPU and committed-memory percentages, free disk space on the
 * executable's drive, and the local IANA time zone. Each Get method returns null rather than
 * throwing when a reading cannot be taken.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ParagonPlayer;

public static class DeviceMetrics
{
    private static readonly DateTime ProcessStartTime =
        Process.GetCurrentProcess().StartTime;

    /// <summary>
    /// Kept across calls because a "% Processor Time" counter's first NextValue returns 0. Later
    /// calls report the average usage since the previous call.
    /// </summary>
    private static PerformanceCounter? _cpuCounter;

    /// <summary>
    /// Measures from process start, not machine boot; both times are local.
    /// </summary>
    public static double UptimeSeconds => (DateTime.Now - ProcessStartTime).TotalSeconds;

    public static double? GetCpuPercent()
    {
        try
        {
            _cpuCounter ??= new PerformanceCounter("Processor", "% Processor Time", "_Total");
            return Math.Round(_cpuCounter.NextValue(), 1);
        }
        catch
        {
            return null;
        }
    }

    public static double? GetMemoryPercent()
    {
        try
        {
            using var counter = new PerformanceCounter("Memory", "% Committed Bytes In Use");
            return Math.Round(counter.NextValue(), 1);
        }
        catch
        {
            return null;
        }
    }

    public static long? GetDiskFreeMb()
    {
        try
        {
            var root = Path.GetPathRoot(AppContext.BaseDirectory);
            if (root == null)
            {
                return null;
            }

            var drive = new DriveInfo(root);
            // Integer division truncates, so 1,572,864 free bytes reports as 1 MB.
            return drive.AvailableFreeSpace / (1024 * 1024);
        }
        catch
        {
            return null;
        }
    }

    public static string? GetIanaTimeZone()
    {
        try
        {
            // On Windows, TimeZoneInfo.Id is a Windows ID (e.g. "Eastern Standard Time");
            // convert it to an IANA ID (e.g. "America/New_York").
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana)
                ? iana
                : null;
        }
        catch
        {
            return null;
        }
    }
}
