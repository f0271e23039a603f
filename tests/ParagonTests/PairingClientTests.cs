/*
 * Drives PairingClient over HTTP against the backend, covering pairing, config fetches, command
 * results, heartbeats and the exceptions raised for a bad token or a deleted device. Most tests
 * pair a fresh device, edit its stored JSON record to set up state, call the client, then read the
 * record back to check what arrived. The Backend collection keeps these tests from running in
 * parallel with the other classes that share that backend.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using ParagonPlayer;
using Xunit;

namespace ParagonTests;

[Collection("Backend")]
public class PairingClientTests(BackendStandIn backend)
{
    private readonly PairingClient _client = new();

    [Fact]
    public async Task Pair_SeededCodeWorksOnce_AndAWrongCodeFails()
    {
        // Seed yields a new pairing code; padding it with spaces shows that surrounding whitespace
        // is tolerated.
        var code = backend.Seed();

        var paired = await _client.PairAsync($" {code} ");
        Assert.StartsWith("dev-", paired.DeviceId);
        Assert.NotEmpty(paired.DeviceToken);
        Assert.Equal("Demo Customer", paired.CustomerName);

        // A successful pair consumes the code, so reusing it raises HttpRequestException carrying
        // the server's error text.
        var reused = await Assert.ThrowsAsync<HttpRequestException>(() => _client.PairAsync(code));
        Assert.Contains("Unknown pairing code", reused.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.PairAsync("000000x"));
    }

    [Fact]
    public async Task GetConfig_ServesTheDataFileAndDeliversEachCommandOnce()
    {
        var paired = await backend.PairNewDeviceAsync();
        // The stored record is edited directly to turn playback off and queue one pending command
        // for display d1.
        backend.EditDevice(paired.DeviceId, device =>
        {
            device["config"]!["playback_enabled"] = false;
            device["commands"]!.AsArray().Add(new JsonObject
            {
                ["id"] = "cmd-1", ["command_type"] = "reload_content", ["target_display_id"] = "d1",
                ["status"] = "pending", ["error_message"] = null,
            });
        });
        // Reset here so the assertion below proves that GetConfigAsync itself records the contact.
        Connectivity.LastSuccessfulContact = null;

        var config = await _client.GetConfigAsync(paired.DeviceToken);

        Assert.NotNull(Connectivity.LastSuccessfulContact);
        Assert.Equal(paired.DeviceId, config.DeviceId);
        Assert.False(config.PlaybackEnabled);
        // The time zone and the single TV1 display come from the backend's data file, not from the
        // edit above.
        Assert.Equal("America/New_York", config.TimeZone);
        var display = Assert.Single(config.Displays);
        Assert.Equal(("d1", "TV1", 1, true, "direct_link"),
            (display.DisplayId, display.DisplayName, display.MonitorOrder, display.Enabled, display.ResolvedSourceType));
        Assert.EndsWith("/content/welcome.html", display.ResolvedSourceUrl);
        var command = Assert.Single(config.Commands);
        Assert.Equal(("cmd-1", "reload_content", "d1"), (command.Id, command.CommandType, command.TargetDisplayId));

        // The second fetch returns no commands, so each command is delivered on one fetch only.
        Assert.Empty((await _client.GetConfigAsync(paired.DeviceToken)).Commands);
    }

    [Fact]
    public async Task CommandResultAndHeartbeat_AreRecordedAsSent()
    {
        var paired = await backend.PairNewDeviceAsync();
        backend.EditDevice(paired.DeviceId, device => device["commands"]!.AsArray().Add(new JsonObject
        {
            ["id"] = "cmd-9", ["command_type"] = "bogus", ["target_display_id"] = null, ["status"] = "pending",
        }));
        // A fixed UTC value lets the heartbeat's trip through JSON be compared exactly after
        // ToUniversalTime.
        var contact = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);

        await _client.ReportCommandResultAsync(paired.DeviceToken, "cmd-9", "failed", "Unknown command_type: bogus");
        await _client.SendHeartbeatAsync(paired.DeviceToken, true, contact, "watchdog_restart");
        // Reporting a result for a command id the device doesn't have raises HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.ReportCommandResultAsync(paired.DeviceToken, "cmd-missing", "succeeded"));

        var device = backend.Device(paired.DeviceId);
        var command = device["commands"]![0]!;
        Assert.Equal("failed", (string?)command["status"]);
        Assert.Equal("Unknown command_type: bogus", (string?)command["error_message"]);
        var heartbeat = Assert.Single(device["heartbeats"]!.AsArray())!;
        Assert.True((bool)heartbeat["is_online"]!);
        Assert.Equal(contact, DateTime.Parse((string)heartbeat["last_successful_contact"]!).ToUniversalTime());
        Assert.Equal("watchdog_restart", (string?)heartbeat["event_type"]);
        // Uptime, free disk and received_at are not passed in by the test, so only their presence
        // or sign is checked.
        Assert.True((double)heartbeat["uptime_seconds"]! > 0);
        Assert.True((long)heartbeat["disk_free_mb"]! > 0);
        Assert.NotNull(heartbeat["received_at"]);
    }

    [Fact]
    public async Task UnknownTokenAndDeletedDevice_ThrowTheExceptionsAppActsOn()
    {
        // An unknown token maps to DeviceAuthFailedException. A token whose device is flagged
        // deleted maps to DeviceDeletedException on all three calls below.
        await Assert.ThrowsAsync<DeviceAuthFailedException>(() => _client.GetConfigAsync("not-a-token"));

        var paired = await backend.PairNewDeviceAsync();
        backend.EditDevice(paired.DeviceId, device => device["deleted"] = true);
        var token = paired.DeviceToken;

        await Assert.ThrowsAsync<DeviceDeletedException>(() => _client.GetConfigAsync(token));
        await Assert.ThrowsAsync<DeviceDeletedException>(() => _client.SendHeartbeatAsync(token, true, null, null));
        await Assert.ThrowsAsync<DeviceDeletedException>(() => _client.ReportCommandResultAsync(token, "cmd-1", "running"));
    }
}
