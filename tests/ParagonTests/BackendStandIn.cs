using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ParagonPlayer;
using Xunit;

namespace ParagonTests;

/// <summary>
/// Runs the backend stand-in (stubs/ParagonBackend) on a free loopback port with its own data
/// file and content folder, and points the Player's BackendConfig at it through
/// PARAGON_BACKEND_URL, as a user would.
/// </summary>
public sealed class BackendStandIn : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("paragon-backend-").FullName;
    private readonly string _urls;
    private readonly Process _server;

    public string ApiUrl { get; }
    public string DataPath => Path.Combine(_dir, "backend-data.json");
    public string ContentDir => Path.Combine(_dir, "content");

    public BackendStandIn()
    {
        Directory.CreateDirectory(ContentDir);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _urls = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        ApiUrl = _urls + "/demo-paragon/us-central1/api/";
        Environment.SetEnvironmentVariable("PARAGON_BACKEND_URL", ApiUrl);

        _server = Start();
        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try
            {
                http.GetAsync(ApiUrl + "content/none").Result.Dispose();
                return;
            }
            catch when (DateTime.UtcNow < deadline && !_server.HasExited)
            {
            }
        }
    }

    private Process Start(params string[] extraArgs)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ParagonBackend.dll"));
        foreach (var arg in new[] { "--urls", _urls, "--data", DataPath, "--content", ContentDir }.Concat(extraArgs))
            start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    /// <summary>Runs the stand-in's <c>seed</c> and returns the pairing code it prints.</summary>
    public string Seed()
    {
        using var seed = Start("seed");
        var output = seed.StandardOutput.ReadToEnd();
        seed.WaitForExit();
        return Regex.Match(output, @"Pairing code: (\d{6})").Groups[1].Value;
    }

    public async Task<PairResult> PairNewDeviceAsync() => await new PairingClient().PairAsync(Seed());

    public JsonObject Device(string deviceId) =>
        JsonNode.Parse(File.ReadAllText(DataPath))!["devices"]!.AsArray()
            .Single(d => (string?)d!["device_id"] == deviceId)!.AsObject();

    /// <summary>An admin action: edits the device in the data file, as README describes.</summary>
    public void EditDevice(string deviceId, Action<JsonObject> edit)
    {
        var data = JsonNode.Parse(File.ReadAllText(DataPath))!;
        edit(data["devices"]!.AsArray().Single(d => (string?)d!["device_id"] == deviceId)!.AsObject());
        File.WriteAllText(DataPath, data.ToJsonString());
    }

    /// <summary>Writes a file into the stand-in's content folder and returns its URL.</summary>
    public string ServeContent(string name, byte[] bytes)
    {
        File.WriteAllBytes(Path.Combine(ContentDir, name), bytes);
        return ApiUrl + "content/" + name;
    }

    public void Dispose()
    {
        _server.Kill(entireProcessTree: true);
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}

[CollectionDefinition("Backend")]
public class BackendCollection : ICollectionFixture<BackendStandIn>
{
}
