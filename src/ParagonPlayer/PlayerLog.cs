using System;
using System.IO;

namespace ParagonPlayer;

/// <summary>
/// Appends timestamped lines to <c>%LocalAppData%\ParagonPlayer\player.log</c>, the file the
/// configuration-error box sends the user to. Safe to call from any thread.
/// </summary>
public static class PlayerLog
{
    private static readonly string LogDirectory =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ParagonPlayer");

    private static readonly string LogPath = Path.Combine(LogDirectory, "player.log");

    private static readonly object WriteLock = new();

    public static void Write(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        lock (WriteLock)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
                // Logging is best-effort; never let it stop the player.
            }
        }
    }
}
