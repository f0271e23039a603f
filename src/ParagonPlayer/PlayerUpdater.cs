using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ParagonPlayer;

/// <summary>
/// Downloads a player release the backend offers into
/// <c>%LocalAppData%\ParagonPlayer\Updates\&lt;version&gt;\</c> and records it in
/// <c>Updates\staged-update.json</c>. Applying it is the Watchdog's job: while an update is
/// staged the player never starts its own successor (see App.RelaunchPlayer), so the Watchdog
/// can swap the files in before the next start.
/// </summary>
public static class PlayerUpdater
{
    private static readonly string UpdatesDir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ParagonPlayer", "Updates");

    private static readonly string StagedRecordPath = Path.Combine(UpdatesDir, "staged-update.json");

    // 1 while a download runs; the config poll calls CheckAndStageAsync every minute.
    private static int _downloadInProgress;

    private sealed class StagedUpdate
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("file_path")] public string FilePath { get; set; } = "";
        [JsonPropertyName("checksum_sha256")] public string? ChecksumSha256 { get; set; }
        [JsonPropertyName("staged_at_utc")] public DateTime StagedAtUtc { get; set; }
    }

    private static string? RunningVersion => typeof(PlayerUpdater).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// True while a staged update is recorded and its file is still on disk.
    /// </summary>
    public static bool HasPendingUpdate() => ReadStaged() != null;

    /// <summary>
    /// Stages <paramref name="update"/> unless it is the running version, already staged, or a
    /// download is already under way. Never throws: a failure is logged and retried on a later
    /// poll.
    /// </summary>
    public static async Task CheckAndStageAsync(PlayerUpdateInfo update)
    {
        if (string.IsNullOrWhiteSpace(update.Version) || string.IsNullOrWhiteSpace(update.DownloadUrl)) return;
        if (update.Version == RunningVersion) return;
        if (ReadStaged()?.Version == update.Version) return;
        if (Interlocked.Exchange(ref _downloadInProgress, 1) == 1) return;

        string? tempPath = null;
        try
        {
            var versionDir = Path.Combine(UpdatesDir, update.Version);
            Directory.CreateDirectory(versionDir);
            var fileName = Path.GetFileName(new Uri(update.DownloadUrl).LocalPath);
            var finalPath = Path.Combine(versionDir, string.IsNullOrEmpty(fileName) ? "update.bin" : fileName);
            tempPath = $"{finalPath}.downloading-{Guid.NewGuid():N}.tmp";

            PlayerLog.Write($"Player update: downloading version {update.Version} from {update.DownloadUrl}...");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
            using (var response = await http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var fileStream = File.Create(tempPath);
                await response.Content.CopyToAsync(fileStream);
            }

            if (!string.IsNullOrEmpty(update.ChecksumSha256))
            {
                var computed = ContentCache.ComputeSha256(tempPath);
                if (!string.Equals(computed, update.ChecksumSha256, StringComparison.OrdinalIgnoreCase))
                {
                    PlayerLog.Write($"Player update: checksum MISMATCH for version {update.Version} (expected {update.ChecksumSha256}, got {computed}) -- discarding the download, will retry on a later poll.");
                    return;
                }
            }
            else
            {
                PlayerLog.Write($"Player update: version {update.Version} has no checksum on record -- staging it without a download-integrity check.");
            }

            File.Move(tempPath, finalPath, overwrite: true);
            tempPath = null;
            var staged = new StagedUpdate
            {
                Version = update.Version,
                FilePath = finalPath,
                ChecksumSha256 = update.ChecksumSha256,
                StagedAtUtc = DateTime.UtcNow,
            };
            File.WriteAllText(StagedRecordPath, JsonSerializer.Serialize(staged));
            PlayerLog.Write($"Player update: version {update.Version} staged at {finalPath} -- the Watchdog applies it on the next relaunch.");
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"Player update: FAILED to stage version {update.Version} -- {ex.Message}. Will retry on a later poll.");
        }
        finally
        {
            if (tempPath != null)
            {
                try { File.Delete(tempPath); } catch { }
            }
            Interlocked.Exchange(ref _downloadInProgress, 0);
        }
    }

    private static StagedUpdate? ReadStaged()
    {
        try
        {
            if (!File.Exists(StagedRecordPath)) return null;
            var staged = JsonSerializer.Deserialize<StagedUpdate>(File.ReadAllText(StagedRecordPath));
            return staged != null && File.Exists(staged.FilePath) ? staged : null;
        }
        catch
        {
            return null;
        }
    }
}
