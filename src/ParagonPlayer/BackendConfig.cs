using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ParagonPlayer;

/// <summary>
/// Resolves which backend this player points at at runtime.
/// Fallback order, highest priority first:
///
/// 1. <b>Environment variable</b> <c>PARAGON_BACKEND_URL</c>: the full base URL of the
///    functions endpoint.
/// 2. <b>Config file</b> (<c>backend-config.json</c> next to the player's own executable),
///    so the same player binary works against a local emulator during development and
///    against the deployed backend in production with only a config-file swap.
/// 3. <b>Environment variable</b> <c>PARAGON_BACKEND_HOST</c>: a bare hostname or IP that
///    gets turned into the <c>http://{host}:5001/...</c> URL the emulator serves under.
/// 4. <b>Built-in default</b>: the local emulator, so a dev setup works with zero extra
///    configuration.
/// </summary>
public static class BackendConfig
{
    private const string DefaultLocalUrl =
        "http://127.0.0.1:5001/demo-paragon/us-central1/api/";

    private static readonly string ConfigPath =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-config.json");

    /// <summary>
    /// Resolved once, on first use of the class; changing an environment variable or the config
    /// file afterwards has no effect until the process restarts.
    /// </summary>
    public static string ApiBaseUrl { get; } = Resolve();

    private static string Resolve()
    {
        var fromEnvUrl = Environment.GetEnvironmentVariable("PARAGON_BACKEND_URL");
        if (!string.IsNullOrWhiteSpace(fromEnvUrl))
        {
            // A set but whitespace-only variable is ignored and falls through to the config file
            // rather than winning.
            return NormalizeTrailingSlash(fromEnvUrl);
        }

        if (File.Exists(ConfigPath))
        {
            try
            {
                var config = JsonSerializer.Deserialize<BackendConfigFile>(File.ReadAllText(ConfigPath));
                if (!string.IsNullOrWhiteSpace(config?.ApiBaseUrl))
                {
                    return NormalizeTrailingSlash(config.ApiBaseUrl);
                }
            }
            catch
            {
                // Fall through to the remaining tiers -- a malformed config file shouldn't
                // prevent the player from starting if an env var or the built-in default
                // is still viable.
            }
        }

        var fromEnvHost = Environment.GetEnvironmentVariable("PARAGON_BACKEND_HOST");
        if (!string.IsNullOrWhiteSpace(fromEnvHost))
        {
            // The host is inserted as-is, so a value carrying its own scheme or port yields a
            // malformed URL; the port and path always match the emulator default.
            return $"http://{fromEnvHost}:5001/demo-paragon/us-central1/api/";
        }

        return DefaultLocalUrl;
    }

    private static string NormalizeTrailingSlash(string url) =>
        url.EndsWith("/") ? url : url + "/";

    private sealed class BackendConfigFile
    {
        public string? ApiBaseUrl { get; set; }
    }
}
