/*
 * Checks that PlayerUpdater stages a downloaded update only when its SHA-256 matches. A wrong
 * checksum leaves the version folder empty and no pending update. A matching one, given in
 * uppercase, stages the zip under Updates/<version>, and HasPendingUpdate stays true until that
 * folder is removed.
 */
using System.Security.Cryptography;
using ParagonPlayer;
using Xunit;

namespace ParagonTests;

[Collection("Backend")]
public class PlayerUpdaterTests(BackendStandIn backend)
{
    private static readonly string UpdatesDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParagonPlayer", "Updates");

    [Fact]
    public async Task CheckAndStage_StagesOnlyADownloadWhoseChecksumMatches()
    {
        // Starts from an empty Updates folder so no earlier staged version makes HasPendingUpdate
        // true.
        if (Directory.Exists(UpdatesDir)) Directory.Delete(UpdatesDir, recursive: true);
        var bytes = RandomNumberGenerator.GetBytes(4096);
        var url = backend.ServeContent("ParagonPlayer-9.1.0.zip", bytes);
        var checksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        await PlayerUpdater.CheckAndStageAsync(new PlayerUpdateInfo { Version = "9.0.9", DownloadUrl = url, ChecksumSha256 = new string('0', 64) });
        Assert.False(PlayerUpdater.HasPendingUpdate());
        Assert.Empty(Directory.GetFiles(Path.Combine(UpdatesDir, "9.0.9")));

        // An uppercase hex checksum still matches, so the comparison ignores case.
        await PlayerUpdater.CheckAndStageAsync(new PlayerUpdateInfo { Version = "9.1.0", DownloadUrl = url, ChecksumSha256 = checksum.ToUpperInvariant() });
        Assert.True(PlayerUpdater.HasPendingUpdate());
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(UpdatesDir, "9.1.0", "ParagonPlayer-9.1.0.zip")));

        Directory.Delete(UpdatesDir, recursive: true);
        Assert.False(PlayerUpdater.HasPendingUpdate());
    }
}
