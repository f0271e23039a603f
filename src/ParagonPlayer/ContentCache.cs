using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ParagonPlayer;

/// <summary>
/// Local on-disk cache for video (<c>.mp4</c>) and PDF (per-page <c>.jpg</c>) content,
/// keyed by <c>content_id</c> + backend-assigned version.
///
/// A cold-cache read (<see cref="TryGetCachedVideoUrl"/> /
/// <see cref="TryGetCachedPdfUrls"/>) simply returns <see langword="null"/> on a miss, so
/// the caller can fall back to streaming from the original URL while this cache is still
/// warming.
///
/// Cached files live under <c>%LocalAppData%\ParagonPlayer\ContentCache\</c>:
///   videos/&lt;content_id&gt;.mp4 (+ videos/&lt;content_id&gt;.meta.json)
///   pdfs/&lt;content_id&gt;/page-&lt;N&gt;.jpg (+ pdfs/&lt;content_id&gt;/meta.json)
/// each meta record holds the version it was cached at (and, for videos, its
/// <c>checksum_sha256</c>), so a lookup only serves the cached copy when it matches the
/// version the caller asks for.
/// </summary>
public static class ContentCache
{
    /// <summary>
    /// Hostname under which the cache's root folder is served (e.g. via a WebView2
    /// virtual host mapping); the URLs returned by <see cref="TryGetCachedVideoUrl"/> and
    /// <see cref="TryGetCachedPdfUrls"/> use it.
    /// </summary>
    public const string VirtualHostName = "paragon-content-cache.local";

    private static readonly string AppDataDir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ParagonPlayer");

    private static readonly string CacheRoot = Path.Combine(AppDataDir, "ContentCache");
    private static readonly string VideosDir = Path.Combine(CacheRoot, "videos");
    private static readonly string PdfsDir = Path.Combine(CacheRoot, "pdfs");

    // Minimum-free-space floor below which a new background download is skipped entirely --
    // the player keeps streaming rather than racing a near-full disk.
    private const long MinFreeDiskSpaceBytesToCache = 1L * 1024 * 1024 * 1024; // 1 GB

    // Per-key failure cooldown: after a FAILED attempt, the same content is not retried
    // until the cooldown has passed.
    private static readonly ConcurrentDictionary<string, DateTime> LastFailureUtc = new();

    // Tracks keys with a download already running, so a second call for the exact same
    // content can't kick off a duplicate concurrent download of the same bytes.
    private static readonly ConcurrentDictionary<string, byte> InFlight = new();
    /// <summary>
    /// Two minutes, e.g. a failure at 10:00:00 blocks new attempts for that key until 10:02:00.
    /// </summary>
    private static readonly TimeSpan FailureCooldown = TimeSpan.FromMinutes(2);

    public static string RootPath => CacheRoot;

    /// <summary>
    /// Ensures the cache's root directory exists. Idempotent.
    /// </summary>
    public static void EnsureRootExists()
    {
        try
        {
            Directory.CreateDirectory(CacheRoot);
        }
        catch
        {
            // Creating the cache folder is best-effort -- this cache is an optimization,
            // not a correctness requirement.
        }
    }

    /// <summary>
    /// The content id becomes a file name as-is, so it must be a valid single path segment.
    /// </summary>
    private static string VideoFilePath(string contentId) =>
        Path.Combine(VideosDir, $"{contentId}.mp4");

    private static string VideoMetaPath(string contentId) =>
        Path.Combine(VideosDir, $"{contentId}.meta.json");

    private static string PdfDir(string contentId) => Path.Combine(PdfsDir, contentId);

    private static string PdfPageFilePath(string contentId, int pageIndex) =>
        Path.Combine(PdfDir(contentId), $"page-{pageIndex}.jpg");

    private static string PdfMetaPath(string contentId) =>
        Path.Combine(PdfDir(contentId), "meta.json");

    private sealed class VideoCacheMeta
    {
        [JsonPropertyName("version")] public int? Version { get; set; }
        [JsonPropertyName("checksum_sha256")] public string? ChecksumSha256 { get; set; }
        [JsonPropertyName("cached_at_utc")] public DateTime CachedAtUtc { get; set; }
    }

    private sealed class PdfCacheMeta
    {
        [JsonPropertyName("version")] public int? Version { get; set; }
        [JsonPropertyName("page_count")] public int PageCount { get; set; }
        [JsonPropertyName("cached_at_utc")] public DateTime CachedAtUtc { get; set; }
    }

    /// <summary>
    /// Returns an <c>https://{VirtualHostName}/videos/&lt;contentId&gt;.mp4</c> URL if a
    /// cached copy of this exact <paramref name="contentId"/>/<paramref name="version"/>
    /// exists on disk; otherwise <see langword="null"/>. No checksum re-verify here -- the
    /// download that populated this cache already verified the file before moving it into
    /// place.
    /// </summary>
    public static string? TryGetCachedVideoUrl(string contentId, int? version)
    {
        if (string.IsNullOrEmpty(contentId) || version == null)
        {
            return null;
        }

        try
        {
            var meta = VideoMetaPath(contentId);
            var file = VideoFilePath(contentId);
            // Both files are required: the meta is written only after the video is moved into
            // place, so a missing meta marks an incomplete download.
            if (!File.Exists(file) || !File.Exists(meta))
            {
                return null;
            }

            var parsed = JsonSerializer.Deserialize<VideoCacheMeta>(File.ReadAllText(meta));
            // A version mismatch is a miss; the stale file stays until a newer download overwrites
            // it or orphan GC removes it.
            if (parsed == null || parsed.Version != version)
            {
                return null;
            }

            return $"https://{VirtualHostName}/videos/{Uri.EscapeDataString(contentId)}.mp4";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Kicks off a BACKGROUND download of a video this device doesn't already have cached
    /// for this exact <paramref name="contentId"/>/<paramref name="version"/>, with
    /// internal dedupe and failure cooldown so it is safe to call repeatedly.
    /// Fire-and-forget -- returns immediately.
    /// </summary>
    public static void EnsureVideoCachedAsync(
        string contentId,
        string sourceUrl,
        int? version,
        string? checksumSha256)
    {
        if (string.IsNullOrEmpty(contentId) || string.IsNullOrEmpty(sourceUrl) || version == null)
        {
            return;
        }

        // Early return avoids spinning up a download when this exact version is already served
        // from disk.
        if (TryGetCachedVideoUrl(contentId, version) != null)
        {
            return;
        }

        var key = $"video:{contentId}";
        // Cooldown and in-flight checks happen here, before the task starts, so a call during a
        // cooldown never allocates anything.
        if (!ShouldAttempt(key))
        {
            return;
        }

        // Discarded task: exceptions are caught inside DownloadVideoCoreAsync, so none escape
        // unobserved.
        _ = DownloadVideoCoreAsync(key, contentId, sourceUrl, version.Value, checksumSha256);
    }

    private static async Task DownloadVideoCoreAsync(
        string key,
        string contentId,
        string sourceUrl,
        int version,
        string? checksumSha256)
    {
        // The real dedupe gate; ShouldAttempt alone races because two callers can both pass it
        // before either adds the key.
        if (!InFlight.TryAdd(key, 0))
        {
            return; // another download for this exact content_id is already in flight
        }

        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(VideosDir);

            if (!HasEnoughFreeSpace())
            {
                PlayerLog.Write(
                    $"ContentCache: skipping cache of video {contentId} -- low disk space, will keep streaming live.");
                return; // finally{} below clears the in-flight marker; no failure cooldown stamped (a transient space condition shouldn't delay a retry once space frees up)
            }

            PlayerLog.Write($"ContentCache: caching video {contentId} (version {version}) in the background...");

            var finalPath = VideoFilePath(contentId);
            // A unique temp name keeps two overlapping attempts from writing into the same partial
            // file.
            tempPath = $"{finalPath}.downloading-{Guid.NewGuid():N}.tmp";

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            using (var response = await http.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws into the catch below, which stamps the failure
                // cooldown.
                response.EnsureSuccessStatusCode();
                await using var fileStream = File.Create(tempPath);
                await response.Content.CopyToAsync(fileStream);
            }

            if (!string.IsNullOrEmpty(checksumSha256))
            {
                var computed = ComputeSha256(tempPath);
                // ComputeSha256 returns lowercase hex, so the comparison ignores case to accept
                // uppercase checksums from the backend.
                if (!string.Equals(computed, checksumSha256, StringComparison.OrdinalIgnoreCase))
                {
                    PlayerLog.Write(
                        $"ContentCache: checksum MISMATCH caching video {contentId} (expected {checksumSha256}, got {computed}) -- discarding this download, will retry on a later poll.");
                    SafeDelete(tempPath);
                    LastFailureUtc[key] = DateTime.UtcNow;
                    return;
                }
            }
            else
            {
                // No checksum on record for this version -- accept without checksum
                // verification rather than refusing to cache an otherwise-sound download.
                PlayerLog.Write(
                    $"ContentCache: video {contentId} has no checksum on record -- caching anyway without a download-integrity check (same as PlayerUpdater's own fallback for a release with no checksum).");
            }

            // Swap-in from a temp file: a crash mid-download never leaves a half-written
            // file at the real cache path, and `TryGetCachedVideoUrl` also requires the
            // meta file, only written AFTER the move below.
            File.Move(tempPath, finalPath, overwrite: true);

            var meta = new VideoCacheMeta
            {
                Version = version,
                ChecksumSha256 = checksumSha256,
                CachedAtUtc = DateTime.UtcNow,
            };
            // If this write fails the new video is on disk but the old meta (or none) stays, so
            // lookups miss until a later successful attempt.
            File.WriteAllText(VideoMetaPath(contentId), JsonSerializer.Serialize(meta));

            PlayerLog.Write(
                $"ContentCache: video {contentId} cached successfully (version {version}) -- will be served from disk starting next poll.");
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"ContentCache: FAILED to cache video {contentId} -- {ex.Message}. Will retry on a later poll.");
            LastFailureUtc[key] = DateTime.UtcNow;
            // A partial download, or one whose move failed, is not left behind in the cache
            // folder (orphan GC only sweeps .mp4 files).
            if (tempPath != null) SafeDelete(tempPath);
        }
        finally
        {
            InFlight.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Returns one <c>https://{VirtualHostName}/pdfs/&lt;contentId&gt;/page-&lt;N&gt;.jpg</c>
    /// URL per page if a COMPLETE cached copy of every page exists on disk for this exact
    /// <paramref name="contentId"/>/<paramref name="version"/>/<paramref name="pageCount"/>;
    /// otherwise <see langword="null"/>. Same lenient checksum policy as
    /// <see cref="TryGetCachedVideoUrl"/>.
    /// </summary>
    public static List<string>? TryGetCachedPdfUrls(
        string contentId,
        int? version,
        int pageCount)
    {
        // A zero or negative page count is always a miss, since an empty deck is never cached.
        if (string.IsNullOrEmpty(contentId) || version == null || pageCount <= 0)
        {
            return null;
        }

        try
        {
            var meta = PdfMetaPath(contentId);
            if (!File.Exists(meta))
            {
                return null;
            }

            var parsed = JsonSerializer.Deserialize<PdfCacheMeta>(File.ReadAllText(meta));
            // Matching on page count as well as version keeps a changed deck length from serving a
            // stale set of pages.
            if (parsed == null || parsed.Version != version || parsed.PageCount != pageCount)
            {
                return null;
            }

            // Pages are indexed from zero, e.g. pageCount 3 gives page-0, page-1 and page-2.
            var urls = new List<string>(pageCount);
            for (var i = 0; i < pageCount; i++)
            {
                var file = PdfPageFilePath(contentId, i);
                if (!File.Exists(file))
                {
                    return null; // meta says complete but a page file's missing -- treat the whole cache as a miss rather than half-serving a partial deck
                }

                urls.Add($"https://{VirtualHostName}/pdfs/{Uri.EscapeDataString(contentId)}/page-{i}.jpg");
            }

            return urls;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Kicks off a BACKGROUND download of every page of this document this device doesn't
    /// already have cached for this exact
    /// <paramref name="contentId"/>/<paramref name="version"/> -- same fire-and-forget,
    /// dedupe/cooldown rules as <see cref="EnsureVideoCachedAsync"/>.
    /// </summary>
    public static void EnsurePdfCachedAsync(
        string contentId,
        List<string> pageUrls,
        int? version,
        List<string?>? pageChecksumsSha256)
    {
        if (string.IsNullOrEmpty(contentId) || pageUrls == null || pageUrls.Count == 0 || version == null)
        {
            return;
        }

        // The cache lookup uses the URL count as the page count, matching what
        // DownloadPdfCoreAsync records in meta.
        if (TryGetCachedPdfUrls(contentId, version, pageUrls.Count) != null)
        {
            return;
        }

        var key = $"pdf:{contentId}";
        if (!ShouldAttempt(key))
        {
            return;
        }

        _ = DownloadPdfCoreAsync(key, contentId, pageUrls, version.Value, pageChecksumsSha256);
    }

    private static async Task DownloadPdfCoreAsync(
        string key,
        string contentId,
        List<string> pageUrls,
        int version,
        List<string?>? pageChecksumsSha256)
    {
        if (!InFlight.TryAdd(key, 0))
        {
            return;
        }

        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(PdfDir(contentId));

            if (!HasEnoughFreeSpace())
            {
                PlayerLog.Write(
                    $"ContentCache: skipping cache of PDF {contentId} -- low disk space, will keep streaming live.");
                return;
            }

            PlayerLog.Write(
                $"ContentCache: caching PDF {contentId} (version {version}, {pageUrls.Count} page(s)) in the background...");

            // A checksum list whose length differs from the page list is ignored entirely rather
            // than matched by index.
            var checksums = pageChecksumsSha256 != null && pageChecksumsSha256.Count == pageUrls.Count
                ? pageChecksumsSha256
                : null;

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            for (var i = 0; i < pageUrls.Count; i++)
            {
                var finalPath = PdfPageFilePath(contentId, i);
                tempPath = $"{finalPath}.downloading-{Guid.NewGuid():N}.tmp";

                using (var response = await http.GetAsync(pageUrls[i], HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    await using var fileStream = File.Create(tempPath);
                    await response.Content.CopyToAsync(fileStream);
                }

                // Per page, a null or empty checksum skips verification for just that page.
                var expected = checksums?[i];
                if (!string.IsNullOrEmpty(expected))
                {
                    var computed = ComputeSha256(tempPath);
                    if (!string.Equals(computed, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        PlayerLog.Write(
                            $"ContentCache: checksum MISMATCH caching PDF {contentId} page {i} (expected {expected}, got {computed}) -- aborting this PDF's cache attempt, will retry on a later poll.");
                        SafeDelete(tempPath);
                        LastFailureUtc[key] = DateTime.UtcNow;
                        // Pages already moved into place stay on disk, but no meta is written, so
                        // the deck is still a miss.
                        return;
                    }
                }

                // Each page is moved as soon as it is verified, so the directory can briefly hold
                // a mix of old and new pages; only the meta write at the end makes the set
                // servable.
                File.Move(tempPath, finalPath, overwrite: true);
            }

            var meta = new PdfCacheMeta
            {
                Version = version,
                PageCount = pageUrls.Count,
                CachedAtUtc = DateTime.UtcNow,
            };
            File.WriteAllText(PdfMetaPath(contentId), JsonSerializer.Serialize(meta));

            PlayerLog.Write(
                $"ContentCache: PDF {contentId} cached successfully (version {version}, {pageUrls.Count} page(s)) -- will be served from disk starting next poll.");
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"ContentCache: FAILED to cache PDF {contentId} -- {ex.Message}. Will retry on a later poll.");
            LastFailureUtc[key] = DateTime.UtcNow;
            if (tempPath != null) SafeDelete(tempPath);
        }
        finally
        {
            InFlight.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Deletes cached videos/PDFs whose <c>content_id</c> is no longer referenced by ANY
    /// display in the given config. Idempotent and best-effort.
    /// </summary>
    public static void RunOrphanGc(DeviceConfig? config)
    {
        try
        {
            var referencedVideos = new HashSet<string>(StringComparer.Ordinal);
            var referencedPdfs = new HashSet<string>(StringComparer.Ordinal);

            // A null config references nothing, so every cached item is treated as an orphan and
            // removed.
            foreach (var display in config?.Displays ?? new List<DisplayConfig>())
            {
                if (string.IsNullOrEmpty(display.ResolvedSourceId))
                {
                    continue;
                }

                if (display.ResolvedSourceType == "video")
                {
                    referencedVideos.Add(display.ResolvedSourceId);
                }
                else if (display.ResolvedSourceType == "pdf")
                {
                    referencedPdfs.Add(display.ResolvedSourceId);
                }
            }

            var removedVideos = 0;
            if (Directory.Exists(VideosDir))
            {
                foreach (var path in Directory.GetFiles(VideosDir, "*.mp4"))
                {
                    // The content id is recovered from the file name, e.g. "abc.mp4" gives "abc";
                    // temp files end in ".tmp" and are not matched by this pattern.
                    var contentId = Path.GetFileNameWithoutExtension(path);
                    if (!referencedVideos.Contains(contentId))
                    {
                        SafeDelete(path);
                        SafeDelete(VideoMetaPath(contentId));
                        removedVideos++;
                    }
                }
            }

            var removedPdfs = 0;
            if (Directory.Exists(PdfsDir))
            {
                foreach (var dir in Directory.GetDirectories(PdfsDir))
                {
                    var contentId = Path.GetFileName(dir);
                    if (!referencedPdfs.Contains(contentId))
                    {
                        // The whole folder is removed, pages and meta together, so no partial deck
                        // survives.
                        SafeDeleteDirectory(dir);
                        removedPdfs++;
                    }
                }
            }

            if (removedVideos > 0 || removedPdfs > 0)
            {
                PlayerLog.Write(
                    $"ContentCache: nightly orphan GC removed {removedVideos} unreferenced cached video(s) and {removedPdfs} unreferenced cached PDF(s).");
            }
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"ContentCache: orphan GC failed -- {ex.Message}. Will try again on the next nightly maintenance pass.");
        }
    }

    private static bool ShouldAttempt(string key)
    {
        if (InFlight.ContainsKey(key))
        {
            return false;
        }

        // Only failed attempts are stamped; a success or a low-space skip never sets a cooldown.
        if (LastFailureUtc.TryGetValue(key, out var lastFailure) &&
            DateTime.UtcNow - lastFailure < FailureCooldown)
        {
            return false;
        }

        return true;
    }

    private static bool HasEnoughFreeSpace()
    {
        try
        {
            // Checks the drive holding local app data, where the cache lives, not the drive of the
            // executable.
            var root = Path.GetPathRoot(AppDataDir);
            if (root == null)
            {
                // With no root to inspect, the download is allowed to proceed.
                return true;
            }

            var drive = new DriveInfo(root);
            return drive.AvailableFreeSpace >= MinFreeDiskSpaceBytesToCache;
        }
        catch
        {
            // Could not determine free space -- treat as fine and let the download try; a
            // genuinely-full disk will surface as its own IOException inside the download,
            // falling through to the same "keep streaming" outcome.
            return true;
        }
    }

    internal static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        // Lowercase hex, 64 characters for a SHA-256 digest.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup -- a leftover stray cache file is harmless (it can only be
            // served if a matching meta record also exists, which is never written for a
            // failed/aborted download).
        }
    }

    private static void SafeDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Same best-effort policy as SafeDelete.
        }
    }
}
