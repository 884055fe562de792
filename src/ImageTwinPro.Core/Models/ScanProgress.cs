/*
 * Reports a scan phase with its processed and total counts.
 */
namespace ImageTwinPro.Core.Models;

public sealed record ScanProgress(string Phase, long Processed, long Total, string? CurrentFile = null)
{
    /// <summary>
    /// Clamped to 0–100, and 0 when Total is zero; for example, 50 of 200 gives 25.
    /// </summary>
    public double Percentage => Total > 0 ? Math.Clamp(Processed * 100d / Total, 0d, 100d) : 0d;
}
