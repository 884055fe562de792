namespace ImageTwinPro.Core.Models;

/// <summary>
/// Settings are init-only, so they stay fixed for a run; PauseGate is the one shared object whose
/// state can change mid-scan.
/// </summary>
public sealed class ScanOptions
{
    /// <summary>
    /// Left unset, this is Exact, the first member of AnalysisMode.
    /// </summary>
    public AnalysisMode Mode { get; init; }

    public double SimilarityThreshold { get; init; } = 90d;

    public bool ReadExifMetadata { get; init; } = true;

    /// <summary>
    /// Crop-tolerant matching is off unless requested, while transform-invariant matching is on by
    /// default.
    /// </summary>
    public bool CropTolerantMatching { get; init; }

    public bool TransformInvariantMatching { get; init; } = true;

    /// <summary>
    /// Defaults to 0; how zero is read is up to the scanner.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; }

    /// <summary>
    /// When true, skips files with hidden or system attributes.
    /// </summary>
    public bool ExcludeHiddenAndSystemFiles { get; init; } = true;

    /// <summary>
    /// When true, skips files that are cloud-only (OneDrive placeholders). Hashing them would download each file.
    /// </summary>
    public bool SkipOfflineFiles { get; init; } = true;
    /// <summary>
    /// Case-insensitive path tokens: plain text skips any path containing it, and a token with *
    /// or ? is matched as a wildcard pattern.
    /// </summary>
    public IReadOnlyList<string> ExcludedPathTokens { get; init; } = [];

    /// <summary>
    /// When true, exclusion tokens are matched against the full path; otherwise only the file name is checked.
    /// </summary>
    public bool MatchExclusionsAgainstFullPath { get; init; } = true;

    /// <summary>
    /// Roots excluded from self-scan: their files are still compared with the other roots, but a
    /// group formed only inside one of them is not returned.
    /// </summary>
    public IReadOnlyList<string> SelfScanExcludedRoots { get; init; } = [];

    /// <summary>
    /// Minimum file size in bytes; 0 = no minimum.
    /// </summary>
    public long MinimumFileSizeBytes { get; init; }

    /// <summary>
    /// When set, the scan cooperatively waits while the gate is not set (user has paused).
    /// </summary>
    public System.Threading.ManualResetEventSlim? PauseGate { get; init; }

    /// <summary>
    /// When true, computes a per-pixel quality signature (colorfulness, saturation, contrast,
    /// color richness) for each decoded image. This is used to suggest which file to keep
    /// when all copies are identical. Slightly increases runtime; disable for very large scans if needed.
    /// </summary>
    public bool ComputeQualityMetrics { get; init; } = true;
}
