using System.Diagnostics;
using ParagonSupervisor;
using Xunit;

namespace ParagonTests;

public class SupervisorTests
{
    private static readonly string SupervisorDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ParagonPlayer");

    [Fact]
    public void Main_WithFewerThanTwoArguments_PrintsUsageAndReturnsOne()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var exitCode = typeof(SupervisorWorker).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { "only-one" } });
            Assert.Equal(1, exitCode);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Usage: ParagonSupervisor <path to ParagonWatchdog.exe> <path to ParagonPlayer.exe>", output.ToString());
    }

    /// <summary>
    /// Takes the loop's 60 s first delay and one more check. A copy of sleep named ParagonWatchdog
    /// with an old liveness file is killed as frozen, and a fresh copy started after it is left
    /// running; a second worker watching a name nothing runs reports it missing.
    /// Both relaunches can only fail off Windows, and the loop logs that and goes on.
    /// </summary>
    [Fact]
    public async Task WatchLoop_KillsAFrozenWatchdog_AndReportsAMissingOne()
    {
        var dirExisted = Directory.Exists(SupervisorDir);
        var livenessPath = Path.Combine(SupervisorDir, "watchdog-liveness.txt");
        var binDir = Directory.CreateTempSubdirectory("paragon-supervisor-").FullName;
        var fakeWatchdog = Path.Combine(binDir, "ParagonWatchdog");
        File.Copy("/bin/sleep", fakeWatchdog);
        File.SetUnixFileMode(fakeWatchdog, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var frozen = Process.Start(fakeWatchdog, "300");
        Directory.CreateDirectory(SupervisorDir);
        File.WriteAllText(livenessPath, "");
        File.SetLastWriteTimeUtc(livenessPath, DateTime.UtcNow.AddMinutes(-10));
        var missingName = "ParagonWatchdogAbsent" + Environment.ProcessId;
        var workers = new[]
        {
            new SupervisorWorker(fakeWatchdog, "ParagonPlayer", "ParagonWatchdog"),
            new SupervisorWorker(fakeWatchdog, "ParagonPlayer", missingName),
        };
        try
        {
            foreach (var worker in workers) await worker.StartAsync(CancellationToken.None);

            Assert.True(frozen.WaitForExit(TimeSpan.FromSeconds(90)), "the frozen watchdog was not killed");
            await Task.Delay(TimeSpan.FromSeconds(2));
            var log = File.ReadAllText(Path.Combine(SupervisorDir, "supervisor.log"));
            Assert.Contains("\"ParagonWatchdog\" is running but its liveness signal is", log);
            Assert.Contains("treating as frozen", log);
            Assert.Contains($"\"{missingName}\" isn't running -- attempting to relaunch it", log);
            Assert.Contains("Supervisor loop error (ignored, continuing)", log);

            // A fresh Watchdog that has not touched the liveness file yet outlives the next check.
            using var fresh = Process.Start(fakeWatchdog, "300");
            Assert.False(fresh.WaitForExit(TimeSpan.FromSeconds(35)), "the fresh watchdog was killed as frozen");
            fresh.Kill();
        }
        finally
        {
            foreach (var worker in workers) await worker.StopAsync(CancellationToken.None);
            if (!frozen.HasExited) frozen.Kill();
            Directory.Delete(binDir, recursive: true);
            if (dirExisted) File.Delete(livenessPath);
            else Directory.Delete(SupervisorDir, recursive: true);
        }
    }
}
