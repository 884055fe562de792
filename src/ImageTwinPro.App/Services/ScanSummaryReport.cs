/*
 * Init-only figures for the scan summary window, fixed once the object is built.
 */
namespace ImageTwinPro.App.Services;

/// <summary>
/// The figures of the scan summary window, taken from the open results.
/// </summary>
public sealed class ScanSummaryReport
{
    /// <summary>
    /// File and byte totals are long, while group and selection counts are int.
    /// </summary>
    public long TotalFiles { get; init; }
    public int Groups { get; init; }
    public int ExactGroups { get; init; }
    public int SimilarGroups { get; init; }
    public int ExifGroups { get; init; }
    public int NeedsReviewGroups { get; init; }
    public int GreenGroups { get; init; }
    public long DuplicateFiles { get; init; }
    public long RecoverableBytes { get; init; }
    public int SelectedFiles { get; init; }
    public long SelectedBytes { get; init; }
    public int PinnedFiles { get; init; }
    public int CloudFolders { get; init; }
    public double AverageRecommendedQuality { get; init; }
    public double ElapsedSeconds { get; init; }
}
