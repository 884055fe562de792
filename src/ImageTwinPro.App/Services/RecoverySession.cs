namespace ImageTwinPro.App.Services;

/// <summary>
/// The autosaved state of a scan or review. State is "Scanning", "Cancelled" or "Review".
/// </summary>
public sealed class RecoverySession
{
    public DateTime SavedAtUtc { get; set; }
    public string State { get; set; } = "Review";
    public string StatusText { get; set; } = string.Empty;
    public double ProgressValue { get; set; }
    public string ProgressText { get; set; } = string.Empty;
    public ImageTwinProject Project { get; set; } = new();
}
