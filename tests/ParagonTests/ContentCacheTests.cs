/*
 * Exercises ContentCache's background downloads of content the backend serves, and its orphan
 * sweep. EnsureVideoCachedAsync and EnsurePdfCachedAsync are called without await. Each test polls
 * for a meta file or a player.log line that marks completion, then checks which cached URLs the
 * TryGet methods hand back for a given revision or page count. Every id carries a fresh GUID, so
 * cases never collide in the shared cache folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ParagonPlayer;
using Xunit;

namespace ParagonTests;

// In the Backend collection so no other test runs while orphan GC sweeps the shared cache folder.
[Collection("Backend")]
public class ContentCacheTests(BackendStandIn backend)
{
    /// <summary>
    /// Failed downloads leave no file to wait on, so those tests poll this log's text for the
    /// outcome line instead.
    /// </summary>
    private static readonly string PlayerLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParagonPlayer", "player.log");

    /// <summary>
    /// Lowercase hex SHA-256, the checksum form the Ensure methods are given.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Polls every 100 ms for up to 20 s and fails the test with a message if the deadline passes
    /// first.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "the background download did not finish in time");
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void Video_IsServedFromDiskOnlyForTheCachedVersion_AndNeverWithAWrongChecksum()
    {
        var id = "vid-" + Guid.NewGuid().ToString("N");
        var bytes = RandomNumberGenerator.GetBytes(8192);
        var url = backend.ServeContent(id + ".mp4", bytes);

        // The returned task is dropped; the meta.json that appears beside the video marks the
        // download as finished.
        ContentCache.EnsureVideoCachedAsync(id, url, 3, Sha256(bytes));
        WaitFor(() => File.Exists(Path.Combine(ContentCache.RootPath, "videos", id + ".meta.json")));

        // Revision 3 matches what was cached, so the disk URL comes back; for revision 4 the
        // lookup returns null.
        Assert.Equal($"https://paragon-content-cache.local/videos/{id}.mp4", ContentCache.TryGetCachedVideoUrl(id, 3));
        Assert.Null(ContentCache.TryGetCachedVideoUrl(id, 4));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(ContentCache.RootPath, "videos", id + ".mp4")));

        var badId = "vid-" + Guid.NewGuid().ToString("N");
        // A checksum of 64 'a' characters will not match the random bytes, so this download is
        // rejected. Only the log line marks its end, and neither a cached URL nor the .mp4 may
        // remain.
        ContentCache.EnsureVideoCachedAsync(badId, backend.ServeContent(badId + ".mp4", bytes), 1, new string('a', 64));
        WaitFor(() => File.ReadAllText(PlayerLogPath).Contains($"checksum MISMATCH caching video {badId}"));

        Assert.Null(ContentCache.TryGetCachedVideoUrl(badId, 1));
        Assert.False(File.Exists(Path.Combine(ContentCache.RootPath, "videos", badId + ".mp4")));
    }

    [Fact]
    public void Video_DownloadCutOffPartway_LeavesNoTempFileBehind()
    {
        var id = "vid-" + Guid.NewGuid().ToString("N");
        // A server that promises more bytes than it sends, then drops the connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Headers are read up to the blank line before replying, so the client gets a 200
        // promising 100000 bytes but receives only 1000 before the socket closes.
        var serve = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var request = new StreamReader(stream);
            while (request.ReadLine() is { Length: > 0 }) { }
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n"));
            stream.Write(new byte[1000]);
        });

        // Port 0 above let the OS pick a free port, read back from LocalEndpoint here; the failure
        // comes from the short body, not from a checksum.
        ContentCache.EnsureVideoCachedAsync(id, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/{id}.mp4", 1, null);
        serve.Wait();
        listener.Stop();
        WaitFor(() => File.ReadAllText(PlayerLogPath).Contains($"FAILED to cache video {id}"));

        // The id* pattern catches any partial or temporary file left by the failed download, not
        // just the final .mp4.
        Assert.Empty(Directory.GetFiles(Path.Combine(ContentCache.RootPath, "videos"), id + "*"));
    }

    [Fact]
    public void PdfPages_AreServedFromDiskOnlyForTheCachedPageCount()
    {
        var id = "pdf-" + Guid.NewGuid().ToString("N");
        var pages = Enumerable.Range(0, 3).Select(_ => RandomNumberGenerator.GetBytes(2048)).ToList();
        var urls = pages.Select((page, i) => backend.ServeContent($"{id}-{i}.jpg", page)).ToList();

        // Revision 2 with one checksum per page; meta.json inside the id's folder marks the whole
        // set as done.
        ContentCache.EnsurePdfCachedAsync(id, urls, 2, pages.Select(Sha256).ToList<string?>());
        WaitFor(() => File.Exists(Path.Combine(ContentCache.RootPath, "pdfs", id, "meta.json")));

        // A lookup succeeds only when revision and page count both match: (2,3) returns one URL
        // per page-N.jpg in page order, while (2,2) and (1,3) return null.
        var cached = ContentCache.TryGetCachedPdfUrls(id, 2, 3);
        Assert.Equal(
            Enumerable.Range(0, 3).Select(i => $"https://paragon-content-cache.local/pdfs/{id}/page-{i}.jpg"),
            cached);
        Assert.Equal(pages[2], File.ReadAllBytes(Path.Combine(ContentCache.RootPath, "pdfs", id, "page-2.jpg")));
        Assert.Null(ContentCache.TryGetCachedPdfUrls(id, 2, 2));
        Assert.Null(ContentCache.TryGetCachedPdfUrls(id, 1, 3));
    }

    [Fact]
    public void OrphanGc_RemovesWhatTheConfigNoLongerNames_AndKeepsTheRest()
    {
        // Fake entries are written directly: each video as an .mp4 plus a .meta.json, each pdf as
        // a folder holding one page.
        var videos = Path.Combine(ContentCache.RootPath, "videos");
        var pdfs = Path.Combine(ContentCache.RootPath, "pdfs");
        Directory.CreateDirectory(videos);
        foreach (var id in new[] { "kept-video", "old-video" })
        {
            File.WriteAllText(Path.Combine(videos, id + ".mp4"), "video");
            File.WriteAllText(Path.Combine(videos, id + ".meta.json"), "{}");
        }
        foreach (var id in new[] { "kept-pdf", "old-pdf" })
        {
            Directory.CreateDirectory(Path.Combine(pdfs, id));
            File.WriteAllText(Path.Combine(pdfs, id, "page-0.jpg"), "page");
        }
        // Only each display's resolved type and id drive the sweep; ids named by no display lose
        // all their files or folders.
        var config = new DeviceConfig
        {
            Displays =
            {
                new DisplayConfig { ResolvedSourceType = "video", ResolvedSourceId = "kept-video" },
                new DisplayConfig { ResolvedSourceType = "pdf", ResolvedSourceId = "kept-pdf" },
            },
        };

        ContentCache.RunOrphanGc(config);

        Assert.True(File.Exists(Path.Combine(videos, "kept-video.mp4")));
        Assert.True(File.Exists(Path.Combine(videos, "kept-video.meta.json")));
        Assert.True(Directory.Exists(Path.Combine(pdfs, "kept-pdf")));
        Assert.False(File.Exists(Path.Combine(videos, "old-video.mp4")));
        Assert.False(File.Exists(Path.Combine(videos, "old-video.meta.json")));
        Assert.False(Directory.Exists(Path.Combine(pdfs, "old-pdf")));
    }
}
