/*
 * Checks a release feed for a newer build and runs its installer. The feed's JSON gives a
 * tag_name, which is parsed as a version after any leading v is stripped, and an asset list. When
 * that version is above the entry assembly's, the first .exe or .msi asset is downloaded into a
 * per-tag temp folder and launched through the shell. A missing URL, an unreadable tag or a
 * missing installer asset logs a warning and returns, while HTTP and file errors reach the caller.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using TelemetryService.Helpers;

namespace TelemetryService.AutoUpdate
{
    /// <summary>
    /// Reads the latest release from Update:LatestReleaseUrl and, when its tag_name is newer than
    /// the running version, downloads the installer asset (.exe or .msi) to a temporary folder and
    /// starts it.
    /// </summary>
    public static class InstallerUpdater
    {
        public static async Task DownloadAndRunInstaller(IConfiguration configuration)
        {
            var releaseUrl = configuration["Update:LatestReleaseUrl"];
            if (string.IsNullOrWhiteSpace(releaseUrl))
            {
                Logger.LogWarning("Update:LatestReleaseUrl is not configured. Skipping update check.");
                return;
            }

            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TelemetryService");

            var release = JsonSerializer.Deserialize<GitHubRelease>(await httpClient.GetStringAsync(releaseUrl));
            // With no entry assembly the current version counts as 0.0, so any readable tag is
            // newer.
            var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            // Only leading v or V characters are trimmed: "v1.4.2" parses as 1.4.2, while
            // "release-1.4" fails and skips the update.
            if (release == null || !Version.TryParse(release.tag_name?.TrimStart('v', 'V'), out var latestVersion))
            {
                Logger.LogWarning("Latest release has no readable tag_name. Skipping update.");
                return;
            }

            if (latestVersion <= currentVersion)
            {
                Logger.LogInformation($"Telemetry service is up to date (version {currentVersion}, latest {release.tag_name}).");
                return;
            }

            // Assets are checked in feed order and the first name ending in .exe or .msi, in any
            // letter case, wins.
            var installer = release.assets?.FirstOrDefault(a =>
                a.name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                a.name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));
            if (installer == null)
            {
                Logger.LogWarning($"Release {release.tag_name} has no installer asset.");
                return;
            }

            // Each tag gets its own folder, and a rerun for the same tag overwrites the file
            // already there.
            var downloadFolder = Path.Combine(Path.GetTempPath(), "TelemetryServiceUpdate", release.tag_name);
            Directory.CreateDirectory(downloadFolder);
            var installerPath = Path.Combine(downloadFolder, installer.name);

            Logger.LogInformation($"Downloading {installer.name} ({release.tag_name}) to {installerPath}");
            await File.WriteAllBytesAsync(installerPath, await httpClient.GetByteArrayAsync(installer.browser_download_url));

            // Shell execution opens the file by its type, which an .msi needs; the method returns
            // without waiting for the installer.
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            Logger.LogInformation($"Started installer {installerPath}");
        }
    }
}
