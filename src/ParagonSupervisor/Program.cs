using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using ParagonSupervisor;

// Superintendance for when the Watchdog itself is healthy but, because it was
// started into session 0 instead of the user's own desktop session, can never
// see a window or launch one into that desktop.
// Every process has a session ID; windows and taskbar presence are tied to
// which session their desktop lives in. Session 0 is a non-interactive service
// session: anything it launches, including a fresh ParagonWatchdog, starts
// there too, and nothing in it is ever shown on the user's actual desktop. The
// Watchdog's whole job -- re-launching ParagonPlayer when it dies -- is moot if
// the relaunched Player is created somewhere the user can't see it.
// This Service, running in session 0 regardless (that's the only place it can
// start), watches to make sure a ParagonWatchdog is running at all. If one is
// missing, or its liveness signal has gone stale, this launches a new one
// *into the active desktop session* explicitly: it takes that session's token
// and uses CreateProcessAsUser so the new process inherits the right session,
// window station, and desktop. The new Watchdog then takes over from there,
// relaunching the Player into that same visible session. From that point this
// Service backs off until the Watchdog is gone again, at which point the cycle
// repeats.
class Program
{
    static int Main(string[] args)
    {
        // Both paths are required; fewer than two arguments exit with code 1 before any host
        // exists.
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: ParagonSupervisor <path to ParagonWatchdog.exe> <path to ParagonPlayer.exe>");
            return 1;
        }

        var watchdogExePath = args[0];
        var playerExePath = args[1];

        var builder = Host.CreateApplicationBuilder(args);
        // Outside the service manager this has no effect, so the program also runs from a console.
        builder.Services.AddWindowsService(options => options.ServiceName = "ParagonSupervisor");
        // With no provider added back, the host writes no log output.
        builder.Logging.ClearProviders();
        // A factory is needed because the worker takes plain strings that the container cannot
        // resolve.
        builder.Services.AddHostedService(_ => new SupervisorWorker(watchdogExePath, playerExePath, "ParagonWatchdog"));

        var host = builder.Build();
        host.Run();
        return 0;
    }
}
