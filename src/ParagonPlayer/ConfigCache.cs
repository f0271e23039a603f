using System;
using System.IO;
using System.Text.Json;

namespace ParagonPlayer;

/// <summary>
/// Persists the last device config to
/// <c>%LocalAppData%\ParagonPlayer\last-config.json</c> so the player can render its
/// last-known config from disk on the next launch, before any network poll has succeeded.
/// Same <c>%LocalAppData%\ParagonPlayer\</c> folder <c>DeviceCredentialStore</c> uses.
/// </summary>
public static class ConfigCache
{
    private static readonly string StoreDirectory =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ParagonPlayer");

    private static readonly string StorePath = Path.Combine(StoreDirectory, "last-config.json");

    public static void Save(DeviceConfig config)
    {
        // Creates the folder on first save; any write failure propagates to the caller, unlike
        // Load.
        Directory.CreateDirectory(StoreDirectory);
        // Plain JSON, NOT DPAPI-protected (contrast DeviceCredentialStore's device.dat, which IS):
        // a device config body carries no credential, and keeping it human-readable makes a
        // stuck-offline support case easy to inspect raw.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(config));
    }

    /// <summary>
    /// Returns the last-persisted config, or <see langword="null"/> if none exists yet (a
    /// fresh install that has never completed a successful poll) or the file is unreadable/
    /// malformed -- callers treat both cases identically.
    /// </summary>
    public static DeviceConfig? Load()
    {
        // A missing file and a corrupt one both come back as null, so callers cannot tell a fresh
        // install from damaged state.
        if (!File.Exists(StorePath))
        {
            return null;
        }

        try
        {
            // A file holding the JSON literal null also deserializes to null here.
            return JsonSerializer.Deserialize<DeviceConfig>(File.ReadAllText(StorePath));
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        // Deleting a missing file is a no-op, so Clear can be called repeatedly.
        if (File.Exists(StorePath))
        {
            File.Delete(StorePath);
        }
    }
}
