using System.IO;

namespace ImageTwinPro.App.Services;

/// <summary>
/// Finds the folders that OneDrive, Dropbox, Google Drive and iCloud keep in sync on this machine.
/// It reads only the local file system: no account is signed into and no remote API is called.
/// </summary>
public static class CloudSourceDetector
{
    private static readonly string[] ProviderNames = ["OneDrive", "Dropbox", "Google Drive", "GoogleDrive", "iCloud"];

    public static IReadOnlyList<CloudSourceInfo> Detect()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<(string Provider, string? Path)>
        {
            ("OneDrive", Environment.GetEnvironmentVariable("OneDrive")),
            ("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer")),
            ("OneDrive", Environment.GetEnvironmentVariable("OneDriveCommercial")),
            ("Dropbox", Path.Combine(profile, "Dropbox")),
            ("Google Drive", Path.Combine(profile, "Google Drive")),
            ("Google Drive", Path.Combine(profile, "My Drive")),
            ("iCloud", Path.Combine(profile, "iCloudDrive")),
            ("iCloud", Path.Combine(profile, "Pictures", "iCloud Photos"))
        };

        var sources = new List<CloudSourceInfo>();
        foreach (var (provider, path) in candidates)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                continue;

            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            // OneDrive's variables often name the same folder twice; each folder is offered once.
            if (sources.Any(source => string.Equals(source.Path, full, StringComparison.OrdinalIgnoreCase)))
                continue;

            sources.Add(new CloudSourceInfo(provider, full, LocalizationService.Translate("Nube sincronizada")));
        }

        return sources;
    }

    /// <summary>
    /// True for a path inside a detected sync folder, or one whose name mentions a provider (a
    /// mounted drive or a folder synced to a custom place).
    /// </summary>
    public static bool IsLikelyCloudPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (ProviderNames.Any(name => path.Contains(name, StringComparison.OrdinalIgnoreCase)))
            return true;

        return Detect().Any(source =>
            string.Equals(path, source.Path, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(source.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
}
