using System.IO;

namespace ImageTwinPro.App.Services;

/// <summary>
/// One synced or mounted cloud folder offered in the cloud sources window.
/// </summary>
public sealed class CloudSourceInfo(string provider, string path, string description)
{
    public string Provider { get; } = provider;
    public string Path { get; } = path;
    public string Description { get; } = description;
    public bool IsAvailable => Directory.Exists(Path);
    public bool IsSelected { get; set; }
}
