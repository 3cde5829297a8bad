/*
 * Fetches a JSON manifest from the API host. It returns the manifest only when it names a version
 * newer than the installed package and an acceptable installer address; every other outcome
 * returns null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Synenor.Desktop.Services;

/// <summary>
/// Checks a manifest on the download server for a newer version.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Both addresses are read once, when the type is first used. The leading slash in the manifest
    /// path drops any path in the base.
    /// </summary>
    private static readonly Uri UpdateServerUri = new(Environment.GetEnvironmentVariable("SYNENOR_API_URL") ?? "https://api.messenger.example/");
    private static readonly Uri UpdateInfoUrl = new(UpdateServerUri, "/downloads/latest.json");

    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            // Timeouts, HTTP errors, bad JSON and a missing package identity all end in the catch
            // below.
            UpdateInfo? info = await HttpClient.GetFromJsonAsync<UpdateInfo>(UpdateInfoUrl);
            if (info is null || !Version.TryParse(info.Version, out Version? latest))
            {
                return null;
            }

            PackageVersion installed = Package.Current.Id.Version;
            var current = new Version(installed.Major, installed.Minor, installed.Build, installed.Revision);
            if (latest <= current)
            {
                return null;
            }

            // Only ever point the user at our own host
            if (!Uri.TryCreate(info.InstallerUrl, UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(uri.Host, UpdateServerUri.Host, StringComparison.OrdinalIgnoreCase)
                || !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
            {
                // The installer must be an absolute https address whose path starts with
                // "/downloads/", as in "/downloads/setup.exe".
                return null;
            }

            return info;
        }
        catch (Exception)
        {
            // No network or no manifest yet — never block launch over this
            return null;
        }
    }
}

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";

    public string InstallerUrl { get; set; } = "";

    public string ReleaseNotes { get; set; } = "";
}
