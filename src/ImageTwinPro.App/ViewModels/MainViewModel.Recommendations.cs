/*
 * Picks which file to keep in each duplicate group and writes each file's deletion flag and reason
 * text. It also rotates the localized tips, re-raises property and command notifications, and
 * applies folder rule settings. ChooseKeepFile narrows a group to its highest-priority tier and
 * then orders it by KeepPreference. ApplyKeepRecommendation calls it for one group, and
 * ReapplyRecommendations and RefreshProtectionAndRecommendations run that over every group before
 * recomputing _recoverableBytes and refreshing stats and GroupsView. Folder rule changes, from
 * RestoreFolderRules or FolderRule_PropertyChanged, lead back into
 * RefreshProtectionAndRecommendations, so recommendations follow the current rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using ImageTwinPro.Core.Models;
using ImageTwinPro.Core.Services;
using ImageTwinPro.Infrastructure.Services;
using ImageTwinPro.App.Services;

namespace ImageTwinPro.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Picks the single file to keep. The first non-empty tier (pinned, then protected, then
    /// auto-check excluded, else all files) is the only pool ranked by KeepPreference. Example
    /// under the default rule: A is protected at 12 MP, B is unprotected at 24 MP and C is
    /// protected at 8 MP. The pool is A and C, so A is kept even though B has more pixels. Ties
    /// always end on FullPath compared ordinally ignoring case, so the result does not depend on
    /// input order.
    /// </summary>
    private ImageFileInfo ChooseKeepFile(IEnumerable<ImageFileInfo> files)
    {
        // Materialized once, so the tier filters and the sort all work on the same snapshot of the
        // sequence.
        var candidates = files.ToArray();
        // Callers must pass a non-empty group. ApplyKeepRecommendation returns early on empty
        // groups, so it never reaches this throw.
        if (candidates.Length == 0)
            throw new InvalidOperationException("No hay archivos en el grupo.");

        // The tiers do not mix. As soon as one file is pinned, protected or excluded files are not
        // considered at all.
        var pinned = candidates.Where(file => file.IsPinnedKeep).ToArray();
        if (pinned.Length > 0)
            candidates = pinned;
        else
        {
            var protectedFiles = candidates.Where(file => file.IsProtected).ToArray();
            if (protectedFiles.Length > 0)
                candidates = protectedFiles;
            else
            {
                var excludedFromAutoCheck = candidates.Where(file => file.IsAutoCheckExcluded).ToArray();
                if (excludedFromAutoCheck.Length > 0)
                    candidates = excludedFromAutoCheck;
            }
        }

        // KeepPreference is matched as an exact string. Any value other than the four labels falls
        // to the last arm, which ranks by pixel count, then by byte length.
        return KeepPreference switch
        {
            "Mejor calidad" => candidates
                .OrderByDescending(file => file.QualityScore)
                .ThenByDescending(file => file.SharpnessScore)
                .ThenByDescending(file => file.PixelCount)
                .ThenByDescending(file => file.Length)
                .ThenBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
                .First(),
            "Archivo más grande" => candidates
                .OrderByDescending(file => file.Length)
                .ThenByDescending(file => file.PixelCount)
                .ThenBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
                .First(),
            "Más reciente" => candidates
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.PixelCount)
                .ThenBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
                .First(),
            "Más antiguo" => candidates
                .OrderBy(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.PixelCount)
                .ThenBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
                .First(),
            _ => candidates
                .OrderByDescending(file => file.PixelCount)
                .ThenByDescending(file => file.Length)
                .ThenBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
                .First()
        };
    }


    /// <summary>
    /// Re-evaluates one group. Exactly one file gets IsRecommendedKeep, and every file gets a
    /// reason. Deletion marks are only ever cleared here, never set, so a non-kept file in a
    /// non-EXIF group keeps whatever mark it already had.
    /// </summary>
    private void ApplyKeepRecommendation(DuplicateGroup group)
    {
        if (group.Files.Count == 0)
            return;

        // Runs before ChooseKeepFile, so any protection state it sets is in place when the tiers
        // filter on IsProtected and IsAutoCheckExcluded.
        ApplyProtectionState(group);
        var keep = ChooseKeepFile(group.Files);
        foreach (var file in group.Files)
        {
            // Compares by reference, so only the exact instance returned by ChooseKeepFile is
            // flagged, even if two entries would compare equal.
            var isKeep = ReferenceEquals(file, keep);
            file.IsRecommendedKeep = isKeep;

            // The branch order sets the reason when a file matches several categories: pinned wins
            // over protected, protected over auto-check excluded, excluded over kept. Each of the
            // first four branches unmarks the file.
            if (file.IsPinnedKeep)
            {
                file.IsSelectedForDeletion = false;
                file.RecommendationReason = isKeep
                    ? $"Protegida manualmente · calidad técnica {file.QualityScoreText} · nunca se auto-marcará para eliminar."
                    : "Protegida manualmente · nunca se auto-marcará para eliminar.";
            }
            else if (file.IsProtected)
            {
                file.IsSelectedForDeletion = false;
                file.RecommendationReason = isKeep
                    ? $"Ruta protegida · elegida para conservar con la regla “{KeepPreference}”."
                    : "Ruta protegida · nunca se auto-marcará para Papelera.";
            }
            else if (file.IsAutoCheckExcluded)
            {
                file.IsSelectedForDeletion = false;
                file.RecommendationReason = isKeep
                    ? $"Carpeta excluida de auto-check · preferida para conservar con la regla “{KeepPreference}”."
                    : "Carpeta excluida de auto-check · puedes marcarla manualmente si lo necesitas.";
            }
            else if (isKeep)
            {
                file.IsSelectedForDeletion = false;
                file.RecommendationReason = group.IsExifMatch
                    ? $"Referencia recomendada por “{KeepPreference}”. Coincidencia EXIF: no se auto-marca ningún archivo para eliminar."
                    : KeepPreference switch
                    {
                        "Mejor calidad" => $"Smart Review · calidad {file.QualityScoreText} · nitidez {file.SharpnessText} · {file.MegapixelsText}.",
                        "Archivo más grande" => $"Recomendado por tamaño de archivo ({file.SizeText}).",
                        "Más reciente" => $"Recomendado por ser el archivo más reciente ({file.ModifiedText}).",
                        "Más antiguo" => $"Recomendado por ser el archivo más antiguo ({file.ModifiedText}).",
                        _ => $"Recomendado por resolución ({file.MegapixelsText}) y tamaño ({file.SizeText})."
                    };
            }
            else
            {
                // In EXIF-matched groups every file ends up unmarked, because the kept branch also
                // unmarks. Outside EXIF groups, the existing mark on a non-kept file is left as it
                // is.
                if (group.IsExifMatch)
                    file.IsSelectedForDeletion = false;

                // Reason precedence is exact copy, then EXIF match, then visual similarity. The
                // EXIF text uses the group's similarity, while the similar-image text uses this
                // file's own SimilarityPercent.
                file.RecommendationReason = group.IsExact
                    ? "Copia exacta confirmada. Revisa la ubicación antes de marcarla."
                    : group.IsExifMatch
                        ? $"Coincidencia EXIF al {group.GroupSimilarity:0.0} %. Confirma el contenido con Similares o Exactos antes de eliminar."
                    : $"Imagen similar al {file.SimilarityPercent:0.0} %. Revísala visualmente antes de eliminarla.";
            }
        }
    }

    /// <summary>
    /// Skipped while busy and when there are no groups. It relies on ApplyKeepRecommendation to
    /// apply protection state itself.
    /// </summary>
    private void ReapplyRecommendations()
    {
        if (Groups.Count == 0 || IsBusy)
            return;

        foreach (var group in Groups)
            ApplyKeepRecommendation(group);

        // Recomputed only after every group has been re-evaluated and before the notifications, so
        // the stats raised next read the new total.
        _recoverableBytes = Groups.Sum(group => group.RecoverableBytes);
        NotifyStats();
        // Re-runs the collection view so any filter or sort that depends on the changed flags is
        // applied again.
        GroupsView.Refresh();
        NotifySelectionStats();
    }

    /// <summary>
    /// Unlike ReapplyRecommendations, this also runs while busy. It applies protection state
    /// explicitly, and ApplyKeepRecommendation then applies it again before choosing.
    /// </summary>
    private void RefreshProtectionAndRecommendations()
    {
        if (Groups.Count == 0)
            return;

        foreach (var group in Groups)
        {
            ApplyProtectionState(group);
            ApplyKeepRecommendation(group);
        }

        _recoverableBytes = Groups.Sum(group => group.RecoverableBytes);
        NotifyStats();
        GroupsView.Refresh();
        NotifySelectionStats();
    }

    private void NextTip()
    {
        // Rebuilt on every call, so the first tip reflects the current scan state and selection.
        var tips = GetTips();
        // Advances and wraps around. With the nine tips GetTips builds, index 8 moves to 0. The
        // zero-count guard avoids a modulo by zero.
        _tipIndex = tips.Count == 0 ? 0 : (_tipIndex + 1) % tips.Count;
        NotifyTips();
    }
    /// <summary>
    /// Translates both parts of a tip through LocalizationService and returns them as a pair.
    /// </summary>
    private static (string Title, string Text) TranslateTip(string title, string text) => (LocalizationService.Translate(title), LocalizationService.Translate(text));

    private IReadOnlyList<(string Title, string Text)> GetTips()
    {
        // Only the first tip depends on state, in this precedence: scanning, no folders, something
        // selected, groups present, then the selected analysis mode. The Exact mode text is the
        // final fallback.
        var first = IsScanning
            ? TranslateTip("Análisis en curso", "Puedes seguir viendo el archivo actual y detener el proceso cuando quieras. La caché conservará el trabajo ya calculado para futuros análisis.")
            : !HasFolders
                ? TranslateTip("Empieza por una carpeta", "Añade una o varias carpetas, o arrástralas desde el Explorador. ImageTwin Pro buscará también dentro de sus subcarpetas.")
                : HasSelection
                    ? TranslateTip("Revisión antes de borrar", LocalizationService.TranslateFormat("Tienes {0:N0} archivos marcados. Abre la vista previa o el comparador antes de enviarlos a la Papelera.", SelectedFilesCount))
                    : HasGroups
                        ? TranslateTip("Primero decide qué conservar", "La etiqueta CONSERVAR es una recomendación automática. Puedes cambiarla en cualquier grupo y después usar “Marcar copias”.")
                        : _selectedMode == AnalysisMode.Similar
                            ? TranslateTip("Umbral de similitud", SimilarityGuidance)
                            : _selectedMode == AnalysisMode.Exif
                                ? TranslateTip("EXIF es una pista, no una sentencia", "Este modo agrupa fotografías por metadatos compatibles como cámara, fecha, objetivo, ISO, apertura y focal. Úsalo para localizar candidatos y confirma siempre el contenido antes de borrar.")
                                : _selectedMode == AnalysisMode.CompareFolders
                                    ? TranslateTip("Comparar carpetas", "Este modo solo muestra copias exactas presentes en raíces distintas. Es ideal para contrastar Fotos, Backup, NAS o discos externos.")
                                    : TranslateTip("Empieza por Exactos", "SHA-256 confirma copias idénticas byte a byte. Después puedes pasar a Similares para encontrar redimensionados, recomprimidos o cambios de formato.");

        // Always nine entries, with the state-dependent tip first. The rest are fixed apart from
        // the keep rule, performance guidance and selection count, which are read at build time.
        return new (string Title, string Text)[]
        {
            first,
            TranslateTip("Consejo de seguridad", "ImageTwin Pro nunca permite eliminar todas las imágenes de un grupo. Aun así, revisa especialmente los grupos de similitud visual."),
            TranslateTip("Qué significa CONSERVAR", LocalizationService.TranslateFormat("La regla activa es “{0}”. Puedes cambiarla desde Ajustes PRO o elegir manualmente otra copia en cualquier grupo.", LocalizationService.Translate(KeepPreference))),
            TranslateTip("Bibliotecas grandes", "El motor trabaja fuera de la interfaz y limita las actualizaciones visuales para mantener ImageTwin Pro fluido. El perfil Equilibrado es el recomendado."),
            TranslateTip("Perfil de rendimiento", PerformanceGuidance),
            TranslateTip("Carpetas sin solapamientos", "Si añades una carpeta que ya está incluida dentro de otra seleccionada, ImageTwin Pro la omite para evitar escanear dos veces las mismas imágenes."),
            TranslateTip("Busca dentro de resultados", "Usa el filtro de resultados para localizar un nombre de archivo, una carpeta o una ruta concreta sin repetir el análisis."),
            TranslateTip("Rutas protegidas", "En Ajustes PRO puedes declarar carpetas que nunca se auto-marcarán para Papelera. Es útil para originales, archivo maestro o bibliotecas de referencia."),
            TranslateTip("Exclusiones", "Puedes ignorar rutas temporales, miniaturas, cachés o imágenes muy pequeñas antes de calcular hashes. Menos ruido y menos trabajo innecesario.")
        };
    }

    /// <summary>
    /// The current tip title, text and counter are derived values, so each one is re-raised
    /// whenever the tip index or language changes.
    /// </summary>
    private void NotifyTips()
    {
        OnPropertyChanged(nameof(CurrentTipTitle));
        OnPropertyChanged(nameof(CurrentTipText));
        OnPropertyChanged(nameof(TipCounterText));
    }

    /// <summary>
    /// Writes the backing field _statusText directly and then raises StatusText. It re-raises every
    /// text-bearing property listed here, asks each folder entry to refresh its own text, refreshes
    /// the groups view and the tip properties.
    /// </summary>
    public void RefreshLocalization()
    {
        _statusText = LocalizationService.Translate("Idioma de interfaz actualizado.");
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CancelButtonText));
        OnPropertyChanged(nameof(PerformanceGuidance));
        OnPropertyChanged(nameof(SimilarityGuidance));
        OnPropertyChanged(nameof(GroupCountText));
        OnPropertyChanged(nameof(FolderCountText));
        OnPropertyChanged(nameof(CloudFolderCountText));
        OnPropertyChanged(nameof(CloudSafetyText));
        OnPropertyChanged(nameof(SelectedFilesText));
        OnPropertyChanged(nameof(SelectionSummaryText));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(ResultSubtitle));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDescription));
        OnPropertyChanged(nameof(ProSettingsSummary));
        OnPropertyChanged(nameof(SortOptions));
        OnPropertyChanged(nameof(PerformanceProfiles));
        OnPropertyChanged(nameof(ViewModes));
        foreach (var folder in Folders)
            folder.RefreshLocalization();
        GroupsView.Refresh();
        NotifyTips();
    }
    /// <summary>
    /// Commands created in InitializeProCommands are accessed with null-conditional calls, so
    /// this method is safe to run before that initialization.
    /// </summary>
    private void RefreshCommands()
    {
        AddFolderCommand.RaiseCanExecuteChanged();
        RemoveFolderCommand.RaiseCanExecuteChanged();
        ClearFoldersCommand.RaiseCanExecuteChanged();
        ClearResultsCommand.RaiseCanExecuteChanged();
        OpenRecycleBinCommand.RaiseCanExecuteChanged();
        StartScanCommand.RaiseCanExecuteChanged();
        CancelScanCommand.RaiseCanExecuteChanged();
        SetModeCommand.RaiseCanExecuteChanged();
        AutoSelectCommand.RaiseCanExecuteChanged();
        ClearSelectionCommand.RaiseCanExecuteChanged();
        MarkGroupCommand.RaiseCanExecuteChanged();
        ClearGroupCommand.RaiseCanExecuteChanged();
        KeepFileCommand.RaiseCanExecuteChanged();
        SetSimilarityPresetCommand.RaiseCanExecuteChanged();
        DeleteSelectedCommand.RaiseCanExecuteChanged();
        ExportCsvCommand.RaiseCanExecuteChanged();
        ExportXmlCommand?.RaiseCanExecuteChanged();
        SaveProjectCommand?.RaiseCanExecuteChanged();
        LoadProjectCommand?.RaiseCanExecuteChanged();
        AddNetworkPathCommand?.RaiseCanExecuteChanged();
        MarkVisibleCommand?.RaiseCanExecuteChanged();
        ClearVisibleCommand?.RaiseCanExecuteChanged();
        InvertVisibleCommand?.RaiseCanExecuteChanged();
        MoveSelectedCommand?.RaiseCanExecuteChanged();
        CopySelectedCommand?.RaiseCanExecuteChanged();
        DryRunCommand?.RaiseCanExecuteChanged();
        PauseResumeCommand?.RaiseCanExecuteChanged();
        SmartRecommendCommand?.RaiseCanExecuteChanged();
        SelectGreenGroupsCommand?.RaiseCanExecuteChanged();
        TogglePinnedKeepCommand?.RaiseCanExecuteChanged();
        SwitchToSimilarAndScanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Declared non-null but assigned only in InitializeProCommands. Until that runs, these hold
    /// null despite the annotation.
    /// </summary>
    public RelayCommand AddNetworkPathCommand { get; private set; } = null!;
    public RelayCommand SaveProjectCommand { get; private set; } = null!;
    public RelayCommand LoadProjectCommand { get; private set; } = null!;
    public RelayCommand OpenFileCommand { get; private set; } = null!;
    public RelayCommand ExportXmlCommand { get; private set; } = null!;
    public RelayCommand MarkVisibleCommand { get; private set; } = null!;
    public RelayCommand ClearVisibleCommand { get; private set; } = null!;
    public RelayCommand InvertVisibleCommand { get; private set; } = null!;
    public AsyncRelayCommand MoveSelectedCommand { get; private set; } = null!;
    public AsyncRelayCommand CopySelectedCommand { get; private set; } = null!;
    /// <summary>
    /// Raises ProSettingsSummary only when SetProperty reports an actual change. Setting the same
    /// value raises nothing.
    /// </summary>
    public bool AutoDeleteEmptyFolders
    {
        get => _autoDeleteEmptyFolders;
        private set
        {
            if (SetProperty(ref _autoDeleteEmptyFolders, value))
                OnPropertyChanged(nameof(ProSettingsSummary));
        }
    }

    /// <summary>
    /// Follows the same pattern as AutoDeleteEmptyFolders: the summary is re-raised only on a real
    /// change.
    /// </summary>
    public bool MatchExclusionsAgainstFullPath
    {
        get => _matchExclusionsAgainstFullPath;
        private set
        {
            if (SetProperty(ref _matchExclusionsAgainstFullPath, value))
                OnPropertyChanged(nameof(ProSettingsSummary));
        }
    }

    /// <summary>
    /// Most can-execute predicates block while busy. Exports and visible-item actions also need
    /// results, and move and copy need a selection. OpenFileCommand has no predicate and passes its
    /// parameter through an as-cast, so a non-string parameter arrives as null.
    /// </summary>
    private void InitializeProCommands()
    {
        AddNetworkPathCommand = new RelayCommand(AddNetworkPath, () => !IsBusy);
        SaveProjectCommand = new RelayCommand(SaveProject, () => !IsBusy && Folders.Count > 0);
        LoadProjectCommand = new RelayCommand(LoadProject, () => !IsBusy);
        OpenFileCommand = new RelayCommand(path => OpenAssociatedProgram(path as string));
        ExportXmlCommand = new RelayCommand(ExportXml, () => Groups.Count > 0 && !IsBusy);
        MarkVisibleCommand = new RelayCommand(MarkVisible, () => Groups.Count > 0 && !IsBusy);
        ClearVisibleCommand = new RelayCommand(ClearVisible, () => Groups.Count > 0 && !IsBusy);
        InvertVisibleCommand = new RelayCommand(InvertVisible, () => Groups.Count > 0 && !IsBusy);
        MoveSelectedCommand = new AsyncRelayCommand(MoveSelectedAsync, () => HasSelection && !IsBusy);
        CopySelectedCommand = new AsyncRelayCommand(CopySelectedAsync, () => HasSelection && !IsBusy);
    }

    /// <summary>
    /// Raises ProSettingsSummary again even if neither value changed. The status message is shown
    /// only when announce is true, folders exist and no work is running.
    /// </summary>
    public void ApplyFolderSettings(bool autoDeleteEmptyFolders, bool matchExclusionsAgainstFullPath, bool announce = true)
    {
        AutoDeleteEmptyFolders = autoDeleteEmptyFolders;
        MatchExclusionsAgainstFullPath = matchExclusionsAgainstFullPath;
        OnPropertyChanged(nameof(ProSettingsSummary));
        if (announce && HasFolders && !IsBusy)
            StatusText = "Ajustes PRO aplicados. Los filtros se usarán en el próximo análisis.";
    }

    /// <summary>
    /// Overwrites both flags on every folder, so a folder absent from the lists gets false. A null
    /// list is treated as empty. Paths are normalized on both sides and compared ignoring case, so
    /// differences in letter case do not block a match.
    /// </summary>
    public void RestoreFolderRules(IEnumerable<string> selfScanExcluded, IEnumerable<string> autoCheckExcluded)
    {
        var selfSet = new HashSet<string>((selfScanExcluded ?? Array.Empty<string>()).Select(NormalizeFolderPath), StringComparer.OrdinalIgnoreCase);
        var autoSet = new HashSet<string>((autoCheckExcluded ?? Array.Empty<string>()).Select(NormalizeFolderPath), StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Folders)
        {
            folder.ExcludeFromSelfScan = selfSet.Contains(NormalizeFolderPath(folder.Path));
            folder.ExcludeFromAutoCheck = autoSet.Contains(NormalizeFolderPath(folder.Path));
        }
        // Recommendations are rebuilt right away, so restored auto-check exclusions take effect on
        // the current results without a new scan.
        RefreshProtectionAndRecommendations();
    }

    /// <summary>
    /// Reacts to changes in a folder entry's rules. An auto-check change re-evaluates the existing
    /// results immediately. A self-scan change only shows a message, and only after a completed
    /// scan.
    /// </summary>
    private void FolderRule_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not FolderEntryViewModel folder) return;
        if (e.PropertyName == nameof(FolderEntryViewModel.ExcludeFromAutoCheck))
        {
            RefreshProtectionAndRecommendations();
            StatusText = folder.ExcludeFromAutoCheck ? $"{folder.Name}: excluida de Quick Check/Auto-check." : $"{folder.Name}: vuelve a participar en Quick Check/Auto-check.";
        }
        else if (e.PropertyName == nameof(FolderEntryViewModel.ExcludeFromSelfScan) && _hasCompletedScan)
        {
            StatusText = "La regla de auto-comparación interna ha cambiado. Repite el análisis para aplicarla por completo.";
        }
    }

    private void AddNetworkPath()
    {
        // The Visual Basic InputBox returns an empty string when cancelled, so cancelling is
        // handled by the blank check below.
        var value = Microsoft.VisualBasic.Interaction.InputBox("Escribe una ruta UNC o una unidad de red. Ejemplos:\n\\\\NAS\\Fotos\nZ:\\Fotos", "ImageTwin Pro · Añadir ruta de red", @"\\servidor\recurso");
        if (string.IsNullOrWhiteSpace(value)) return;
        // Directory.Exists returns false both for a missing path and for one that cannot be
        // reached or read, so the message covers connection, permissions and mounting.
        if (!Directory.Exists(value))
        {
            MessageBox.Show("La ruta no está disponible. Comprueba la conexión, permisos o que la unidad de red esté montada.", "ImageTwin Pro · Ruta de red", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        AddFolders(new[] { value });
    }
}
