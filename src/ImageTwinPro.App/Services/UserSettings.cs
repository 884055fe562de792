/*
 * Settings kept between runs. MainWindow builds one in Window_Closing and reads one back at
 * construction. Any property missing from the stored file keeps the initial value shown here.
 */
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.App.Services;

/// <summary>
/// What settings.json keeps between runs: the folders and the review state the main window
/// restores, and the values of the PRO settings window.
/// </summary>
public sealed class UserSettings
{
    public List<string> Folders { get; set; } = [];
    public AnalysisMode Mode { get; set; }
    public double SimilarityThreshold { get; set; } = 90;
    public bool ShowTips { get; set; } = true;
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
    /// <summary>
    /// MainWindow writes this value on close, but its constructor does not read it back.
    /// </summary>
    public string UiLanguage { get; set; } = "auto";
    public bool SkipCloudOnlineOnlyFiles { get; set; } = true;
    /// <summary>
    /// These are path lists, not flags: a folder counts as cloud-backed, excluded from self-scan,
    /// or excluded from auto-check when its path appears in the matching list.
    /// </summary>
    public List<string> CloudRoots { get; set; } = [];
    public List<string> SelfScanExcludedFolders { get; set; } = [];
    public List<string> AutoCheckExcludedFolders { get; set; } = [];
    public string ViewMode { get; set; } = "Tarjetas";
    public double ThumbnailScale { get; set; } = 1.0;
    public List<string> PinnedFiles { get; set; } = [];
}
