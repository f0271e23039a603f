using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ParagonPlayer;

/// <summary>
/// The player's calls to the backend, all relative to <see cref="BackendConfig.ApiBaseUrl"/>.
/// Every call after pairing sends the device token as a bearer token. A 401 throws
/// <see cref="DeviceAuthFailedException"/>, a 410 <see cref="DeviceDeletedException"/>, any
/// other failure status an <see cref="HttpRequestException"/> carrying the server's error text;
/// every 2xx answer updates <see cref="Connectivity.LastSuccessfulContact"/>.
/// </summary>
public class PairingClient
{
    // One shared client for the whole process, so polls and heartbeats reuse connections.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<PairResult> PairAsync(string pairingCode)
    {
        var body = await SendAsync(HttpMethod.Post, "pair", null, new { pairing_code = pairingCode.Trim() });
        return JsonSerializer.Deserialize<PairResult>(body) ?? new PairResult();
    }

    public async Task<DeviceConfig> GetConfigAsync(string deviceToken)
    {
        var body = await SendAsync(HttpMethod.Get, "device/config", deviceToken, null);
        return JsonSerializer.Deserialize<DeviceConfig>(body)
               ?? throw new HttpRequestException("Config fetch returned an empty body.");
    }

    public async Task SendHeartbeatAsync(string deviceToken, bool isOnline, DateTime? lastSuccessfulContact, string? eventType)
    {
        await SendAsync(HttpMethod.Post, "device/heartbeat", deviceToken, new
        {
            is_online = isOnline,
            last_successful_contact = lastSuccessfulContact,
            event_type = eventType,
            uptime_seconds = DeviceMetrics.UptimeSeconds,
            cpu_percent = DeviceMetrics.GetCpuPercent(),
            memory_percent = DeviceMetrics.GetMemoryPercent(),
            disk_free_mb = DeviceMetrics.GetDiskFreeMb(),
            time_zone = DeviceMetrics.GetIanaTimeZone(),
        });
    }

    public async Task ReportCommandResultAsync(string deviceToken, string commandId, string status, string? errorMessage = null)
    {
        await SendAsync(HttpMethod.Post, $"device/commands/{Uri.EscapeDataString(commandId)}/result", deviceToken,
            new { status, error_message = errorMessage });
    }

    private static async Task<string> SendAsync(HttpMethod method, string path, string? deviceToken, object? payload)
    {
        using var request = new HttpRequestMessage(method, BackendConfig.ApiBaseUrl + path);
        if (deviceToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        }
        if (payload != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        }

        using var response = await Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode)
        {
            Connectivity.LastSuccessfulContact = DateTime.UtcNow;
            return body;
        }

        var error = ReadError(body) ?? response.ReasonPhrase ?? "no error text";
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                throw new DeviceAuthFailedException(error);
            case HttpStatusCode.Gone:
                throw new DeviceDeletedException(error);
            default:
                throw new HttpRequestException(
                    $"{method} {path} failed with {(int)response.StatusCode}: {error}", null, response.StatusCode);
        }
    }

    /// <summary>
    /// The <c>error</c> text of a JSON error body, or null when the body has none.
    /// </summary>
    private static string? ReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch
        {
            // Not JSON, or JSON of another shape.
            return null;
        }
    }
}
