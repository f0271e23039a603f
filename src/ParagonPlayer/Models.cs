/*
 * Plain data classes that System.Text.Json fills from the backend's snake_case JSON. A device
 * config holds the device's displays, its pending commands and an optional player update, and each
 * display may carry alternate sources. Properties absent from the JSON keep the initial values set
 * here.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ParagonPlayer;

/// <summary>
/// Credentials and names returned when a device is paired; the two required strings start empty
/// rather than null.
/// </summary>
public class PairResult
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("device_token")]
    public string DeviceToken { get; set; } = "";

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; set; }

    [JsonPropertyName("customer_name")]
    public string? CustomerName { get; set; }
}

/// <summary>
/// The device's full configuration, including every display it drives.
/// </summary>
public class DeviceConfig
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; set; }

    /// <summary>
    /// Defaults to true, so a response that omits this field leaves playback on.
    /// </summary>
    [JsonPropertyName("playback_enabled")]
    public bool PlaybackEnabled { get; set; } = true;

    [JsonPropertyName("time_zone")]
    public string? TimeZone { get; set; }

    /// <summary>
    /// Stays 0 when the response has no revision.
    /// </summary>
    [JsonPropertyName("config_revision")]
    public int ConfigRevision { get; set; }

    [JsonPropertyName("player_update")]
    public PlayerUpdateInfo? PlayerUpdate { get; set; }

    /// <summary>
    /// These lists start empty rather than null when the JSON leaves them out.
    /// </summary>
    [JsonPropertyName("displays")]
    public List<DisplayConfig> Displays { get; set; } = new();

    [JsonPropertyName("commands")]
    public List<CommandDto> Commands { get; set; } = new();
}

/// <summary>
/// A remote command the backend delivers once, inside the config response.
/// </summary>
public class CommandDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("command_type")]
    public string CommandType { get; set; } = "";

    /// <summary>
    /// Null targets every display.
    /// </summary>
    [JsonPropertyName("target_display_id")]
    public string? TargetDisplayId { get; set; }
}

/// <summary>
/// A player release offered to this device; ChecksumSha256 is null when the backend has none.
/// </summary>
public class PlayerUpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("checksum_sha256")]
    public string? ChecksumSha256 { get; set; }
}

/// <summary>
/// Settings for one display and the source resolved for it; all resolved values are nullable, so a
/// display may have nothing resolved.
/// </summary>
public class DisplayConfig
{
    [JsonPropertyName("display_id")]
    public string DisplayId { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("monitor_identifier")]
    public string? MonitorIdentifier { get; set; }

    [JsonPropertyName("monitor_order")]
    public int MonitorOrder { get; set; }

    [JsonPropertyName("resolution")]
    public string? Resolution { get; set; }

    [JsonPropertyName("orientation")]
    public string? Orientation { get; set; }

    /// <summary>
    /// Unlike PlaybackEnabled, this defaults to false when omitted.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("resolved_source_url")]
    public string? ResolvedSourceUrl { get; set; }

    /// <summary>
    /// Stays null when absent, unlike AlternateSources, which starts as an empty list.
    /// </summary>
    [JsonPropertyName("resolved_pdf_pages")]
    public List<string>? ResolvedPdfPages { get; set; }

    [JsonPropertyName("resolved_source_type")]
    public string? ResolvedSourceType { get; set; }

    /// <summary>
    /// Nullable, so a missing interval is null rather than 0.
    /// </summary>
    [JsonPropertyName("rotation_seconds")]
    public int? RotationSeconds { get; set; }

    [JsonPropertyName("matched_time_slot_id")]
    public string? MatchedTimeSlotId { get; set; }

    [JsonPropertyName("alternation_seconds")]
    public int? AlternationSeconds { get; set; }

    [JsonPropertyName("alternate_sources")]
    public List<AlternateSourceItem> AlternateSources { get; set; } = new();

    [JsonPropertyName("resolved_source_id")]
    public string? ResolvedSourceId { get; set; }

    [JsonPropertyName("resolved_version")]
    public int? ResolvedVersion { get; set; }

    [JsonPropertyName("resolved_checksum_sha256")]
    public string? ResolvedChecksumSha256 { get; set; }

    /// <summary>
    /// Checksums for the PDF pages; nothing in this class ties the list's length or order to
    /// ResolvedPdfPages.
    /// </summary>
    [JsonPropertyName("resolved_pdf_page_checksums_sha256")]
    public List<string>? ResolvedPdfPageChecksumsSha256 { get; set; }
}

/// <summary>
/// A reduced form of a display's resolved source, with type, URL and PDF pages but no id, version
/// or checksums.
/// </summary>
public class AlternateSourceItem
{
    [JsonPropertyName("resolved_source_type")]
    public string? ResolvedSourceType { get; set; }

    [JsonPropertyName("resolved_source_url")]
    public string? ResolvedSourceUrl { get; set; }

    [JsonPropertyName("resolved_pdf_pages")]
    public List<string>? ResolvedPdfPages { get; set; }
}
