using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace ParagonPlayer;

/// <summary>
/// Makes sure the WebView2 runtime every MonitorWindow renders with is installed, installing
/// Microsoft's Evergreen runtime through its bootstrapper when it is missing. Never throws:
/// MonitorWindow already reports and retries a WebView2 that fails to start.
/// </summary>
public static class WebView2Installer
{
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public static async Task EnsureInstalledAsync()
    {
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            if (!string.IsNullOrEmpty(version))
            {
                PlayerLog.Write($"WebView2: runtime {version} is installed.");
                return;
            }
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"WebView2: no runtime found ({ex.Message}) -- installing it now.");
        }

        var bootstrapperPath = Path.Combine(Path.GetTempPath(), $"MicrosoftEdgeWebview2Setup-{Guid.NewGuid():N}.exe");
        try
        {
            PlayerLog.Write("WebView2: downloading the Evergreen bootstrapper...");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                var bytes = await http.GetByteArrayAsync(BootstrapperUrl);
                await File.WriteAllBytesAsync(bootstrapperPath, bytes);
            }

            PlayerLog.Write("WebView2: running the bootstrapper silently and waiting for it to finish...");
            using var installer = Process.Start(new ProcessStartInfo
            {
                FileName = bootstrapperPath,
                Arguments = "/silent /install",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (installer != null)
            {
                await installer.WaitForExitAsync();
                PlayerLog.Write($"WebView2: bootstrapper finished with exit code {installer.ExitCode}.");
            }
        }
        catch (Exception ex)
        {
            PlayerLog.Write($"WebView2: runtime install FAILED -- {ex.Message}. Displays will report WebView2 failing to start and keep retrying.");
        }
        finally
        {
            try { File.Delete(bootstrapperPath); } catch { }
        }
    }
}
