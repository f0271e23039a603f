/*
 * Stores the device id and token as JSON encrypted with Windows DPAPI for the current user, in a
 * per-user local app data folder. Save serializes, encrypts and overwrites the file. Load reverses
 * those steps and returns null if the file is missing, cannot be decrypted, or does not parse.
 * Clear deletes the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ParagonPlayer;

public record DeviceCredentials(string DeviceId, string DeviceToken);

/// <summary>
/// Persists the device identity pair (<c>device_id</c> + the once-returned
/// <c>device_token</c>) to <c>%LocalAppData%\ParagonPlayer\device.dat</c>, DPAPI-encrypted
/// with <see cref="DataProtectionScope.CurrentUser"/> -- decryptable only by the same
/// Windows user account that wrote it, on the same machine.
/// </summary>
public static class DeviceCredentialStore
{
    private static readonly string StoreDirectory =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ParagonPlayer");

    private static readonly string StorePath = Path.Combine(StoreDirectory, "device.dat");

    public static void Save(DeviceCredentials credentials)
    {
        // Creates the folder on first save so WriteAllBytes does not fail; it does nothing if the
        // folder already exists.
        Directory.CreateDirectory(StoreDirectory);
        var plaintext = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(credentials));
        var encrypted = ProtectedData.Protect(
            plaintext,
            optionalEntropy: null,
            scope: DataProtectionScope.CurrentUser);
        File.WriteAllBytes(StorePath, encrypted);
    }

    public static DeviceCredentials? Load()
    {
        if (!File.Exists(StorePath))
        {
            return null;
        }

        try
        {
            var encrypted = File.ReadAllBytes(StorePath);
            // Decryption fails for another Windows account or for altered bytes; the catch below
            // turns that failure into null.
            var plaintext = ProtectedData.Unprotect(
                encrypted,
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<DeviceCredentials>(Encoding.UTF8.GetString(plaintext));
        }
        catch
        {
            // A corrupt or foreign file looks the same to the caller as no file at all.
            return null;
        }
    }

    public static void Clear()
    {
        if (File.Exists(StorePath))
        {
            File.Delete(StorePath);
        }
    }
}
