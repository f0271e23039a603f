/*
 * Checks the on-disk config cache in one sequence. A saved DeviceConfig reads back with its
 * revision and display fields. Garbage written to the file the test expects Load to read makes
 * Load return null rather than throw. Clear then deletes that file, and Load again returns null.
 */
using ParagonPlayer;
using Xunit;

namespace ParagonTests;

public class ConfigCacheTests
{
    [Fact]
    public void SavedConfigLoadsBack_CorruptFileLoadsAsNull_AndClearRemovesIt()
    {
        ConfigCache.Save(new DeviceConfig
        {
            DeviceId = "dev-1",
            ConfigRevision = 7,
            Displays = { new DisplayConfig { DisplayId = "d1", MonitorOrder = 1, Enabled = true, ResolvedPdfPages = new() { "a", "b" } } },
        });

        var loaded = ConfigCache.Load();
        Assert.Equal(7, loaded!.ConfigRevision);
        var display = Assert.Single(loaded.Displays);
        Assert.Equal(("d1", 1, true), (display.DisplayId, display.MonitorOrder, display.Enabled));
        Assert.Equal(new[] { "a", "b" }, display.ResolvedPdfPages);

        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParagonPlayer", "last-config.json");
        File.WriteAllText(path, "{ not json");
        Assert.Null(ConfigCache.Load());

        ConfigCache.Clear();
        Assert.False(File.Exists(path));
        Assert.Null(ConfigCache.Load());
    }
}
