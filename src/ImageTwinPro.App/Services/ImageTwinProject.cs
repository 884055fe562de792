/*
 * Serializable shape of a project or recovery session, read and written with System.Text.Json. The
 * root holds the scan settings, the folder list with per-folder flags, and the result groups. Each
 * group holds its files with hashes, EXIF data, dimensions, scores and review marks, so the review
 * state of every file is stored with the results.
 */
using System.Text.Json.Serialization;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.App.Services;

/// <summary>
/// A saved project (.itp) or the content of a recovery session: settings, folders and results.
/// </summary>
public sealed class ImageTwinProject
{
    /// <summary>
    /// LoadProject accepts only files that carry this marker; it is required in the JSON, so a file
    /// without it does not pass on the default.
    /// </summary>
    [JsonRequired]
    public string Format { get; set; } = "ImageTwinProProject";
    /// <summary>
    /// Written as 6. A JSON that omits it also reads as 6, since only Format is required.
    /// </summary>
    public int SchemaVersion { get; set; } = 6;
    public AnalysisMode Mode { get; set; }
    /// <summary>
    /// Initial values here apply to any property missing from the JSON; for example, a file without
    /// SimilarityThreshold loads as 90.
    /// </summary>
    public double SimilarityThreshold { get; set; } = 90;
    public string PerformanceProfile { get; set; } = "Equilibrado";
    public string KeepPreference { get; set; } = "Mejor calidad";
    public double MinimumFileSizeKb { get; set; }
    public bool ExcludeHiddenAndSystemFiles { get; set; } = true;
    public string ExcludedPathTokens { get; set; } = string.Empty;
    public string ProtectedFolders { get; set; } = string.Empty;
    public bool AutoDeleteEmptyFolders { get; set; }
    public bool MatchExclusionsAgainstFullPath { get; set; } = true;
    public bool ReadExifMetadata { get; set; } = true;
    public bool TransformInvariantMatching { get; set; } = true;
    public bool CropTolerantMatching { get; set; }
    public bool SkipCloudOnlineOnlyFiles { get; set; } = true;
    public string ViewMode { get; set; } = "Tarjetas";
    public double ThumbnailScale { get; set; } = 1.0;
    public List<string> PinnedFiles { get; set; } = [];
    public List<ProjectFolderEntry> Folders { get; set; } = [];
    public Dictionary<string, long> FolderImageCounts { get; set; } = [];
    public long TotalFiles { get; set; }
    public double LastElapsedSeconds { get; set; }
    public List<ProjectGroupEntry> Results { get; set; } = [];
}

/// <summary>
/// One entry of the folder list with its three flags kept together, whereas UserSettings stores the
/// same flags as separate path lists.
/// </summary>
public sealed class ProjectFolderEntry
{
    public string Path { get; set; } = string.Empty;
    public bool ExcludeFromSelfScan { get; set; }
    public bool ExcludeFromAutoCheck { get; set; }
    public bool IsCloud { get; set; }
}

/// <summary>
/// A result group. IsExact and IsExifMatch mark its kind, and ExifSimilarityPercent is nullable,
/// unlike GroupSimilarity.
/// </summary>
public sealed class ProjectGroupEntry
{
    public string Key { get; set; } = string.Empty;
    public bool IsExact { get; set; }
    public bool IsExifMatch { get; set; }
    public double GroupSimilarity { get; set; }
    public double? ExifSimilarityPercent { get; set; }
    public int ExifComparableFiles { get; set; }
    public List<ProjectFileEntry> Files { get; set; } = [];
}

public sealed class ProjectFileEntry
{
    public string FullPath { get; set; } = string.Empty;
    public string RootFolder { get; set; } = string.Empty;
    public long Length { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    /// <summary>
    /// The single hashes are nullable, so a file can be stored without one. The variant lists start
    /// empty rather than null.
    /// </summary>
    public string? Sha256 { get; set; }
    public ulong? PHash { get; set; }
    public ulong? DHash { get; set; }
    public List<ulong> PHashVariants { get; set; } = [];
    public List<ulong> DHashVariants { get; set; } = [];
    public List<ulong> CropPHashVariants { get; set; } = [];
    public List<ulong> CropDHashVariants { get; set; } = [];
    public ExifMetadata? Exif { get; set; }
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public double SimilarityPercent { get; set; }
    /// <summary>
    /// Review marks per file: whether it is the recommended keep, selected for deletion, or pinned.
    /// They are saved with the results.
    /// </summary>
    public bool IsRecommendedKeep { get; set; }
    public bool IsSelectedForDeletion { get; set; }
    public bool IsPinnedKeep { get; set; }
    public double SharpnessScore { get; set; }
    public double QualityScore { get; set; }
}
