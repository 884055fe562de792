/*
 * Represents one folder in a list: its path, an optional image count, two exclusion flags, and
 * localized display text derived from them. Setters raise change notifications for the text
 * properties that depend on them, so bound views update. Cloud status comes from the constructor
 * flag or from path detection.
 */
using System.IO;
using ImageTwinPro.App.Services;

namespace ImageTwinPro.App.ViewModels;

public sealed class FolderEntryViewModel : ObservableObject
{
    private long? _imageCount;
    private bool _excludeFromSelfScan;
    private bool _excludeFromAutoCheck;
    /// <summary>
    /// When true, the folder counts as cloud-backed whatever the path detector says.
    /// </summary>
    private readonly bool _forceCloud;

    public FolderEntryViewModel(string path, bool forceCloud = false)
    {
        Path = path;
        _forceCloud = forceCloud;
    }

    public string Path { get; }

    public string Name
    {
        get
        {
            var folderName = new DirectoryInfo(Path).Name;
            // Falls back to the full path when the directory name is empty or whitespace.
            return string.IsNullOrWhiteSpace(folderName) ? Path : folderName;
        }
    }

    public string DisplayPath => Path;
    /// <summary>
    /// Recomputed on every read; Path never changes, so no notification is needed.
    /// </summary>
    public bool IsCloudBacked => _forceCloud || CloudSourceDetector.IsLikelyCloudPath(Path);
    public string SourceGlyph => IsCloudBacked ? "☁" : "▰";
    public string SourceTypeText => IsCloudBacked ? LocalizationService.Translate("Fuente cloud") : LocalizationService.Translate("Fuente local/red");

    public long? ImageCount
    {
        get => _imageCount;
        set
        {
            // SetProperty returns true only on an actual change, so the dependent text is
            // re-notified only then.
            if (SetProperty(ref _imageCount, value))
            {
                OnPropertyChanged(nameof(ImageCountText));
            }
        }
    }

    public bool ExcludeFromSelfScan
    {
        get => _excludeFromSelfScan;
        set
        {
            if (SetProperty(ref _excludeFromSelfScan, value))
            {
                OnPropertyChanged(nameof(RulesSummary));
            }
        }
    }

    public bool ExcludeFromAutoCheck
    {
        get => _excludeFromAutoCheck;
        set
        {
            if (SetProperty(ref _excludeFromAutoCheck, value))
            {
                OnPropertyChanged(nameof(RulesSummary));
            }
        }
    }

    /// <summary>
    /// Null means the folder has not been analyzed yet.
    /// </summary>
    public string ImageCountText => ImageCount is null
        ? LocalizationService.Translate("Pendiente de analizar")
        : LocalizationService.TranslateFormat("{0:N0} imágenes", ImageCount.Value);

    /// <summary>
    /// Call after a language switch so bindings re-read the translated properties.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(ImageCountText));
        OnPropertyChanged(nameof(RulesSummary));
        OnPropertyChanged(nameof(SourceTypeText));
    }

    public string RulesSummary
    {
        get
        {
            // The combined case must be tested first, or a single-flag branch would return early
            // and hide it.
            if (ExcludeFromSelfScan && ExcludeFromAutoCheck)
            {
                return LocalizationService.Translate("No auto-check · sin auto-comparación interna");
            }

            if (ExcludeFromSelfScan)
            {
                return LocalizationService.Translate("Sin auto-comparación interna");
            }

            if (ExcludeFromAutoCheck)
            {
                return LocalizationService.Translate("No auto-check");
            }

            return LocalizationService.Translate("Análisis normal");
        }
    }
}
