/*
 * Asks a JSON feed under PanelBaseUrl for the latest client version and, on request, downloads the
 * installer into the temp folder and starts it. CheckAsync yields UpdateInfo or null, IsNewer
 * compares a version string with the entry assembly's version, and DownloadAndApplyAsync streams
 * the file while reporting progress. App sets PanelBaseUrl at start, before any check.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace JalmeRo.Services;

/// <summary>
/// The feed's payload; with the snake_case naming policy, LatestVersion reads latest_version and
/// DownloadUrl reads download_url.
/// </summary>
public sealed class UpdateInfo
{
    public string LatestVersion { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Mandatory { get; set; }
    public string DownloadUrl { get; set; } = "";
}

/// <summary>Prüft den Update-Feed des Panels und installiert neue Versionen.</summary>
public static class UpdateService
{
    /// <summary>
    /// One shared client serves both the feed request and the installer download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Adresse des Panels; die App setzt sie beim Start.</summary>
    public static string PanelBaseUrl { get; set; } = "https://cloud-client.example";

    public static string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Fehlende Stellen zählen als 0, so ist 1.2 gleich 1.2.0.0.</summary>
    public static bool IsNewer(string version)
    {
        static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return Version.TryParse(version, out var latest) && Version.TryParse(CurrentVersion, out var current)
               && Full(latest) > Full(current);
    }

    /// <summary>null, wenn der Feed nicht erreichbar oder unlesbar ist.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try { return await Http.GetFromJsonAsync<UpdateInfo>(PanelBaseUrl.TrimEnd('/') + "/api/v1/cloud/client/latest", Json); }
        catch { return null; }
    }

    /// <summary>Lädt das Installationsprogramm herunter und startet es; false bei jedem Fehler.</summary>
    public static async Task<bool> DownloadAndApplyAsync(UpdateInfo info, IProgress<double> progress)
    {
        try
        {
            using var resp = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // The name comes from the URL path, e.g. a URL ending in /setup.exe saves as setup.exe
            // in the temp folder.
            var target = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));
            // Without a Content-Length header, total stays 0 and no progress is reported.
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using (var source = await resp.Content.ReadAsStreamAsync())
            await using (var file = File.Create(target))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Reports a fraction between 0 and 1, e.g. 40960 of 81920 bytes reports 0.5.
                    if (total > 0) progress.Report((double)done / total);
                }
            }
            // UseShellExecute lets the system open the file by its type; true means only that it
            // was started.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
